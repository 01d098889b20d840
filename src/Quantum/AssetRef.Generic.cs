using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Quantum;
using Quantum.Profiling;
using Photon.Deterministic;
using Quantum.Collections;

namespace Quantum {
  /// <summary>
  /// The structure providing access to Quantum assets via its <see cref="AssetGuid"/>.
  /// However, prototype systems are better way of referencing quantum assets.
  /// </summary>
  [Serializable]
  public struct AssetRef<T> : IEquatable<AssetRef<T>> where T : AssetObject {
    /// <summary>
    /// Same 8 bytes as the untyped AssetRef. T adds no stored data.
    /// </summary>
    public const Int32 SIZE = 8;

    /// <summary>
    /// The guid of the given in <see cref="AssetRef{T}"/>.
    /// </summary>
    public AssetGuid Id;

    /// <summary>
    /// Initialize the asset ref with the <see cref="AssetGuid"/>.
    /// </summary>
    /// <param name="guid"></param>
    public AssetRef(AssetGuid guid) {
      Id = guid;
    }

    /// <summary>
    /// Initialize the asset ref from one tagged with different asset type.
    /// <br/> Should only be used to cast from base to derived asset type.
    /// </summary>
    public AssetRef(AssetRef assetRef) {
      // Only the guid is copied. The ref keeps nothing about the asset's type apart from T.
      Id = assetRef.Id;
    }

    /// <summary>
    /// Returns true if <see cref="Id"/> property is valid.
    /// </summary>
    public readonly bool IsValid {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return Id.IsValid; }
    }

    /// <summary>
    /// Create a new asset reference from the <see cref="AssetObject"/> if is it not null. Otherwise
    /// return <see cref="Id"/> that is set to <see cref="AssetGuid.Invalid"/>.
    /// </summary>
    /// <param name="value">The asset instance.</param>
    public static implicit operator AssetRef<T>(T value) {
      AssetRef<T> result;
      // A null asset gives Id 0, i.e. Invalid.
      result.Id = AssetObjectUtils.IsNotNull(value) ? value.Guid : default;
      return result;
    }

    /// <summary>
    /// Create a new asset reference from the asset guid.
    /// </summary>
    /// <param name="value">The guid of the asset reference.</param>
    public static implicit operator AssetRef<T>(AssetGuid value) {
      // Any guid is accepted without looking at its type bits.
      AssetRef<T> result;
      result.Id = value;
      return result;
    }

    /// <summary>
    /// Returns the formatted asset information for logging purposes.
    /// </summary>
    public override readonly string ToString() {
      // The output matches the untyped AssetRef: T does not appear in it.
      return AssetRef<T>.ToString(Id);
    }

    /// <summary>
    /// Returns the formatted asset information for logging purposes.
    /// </summary>
    public static string ToString(AssetGuid Id) {
      return $"Id: {Id}";
    }

    /// <inheritdoc />
    public readonly override int GetHashCode() => Id.GetHashCode();

    /// <inheritdoc />
    public readonly bool Equals(AssetRef<T> other) => Id == other.Id;

    /// <inheritdoc />
    public readonly override bool Equals(Object obj) => (obj is AssetRef<T>) && Equals((AssetRef<T>)obj);

    /// <inheritdoc />
    public static bool operator ==(AssetRef<T> a, AssetRef<T> b) => a.Equals(b);

    /// <inheritdoc />
    public static bool operator !=(AssetRef<T> a, AssetRef<T> b) => !(a.Equals(b));
  }
}
