namespace Quantum {
  public unsafe partial struct PhysicsCollider2D {
    /// <summary>
    /// The collider goes as its bytes; a compound shape's parts live on the frame heap and go
    /// through the serializer, which resolves the pointer to them.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var collider = (PhysicsCollider2D*)ptr;
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
      if (collider->Shape._type == Shape2DType.Compound) {
        Ptr.SerializePtrAndData(&collider->Shape.Compound._shapesBuffer, serializer, Shape2D.SIZE * collider->Shape.Compound._capacity);
      }
    }
  }
}
