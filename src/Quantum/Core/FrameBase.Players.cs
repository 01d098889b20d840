using Photon.Deterministic;

namespace Quantum.Core {
  public unsafe abstract partial class FrameBase {
    /// <summary>
    /// The input flags the player's input carries in this frame (for example whether the player is
    /// present).
    /// </summary>
    public DeterministicInputFlags GetPlayerInputFlags(PlayerRef player) {
      return GetRawInputFlags(player);
    }
  }
}
