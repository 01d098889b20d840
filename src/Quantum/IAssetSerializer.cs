namespace Quantum {
  using System.IO;

  /// <summary>
  /// Turns runtime configs, players, game results and assets into bytes and back.
  /// </summary>
  public interface IAssetSerializer {
    void SerializeConfig(Stream stream, IRuntimeConfig config);
    IRuntimeConfig DeserializeConfig(Stream stream);
    void SerializePlayer(Stream stream, IRuntimePlayer player);
    IRuntimePlayer DeserializePlayer(Stream stream);
    void SerializeResult(Stream stream, IGameResult result);
    IGameResult DeserializeResult(Stream stream);
    void SerializeAssets(Stream stream, AssetObject[] assets);
    AssetObject[] DeserializeAssets(Stream stream);
  }
}
