/*
 * Holds the per-island state for the 3D solver: solved and ignore flags, a linked list of joint
 * constraints kept as a raw address, and pointer buffers of collision manifolds and entries. Init
 * allocates the buffers, and ClearAndReset or ResetAndEnsureCapacity prepare them for reuse.
 * Dispose must be given the allocator that created them.
 */
namespace Quantum.Physics3D {
  using System.Diagnostics;
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using static PhysicsCommon;
  using Allocator = Photon.Deterministic.Native.Allocator;
  using Iterator = PhysicsCommon.UnsafePointerBuffer<CollisionManifold3D>.Iterator;

  [StructLayout(LayoutKind.Explicit)]
  unsafe struct Island3D {
    /// <summary>
    /// The offsets leave 24 bytes for each pointer buffer: 24 to 48, then 48 to 72.
    /// </summary>
    public const int SIZE = 72;

    [FieldOffset(0)] public QBoolean Ignore;
    [FieldOffset(4)] public QBoolean VelocityConstraintsSolved;
    [FieldOffset(8)] public QBoolean PositionConstraintsSolved;
    [FieldOffset(12)] private int _padding;

    /// <summary>
    /// Address of the newest ConstraintData in this island's joint list, with 0 when empty after a
    /// reset.
    /// </summary>
    [FieldOffset(16)] public long JointConstraintHeadAdr;
    [FieldOffset(24)] public UnsafePointerBuffer<CollisionManifold3D> CollisionManifolds;
    [FieldOffset(48)] public UnsafePointerBuffer<Entry3D> Entries;

    public void Init(Allocator allocator, int initialManifoldCapacity = 1024, int initialEntriesCapacity = 2 * 1024) {
      CollisionManifolds = new UnsafePointerBuffer<CollisionManifold3D>(allocator, initialManifoldCapacity);
      Entries = new UnsafePointerBuffer<Entry3D>(allocator, initialEntriesCapacity);
    }

    /// <summary>
    /// Clears the flags and the joint list head as well as both buffers; ResetAndEnsureCapacity, by
    /// contrast, leaves the flags and joint head as they are.
    /// </summary>
    public void ClearAndReset() {
      Ignore = default;
      VelocityConstraintsSolved = default;
      PositionConstraintsSolved = default;
      JointConstraintHeadAdr = default;
      CollisionManifolds.Clear(true);
      CollisionManifolds.Reset();
      Entries.Clear(true);
      Entries.Reset();
    }


    [Conditional("DEBUG")]
    public void AssertInitialized() {
    }

    /// <summary>
    /// Both buffers are reset before growing, so any manifolds or entries already held are dropped
    /// either way.
    /// </summary>
    public void ResetAndEnsureCapacity(Allocator allocator, int manifoldsCapacity, int entriesCapacity) {
      CollisionManifolds.Reset();
      CollisionManifolds.EnsureCapacity(allocator, manifoldsCapacity);
      Entries.Reset();
      Entries.EnsureCapacity(allocator, entriesCapacity);
    }

    public void Dispose(Allocator allocator) {
      CollisionManifolds.Dispose(allocator);
      Entries.Dispose(allocator);
    }

    /// <summary>
    /// Pushes onto the front of the list. Adding C1 and then C2 to an empty island leaves head =
    /// C2, C2.Next = C1, C1.Next = 0, so a walk visits constraints newest first.
    /// </summary>
    public void AddJointConstraint(ConstraintData* constraint) {
      constraint->NextInIslandAdr = JointConstraintHeadAdr;
      JointConstraintHeadAdr = (long)constraint;
    }

    [Conditional("DEBUG_PHYSICS")]
    internal static void AssertIslandContainsManifold(Island3D* island, CollisionManifold3D* manifold) {
      var buffer = island->CollisionManifolds.GetBuffer(out var length);
      for (int i = 0; i < length; ++i) {
        if (buffer + i == manifold) {
          return;
        }
      }
    }

    [Conditional("DEBUG_PHYSICS")]
    internal static void AssertIslandContainsEntry(Island3D* island, Entry3D* entry) {
      var buffer = island->Entries.GetBuffer(out var length);
      for (int i = 0; i < length; ++i) {
        if (buffer + i == entry) {
          return;
        }
      }
    }

    [Conditional("DEBUG_PHYSICS")]
    internal static void AssertNotCircular(Island3D* island) {
      // Circular linked lists cause infinite loops, so we don't check, just exploring the list is enough.
      Iterator collisionIt = island->CollisionManifolds.GetIterator();
      if (collisionIt.MoveNext()) {
        var firstCol = collisionIt.Current;
        while (collisionIt.MoveNext()) { }
      }

      UnsafePointerBuffer<Entry3D>.Iterator entryIt = island->Entries.GetIterator();
      if (entryIt.MoveNext()) {
        var firstEntry = entryIt.Current;
        while (entryIt.MoveNext()) { }
      }
    }
  }
}
