namespace Quantum {
  using System;
  using Quantum.Profiling;

  /// <summary>
  /// Raised by a resource manager when the asset with the given guid is being disposed.
  /// </summary>
  public delegate void AssetObjectDisposingDelegate(AssetGuid guid);

  /// <summary>
  /// A database of assets: finds, loads and disposes assets by guid and resolves paths to guids.
  /// </summary>
  public interface IResourceManager {
    /// <summary>
    /// Returns the asset with the given guid, loading it first if needed; null when unknown.
    /// </summary>
    AssetObject GetAsset(AssetGuid guid);
    /// <summary>
    /// Starts loading the asset; true if the guid is known here.
    /// </summary>
    bool LoadAssetAsync(AssetGuid guid);
    /// <summary>
    /// Unloads the asset; true if the guid is known here.
    /// </summary>
    bool DisposeAsset(AssetGuid guid);
    /// <summary>
    /// The guid of the asset with the given path, or the invalid guid.
    /// </summary>
    AssetGuid GetAssetGuid(string path);
    Type GetAssetType(AssetGuid guid);
    /// <summary>
    /// Advances the query to the next matching asset. The query keeps the position between calls.
    /// </summary>
    bool FindNextAssetGuid(ref AssetObjectQuery query, out AssetGuid guid);
    event AssetObjectDisposingDelegate AssetObjectDisposing;
    /// <summary>
    /// Pumps pending work such as deferred disposals.
    /// </summary>
    void Update(bool waitForPendingCatalogOperations = false, in Profiler profiler = default);
  }
}
