namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;

  /// <summary>
  /// For user code.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct PhysicsCallbacks2D : Quantum.IComponent {
    /// <summary>
    /// The as bytes size.
    /// </summary>
    public const Int32 SIZE = 20;
    /// <summary>
    /// Capacity for the first allocation; each later growth doubles it, so 4, 8, 16 entries and so
    /// on.
    /// </summary>
    private const Int32 DEFAULT_LIST_CAPACITY = 4;

    /// <summary>
    /// Available callbacks flags.
    /// </summary>
    [FieldOffset(0)]
    public CallbackFlags Flags;
    [FramePrinter.PtrBuffer(typeof(PhysicsCommon.CollisionCallbackInfo), nameof(_listCount))]
    [FieldOffset(4)]
    private Ptr _listBufferPtr;
    [FieldOffset(8)]
    private UInt32 _listCount;
    [FieldOffset(12)]
    private UInt32 _listCapacity;
    [FieldOffset(16)]
    private Int32 _frameNumber;

    /// <summary>
    /// Grows the callback buffer only when it is full and returns a pointer valid until the next
    /// growth; callers must not hold an older pointer across this call.
    /// </summary>
    private unsafe PhysicsCommon.CollisionCallbackInfo* EnsureListCapacity(Quantum.Core.FrameBase f) {
      if (_listCount == _listCapacity) {
        if (_listBufferPtr.Offset != 0) {
          var ptr = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
          // ExpandArray may move the buffer, so the Ptr is recomputed from the returned pointer
          // below rather than kept.
          ptr = f.Heap.ExpandArray<PhysicsCommon.CollisionCallbackInfo>(ptr, (int)_listCapacity, (int)_listCapacity * 2);
          _listCapacity *= 2;
          _listBufferPtr = f.Heap.Void(ptr);
        } else {
          // First use: a zeroed buffer of four entries is allocated, so a component with no
          // callbacks never holds heap memory.
          _listCapacity = DEFAULT_LIST_CAPACITY;
          _listBufferPtr = f.Heap.AllocateAndClearPtr(sizeof(PhysicsCommon.CollisionCallbackInfo) * DEFAULT_LIST_CAPACITY);
        }
      }

      return (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
    }

    /// <summary>
    /// The number of entries in the list of collision callbacks.
    /// </summary>
    public Int32 ListCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get { return (int)_listCount; }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set { _listCount = (uint)value; }
    }

    /// <summary>
    /// The pointer to the start of the list of callbacks.
    /// </summary>
    public readonly Ptr ListBufferPtr {
      get { return _listBufferPtr; }
    }

    internal void UpdateFrame(Int32 frame) {
      // Reset callbacks list if there is a frame gap.
      if (frame > _frameNumber + 1) {
        _listCount = 0;
      }

      _frameNumber = frame;
    }

    /// <summary>
    /// Checks collision list if the collider for the given entity has collided with an entity during the last prediction stage.
    /// </summary>
    /// <param name="f">A <see cref="FrameBase"/>.</param>
    /// <param name="entity">Checks the collision list for the entity's collider.</param>
    /// <param name="index">The entry index (use <see cref="ListBufferPtr"/>+index to retrieve the list entry).
    /// Use <see cref="ListCount"/> to get the total entries number./></param>
    public bool IsCollidingWith(Quantum.Core.FrameBase f, EntityRef entity, out int index) {
      // With a count of zero the buffer may be unallocated, so it is never dereferenced in that
      // case.
      if (_listCount > 0) {
        var ptr = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
        for (var i = 0; i < _listCount; ++i, ++ptr) {
          if (ptr->Entity.Raw == entity.Raw) {
            index = i;
            return true;
          }
        }
      }

      index = -1;
      return false;
    }

    /// <summary>
    /// Checks collision list if the collider for the given entity has collided with an static shape during the last prediction stage.
    /// </summary>
    /// <param name="f">A <see cref="FrameBase"/>.</param>
    /// <param name="mapGuid">The asset guid of the <see cref="Map"/> to collide with.</param>
    /// <param name="staticColliderId">The id of the collider in the <see cref="Map"/>.</param>
    /// <param name="index">The entry index (use <see cref="ListBufferPtr"/>+index to retrieve the list entry).
    /// Use <see cref="ListCount"/> to get the total entries number./></param>
    public bool IsCollidingWith(Quantum.Core.FrameBase f, AssetGuid mapGuid, int staticColliderId, out int index) {
      if (_listCount > 0u) {
        var ptr = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
        for (var i = 0; i < _listCount; ++i, ++ptr) {
          // Entity entries are skipped here: an entry only matches when it is static and both the
          // collider index and map guid agree.
          if (ptr->IsStatic && ptr->StaticColliderIndex == staticColliderId && ptr->MapGuid.Value == mapGuid.Value) {
            index = i;
            return true;
          }
        }
      }

      index = -1;
      return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal unsafe void SetEntryIsActive(Quantum.Core.FrameBase f, int entryIdx, bool isActive) {
      // The unsigned cast folds negative indices into the same check, e.g. -1 becomes 4294967295
      // and fails.
      if ((uint)entryIdx >= _listCount) {
        throw new IndexOutOfRangeException($"Index {entryIdx} is out of valid range: [0, {_listCount}).");
      }

      var collisionPtr = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
      collisionPtr[entryIdx].IsActive = isActive;
    }

  }

}
