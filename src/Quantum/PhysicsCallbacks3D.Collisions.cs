namespace Quantum {
  using Quantum.Core;

  public unsafe partial struct PhysicsCallbacks3D {
    /// <summary>
    /// Records a contact with another entity, active in this frame, so the next callback pass sees
    /// it as known (no second enter) and the exit pass keeps it.
    /// </summary>
    internal void AddCollision(FrameBase f, EntityRef entity) {
      var info = EnsureListCapacity(f) + _listCount++;
      *info = default;
      info->Entity = entity;
      info->StaticColliderIndex = -1;
      info->IsActive = true;
    }

    /// <summary>
    /// Records a contact with a static collider of a map, active in this frame; a trigger collider
    /// is marked so its exit is reported as a trigger exit.
    /// </summary>
    internal void AddCollision(FrameBase f, AssetGuid mapGuid, int staticColliderIndex, bool isTrigger) {
      var info = EnsureListCapacity(f) + _listCount++;
      *info = default;
      info->MapGuid = mapGuid;
      info->StaticColliderIndex = staticColliderIndex;
      // Setting IsStaticTrigger to false would clear the static bit too, so only a trigger sets it.
      info->IsStatic = true;
      if (isTrigger) {
        info->IsStaticTrigger = true;
      }
      info->IsActive = true;
    }

    /// <summary>
    /// A component added as a copy of another entity's must not share its contact list, so the
    /// list starts empty.
    /// </summary>
    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
      var p = (PhysicsCallbacks3D*)component;
      p->_listBufferPtr = default;
      p->_listCount = 0;
      p->_listCapacity = 0;
      p->_frameNumber = f.Number;
    }

    internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
      var p = (PhysicsCallbacks3D*)component;
      if (p->_listBufferPtr.Offset != 0) {
        f.Heap.Free(p->_listBufferPtr);
        p->_listBufferPtr = default;
      }
      p->_listCount = 0;
      p->_listCapacity = 0;
    }

    /// <summary>
    /// Flags, counts and frame number, then the contact list as a heap block of its capacity.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (PhysicsCallbacks3D*)ptr;
      var flags = (int)p->Flags;
      serializer.Stream.Serialize(ref flags);
      p->Flags = (CallbackFlags)flags;
      serializer.Stream.Serialize(ref p->_listCount);
      serializer.Stream.Serialize(ref p->_listCapacity);
      serializer.Stream.Serialize(ref p->_frameNumber);
      Ptr.SerializePtrAndData(&p->_listBufferPtr, serializer, sizeof(PhysicsCommon.CollisionCallbackInfo) * (int)p->_listCapacity);
    }
  }
}
