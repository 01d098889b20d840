namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;

  /// <summary>
  /// Base of every loadable asset. Its guid and path live in the Identifier struct field.
  /// </summary>
  [Serializable]
  public abstract class AssetObject : ILogSource {
    [ReadOnly]
    public AssetObjectIdentifier Identifier;

    /// <summary>
    /// Get the current Asset guid from <see cref="Identifier"/>.
    /// </summary>
    public AssetGuid Guid {
      // Identifier is a field, not a property, so these setters change this asset's own copy in
      // place.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return Identifier.Guid; }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set { Identifier.Guid = value; }
    }

    /// <summary>
    /// Get the current Asset path from <see cref="Identifier"/>.
    /// </summary>
    public string Path {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return Identifier.Path; }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set { Identifier.Path = value; }
    }

    /// <summary>
    /// The method is called after the asset has been loaded from a DB file and added to the active <see cref="ResourceManager"/>.
    /// Use it to validate data but do not refer to any other asset as those might not be loaded yet.
    /// Use <see cref="Loaded(IResourceManager,Allocator)"/> to preprocess stuff that is relying on other assets being loaded first,
    /// for example (pre)generating data that uses other asset references.
    /// </summary>
    /// <param name="resourceManager">Managed reference to the resource manager (unsafe).</param>
    /// <param name="allocator">Allocator that was used to de-serialize the assets from DB file.</param>
    public virtual void Loaded(IResourceManager resourceManager, Native.Allocator allocator) {
    }

    /// <summary>
    /// Is called when the asset is disposed.
    /// </summary>
    /// <param name="resourceManager"></param>
    /// <param name="allocator"></param>
    public virtual void Disposed(IResourceManager resourceManager, Native.Allocator allocator) {
    }

    /// <summary>
    /// A null path and an empty path both count as having no path.
    /// </summary>
    internal bool HasPath {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return string.IsNullOrEmpty(Path) == false; }
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    protected AssetObject() {
    }

    /// <summary>
    /// Create and return a new instance of <see cref="AssetObject"/>.
    /// </summary>
    public static T Create<T>() where T : AssetObject {
      // T needs a public parameterless constructor, otherwise Activator throws.
      return Activator.CreateInstance<T>();
    }

    /// <summary>
    /// Create and return a new instance of <see cref="AssetObject"/>.
    /// </summary>
    public static AssetObject Create(Type t) {
      // A type that does not derive from AssetObject makes the cast throw InvalidCastException.
      return (AssetObject)Activator.CreateInstance(t);
    }

    /// <summary>
    /// Create and return a new instance of <see cref="AssetObject"/> of given type
    /// and initialize it.
    /// </summary>
    public static T Create<T>(Action<T> init) where T : AssetObject {
      var asset = Create<T>();
      // If init is null, the asset is returned with its field defaults only.
      init?.Invoke(asset);
      return asset;
    }
    
    /// <summary>
    /// Called when the asset is created via the <code>Reset</code> menu in the Unity inspector.
    /// </summary>
    public virtual void Reset() {
    }

    /// <summary>
    /// This value is obsolete, derive from <see cref="AssetObject"/> directly.
    /// </summary>
    [Obsolete]
    public AssetObject Settings => this;
  }
}
