namespace Quantum.Core {
  using Photon.Deterministic;

  /// <summary>
  /// Core system that follows which players' clients send input (their raw input is not flagged
  /// PlayerNotPresent): it keeps the frame's PlayerConnectedCount and raises OnPlayerDisconnected
  /// when a connected player's client stops.
  /// </summary>
  public unsafe class PlayerConnectedSystem : SystemMainThread {
    public override void Update(Frame f) {
      var g = f.Global;
      for (int i = 0; i < f.PlayerCount; ++i) {
        var bit = 1 << i;
        var connected = (f.GetRawInputFlags(i) & DeterministicInputFlags.PlayerNotPresent) == 0;
        if (connected == ((g->PlayerConnectedMask & bit) != 0)) {
          continue;
        }
        if (connected) {
          g->PlayerConnectedMask |= bit;
          g->PlayerConnectedCount++;
        } else {
          g->PlayerConnectedMask &= ~bit;
          g->PlayerConnectedCount--;
          f.Signals.OnPlayerDisconnected(i);
        }
      }
    }
  }
}
