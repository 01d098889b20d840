/*
 * Fixed-layout unmanaged structs hold the working state for 3D collision queries. Tls groups the
 * entry lists, the native scratch buffers for radix sorting and triangle mailboxes, and single
 * slots for an entry, transform, collider, manifold and GJK simplex. Those native buffers are
 * obtained from a Native.Allocator, grown on demand and released together by Free. NarrowData3D
 * caches a rotation as three world axes plus its inverse quaternion for box tests. Query3D
 * describes one query, and IntAABB stores bounds as raw fixed-point integers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics3D {
  using ActiveEntryList      = PhysicsCommon.ActiveEntryList;
  using QueryFlags           = PhysicsCommon.QueryFlags;
  using QueryType            = PhysicsCommon.QueryType;
  
#pragma warning disable 0649

  [StructLayout(LayoutKind.Explicit)]
  unsafe partial struct Tls {
    /// <summary>
    /// SIZE is a literal, unlike the derived sizes below, so it is not recomputed when nested SIZE
    /// constants or offsets change.
    /// </summary>
    public  const int SIZE                    = 3408;
    /// <summary>
    /// The first 8 bytes hold the capacity and a padding int, so the three address fields start on
    /// an 8-byte boundary.
    /// </summary>
    private const int OFFSET_ADDR             = 8; // align

    [FieldOffset(0)]
    private int _endPointsSortTempCapacity;

    [FieldOffset(4)]
    private int _padding;

    /// <summary>
    /// Native pointers are kept as longs so each one takes 8 bytes at a fixed offset; the
    /// pointer-typed properties below cast them back.
    /// </summary>
    [FieldOffset(OFFSET_ADDR + 0)]
    private long _endPointsSortTempAddr;

    [FieldOffset(OFFSET_ADDR + 8)]
    private long _radixPrefAddr;

    [FieldOffset(OFFSET_ADDR + 16)]
    private long _radixCountAddr;
    
    /// <summary>
    /// The three 8-byte address fields start at 8 and end at 8 + 3 * 8 = 32, so the eleven entry
    /// lists start right after them, each at 32 + i * ActiveEntryList.SIZE.
    /// </summary>
    private const int OFFSET_ENTRY_LISTS      = 32;
    
    [FieldOffset(OFFSET_ENTRY_LISTS + 0  * ActiveEntryList.SIZE)]
    public ActiveEntryList QueryAll;

    [FieldOffset(OFFSET_ENTRY_LISTS + 1  * ActiveEntryList.SIZE)]
    public ActiveEntryList QueryDynamic;

    [FieldOffset(OFFSET_ENTRY_LISTS + 2  * ActiveEntryList.SIZE)]
    public ActiveEntryList QueryKinematic;

    [FieldOffset(OFFSET_ENTRY_LISTS + 3  * ActiveEntryList.SIZE)]
    public ActiveEntryList QueryKinematicTrigger;

    [FieldOffset(OFFSET_ENTRY_LISTS + 4  * ActiveEntryList.SIZE)]
    public ActiveEntryList QueryStatic;

    [FieldOffset(OFFSET_ENTRY_LISTS + 5  * ActiveEntryList.SIZE)]
    public ActiveEntryList QueryStaticTrigger;

    [FieldOffset(OFFSET_ENTRY_LISTS + 6  * ActiveEntryList.SIZE)]
    public ActiveEntryList Dynamic; 
  
    [FieldOffset(OFFSET_ENTRY_LISTS + 7  * ActiveEntryList.SIZE)]
    public ActiveEntryList Kinematic;

    [FieldOffset(OFFSET_ENTRY_LISTS + 8  * ActiveEntryList.SIZE)]
    public ActiveEntryList KinematicTrigger;

    [FieldOffset(OFFSET_ENTRY_LISTS + 9  * ActiveEntryList.SIZE)]
    public ActiveEntryList Static;

    [FieldOffset(OFFSET_ENTRY_LISTS + 10 * ActiveEntryList.SIZE)]
    public ActiveEntryList StaticTrigger;
    
    
    /// <summary>
    /// Each block after the lists starts where the previous block ends, so growing any nested SIZE
    /// shifts every later field.
    /// </summary>
    private const int OFFSET_ENTRY_DATA       = OFFSET_ENTRY_LISTS     + 11 * ActiveEntryList.SIZE;
    private const int OFFSET_TRANSFORM_DATA   = OFFSET_ENTRY_DATA      + Entry3D.SIZE;
    private const int OFFSET_COLLIDER_DATA    = OFFSET_TRANSFORM_DATA  + Transform3D.SIZE;
    private const int OFFSET_MANIFOLD_DATA    = OFFSET_COLLIDER_DATA   + PhysicsCollider3D.SIZE;
    
    [FieldOffset(OFFSET_ENTRY_DATA)]
    public Entry3D Entry;
    
    [FieldOffset(OFFSET_TRANSFORM_DATA)]
    public Transform3D Transform3D;
    
    [FieldOffset(OFFSET_COLLIDER_DATA)]
    public PhysicsCollider3D Collider3D;

    [FieldOffset(OFFSET_MANIFOLD_DATA)]
    public CollisionManifold3D Manifold;

    private const int OFFSET_SIMPLEX_DATA     = OFFSET_MANIFOLD_DATA   + CollisionManifold3D.SIZE;
    private const int OFFSET_SIMPLEX_DATA_PTR = OFFSET_SIMPLEX_DATA    + Gjk3D.SimplexData3D.SIZE;
    
    [FieldOffset(OFFSET_SIMPLEX_DATA)]
    public Gjk3D.SimplexData3D SimplexData;
    
    [FieldOffset(OFFSET_SIMPLEX_DATA_PTR)]
    public Gjk3D.SimplexDataPointers3D SimplexPointers;
    
    private const int OFFSET_TRIANGLE_MAIL    = OFFSET_SIMPLEX_DATA_PTR + Gjk3D.SimplexDataPointers3D.SIZE;
    /// <summary>
    /// The mailbox buffer is a nested struct, so OverlapSequence starts after its full SIZE, not
    /// after a single pointer.
    /// </summary>
    private const int OFFSET_OVERLAP_SEQUENCE = OFFSET_TRIANGLE_MAIL    + PhysicsCommon.UnsafeBuffer<ulong>.SIZE;
    
    [FieldOffset(OFFSET_TRIANGLE_MAIL)]
    PhysicsCommon.UnsafeBuffer<ulong> _trianglesMailboxes;
    
    [FieldOffset(OFFSET_OVERLAP_SEQUENCE)]
    public UInt64 OverlapSequence;

    public readonly int EndPointsSortTempCapacity {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _endPointsSortTempCapacity;
    }
    
    public Radix.EndPoint* EndPointsSortTemp {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Radix.EndPoint*)_endPointsSortTempAddr;
    
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private  set => _endPointsSortTempAddr = (long)value;
    }

    public int* RadixPref {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (int*)_radixPrefAddr;
    
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private  set => _radixPrefAddr = (long)value;
    }
    
    public int* RadixCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (int*)_radixCountAddr;
    
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private  set => _radixCountAddr = (long)value;
    }

    /// <summary>
    /// Free may be called more than once: each pointer is nulled after release, so a repeated call
    /// skips it. The capacity is reset to zero so the next EnsureTempEndPointsCapacity call
    /// allocates again.
    /// </summary>
    public void Free(Native.Allocator allocator) {
      QueryStaticTrigger.   Free(allocator);
      QueryStatic.          Free(allocator);
      QueryKinematicTrigger.Free(allocator);
      QueryKinematic.       Free(allocator);
      QueryDynamic.         Free(allocator);
      QueryAll.             Free(allocator);
      StaticTrigger.        Free(allocator);
      Static.               Free(allocator);
      KinematicTrigger.     Free(allocator);
      Kinematic.            Free(allocator);
      Dynamic.              Free(allocator);

      // RadixCount and RadixPref have private setters and are only freed here; they stay null
      // until allocated elsewhere in Tls.
      if (RadixCount != null) {
        allocator.Free(RadixCount);
        RadixCount = null;
      }

      if (RadixPref != null) {
        allocator.Free(RadixPref);
        RadixPref = null;
      }
      
      _trianglesMailboxes.Dispose(allocator);

      if (EndPointsSortTemp != null) {
        allocator.Free(EndPointsSortTemp);
        EndPointsSortTemp = null;
      }
      
      _endPointsSortTempCapacity = 0;
    }
    
    /// <summary>
    /// The buffer only grows, and its old contents are not copied. For example, with capacity 100,
    /// a request for 64 does nothing, while a request for 200 frees the old buffer and allocates
    /// 200 zeroed endpoints.
    /// </summary>
    public void EnsureTempEndPointsCapacity(Native.Allocator allocator, int capacity) {
      if (_endPointsSortTempCapacity < capacity) {
        if (EndPointsSortTemp != null) {
          allocator.Free(EndPointsSortTemp);
        }
        
        _endPointsSortTempCapacity = capacity;
        // AllocAndClear returns zeroed memory, so a freshly grown buffer never holds endpoints
        // from an earlier sort.
        EndPointsSortTemp          = (Radix.EndPoint*)allocator.AllocAndClear(sizeof(Radix.EndPoint) * capacity);
      }
    }
    
    /// <summary>
    /// The capacity returned comes from the buffer after EnsureCapacity, not from
    /// requestedCapacity. Callers must index with the returned value.
    /// </summary>
    public ulong* GetTrianglesMailboxes(Native.Allocator allocator, int requestedCapacity, out int capacity) {
      _trianglesMailboxes.EnsureCapacity(allocator, requestedCapacity);
      
      capacity               = _trianglesMailboxes.Capacity;
      // Count is set to the full capacity, so the whole buffer counts as in use each time it is
      // handed out.
      _trianglesMailboxes.Count = capacity;
      
      return _trianglesMailboxes.GetBuffer();
    }
  }

#pragma warning restore 0649

  [StructLayout(LayoutKind.Explicit)]
  unsafe partial struct NarrowData3D {
    /// <summary>
    /// SIZE is derived from the last field's offset plus its size, so it follows any change in the
    /// nested sizes.
    /// </summary>
    public  const       int SIZE                 = OFFSET_BOX_PLANES_ROTATED + CustomPlanesBox.SIZE;
    
    private const       int OFFSET_POSITION      = 0;
    private const       int OFFSET_R             = OFFSET_POSITION + FPVector3.SIZE;
    private const       int OFFSET_T             = OFFSET_R        + FPVector3.SIZE;
    private const       int OFFSET_F             = OFFSET_T        + FPVector3.SIZE;
    private const       int OFFSET_ROT_INV       = OFFSET_F        + FPVector3.SIZE;
    private const       int OFFSET_BOX_EDGES      = OFFSET_ROT_INV  + FPQuaternion.SIZE;
    private const       int OFFSET_BOX_PLANES     = OFFSET_BOX_EDGES + CustomEdgesBox.SIZE;
    private const       int OFFSET_BOX_EDGES_ROTATED = OFFSET_BOX_PLANES + CustomPlanesBox.SIZE;
    private const       int OFFSET_BOX_PLANES_ROTATED = OFFSET_BOX_EDGES_ROTATED + CustomEdgesBox.SIZE;

    [FieldOffset(OFFSET_POSITION)]
    public FPVector3 Position;

    [FieldOffset(OFFSET_R)]
    public FPVector3 RotatedRight;

    [FieldOffset(OFFSET_T)]
    public FPVector3 RotatedUp;

    [FieldOffset(OFFSET_F)]
    public FPVector3 RotatedForward;

    [FieldOffset(OFFSET_ROT_INV)]
    public FPQuaternion RotationInverse;

    [FieldOffset(OFFSET_BOX_EDGES)]
    public CustomEdgesBox BoxEdges;

    [FieldOffset(OFFSET_BOX_PLANES)]
    public CustomPlanesBox BoxPlanes;

    [FieldOffset(OFFSET_BOX_EDGES_ROTATED)]
    public CustomEdgesBox BoxEdgesRotated;

    [FieldOffset(OFFSET_BOX_PLANES_ROTATED)]
    public CustomPlanesBox BoxPlanesRotated;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void InitBoxFromTransform(NarrowData3D* narrow, Shape3D.BoxShape* shape, Transform3D* transform) {
      InitRotation(narrow, transform->Position, transform->Rotation);
      InitBox     (narrow, shape);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void InitRotation(NarrowData3D* narrow, FPVector3 pos, FPQuaternion rot) {
      narrow->Position  = pos;

      // The denominator is the squared norm of the quaternion in raw form. For the identity
      // rotation, W raw is 65536 and the rest are zero, so the denominator is (65536 * 65536 +
      // 32768) >> 16 = 65536. An all-zero quaternion makes it zero, and the long division below
      // then throws.
      long denominator  =
        ((rot.X.RawValue * rot.X.RawValue + 32768L) >> 16) +
        ((rot.Y.RawValue * rot.Y.RawValue + 32768L) >> 16) +
        ((rot.Z.RawValue * rot.Z.RawValue + 32768L) >> 16) +
        ((rot.W.RawValue * rot.W.RawValue + 32768L) >> 16);

      // Dividing 2^32 by the raw squared norm yields the raw value of 1 / |q|^2. For the identity
      // this is 2^32 / 65536 = 65536, which is 1.0.
      long scale = (1L << 32) / denominator;
      // The inverse is the conjugate times 1 / |q|^2: the X, Y and Z parts are negated and W is
      // kept. For the identity, W stays 65536.
      narrow->RotationInverse.X.RawValue = (-rot.X.RawValue * scale + 32768L) >> 16;
      narrow->RotationInverse.Y.RawValue = (-rot.Y.RawValue * scale + 32768L) >> 16;
      narrow->RotationInverse.Z.RawValue = (-rot.Z.RawValue * scale + 32768L) >> 16;
      narrow->RotationInverse.W.RawValue = (rot.W.RawValue * scale + 32768L)  >> 16;

      // The doubled components supply the factor of 2 in the quaternion-to-matrix formula without
      // a separate multiply.
      long xx = rot.X.RawValue << 1;
      long yy = rot.Y.RawValue << 1;
      long zz = rot.Z.RawValue << 1;

      // Right, up and forward are the rotation matrix columns, i.e. the images of the local X, Y
      // and Z axes. For the identity, Y and Z are zero, so right.X = 65536 and right is (1, 0, 0).
      FPVector3 right = default;
      right.X.RawValue = FP._1.RawValue - (((rot.Y.RawValue * yy + 32768L) >> 16) + ((rot.Z.RawValue * zz + 32768L) >> 16));
      right.Y.RawValue = ((rot.X.RawValue * yy + 32768L) >> 16) +  ((rot.W.RawValue * zz + 32768L) >> 16);
      right.Z.RawValue = ((rot.X.RawValue * zz + 32768L) >> 16) - ((rot.W.RawValue * yy + 32768L) >> 16);

      FPVector3 up = default;
      up.X.RawValue = (((rot.X.RawValue * yy + 32768L) >> 16) - ((rot.W.RawValue * zz + 32768L) >> 16));
      up.Y.RawValue = FP._1.RawValue -(((rot.X.RawValue * xx + 32768L) >> 16) + ((rot.Z.RawValue * zz + 32768L) >> 16));
      up.Z.RawValue = ((rot.Y.RawValue * zz + 32768L) >> 16) +  ((rot.W.RawValue * xx + 32768L) >> 16);

      FPVector3 forward = default;
      forward.X.RawValue = ((rot.X.RawValue * zz + 32768L) >> 16) +  ((rot.W.RawValue * yy + 32768L) >> 16);
      forward.Y.RawValue = ((rot.Y.RawValue * zz + 32768L) >> 16) - ((rot.W.RawValue * xx + 32768L) >> 16);
      forward.Z.RawValue = FP._1.RawValue - (((rot.X.RawValue * xx + 32768L) >> 16) + ((rot.Y.RawValue * yy + 32768L) >> 16));
      
      narrow->RotatedRight   = right;
      narrow->RotatedUp      = up;
      narrow->RotatedForward = forward;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FPVector3 rotateFromLocalToWorld(ref NarrowData3D narrow, FPVector3 vector) {
      return new FPVector3() {
        X = narrow.RotatedRight.X * vector.X + narrow.RotatedUp.X * vector.Y + narrow.RotatedForward.X * vector.Z,
        Y = narrow.RotatedRight.Y * vector.X + narrow.RotatedUp.Y * vector.Y + narrow.RotatedForward.Y * vector.Z,
        Z = narrow.RotatedRight.Z * vector.X + narrow.RotatedUp.Z * vector.Y + narrow.RotatedForward.Z * vector.Z
      };
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FPVector3 rotateFromWorldToLocal(ref NarrowData3D narrow, FPVector3 vector) {
      return narrow.RotationInverse * vector;
    }
  }

#pragma warning disable 0649

  [StructLayout(LayoutKind.Explicit)]
  unsafe struct Query3D {
    public  const int                SIZE                 = OFFSET_PARAMETERS + QueryParameters3D.SIZE;

    [FieldOffset(0)]
    public QueryType Type;
    [FieldOffset(2)]
    public QueryOptions Options;
    [FieldOffset(4)]
    public QueryFlags Flags;

    private const int          OFFSET_4_BYTE        = 8;
    [FieldOffset(OFFSET_4_BYTE + 0)]
    public         int          LayerMask;
    [FieldOffset(OFFSET_4_BYTE + 4)]
    private        int         _padding;
    [FieldOffset(OFFSET_4_BYTE + 8)]
    public         int          EntryIndex;
    [FieldOffset(OFFSET_4_BYTE + 12)]
    public         int          NextInCompound;

    /// <summary>
    /// The 4-byte group holds four ints, 16 bytes, so the 8-byte group begins at 8 + 16 = 24.
    /// </summary>
    private const int          OFFSET_8_BYTE        = OFFSET_4_BYTE + 16;
    [FieldOffset(OFFSET_8_BYTE + 0)]
    public         PhysicsQueryRef HitCollectionRef;
    
    /// <summary>
    /// Parameters come last, and SIZE is this offset plus QueryParameters3D.SIZE.
    /// </summary>
    internal const int         OFFSET_PARAMETERS    = OFFSET_8_BYTE + PhysicsQueryRef.SIZE;
    [FieldOffset(OFFSET_PARAMETERS)]
    public         QueryParameters3D Parameters;

    public bool FirstHitOnly {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Flags & QueryFlags.FirstHitOnly) == QueryFlags.FirstHitOnly;

      // The setter ORs the FirstHitOnly bit in or masks it out, leaving every other flag bit
      // unchanged.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set          => Flags = (QueryFlags)(value ? (int)Flags | (int)QueryFlags.FirstHitOnly : (int)Flags & ~(int)QueryFlags.FirstHitOnly);
    }

    public bool IsPartOfCompound {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Flags & QueryFlags.PartOfCompound) == QueryFlags.PartOfCompound;

      // Same bit pattern as FirstHitOnly, applied to PartOfCompound.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set          => Flags = (QueryFlags)(value ? (int)Flags | (int)QueryFlags.PartOfCompound : (int)Flags & ~(int)QueryFlags.PartOfCompound);
    }

    /// <summary>
    /// Read-only: this option lives in Options rather than Flags and has no setter here.
    /// </summary>
    public readonly         bool DetectOverlapsAtCastOrigin {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Options & QueryOptions.DetectOverlapsAtCastOrigin) == QueryOptions.DetectOverlapsAtCastOrigin;
    }
  }
  
  [StructLayout(LayoutKind.Explicit)]
  unsafe struct IntAABB {
    /// <summary>
    /// SIZE is 0 + 20 + 4 = 24 bytes: the offset of MaxZ plus one int, which is six ints.
    /// </summary>
    public const       int      SIZE       = OFFSET_RAW + 20 + sizeof(int);
    
    private const      int      OFFSET_RAW = 0;
    
    [FieldOffset(OFFSET_RAW + 0)]
    public int MinX;
    
    [FieldOffset(OFFSET_RAW + 4)]
    public int MaxX;
    
    [FieldOffset(OFFSET_RAW + 8)]
    public int MinY;
    
    [FieldOffset(OFFSET_RAW + 12)]
    public int MaxY;
    
    [FieldOffset(OFFSET_RAW + 16)]
    public int MinZ;
    
    [FieldOffset(OFFSET_RAW + 20)]
    public int MaxZ;

    /// <summary>
    /// The ints are raw fixed-point values, copied into RawValue without scaling. Min and Max are
    /// therefore exact, with no conversion loss.
    /// </summary>
    public readonly FPVector3 Min {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        var result = default(FPVector3);
        result.X.RawValue = MinX;
        result.Y.RawValue = MinY;
        result.Z.RawValue = MinZ;
        return result;
      }
    }

    public readonly FPVector3 Max {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        var result = default(FPVector3);
        result.X.RawValue = MaxX;
        result.Y.RawValue = MaxY;
        result.Z.RawValue = MaxZ;
        return result;
      }
    }
    
    /// <summary>
    /// The result is the raw length of the half-diagonal, the radius of a sphere around the box
    /// centre that encloses the box. For a box 2.0 wide on each axis, each difference is 131072, so
    /// each half extent is 65536 and each square is 65536. The sum is 196608, which is 3.0, and the
    /// root is about 1.732 in raw form.
    /// </summary>
    public long GetBroadRadiusRaw() {
      // The subtraction runs in int before widening to long, so each extent must fit in an int.
      long hx   = (MaxX - MinX) >> 1;
      long hy   = (MaxY - MinY) >> 1;
      long hz   = (MaxZ - MinZ) >> 1;

      // Squares are rounded back to single scale like the products in InitRotation, and are kept
      // in long so large half extents do not overflow.
      long hhx  = (hx * hx + 32768L) >> 16;
      long hhy  = (hy * hy + 32768L) >> 16;
      long hhz  = (hz * hz + 32768L) >> 16;
      long lsqr = hhx + hhy + hhz;

      return FPMath.SqrtRaw(lsqr);
    }
  }
}
