namespace Quantum {
  /// <summary>
  /// How the values of two materials in contact are combined.
  /// </summary>
  public enum PhysicsCombineFunction : byte {
    Max,
    Min,
    Average,
    Multiply,
  }
}
