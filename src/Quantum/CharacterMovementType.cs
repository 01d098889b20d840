namespace Quantum {
  /// <summary>
  /// What a character controller's contact scan found: no ground, ground to walk on (moving or
  /// not), or a slope too steep to stand on.
  /// </summary>
  public enum CharacterMovementType {
    None,
    FreeFall,
    Horizontal,
    SlopeFall,
  }
}
