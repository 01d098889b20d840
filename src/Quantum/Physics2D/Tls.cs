/*
 * Holds per-thread scratch state for 2D physics in one explicitly laid-out, fixed-offset block.
 * The first bytes hold a growable native buffer for sorting end points, plus raw addresses for the
 * radix-sort arrays and box vertex/normal arrays. These are followed by eleven active-entry lists
 * for queries and body categories, and single shared instances of an entry, transform, collider,
 * manifold and simplex data. Every pointer is stored as a long and reached through casting
 * properties. Only the end-point buffer is allocated and freed here, through an explicit
 * allocator.
 */
using Photon.Deterministic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quantum.Physics2D {
  /// <summary>
  /// Each field's offset is derived from the previous block's SIZE constant, so resizing any nested
  /// type shifts everything after it.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct Tls {
    /// <summary>
    /// Declared total byte size of the struct; it must stay in step with the offsets computed
    /// below.
    /// </summary>
    public const int SIZE = 1096;
  
    // SORTING CACHE
    // PRIVATE: AllocationCache - Native
    const int OFFSET_ADDR = 8;
    /// <summary>
    /// Number of Radix.EndPoint elements the buffer at _endPointsSortTempAddr can hold; 0 means no
    /// buffer has been allocated yet.
    /// </summary>
    [FieldOffset(0)] private int _endPointsSortTempCapacity;

    /// <summary>
    /// Fills bytes 4..7 so the three address fields start at OFFSET_ADDR (8) and sit on 8-byte
    /// boundaries.
    /// </summary>
    [FieldOffset(4)] int _padding;
    /// <summary>
    /// Addresses are held as 64-bit integers rather than pointer fields, and the unsafe properties
    /// below cast them back. The three fields sit at 8, 16 and 24, ending exactly at
    /// OFFSET_ENTRY_LISTS (32).
    /// </summary>
    [FieldOffset(OFFSET_ADDR + 0)] long _endPointsSortTempAddr;
    [FieldOffset(OFFSET_ADDR + 8)] long _radixPrefAddr;
    [FieldOffset(OFFSET_ADDR + 16)] long _radixCountAddr;
  
    // QUERY BOUNDS CACHE
    const int OFFSET_ENTRY_LISTS = 32;
    /// <summary>
    /// The lists are packed back to back: list k starts at 32 + k * ActiveEntryList.SIZE, so
    /// QueryStatic (k = 4) begins four list sizes after offset 32.
    /// </summary>
    [FieldOffset(OFFSET_ENTRY_LISTS + 0 * PhysicsCommon.ActiveEntryList.SIZE)] public PhysicsCommon.ActiveEntryList QueryAll;
    [FieldOffset(OFFSET_ENTRY_LISTS + 1 * PhysicsCommon.ActiveEntryList.SIZE)] public PhysicsCommon.ActiveEntryList QueryDynamic;
    [FieldOffset(OFFSET_ENTRY_LISTS + 2 * PhysicsCommon.ActiveEntryList.SIZE)] public PhysicsCommon.ActiveEntryList QueryKinematic;
    [FieldOffset(OFFSET_ENTRY_LISTS + 3 * PhysicsCommon.ActiveEntryList.SIZE)] public PhysicsCommon.ActiveEntryList QueryKinematicTrigger;
    [FieldOffset(OFFSET_ENTRY_LISTS + 4 * PhysicsCommon.ActiveEntryList.SIZE)] public PhysicsCommon.ActiveEntryList QueryStatic;
    [FieldOffset(OFFSET_ENTRY_LISTS + 5 * PhysicsCommon.ActiveEntryList.SIZE)] public PhysicsCommon.ActiveEntryList QueryStaticTrigger;

    /// <summary>
    /// These five lists continue the same run at indices 6 to 10; the shared-data offsets start
    /// after index 10, which is why they use 11 * SIZE.
    /// </summary>
    [FieldOffset(OFFSET_ENTRY_LISTS + 6 * PhysicsCommon.ActiveEntryList.SIZE)] public PhysicsCommon.ActiveEntryList Dynamic;
    [FieldOffset(OFFSET_ENTRY_LISTS + 7 * PhysicsCommon.ActiveEntryList.SIZE)] public PhysicsCommon.ActiveEntryList Kinematic;
    [FieldOffset(OFFSET_ENTRY_LISTS + 8 * PhysicsCommon.ActiveEntryList.SIZE)] public PhysicsCommon.ActiveEntryList KinematicTrigger;
    [FieldOffset(OFFSET_ENTRY_LISTS + 9 * PhysicsCommon.ActiveEntryList.SIZE)] public PhysicsCommon.ActiveEntryList Static;
    [FieldOffset(OFFSET_ENTRY_LISTS + 10 * PhysicsCommon.ActiveEntryList.SIZE)] public PhysicsCommon.ActiveEntryList StaticTrigger;

    // SHARED RESOURCES
    const int OFFSET_ENTRY_DATA = OFFSET_ENTRY_LISTS + 11 * PhysicsCommon.ActiveEntryList.SIZE;
    /// <summary>
    /// Entry, transform, collider and manifold are chained, each starting where the previous one's
    /// SIZE ends.
    /// </summary>
    const int OFFSET_TRANSFORM_DATA = OFFSET_ENTRY_DATA + Entry2D.SIZE;
    const int OFFSET_COLLIDER_DATA = OFFSET_TRANSFORM_DATA + Transform2D.SIZE;
    const int OFFSET_MANIFOLD_DATA = OFFSET_COLLIDER_DATA + PhysicsCollider2D.SIZE;
  
    // COLLISION QUERING ENTRY
    [FieldOffset(OFFSET_ENTRY_DATA)] public Entry2D Entry;
    [FieldOffset(OFFSET_TRANSFORM_DATA)] public Transform2D Transform;
    [FieldOffset(OFFSET_COLLIDER_DATA)] public PhysicsCollider2D Collider;
    [FieldOffset(OFFSET_MANIFOLD_DATA)] public CollisionManifold2D CollisionManifold;
  
    // SIMPLEX DATA
    const int OFFSET_SIMPLEX_DATA = OFFSET_MANIFOLD_DATA + CollisionManifold2D.SIZE;
    /// <summary>
    /// The pointer block follows the simplex data directly, and the box arrays come after the
    /// pointer block.
    /// </summary>
    const int OFFSET_SIMPLEX_DATA_PTR = OFFSET_SIMPLEX_DATA + Gjk2D.SimplexData2D.SIZE;
    [FieldOffset(OFFSET_SIMPLEX_DATA)] public Gjk2D.SimplexData2D SimplexData;
    [FieldOffset(OFFSET_SIMPLEX_DATA_PTR)] public Gjk2D.SimplexDataPointers2D SimplexPointers;
  
    // BOX SHAPES - Preallocations for Boxes
    const int OFFSET_BOX_VERTICES = OFFSET_SIMPLEX_DATA_PTR + Gjk2D.SimplexDataPointers2D.SIZE;
    /// <summary>
    /// Normals' address sits one long (8 bytes) after the vertices' address.
    /// </summary>
    const int OFFSET_BOX_NORMAL = OFFSET_BOX_VERTICES + sizeof(long);
    [FieldOffset(OFFSET_BOX_VERTICES)] private long _boxVertices;
    [FieldOffset(OFFSET_BOX_NORMAL)] private long _boxNormals;
  
    // PUBLIC ACCESSORS
    public readonly int EndPointsSortTempCapacity { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _endPointsSortTempCapacity; }
    /// <summary>
    /// The setter is private, so this buffer changes only through EnsureTempEndPointsCapacity and
    /// Free, which keep it consistent with the stored capacity.
    /// </summary>
    public unsafe Radix.EndPoint* EndPointsSortTemp {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Radix.EndPoint*)_endPointsSortTempAddr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private set => _endPointsSortTempAddr = (long)value;
    }
    public unsafe FPVector2* BoxVertices {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (FPVector2*)_boxVertices; 
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _boxVertices = (long)value;
    }
    public unsafe FPVector2* BoxNormals {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (FPVector2*)_boxNormals;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _boxNormals = (long)value;
    }
    public unsafe int* RadixPref {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (int*)_radixPrefAddr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _radixPrefAddr = (long)value;
    }
    public unsafe int* RadixCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (int*)_radixCountAddr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _radixCountAddr = (long)value;
    }
  
    /// <summary>
    /// Grows the end-point buffer only when the requested capacity exceeds the current one, and
    /// never shrinks it. For example, with capacity 64, a request for 100 frees the old buffer and
    /// allocates 100 elements, after which a request for 50 does nothing. Old contents are not
    /// carried over, so callers must refill the buffer after any call that may grow it.
    /// </summary>
    public unsafe void EnsureTempEndPointsCapacity(Native.Allocator allocator, int capacity) {
      if (_endPointsSortTempCapacity < capacity) {
        // Skipped on the first growth, when no buffer exists yet.
        if (EndPointsSortTemp != null) {
          allocator.Free(EndPointsSortTemp);
        }
        _endPointsSortTempCapacity = capacity;
        // The new buffer is zeroed, and its size is element size times element count.
        EndPointsSortTemp = (Radix.EndPoint*)allocator.AllocAndClear(sizeof(Radix.EndPoint) * capacity);
      }
    }
    /// <summary>
    /// Releases only the end-point buffer. RadixPref, RadixCount, BoxVertices and BoxNormals have
    /// public setters and are left untouched here.
    /// </summary>
    public unsafe void Free(Native.Allocator allocator) {
      if (EndPointsSortTemp != null) {
        allocator.Free(EndPointsSortTemp);
        EndPointsSortTemp = null;
      }
      // Resetting to 0 makes the next EnsureTempEndPointsCapacity call with any positive capacity
      // allocate again.
      _endPointsSortTempCapacity = 0;
    }
  }
}
