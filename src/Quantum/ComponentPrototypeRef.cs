/*
 * Identifies one component prototype inside an entity prototype asset by the asset reference, the
 * inner asset index and the component type hash, packed into a fixed 16-byte layout. It converts
 * to and from EntityPrototypeRef by adding or dropping the component type, and resolves the type
 * hash to a runtime component index through ComponentTypeId.
 */
using System;
using System.Runtime.InteropServices;

namespace Quantum {
  /// <summary>
  /// An IdRef for a <see cref="PrototypeAttribute"/> within a given entity prototype
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct ComponentPrototypeRef : IEquatable<ComponentPrototypeRef> {
    /// <summary>
    /// The size of this structure in bytes.
    /// </summary>
    public const int SIZE = 16;

    /// <summary>
    /// The <see cref="EntityPrototypeRef"/> of the <see cref="ComponentPrototype"/> that this id refers to.
    /// </summary>
    [FieldOffset(offset: 0)]
    public AssetRef Asset;
    
    /// <summary>
    /// The runtime index of the prototype inner-asset for the given type.
    /// </summary>
    [FieldOffset(offset: 8)]
    public int InnerAssetId;

    /// <summary>
    /// Occupies bytes 12 to 15, after the asset reference at offset 0 and the inner index at offset
    /// 8, which fills SIZE exactly.
    /// </summary>
    [FieldOffset(offset: 12)]
    public ComponentTypeRef ComponentType;

    [Obsolete]
    [LastSupportedVersion("3.0")]
    public AssetGuid AssetId { get => Asset.Id; set => Asset.Id = value; }

    /// <summary>
    /// The id that represents an empty/uninitialized prototype id.
    /// </summary>
    [Obsolete] 
    [LastSupportedVersion("3.0")]
    public static ComponentPrototypeRef Invalid => default;

    /// <summary>
    /// Valid only when both the asset id and the component type hash are set; InnerAssetId is not
    /// checked, so zero is allowed.
    /// </summary>
    public bool IsValid => Asset.Id.IsValid && ComponentType.IsValid;

    /// <summary>
    /// Drops the component type and keeps only the two fields that name the entity prototype.
    /// </summary>
    public EntityPrototypeRef EntityPrototypeRef => new EntityPrototypeRef() { 
      Asset = Asset, 
      InnerAssetId = InnerAssetId, 
    };

    /// <summary>
    /// Maps the stored name hash to the runtime component index on each access; nothing is cached.
    /// </summary>
    public int ComponentTypeIndex => ComponentTypeId.GetComponentIndex(ComponentType);

    public static bool operator ==(ComponentPrototypeRef a, ComponentPrototypeRef b) => a.Equals(b);
    public static bool operator !=(ComponentPrototypeRef a, ComponentPrototypeRef b) => !a.Equals(b);

    public bool Equals(ComponentPrototypeRef other) {
      // All three fields must match, and GetHashCode combines the same three fields, so equal refs
      // give equal hashes.
      return Asset == other.Asset && InnerAssetId == other.InnerAssetId && ComponentType == other.ComponentType;
    }

    public override bool Equals(object obj) {
      return obj is ComponentPrototypeRef && base.Equals(obj);
    }

    public override int GetHashCode() {
      return HashCodeUtils.CombineHashCodes(
        HashCodeUtils.CombineHashCodes(Asset.GetHashCode(), InnerAssetId),
        ComponentType.GetHashCode()
      );
    }

    public override string ToString() {
      return $"[{nameof(ComponentPrototypeRef)} {nameof(Asset)}: {Asset}, {nameof(InnerAssetId)}: {InnerAssetId}, {nameof(ComponentType)}: {ComponentType}]";
    }

    /// <summary>
    /// Works the other way from ComponentTypeIndex, turning a runtime type index back into a stored
    /// type hash.
    /// </summary>
    public static ComponentPrototypeRef FromEntityPrototypeRefAndTypeIndex(EntityPrototypeRef prototypeRef, int typeIndex) {
      return new ComponentPrototypeRef() { 
        Asset = prototypeRef.Asset,
        ComponentType = ComponentTypeId.GetComponentTypeRef(typeIndex),
        InnerAssetId = prototypeRef.InnerAssetId,
      };
    }

    public static ComponentPrototypeRef FromEntityPrototypeRefAndType(EntityPrototypeRef prototypeRef, ComponentTypeRef type) {
      return new ComponentPrototypeRef() {
        Asset = prototypeRef.Asset,
        ComponentType = type,
        InnerAssetId = prototypeRef.InnerAssetId,
      };
    }

    public static ComponentPrototypeRef FromEntityPrototypeRefAndType(EntityPrototypeRef prototypeRef, Type type) {
      return FromEntityPrototypeRefAndType(prototypeRef, ComponentTypeRef.FromType(type));
    }
  }
}
