/*
 * Bundles three string settings and an untyped serializer object into one value.
 */
namespace Photon.Deterministic;
using Quantum;

public struct DeterministicSessionRunnerInitArguments {
  public string LutPath;
  public string AssetDBPath;
  public string EmbeddedAssetDBName;
  
  public object AssetSerializer;
}
