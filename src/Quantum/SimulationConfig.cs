namespace Quantum {
  using System;

  /// <summary>
  /// The engine settings a game's frames are made with: its physics (layers and their collision
  /// matrix, gravity, solver) and navigation configs.
  /// </summary>
  [Serializable]
  public class SimulationConfig : AssetObject {
    public PhysicsCommon.Config Physics = new PhysicsCommon.Config();
    public Navigation.Config Navigation = new Navigation.Config();
  }
}
