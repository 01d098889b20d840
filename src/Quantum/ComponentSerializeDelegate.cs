namespace Quantum {
  /// <summary>
  /// Writes or reads (as the serializer says) the component data at <paramref name="ptr"/>.
  /// </summary>
  public unsafe delegate void ComponentSerializeDelegate(void* ptr, FrameSerializer serializer);
}
