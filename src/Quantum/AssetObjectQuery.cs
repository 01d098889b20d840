namespace Quantum {
  using System;

  public struct AssetObjectQuery : IDisposable {
    /// <summary>
    /// If null query will match either loaded or unloaded asset.
    /// If true, only loaded assets will be considered.
    /// If false, only unloaded assets will be considered.
    /// </summary>
    public Boolean? Loaded;

    /// <summary>
    /// Null is treated as a wildcard, any asset type will match.
    /// </summary>
    public Type Type;

    /// <summary>
    /// For internal use only. Do not use.
    /// </summary>
    public Int32 ResourceManagerStateValue;

    /// <summary>
    /// For internal use only. Do not use.
    /// </summary>
    public Object ResourceManagerStateObj;

    /// <summary>
    /// For internal use only. Do not use.
    /// </summary>
    internal readonly Boolean IsUsed => ResourceManagerStateObj != null || ResourceManagerStateValue != 0;

    public AssetObjectQuery(Type type = null, Boolean? loaded = null) {
      ResourceManagerStateValue = 0;
      ResourceManagerStateObj   = null;

      Loaded = loaded;
      Type   = type;
    }

    /// <summary>
    /// Allows constructing a query from a Type object.
    /// Query will match assets and loaded and unloaded state.
    /// </summary>
    public static implicit operator AssetObjectQuery(Type type) {
      return new AssetObjectQuery(type);
    }

    public Boolean IsMatch(AssetObjectState state) {
      // A null Loaded matches any state. Otherwise only the Loaded state counts as loaded, and
      // every other state counts as unloaded.
      return Loaded.HasValue == false || Loaded.Value == (state == AssetObjectState.Loaded);
    }

    public Boolean IsMatch(Type assetType) {
      // A null Type gives null here, not false, so a null Type acts as a wildcard and matches
      // every type.
      if (Type?.IsAssignableFrom(assetType) == false) {
        return false;
      }

      return true;
    }

    public Boolean IsMatch(AssetObject obj) {
      // When Type is set, a null obj does not match.
      if (Type?.IsInstanceOfType(obj) == false) {
        return false;
      }

      return true;
    }

    /// <summary>
    /// The fields are cleared before the state object is disposed, so the query already reads as
    /// unused even if that Dispose throws.
    /// </summary>
    public void Dispose() {
      var disposable = ResourceManagerStateObj as IDisposable;

      ResourceManagerStateObj   = null;
      ResourceManagerStateValue = 0;

      disposable?.Dispose();
    }
  }
}
