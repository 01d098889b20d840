namespace Quantum {
  public unsafe partial struct PhysicsBody3D {
    /// <summary>
    /// A body holds plain values only, so it goes as its bytes.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
    }
  }
}
