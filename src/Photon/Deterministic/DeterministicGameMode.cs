namespace Photon.Deterministic {
  /// <summary>
  /// Local runs the session on this machine alone; Multiplayer runs it online with other players.
  /// </summary>
  public enum DeterministicGameMode {
    Local,
    Multiplayer,
  }
}
