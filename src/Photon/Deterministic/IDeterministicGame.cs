namespace Photon.Deterministic {
  /// <summary>
  /// The game a session runs; events and callbacks carry it to their handlers.
  /// </summary>
  public interface IDeterministicGame {
  }
}
