namespace Quantum {
  /// <summary>
  /// Marks the game's per-player settings, which <see cref="IAssetSerializer"/> transfers.
  /// </summary>
  public interface IRuntimePlayer {
  }
}
