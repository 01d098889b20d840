namespace Quantum {
  using System.Runtime.CompilerServices;

  /// <summary>
  /// Null checks callable on an asset reference.
  /// </summary>
  public static class AssetObjectExtensions {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNull(this AssetObject asset) => AssetObjectUtils.IsNull(asset);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNotNull(this AssetObject asset) => AssetObjectUtils.IsNotNull(asset);
  }
}
