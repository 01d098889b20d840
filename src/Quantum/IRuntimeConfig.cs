namespace Quantum {
  /// <summary>
  /// Marks the game's session settings, which <see cref="IAssetSerializer"/> transfers.
  /// </summary>
  public interface IRuntimeConfig {
  }
}
