/*
 * Asset type with no data of its own. Beyond what AssetObject provides (identifier, guid, path and
 * lifecycle hooks), it adds only obsolete accessors that return the instance itself and obsolete
 * Create wrappers over AssetObject.Create.
 */
namespace Quantum {
  using System;

  [Serializable]
  [Migration.IgnoreInAssetObjectCheck]
  public class EntityView : AssetObject {
    [Obsolete("No longer needed, access asset properties directly.")]
    public new EntityView Settings => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public EntityView AssetObjectT => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public EntityView GetUnityAsset() {
      return this;
    }

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static EntityView Create() {
      return AssetObject.Create<EntityView>();
    }

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static EntityView Create(Action<EntityView> initializer) {
      return AssetObject.Create<EntityView>(initializer);
    }
  }
}
