/*
 * Pairs an asset path with its guid; a null or empty path counts as no path.
 */
namespace Quantum {
  using System;

  [Serializable]
  public struct AssetObjectIdentifier {
    public string Path;
    public AssetGuid Guid;

    public readonly bool HasPath => !string.IsNullOrEmpty(Path);

    public override readonly string ToString() {
      return $"{Path} {Guid}";
    }
  }
}
