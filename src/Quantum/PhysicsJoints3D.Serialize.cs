namespace Quantum {
  using Quantum.Physics3D;

  public unsafe partial struct PhysicsJoints3D {
    /// <summary>
    /// Count and capacity, then the joints as a heap block of the capacity.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (PhysicsJoints3D*)ptr;
      int count = p->_count, capacity = p->_capacity;
      serializer.Stream.Serialize(ref count);
      serializer.Stream.Serialize(ref capacity);
      p->_count = (ushort)count;
      p->_capacity = (ushort)capacity;
      Ptr.SerializePtrAndData(&p->_jointsBuffer, serializer, sizeof(Joint3D) * capacity);
    }
  }
}
