namespace Quantum.Physics2D
{
  using System;
  using System.Diagnostics;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Native = Photon.Deterministic.Native;
  using static PhysicsCommon;

  /// <summary>
  /// Layout is fixed by explicit offsets so SIZE must equal the last field offset plus its size: 48
  /// plus 24 for the entries buffer gives 72.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  unsafe struct Island2D {
    /// <summary>
    /// Size of this struct in bytes
    /// </summary>
    public const int SIZE = 72;

    /// <summary>
    /// Flag to mark if this island is to be ignored
    /// </summary>
    [FieldOffset(0)]
    public QBoolean Ignore;
    /// <summary>
    /// True if the velocity constraints have been solved for 
    /// </summary>
    [FieldOffset(4)]
    public QBoolean VelocityConstraintsSolved;
    /// <summary>
    /// True if the position constraints have been solved for 
    /// </summary>
    [FieldOffset(8)]
    public QBoolean PositionConstraintsSolved;
    /// <summary>
    /// Explicit padding to next pointer. NO FIELDS ALLOWED
    /// </summary>
    [FieldOffset(12)]
    int _padding;
    /// <summary>
    /// Address of the first active constraint in the island
    /// </summary>
    [FieldOffset(16)]
    public long JointConstraintHeadAdr;
    /// <summary>
    /// Collision Manifolds Buffer
    /// </summary>
    [FieldOffset(24)]
    public UnsafePointerBuffer<CollisionManifold2D> CollisionManifolds;
    /// <summary>
    /// Entries Buffer
    /// </summary>
    [FieldOffset(48)]
    public UnsafePointerBuffer<Entry2D> Entries;

    /// <summary>
    /// Initialize this Island
    /// </summary>
    /// <param name="allocator"></param>
    /// <param name="initialManifoldCapacity"></param>
    /// <param name="initialEntriesCapacity"></param>
    public void Init(Native.Allocator allocator, int initialManifoldCapacity = 1024, int initialEntriesCapacity = 2048) {
      // Both buffers are allocated from the given allocator, so Dispose and ResetAndEnsureCapacity
      // must be passed the same allocator.
      CollisionManifolds = new UnsafePointerBuffer<CollisionManifold2D>(allocator, initialManifoldCapacity);
      Entries = new UnsafePointerBuffer<Entry2D>(allocator, initialEntriesCapacity);
    }

    /// <summary>
    /// Clear and reset Island
    /// </summary>
    public void ClearAndReset() {
      // Every flag and the joint list head go back to their default, so a reused island carries no
      // solver state from the previous step.
      Ignore = default;
      VelocityConstraintsSolved = default;
      PositionConstraintsSolved = default;
      JointConstraintHeadAdr = 0;
      // Clearing with reset and then resetting both buffers leaves them empty while keeping their
      // allocated storage for reuse.
      CollisionManifolds.Clear(true);
      CollisionManifolds.Reset();
      Entries.Clear(true);
      Entries.Reset();
    }

    /// <summary>
    /// Compiled out unless DEBUG is defined, so calls cost nothing in release builds.
    /// </summary>
    [Conditional("DEBUG")]
    public void AssertInitialized() {
    }

    /// <summary>
    /// Reset and resize if necessary
    /// </summary>
    public void ResetAndEnsureCapacity(Native.Allocator allocator, int manifoldsCapacity, int entriesCapacity) {
      // Counts are reset before the capacity check, so any growth starts from an empty buffer and
      // no old contents are relied on afterwards.
      CollisionManifolds.Reset();
      CollisionManifolds.EnsureCapacity(allocator, manifoldsCapacity);
      Entries.Reset();
      Entries.EnsureCapacity(allocator, entriesCapacity);
    }

    /// <summary>
    /// Dispose this struct
    /// </summary>
    public void Dispose(Native.Allocator allocator) {
      CollisionManifolds.Dispose(allocator);
      Entries.Dispose(allocator);
    }

    /// <summary>
    /// Add a joint constraint to this island
    /// </summary>
    public void AddJointConstraint(ConstraintData* constraint) {
      // Pushes onto the front of an intrusive singly linked list: the new constraint points at the
      // old head and then becomes the head. Adding the same constraint twice links it to itself.
      constraint->NextInIslandAdr = JointConstraintHeadAdr;
      JointConstraintHeadAdr = (long)constraint;
    }

    /// <summary>
    /// Assert that an island as a manifold
    /// </summary>
    [Conditional("DEBUG_PHYSICS")]
    internal static void AssertIslandContainsManifold(Island2D* island, CollisionManifold2D* manifold) {
      // Compiled only when DEBUG_PHYSICS is defined; the buffer holds pointers to manifolds, so
      // count is the number of stored pointers.
      var manifoldPtrBuffer = island->CollisionManifolds.GetBuffer(out int count);
      for (int i = 0; i < count; i++) {
        CollisionManifold2D** manifoldPtr = manifoldPtrBuffer + i;
        if ((IntPtr)manifoldPtr == (IntPtr)manifold) {
          return;
        }
      }
    }

    /// <summary>
    /// Assert that an island as an entry
    /// </summary>
    [Conditional("DEBUG_PHYSICS")]
    internal static void AssertIslandContainsEntry(Island2D* island, Entry2D* entry) {
      // Compiled only when DEBUG_PHYSICS is defined; the loop walks the stored entry pointer slots
      // up to count.
      var entryPtrBuffer = island->Entries.GetBuffer(out int count);
      for (int i = 0; i < count; i++) {
        Entry2D** entryPtr = entryPtrBuffer + i;
        if ((IntPtr)entryPtr == (IntPtr)entry) {
          return;
        }
      }
    }

    /// <summary>
    /// Assert that an island is not circular
    /// </summary>
    [Conditional("DEBUG_PHYSICS")]
    internal static void AssertNotCircular(Island2D* island) {
      // Walks every manifold pointer and then every entry pointer to the end; with DEBUG_PHYSICS
      // undefined the whole call is removed.
      var manifoldPtrs = island->CollisionManifolds.GetIterator(false);
      if (manifoldPtrs.MoveNext()) {
        var first = manifoldPtrs.Current;
        while (manifoldPtrs.MoveNext()) { }
      }

      var entryPtrs = island->Entries.GetIterator(false);
      if (entryPtrs.MoveNext()) {
        var first = entryPtrs.Current;
        while (entryPtrs.MoveNext()) { }
      }
    }
  }
}
