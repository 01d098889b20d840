using System.Collections.Generic;

namespace Quantum {
  /// <summary>
  /// Not in use, anymore.
  /// </summary>
  [System.Obsolete("Use ResourceManager instead")]
  public readonly ref struct AssetDB {
    /// <summary>
    /// Not in use, anymore.
    /// </summary>
    public readonly IResourceManager ResourceManager;
    /// <summary>
    /// Not in use, anymore.
    /// </summary>
    public AssetDB(IResourceManager manager) {
      ResourceManager = manager;
    }
    
    /// <summary>
    /// Use <see cref="IResourceManager.GetAsset(Quantum.AssetGuid)"/> instead.
    /// </summary>
    [System.Obsolete("Use ResourceManager.GetAsset instead")]
    public AssetObject FindAsset(AssetGuid guid) {
      // Invalid and dynamic ids are rejected here before the manager is queried, so both return
      // null.
      if (!guid.IsValid || guid.IsDynamic) {
        return null;
      }

      return ResourceManager.GetAsset(guid);
    }
    
    /// <summary>
    /// Use <see cref="IResourceManagerExtensions.GetAsset{T}(T,System.String,bool)"/> instead.
    /// </summary>
    [System.Obsolete("Use ResourceManager.GetAsset instead")]
    public AssetObject FindAsset(string path) {
      return ResourceManager.GetAsset(path);
    }
    
    /// <summary>
    /// Use <see cref="IResourceManager.LoadAssetAsync(Quantum.AssetGuid)"/> instead.
    /// </summary>
    [System.Obsolete("Use ResourceManager.LoadAssetAsync instead")]
    public bool LoadAsset(AssetGuid guid) {
      // Short-circuits, so the manager is never asked to load an invalid or dynamic id, and false
      // is returned for those.
      return guid.IsValid &&
             !guid.IsDynamic &&
             ResourceManager.LoadAssetAsync(guid);
    }
    
    /// <summary>
    /// Use <see cref="IResourceManager.DisposeAsset(Quantum.AssetGuid)"/> instead.
    /// </summary>
    [System.Obsolete("Use ResourceManager.DisposeAsset instead")]
    public bool DisposeAsset(AssetGuid guid) {
      // Same guard as LoadAsset: invalid or dynamic ids return false without reaching the manager.
      return guid.IsValid &&
             !guid.IsDynamic &&
             ResourceManager.DisposeAsset(guid);
    }
    
    /// <summary>
    /// Use <see cref="IResourceManager.DisposeAsset(System.String,bool)"/> instead.
    /// </summary>
    [System.Obsolete("Use ResourceManager.DisposeAsset instead")]
    public bool DisposeAsset(string path) {
      // The path overload has no such guard and passes straight through to the manager.
      return ResourceManager.DisposeAsset(path);
    }
    
    /// <summary>
    /// Use <see cref="IResourceManager.GetAllLoadedAssets()"/> instead.
    /// </summary>
    [System.Obsolete("Use ResourceManager.GetAllLoadedAssets instead")]
    public IEnumerable<AssetObject> LoadedAssets => ResourceManager.GetAllLoadedAssets();
  }
}
