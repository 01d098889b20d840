/*
 * Sets the fixed binary layout of a physics entry. Explicit offsets place 4-byte fields first,
 * then 8-byte addresses and values, then 16-byte bounds and vectors, then polygon and narrow-phase
 * data. Related component data is held as Int64 addresses that the accessor properties cast to
 * typed pointers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics2D {
  /// <summary>
  /// Internal structure
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal unsafe partial struct Entry2D {
    /// <summary>
    /// The narrow data starts at byte 208, leaving 32 bytes up to 240. SIZE is written by hand
    /// rather than derived from the offsets, so it has to be kept in step with them.
    /// </summary>
    public const Int32 SIZE = 240;

    /// <summary>
    /// Holds the Flags bits behind the boolean properties, in the first 4 bytes.
    /// </summary>
    [FieldOffset(0)]
    Flags                                    _flags;
    [FieldOffset(4)]
    public Int32                             Index                    ;
    [FieldOffset(8)]
    public Int32                             BucketStart              ;
    [FieldOffset(12)]
    public Int32                             BucketEnd                ;
    [FieldOffset(16)]
    public Int32                             BucketIncrement          ;
    [FieldOffset(20)]
    public Int32                             StaticColliderIndex      ;
    [FieldOffset(24)]
    public Int32                             JointSolverDataIndex     ;
    /// <summary>
    /// Stores the index plus one, so zero-filled memory means no compound root. It is read only
    /// through CompoundRootIndex.
    /// </summary>
    [FieldOffset(28)]
    Int32                                    _compoundRootIndexPlusOne;
    // 32 bytes = 8x Int32 fields ^
    const Int32 END_OF_FIELDS_4_BYTES = 4 * 8;

    /// <summary>
    /// Each address takes 8 bytes and is read through its typed pointer property. A zero value
    /// reads as null.
    /// </summary>
    [FieldOffset(32)]
    Int64                                    _transformAdr            ;
    [FieldOffset(40)]
    Int64                                    _transformVerticalAdr    ;
    [FieldOffset(48)]
    Int64                                    _colliderAdr             ;
    [FieldOffset(56)]
    Int64                                    _shapeAdr                ;
    [FieldOffset(64)]
    Int64                                    _bodyAdr                 ;
    [FieldOffset(72)]
    Int64                                    _jointsAdr               ;
    [FieldOffset(80)]
    Int64                                    _callbacksAdr            ;
    [FieldOffset(88)]
    Int64                                    _islandAdr               ;
    [FieldOffset(96)]
    Int64                                    _compoundRootAdr         ;
    [FieldOffset(104)]
    internal Int64                           SolverImpulsesAdr        ;
    [FieldOffset(112)]
    Int64                                    _physicsMaterialDataAdr  ;
    [FieldOffset(120)]
    public EntityRef                         Ref                      ;
    /// <summary>
    /// Read through FirstTimeOfImpact, which for compound children returns the root's value
    /// instead.
    /// </summary>
    [FieldOffset(128)]
    public FP                                _firstTimeOfImpact       ;
    // 136 bytes = 13x 8 byte fields after the Int32 fields ^
    const Int32 END_OF_FIELDS_8_BYTES = 8 * 17;

    /// <summary>
    /// AABB, RotatedCenterOfMass and AccumulatedCorrection each take 16 bytes, from offset 136 to
    /// 184.
    /// </summary>
    [FieldOffset(136)]
    public IntAABB                           AABB                     ;
    [FieldOffset(152)]
    public FPVector2                         RotatedCenterOfMass      ;
    [FieldOffset(168)]
    public FPVector2                         AccumulatedCorrection    ;
    /// <summary>
    /// Evaluates to 136 + 48 = 184, where Polygon begins.
    /// </summary>
    const Int32 END_OF_FIELDS_16_BYTES = END_OF_FIELDS_8_BYTES + 3*16;

    [FieldOffset(END_OF_FIELDS_16_BYTES)]
    public PolygonData Polygon;

    /// <summary>
    /// Starts at 184 + 24 = 208, directly after the 24-byte PolygonData.
    /// </summary>
    [FieldOffset(END_OF_FIELDS_16_BYTES + 24)]
    public NarrowData2D  Narrow;

    [StructLayout(LayoutKind.Explicit)]
    public struct PolygonData {
      [FieldOffset(0)]
      public Int32                  VerticesCount;
      [FieldOffset(4)]
      public Int32                  NormalsCount;
      [FieldOffset(8)]
      Int64                         _vertices;
      [FieldOffset(16)]
      Int64                         _normals;

      public const Int32 SIZE = sizeof(Int32) * 2 + sizeof(Int64) * 2;

      /// <summary>
      /// Copies the buffer addresses from the collider's runtime data but takes the counts from the
      /// Vertices and Normals array lengths. The support search walks VerticesCount entries from
      /// Vertices, so the buffers need at least that many.
      /// </summary>
      public void Init(PolygonCollider polygonCollider) {
        Vertices = polygonCollider.RuntimeData.VerticesBuffer;
        Normals = polygonCollider.RuntimeData.NormalsBuffer;
        VerticesCount = polygonCollider.Vertices.Length;
        NormalsCount = polygonCollider.Normals.Length;
      }

      /// <summary>
      /// Fills the same four fields from map static polygon data, with counts again taken from the
      /// array lengths.
      /// </summary>
      public void Init(MapStaticCollider2DPolygonData polygonCollider) {
        Vertices = polygonCollider.RuntimeData.VerticesBuffer;
        Normals = polygonCollider.RuntimeData.NormalsBuffer;
        VerticesCount = polygonCollider.Vertices.Length;
        NormalsCount = polygonCollider.Normals.Length;
      }

      /// <summary>
      /// Stored as an Int64 address. GetSupportOffset passes it, together with VerticesCount, to
      /// the polygon support search.
      /// </summary>
      public FPVector2* Vertices {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => (FPVector2*)_vertices;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _vertices = (Int64)value;
      }

      public FPVector2* Normals {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => (FPVector2*)_normals;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _normals = (Int64)value;
      }
    }
  }
}
