namespace Photon.Deterministic {
  /// <summary>
  /// Serialize streams state value by value in a portable layout; Blit copies raw memory and is
  /// only meant for the same build on the same platform.
  /// </summary>
  public enum DeterministicFrameSerializeMode {
    Serialize,
    Blit,
  }
}
