namespace Quantum {
  public unsafe partial struct CharacterController3D {
    /// <summary>
    /// The controller holds plain values only, so it goes as its bytes.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
    }
  }
}
