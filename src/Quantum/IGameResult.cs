namespace Quantum {
  /// <summary>
  /// Marks the result of a finished game, which <see cref="IAssetSerializer"/> transfers.
  /// </summary>
  public interface IGameResult {
  }
}
