namespace Quantum {
  public unsafe partial struct CharacterController2D {
    /// <summary>
    /// A character controller holds plain values only (its query ref is an index and a version), so
    /// it goes as its bytes.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
    }
  }
}
