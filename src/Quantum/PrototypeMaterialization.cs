/*
 * Holds what a prototype materialization step needs: the target entity, its prototype ref, the
 * component type id, optional map entities and user data. It also supplies static helpers that
 * materializing code calls to fit values into fixed-size storage and to resolve entity links. Each
 * helper takes the context by in reference and reads its EntityPrototypeRef only to tag log
 * messages. On bad input a helper logs and carries on instead of throwing, and FindMapEntity goes
 * through TryGetEntityRef, so MapEntities decides how a MapEntityId is resolved.
 */
using System;
using System.Runtime.CompilerServices;
#pragma warning disable 649

namespace Quantum {
  public readonly struct PrototypeMaterializationContext {
    public readonly EntityRef Entity;
    public readonly EntityPrototypeRef EntityPrototypeRef;
    public readonly int ComponentTypeId;
    public readonly ComponentPrototypeSet ComponentPrototypeSet;
    /// <summary>
    /// Indexed by MapEntityId.SceneIndex; when null, TryGetEntityRef resolves only index 0, to
    /// Entity.
    /// </summary>
    public readonly EntityRef[] MapEntities;
    public readonly object UserData;

    public PrototypeMaterializationContext(EntityRef entity, EntityPrototypeRef prototypeRef, ComponentPrototypeSet set, int componentTypeId, EntityRef[] mapEntities = null, object userData = null) {
      Entity = entity;
      EntityPrototypeRef = prototypeRef;
      ComponentPrototypeSet = set;
      ComponentTypeId = componentTypeId;
      MapEntities = mapEntities;
      UserData = userData;
    }

    /// <summary>
    /// Gets the component source.
    /// </summary>
    [Obsolete("Use EntityPrototypeContainer instead.")]
    public ComponentPrototypeSet EntityPrototypeContainer {
      get { return ComponentPrototypeSet; }
    }

    /// <summary>
    /// Gets the component prototype ref.
    /// </summary>
    public ComponentPrototypeRef ComponentPrototypeRef {
      // Inside this struct the field named ComponentTypeId hides the type of the same name, so the
      // type is reached through its full Quantum name to look up the type ref.
      get { return new ComponentPrototypeRef { Asset = EntityPrototypeRef.Asset, InnerAssetId = EntityPrototypeRef.InnerAssetId, ComponentType = Quantum.ComponentTypeId.GetComponentTypeRef(ComponentTypeId) }; }
    }

    // Obsolete

    /// <summary>
    /// Gets the component type id.
    /// </summary>
    [Obsolete("Use ComponentTypeId instead.")]
    public int ComponentTypeIndex {
      get { return ComponentTypeId; }
    }
    
    /// <summary>
    /// Get an entity reference from the map entity id.
    /// The id must be relative to the root entity. The maps entity provider has already been resolved.
    /// </summary>
    /// <param name="id">A valid entity id.</param>
    /// <param name="entityRef">Resulting entity reference.</param>
    /// <returns>True if the id could be resolved to an actual entity; otherwise false.</returns>
    public bool TryGetEntityRef(MapEntityId id, out EntityRef entityRef) {
      // With three map entities, index 2 returns MapEntities[2] while 3 or -1 fail; with none,
      // index 0 returns Entity and any other index fails.
      int index = id.SceneIndex;
      if (MapEntities == null) {
        if (index != 0) {
          entityRef = default;
          return false;
        }
        
        entityRef = Entity;
      } else {
        if (index < 0 || index >= MapEntities.Length) {
          entityRef = default;
          return false;
        }
        
        entityRef = MapEntities[index];
      }

      // An in-range slot, or Entity itself, still counts as not found when the ref it holds is
      // invalid.
      return entityRef.IsValid;
    }
  }

  /// <summary>
  /// Problems are logged through null-conditional calls, so nothing is written when the matching
  /// stream is not set.
  /// </summary>
  public static class PrototypeValidator {

