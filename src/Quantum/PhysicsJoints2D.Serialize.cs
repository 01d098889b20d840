namespace Quantum {
  using Physics2D;

  public unsafe partial struct PhysicsJoints2D {
    /// <summary>
    /// The joints buffer on the frame heap goes through the serializer, then count and capacity.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var joints = (PhysicsJoints2D*)ptr;
      serializer.Stream.SerializeBuffer((byte*)&joints->_count, sizeof(ushort) * 2);
      Ptr.SerializePtrAndData(&joints->_jointsBuffer, serializer, Joint.SIZE * joints->_capacity);
    }
  }
}
