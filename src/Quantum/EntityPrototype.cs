/*
 * Asset wrapping a set of component prototypes, which the inspector draws inline and hides when a
 * Parent member equals 0. Loaded initializes the container after the asset has been added to the
 * resource manager.
 */
namespace Quantum {
  using System;
  using Photon.Deterministic;

  [Migration.IgnoreInAssetObjectCheck]
  [Serializable]
  public class EntityPrototype : AssetObject {
    /// <summary>
    /// ErrorOnConditionMemberNotFound = false means no error is raised when the type has no Parent
    /// member for the condition to read.
    /// </summary>
    [DrawInline]
    [DrawIf("Parent", 0, CompareOperator.Equal, mode: DrawIfMode.Hide, ErrorOnConditionMemberNotFound = false)]
    public ComponentPrototypeSet Container;

    [Obsolete("No longer needed, access asset properties directly.")]
    public new EntityPrototype Settings => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public EntityPrototype AssetObjectT => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public EntityPrototype GetUnityAsset() {
      return this;
    }

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static EntityPrototype Create() {
      return AssetObject.Create<EntityPrototype>();
    }

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static EntityPrototype Create(Action<EntityPrototype> initializer) {
      return AssetObject.Create<EntityPrototype>(initializer);
    }

    /// <summary>
    /// Touches only its own container, in keeping with the base rule that Loaded must not rely on
    /// other assets being loaded yet.
    /// </summary>
    public override void Loaded(IResourceManager resourceManager, Native.Allocator allocator) {
      Container.Initialize();
    }
  }
}
