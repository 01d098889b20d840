namespace Quantum {
  public unsafe partial struct PhysicsCallbacks2D {
    /// <summary>
    /// Flags, then the list of current contacts (on the frame heap, through the serializer), then
    /// its count, capacity and frame.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var callbacks = (PhysicsCallbacks2D*)ptr;
      serializer.Stream.SerializeBuffer((byte*)&callbacks->Flags, sizeof(CallbackFlags));
      serializer.Stream.SerializeBuffer((byte*)&callbacks->_listCount, sizeof(uint) * 2 + sizeof(int));
      Ptr.SerializePtrAndData(&callbacks->_listBufferPtr, serializer, PhysicsCommon.CollisionCallbackInfo.SIZE * (int)callbacks->_listCapacity);
    }

    /// <summary>
    /// A component set from a copy starts with an empty list of its own.
    /// </summary>
    internal static void OnAdded(Quantum.Core.FrameBase f, EntityRef entity, void* component) {
      var callbacks = (PhysicsCallbacks2D*)component;
      callbacks->_listBufferPtr = default;
      callbacks->_listCount = 0;
      callbacks->_listCapacity = 0;
    }

    internal static void OnRemoved(Quantum.Core.FrameBase f, EntityRef entity, void* component) {
      var callbacks = (PhysicsCallbacks2D*)component;
      if (callbacks->_listBufferPtr.Offset != 0) {
        f.Heap.Free(callbacks->_listBufferPtr);
      }
      callbacks->_listBufferPtr = default;
      callbacks->_listCount = 0;
      callbacks->_listCapacity = 0;
    }

    /// <summary>
    /// Records a contact with an entity, active in this step.
    /// </summary>
    internal void AddCollision(Quantum.Core.FrameBase f, EntityRef entity) {
      var info = EnsureListCapacity(f) + _listCount++;
      *info = default;
      info->Entity = entity;
      info->IsActive = true;
    }

    /// <summary>
    /// Records a contact with a static collider of a map, active in this step.
    /// </summary>
    internal void AddCollision(Quantum.Core.FrameBase f, AssetGuid mapGuid, int staticColliderIndex, bool isTrigger) {
      var info = EnsureListCapacity(f) + _listCount++;
      *info = default;
      info->MapGuid = mapGuid;
      info->StaticColliderIndex = staticColliderIndex;
      info->IsStaticTrigger = isTrigger;
      info->IsStatic = true;
      info->IsActive = true;
    }
  }
}
