namespace Quantum {
  using System;

  /// <summary>
  /// What a player brings into a session, read by the frame's systems through
  /// <see cref="Frame.GetPlayerData"/>. It travels between peers through the session's
  /// <see cref="IAssetSerializer"/>.
  /// </summary>
  [Serializable]
  public class RuntimePlayer : IRuntimePlayer {
    /// <summary>
    /// The player's current streak of won matches.
    /// </summary>
    public int winCount;
  }
}
