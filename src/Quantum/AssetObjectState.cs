namespace Quantum {
  /// <summary>
  /// The load state of an asset in a resource manager.
  /// </summary>
  public enum AssetObjectState {
    NotFound,
    NotLoaded,
    Loading,
    Loaded,
    Disposing,
    Error,
  }
}
