namespace Quantum
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Core;
  using static Quantum.EntityRef;

  internal static class EntityFlagsExt
  {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool IsSet(this EntityFlags self, EntityFlags flag)
    {
      // True only when every bit of flag is set, not just any.
      return ((self & flag) == flag);
    }
  }

  /// <summary>
  /// Fixed 16-byte layout: Asset at 0, InnerAssetId at 8, and padding at 12 to fill out SIZE.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct EntityPrototypeRef : IEquatable<EntityPrototypeRef>
  {
    [FieldOffset(0)]
    public AssetRef Asset;

    [Obsolete]
    [LastSupportedVersion("3.0")]
    public AssetGuid AssetId
    {
      get
      {
        return Asset.Id;
      }
      set
      {
        Asset.Id = value;
      }
    }

    [FieldOffset(8)]
    public int InnerAssetId;

    /// <summary>
    /// Not part of the typed Equals or the hash.
    /// </summary>
    [FieldOffset(12)]
    private int _padding;

    public const int SIZE = 16;

    /// <summary>
    /// Returns a invalid EntityPrototypeRef.
    /// </summary>
    public static EntityPrototypeRef Invalid => default;
    /// <summary>
    /// Returns true if this EntityPrototypeRef points to a valid prototype.
    /// </summary>
    public readonly bool IsValid => Asset.Id.IsValid;

    /// <summary>
    /// Equality operator.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public static bool operator ==(EntityPrototypeRef a, EntityPrototypeRef b)
    {
      return a.Equals(b);
    }

    /// <summary>
    /// Inequality operator.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public static bool operator !=(EntityPrototypeRef a, EntityPrototypeRef b)
    {
      return !a.Equals(b);
    }

    /// <summary>
    /// Returns true if equals to another EntityPrototypeRef.
    /// </summary>
    public readonly bool Equals(EntityPrototypeRef other)
    {
      return Asset == other.Asset && InnerAssetId == other.InnerAssetId;
    }

    /// <summary>
    /// Returns true if equals an object.
    /// </summary>
    public override readonly bool Equals(object obj)
    {
      return obj is EntityPrototypeRef && base.Equals(obj);
    }

    /// <summary>
    /// Returns the hash code.
    /// </summary>
    public override readonly int GetHashCode()
    {
      return HashCodeUtils.CombineHashCodes(Asset.GetHashCode(), InnerAssetId);
    }

    /// <summary>
    /// Returns a this object as a readable string.
    /// </summary>
    public override readonly string ToString()
    {
      return $"[{nameof(EntityPrototypeRef)} {nameof(Asset)}: {Asset}, {nameof(InnerAssetId)}: {InnerAssetId}]";
    }
    
    /// <summary>
    /// Create a <see cref="EntityPrototypeRef"/> from a <see cref="EntityPrototype"/> asset ref.
    /// </summary>
    /// <param name="prototype"></param>
    /// <returns></returns>
    public static EntityPrototypeRef FromPrototypeAsset(EntityPrototype prototype)
    {
      // InnerAssetId -1 marks a standalone prototype asset. Prototypes inside a map use their
      // internal id instead.
      return new EntityPrototypeRef { Asset = new AssetRef() { Id = prototype.Guid }, InnerAssetId = -1 };
    }
    
    /// <summary>
    /// Create a <see cref="EntityPrototypeRef"/> from a <see cref="EntityPrototype"/> asset ref.
    /// </summary>
    /// <param name="prototype"></param>
    /// <returns></returns>
    public static EntityPrototypeRef FromPrototypeAsset(AssetRef<EntityPrototype> prototype)
    {
      return new EntityPrototypeRef { Asset = new AssetRef() { Id = prototype.Id }, InnerAssetId = -1 };
    }

    /// <summary>
    /// Create a <see cref="EntityPrototypeRef"/> a <see cref="Map"/> asset ref and an internal asset id.
    /// </summary>
    /// <param name="asset"></param>
    /// <param name="internalAssetId"></param>
    /// <returns></returns>
    public static EntityPrototypeRef FromMasterAsset(Map asset, int internalAssetId)
    {
      return new EntityPrototypeRef { Asset = new AssetRef() { Id = asset.Guid }, InnerAssetId = internalAssetId };
    }
    /// <summary>
    /// Create a <see cref="EntityPrototypeRef"/> a <see cref="Map"/> asset ref and an internal asset id.
    /// </summary>
    /// <param name="asset"></param>
    /// <param name="internalAssetId"></param>
    /// <returns></returns>
    public static EntityPrototypeRef FromMasterAsset(AssetRef<Map> asset, int internalAssetId)
    {
      return new EntityPrototypeRef { Asset = asset.Id, InnerAssetId = internalAssetId };
    }
  }

  /// <summary>
  /// Index and Version overlay Raw, so equality is one 64-bit compare.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct EntityRef : IEquatable<EntityRef>
  {
    [FieldOffset(0)]
    [Quantum.Core.FieldOverlap(0)]
    public Int32 Index;
    [FieldOffset(4)]
    public Int32 Version;
    [FieldOffset(0)]
    [Quantum.Core.FieldOverlap(0)]
    internal UInt64 Raw;
    public const int SIZE = 8;
    /// <summary>
    /// It's a null entity.
    /// </summary>
    public static EntityRef None => default;
    /// <summary>
    /// Returns true if is a valid entity.
    /// </summary>
    public readonly bool IsValid => Raw != EntityRef.None.Raw;

    /// <summary> Equality operator. </summary>
    /// <param name="a">Input entity</param>
    /// <param name="b">Input entity</param>
    /// <returns></returns>
    public static bool operator ==(EntityRef a, EntityRef b) => a.Raw == b.Raw;

    /// <summary> Inequality operator. </summary>
    /// <param name="a">Input entity</param>
    /// <param name="b">Input entity</param>
    /// <returns></returns>
    public static bool operator !=(EntityRef a, EntityRef b) => a.Raw != b.Raw;

    /// <summary> Returns true if equals to another entity. </summary>
    /// <param name="other">Input entity</param>
    public readonly bool Equals(EntityRef other) => Raw == other.Raw;

    /// <summary>  Returns true if equals an object.</summary>
    /// <param name="obj">Input object</param>
    public override readonly bool Equals(object obj) => (obj is EntityRef) ? Equals((EntityRef)obj) : false;

    /// <summary> Compares two entities.</summary>
    public static IEqualityComparer<EntityRef> Comparer => new IndexVersionEqualityComparer();

    /// <summary>
    /// Gives the same equality as Raw, but with a different hash than GetHashCode.
    /// </summary>
    private sealed class IndexVersionEqualityComparer : IEqualityComparer<EntityRef>
    {
      public bool Equals(EntityRef x, EntityRef y)
      {
        return x.Index == y.Index && x.Version == y.Version;
      }

      public int GetHashCode(EntityRef obj)
      {
        // Example: Index 3, Version 5 gives (1191) ^ 5 = 1186.
        return (obj.Index * 397) ^ obj.Version;
      }
    }

    /// <summary>Returns the hash code.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override readonly int GetHashCode()
    {
      unchecked
      {
        // Wraps without overflow checks. Example: Index 2, Version 3 gives 118418 + 3 = 118421.
        return (int)(((uint)Version) + ((uint)Index * 59209));
      }
    }

    /// <summary>
    /// The index is padded to 5 digits and the low 31 bits of Version to 3. The high Version bit
    /// marks active; a trailing "-" means it is clear. Example: Index 12, Version 3 gives
    /// "E.00012.003-".
    /// </summary>
    private const string StringFormat = "E.{0:00000}.{1:000}{2}";
    private const string VersionSeparator = ".";
    private const string Prefix = "E.";
    private const string ActiveSign = "";
    private const string InactiveSign = "-";

    /// <summary>Returns a this entity as a readable string.</summary>
    public override readonly string ToString()
    {
      return string.Format(StringFormat, Index, (Version & 0x7FFFFFFF),
                           ((Version & Int32.MinValue) == Int32.MinValue) ? ActiveSign : InactiveSign);
    }

    /// <summary>
    /// Inverse of ToString. Despite the local names, the first number is the index and the second
    /// the version. Without a trailing "-", the version's high bit is set.
    /// </summary>
    public static bool TryParse(string str, out EntityRef result)
    {
      // Null, "E." alone, or any other prefix fails.
      if (!(str?.Length > 2) ||
          !str.StartsWith(Prefix, StringComparison.Ordinal))
      {
        result = default;
        return false;
      }

      // The search starts after the prefix, so the prefix's own dot is not taken as the separator.
      int separatorIndex = str.IndexOf(VersionSeparator, Prefix.Length);
      if (separatorIndex < 0)
      {
        result = default;
        return false;
      }

      int    versionStart = Prefix.Length;
      int    versionEnd   = separatorIndex;
      int    indexStart   = versionEnd + 1;
      int    indexEnd     = str.Length;
      Int32  activeMask   = Int32.MinValue;

      // "-" counts only as the last character and is left out of the version digits.
      if (str.EndsWith(InactiveSign, StringComparison.Ordinal))
      {
        indexEnd = str.Length - 1;
        activeMask = 0;
      }

      if (Int32.TryParse(str.Substring(versionStart, versionEnd - versionStart), out int index) &&
          Int32.TryParse(str.Substring(indexStart, indexEnd - indexStart), out int version))
      {
        result = new EntityRef()
        {
          Index = index, Version = version | activeMask
        };
        return true;
      }

      result = default;
      return false;
    }
    
    /// <summary>
    /// Returns the name of the entity calling GetEntityNameUser if not null, otherwise the result of <see cref="ToString"/>.
    /// </summary>
    /// <param name="frame"></param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public string GetName(Core.FrameBase frame) => GetEntityNameUser?.Invoke(this, frame) ?? this.ToString();


    public delegate string EntityRefGetNameUserDelegate(EntityRef entityRef, Core.FrameBase frame);
    private static class EntityRefStatics
    {
      public static EntityRefGetNameUserDelegate EntityRefGetNameUser;
    }

    /// <summary>
    /// Setting this delegate will enable <see cref="GetName"/> function. 
    /// </summary>
    public static EntityRefGetNameUserDelegate GetEntityNameUser { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => EntityRefStatics.EntityRefGetNameUser; set => EntityRefStatics.EntityRefGetNameUser = value; }
  }

  public struct EntityComponentPointerPair<T> where T : unmanaged, IComponent
  {
    public EntityRef Entity;
    public unsafe T* Component;

    /// <summary>
    /// Enables tuple deconstruction, e.g. var (entity, component) = pair.
    /// </summary>
    public unsafe void Deconstruct(out EntityRef entity, out T* component)
    {
      entity    = Entity;
      component = Component;
    }
  }

  public struct EntityComponentPair<T> where T : unmanaged, IComponent
  {
    public EntityRef Entity;
    public T Component;

    public void Deconstruct(out EntityRef entity, out T component)
    {
      entity    = Entity;
      component = Component;
    }
  }
}
