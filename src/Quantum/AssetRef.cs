using Photon.Deterministic;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Quantum;
using Quantum.Profiling;

namespace Quantum {
  /// <summary>
  /// The structure providing access to Quantum assets via its <see cref="AssetGuid"/>.
  /// However, prototype systems are better way of referencing quantum assets.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct AssetRef : IEquatable<AssetRef> {
    /// <summary>
    /// Equal to AssetGuid.SIZE, since the only field is the 8-byte guid at offset 0.
    /// </summary>
    public const Int32 SIZE = 8;

    /// <summary>
    /// The guid of the given in <see cref="AssetRef"/>.
    /// </summary>
    [FieldOffset(0)]
    public AssetGuid Id;

    /// <summary>
    /// Initialize the asset ref with the <see cref="AssetGuid"/>.
    /// </summary>
    /// <param name="guid"></param>
    public AssetRef(AssetGuid guid) {
      Id = guid;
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
    public static implicit operator AssetRef(AssetObject value) {
      // A null asset yields default, whose Id is Invalid, so IsValid is false.
      AssetRef result = default;

      if (AssetObjectUtils.IsNotNull(value)) {
        result.Id = value.Guid;
      }

      return result;
    }

    /// <summary>
    /// Create a new asset reference from the asset guid.
    /// </summary>
    /// <param name="value">The guid of the asset reference.</param>
    public static implicit operator AssetRef(AssetGuid value) {
      // Any guid is accepted as it is, including Invalid and any type bits.
      AssetRef result;
      result.Id = value;
      return result;
    }

    /// <summary>
    /// Returns the formatted asset information for logging purposes.
    /// </summary>
    public override readonly string ToString() {
      return ToString(Id);
    }

    /// <summary>
    /// Returns the formatted asset information for logging purposes.
    /// </summary>
    public static string ToString(AssetGuid Id) {
      // The guid is formatted in its bracketed hex form: guid 42 gives "Id: [000000000000002A]".
      return $"Id: {Id}";
    }

    /// <inheritdoc />
    public readonly override int GetHashCode() => Id.GetHashCode();

    /// <inheritdoc />
    public readonly bool Equals(AssetRef other) => Id == other.Id;

    /// <inheritdoc />
    public readonly override bool Equals(Object obj) => (obj is AssetRef) && Equals((AssetRef)obj);

    /// <inheritdoc />
    public static bool operator ==(AssetRef a, AssetRef b) => a.Equals(b);

    /// <inheritdoc />
    public static bool operator !=(AssetRef a, AssetRef b) => !(a.Equals(b));
  }
}
