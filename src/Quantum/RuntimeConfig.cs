namespace Quantum {
  using System;

  /// <summary>
  /// The settings a session starts with, the same for every player: the engine settings its frames
  /// are made with, the map the frame loads and the game's tuning assets the systems read. It travels between peers through the session's
  /// <see cref="IAssetSerializer"/>.
  /// </summary>
  [Serializable]
  public class RuntimeConfig : IRuntimeConfig {
    public AssetRef<SimulationConfig> SimulationConfig;
    public AssetRef<Map> Map;
    public AssetRef<GameConfig> gameConfig;
    public AssetRef<PlayerConfig> playerConfig;
  }
}
