namespace Quantum {
  public unsafe partial struct PhysicsCollider3D {
    /// <summary>
    /// The collider's bytes; a compound shape's children follow as a heap block, each child
    /// serialized the same way.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE - Shape3D.SIZE);
      SerializeShape(&((PhysicsCollider3D*)ptr)->Shape, serializer);
    }

    static void SerializeShape(Shape3D* shape, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)shape, Shape3D.SIZE);
      if (shape->_type != Shape3DType.Compound) {
        return;
      }
      ref var compound = ref shape->Compound;
      if (serializer.PointerSerialize(&shape->Compound._shapesBuffer, out var key)) {
        var children = (Shape3D*)serializer.PointerResolve(key, Shape3D.SIZE * compound._capacity);
        for (int i = 0; i < compound._count; i++) {
          SerializeShape(children + i, serializer);
        }
      }
    }
  }
}
