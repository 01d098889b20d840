namespace Photon.Deterministic {
  /// <summary>
  /// Describes a player's input in a frame.
  /// </summary>
  [System.Flags]
  public enum DeterministicInputFlags : byte {
    /// <summary>The input may be repeated for following frames until a new one arrives.</summary>
    Repeatable = 1 << 0,
    /// <summary>No client controls this player slot.</summary>
    PlayerNotPresent = 1 << 1,
    /// <summary>The input was replaced by the server because the client's came too late.</summary>
    ReplacedByServer = 1 << 2,
  }
}