    public static int CheckLength(Array array, int expectedLength, in PrototypeMaterializationContext context) 
    {
      // Null counts as length 0, and the result is the smaller length: 5 items against an expected
      // 3 gives 3, and 2 against 3 gives 2, both with a warning.
      var length = array?.Length ?? 0;
      var materializedLength = length > expectedLength ? expectedLength : length;
      if (length != expectedLength) {
        InternalLogStreams.LogWarn?.Log($"Length mismatch: {length} (expected: {expectedLength}), using: {materializedLength} ({context.EntityPrototypeRef})");
      }
      return materializedLength;
    }

    public static void ComponentOverwritten(EntityRef entity, ComponentPrototype componentPrototype, in PrototypeMaterializationContext context) {
      InternalLogStreams.LogError?.Log($"Entity {entity} already had a component that {componentPrototype?.GetType()} materialized, data was overwritten ({context.EntityPrototypeRef})");
    }

    public static void UnknownUnionField(String field, in PrototypeMaterializationContext context) {
      InternalLogStreams.LogError?.Log($"Unknown union field: {field}, union not materialized ({context.EntityPrototypeRef})");
    }

    public static void FindMapEntity(MapEntityId link, in PrototypeMaterializationContext context, out EntityRef result) {
      // An invalid link yields default without logging; only a valid link that fails to resolve is
      // logged, with result left as TryGetEntityRef set it.
      if (!link.IsValid) {
        result = default;
        return;
      }

      if (!context.TryGetEntityRef(link, out result)) {
        InternalLogStreams.LogError?.Log($"Map entity not found: {link} ({context.EntityPrototypeRef})");
      }
    }

    // Dictionaries

    public static void AddToDictionary<K,V>(Quantum.Collections.QDictionary<K,V> dict, K key, V value, in PrototypeMaterializationContext context) 
      where K : unmanaged, System.IEquatable<K> where V : unmanaged {
      // A false TryAdd is reported as a duplicate key rather than thrown; the enum dictionary
      // overload below does the same.
      if (!dict.TryAdd(key, value)) {
        InternalLogStreams.LogError?.Log($"Key already added: {key} ({context.EntityPrototypeRef})");
      }
    }

    public static void AddToDictionary<K,V>(Quantum.Collections.QEnumDictionary<K,V> dict, K key, V value, in PrototypeMaterializationContext context) 
      where K : unmanaged, System.Enum where V : unmanaged {
      if (!dict.TryAdd(key, value)) {
        InternalLogStreams.LogError?.Log($"Key already added: {key} ({context.EntityPrototypeRef})");
      }
    }

    // Strings

    public static void AssignQStringUtf8<T>(string str, int maxByteLength, in PrototypeMaterializationContext context, out T qstr) where T: unmanaged, IQStringUtf8 {
      // A null string counts as 0 characters. When fewer characters fit into maxByteLength than
      // the string has, an error is logged, and the fitted count is passed on so construction
      // keeps only that many.
      var strLength = str?.Length ?? 0;
      var maxCharacterCount = QStringUtf8.GetFittingCharacterCount(str, maxByteLength);

      if (maxCharacterCount < strLength) {
        InternalLogStreams.LogError?.Log($"UTF-8 string max size of {maxByteLength} B exceeded. String will be trimmed. ({context.EntityPrototypeRef})");
      }
      QStringUtf8.ConstructNoByteCountCheck(str, maxCharacterCount, maxByteLength, out qstr);
    }

    public static void AssignQString<T>(string str, int maxByteLength, in PrototypeMaterializationContext context, out T qstr) where T: unmanaged, IQString {
      var strLength = str?.Length ?? 0;
      // Same fitting and logging as the UTF-8 version, using QString's own character count.
      var maxCharacterCount = QString.GetFittingCharacterCount(str, maxByteLength);

      if (maxCharacterCount < strLength) {
        InternalLogStreams.LogError?.Log($"UTF-8 string max size of {maxByteLength} B exceeded. String will be trimmed. ({context.EntityPrototypeRef})");
      }
      QString.ConstructNoByteCountCheck(str, maxCharacterCount, maxByteLength, out qstr);
    }

    // References

    public static ComponentPrototypeRef ConvertTypedPrototypeReference<T>(ComponentPrototypeRef prototypeRef, in PrototypeMaterializationContext context) where T : unmanaged, IComponent {
      ComponentPrototypeRef castedPrototypeRef = prototypeRef;
      return castedPrototypeRef;
    }
  }
}
