namespace Quantum {
  using System;
  using System.Globalization;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Security.Cryptography;
  using Assert = Quantum.Assert;

  /// <summary>
  /// The structure providing access to Quantum asset guids.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct AssetGuid : IEquatable<AssetGuid>, IComparable<AssetGuid> {
    /// <summary>
    /// The size of <see cref="AssetGuid"/>'s only member - <see cref="Value"/> in bytes.
    /// </summary>
    public const int SIZE = 8;

    /// <summary>
    /// Bit 63 sets the sign, so any guid with this bit set has a negative Value.
    /// </summary>
    [Obsolete("Use the constructor with type parameter instead")]
    public const Int64 DynamicBit = unchecked((Int64)1 << sizeof(Int64) * 8 - 1);
    [Obsolete("Use the constructor with type parameter instead")]
    public const Int64 RuntimeBit = unchecked((Int64)1 << sizeof(Int64) * 8 - 2);

    /// <summary>
    /// The top two bits, 62 and 63, hold the AssetGuidType. The lower 62 bits hold the value.
    /// </summary>
    private const int ReservedBitsShift = sizeof(Int64) * 8 - 2;
    /// <summary>
    /// 3 &lt;&lt; 62 = 0xC000000000000000, which covers both type bits.
    /// </summary>
    public const Int64 ReservedBits = unchecked((Int64)3 << sizeof(Int64) * 8 - 2);

    /// <summary>
    /// <see cref="Invalid"/> is the invalid asset guid (no asset type uses it).
    /// </summary>
    public const Int64 Invalid = 0;
    
    /// <summary>
    /// <see cref="None"/> is obsolete, use <see cref="Invalid"/> instead.
    /// </summary>
    [Obsolete("Use AssetGuid.Invalid instead.")]
    public const Int64 None = 0;

    /// <summary>
    /// Raw 64bit integer value of the asset guid.
    /// </summary>
    [FieldOffset(0)]
    public Int64 Value;

    /// <summary>
    /// Whether the <see cref="Value"/> property is not zero.
    /// </summary>
    public readonly bool IsValid => Value != Invalid;

    /// <summary>
    /// Whether the <see cref="Type"/> is <see cref="AssetGuidType.DynamicAsset"/> or above.
    /// </summary>
    public readonly bool IsDynamic {
      // Type comes from two bits, so it ranges over 0..3. This test is true for DynamicAsset and
      // every code above it.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return ((uint)Type) >= (uint)AssetGuidType.DynamicAsset; }
    }

    /// <summary>
    /// Whether the <see cref="Type"/> is <see cref="AssetGuidType.RuntimeGenerated"/>.
    /// </summary>
    public readonly bool IsRuntimeGenerated => Type == AssetGuidType.RuntimeGenerated;

    /// <summary>
    /// A flag specifying the type of the current guid that is encoded right in the <see cref="Value"/>.
    /// </summary>
    public readonly AssetGuidType Type {
      // The unsigned shift stops the sign bit from spreading: 0xC000000000000001 gives type 3, not
      // -1.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return (AssetGuidType)unchecked((Int64)((UInt64)Value >> ReservedBitsShift)); }
    }

    /// <summary>
    /// Clears both type bits: 0xC000000000000001 gives 1.
    /// </summary>
    internal readonly Int64 ValueStripped {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return unchecked(Value & ((Int64)1 << sizeof(Int64) * 8 - 2) - 1); }
    }

    /// <summary>
    /// Initialize the semantic Quantum guid with the raw <see cref="Value"/>.
    /// </summary>
    /// <param name="value">Raw 64bit<see cref="Value"/>.</param>
    public AssetGuid(Int64 value) {
      Value = value;
    }

    /// <summary>
    /// Initialize the semantic Quantum guid.
    /// </summary>
    /// <param name="value">Raw 62bit value.</param>
    /// <param name="type">The asset guid type.</param>
    public AssetGuid(Int64 value, AssetGuidType type) {
      // A value that touches the type bits would be merged into the OR below and change the type,
      // so it is rejected.
      if ((value & ReservedBits) != 0) {
        throw new ArgumentOutOfRangeException(nameof(value));
      }
      // With value 5 and type code 1 the result is 0x4000000000000005.
      Value = value | (((Int64)type) << ReservedBitsShift);
    }

    /// <summary>
    /// Return a new random guid.
    /// </summary>
    /// <returns>Random guid.</returns>
    public static AssetGuid NewGuid() {
      byte[] data = new byte[SIZE];
      Statics.Provider.GetBytes(data);
      Int64 value = BitConverter.ToInt64(data, 0);

      // Redraws only while the raw value is between 1 and 255. Zero and negative draws are kept.
      while (value > Invalid && value < 256) {
        Statics.Provider.GetBytes(data);
        value = BitConverter.ToInt64(data, 0);
      }

      // Both type bits are cleared, so the returned guid reads as type code 0.
      return value & ~ReservedBits;
    }

    /// <summary>
    /// Prints Value in decimal, unlike ToString, which prints hex.
    /// </summary>
    public static unsafe void Print(void* ptr, FramePrinter printer) {
      AssetGuid* guid = (AssetGuid*)ptr;
      printer.ScopeBegin();
      printer.AddLine($"Value: {guid->Value}");
      printer.ScopeEnd();
    }

    /// <summary>
    /// Try to parse an asset guid from its string.
    /// </summary>
    /// <param name="str">The string with asset guid value produces by <see cref="ToString()"/>.</param>
    /// <param name="result">The parsed asset guid if parsing was success, <see cref="Invalid"/> otherwise.</param>
    /// <param name="includeBrackets">Whether the string is enclosed in square brackets that need to be stripped away.</param>
    public static bool TryParse(string str, out AssetGuid result, bool includeBrackets) {
      // A null string throws instead of returning false.
      if (str == null) {
        throw new ArgumentNullException(nameof(str));
      }

      if (includeBrackets) {
        if (TryTrimBrackets(str, out str) == false) {
          result = Invalid;
          return false;
        }
      }

      // Hex without a 0x prefix, matching ToString(false). "000000000000002A" parses to 42, and
      // "FFFFFFFFFFFFFFFF" parses to -1.
      if (Int64.TryParse(str, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var value)) {
        // The type bits are taken from the parsed number as they are, with no range check.
        result = new AssetGuid() { Value = value };
        return true;
      } else {
        // default has Value 0, which is Invalid.
        result = default;
        return false;
      }
    }

    /// <summary>
    /// Quickly determines whether the given asset guid equals another asset guid based on the
    /// underlying <see cref="Value"/>.
    /// </summary>
    public readonly bool Equals(AssetGuid other) => Value == other.Value;

    /// <summary>
    /// Compares the underlying <see cref="Value"/> to that of another asset guid.
    /// Useful for sorting.
    /// </summary>    
    public readonly int CompareTo(AssetGuid other) => Value.CompareTo(other.Value);

    /// <inheritdoc />
    public override readonly bool Equals(object obj) => obj is AssetGuid && Value == ((AssetGuid)obj).Value;

    /// <inheritdoc />
    public override readonly int GetHashCode() => Value.GetHashCode();

    /// <summary>
    /// Determines whether the given asset guid is equals to another asset guid.
    /// </summary>
    /// <param name="a">First guid.</param>
    /// <param name="b">Second guid.</param>
    public static bool operator ==(AssetGuid a, AssetGuid b) => a.Value == b.Value;

    /// <summary>
    /// Determines whether the given asset guid is not equals to another asset guid.
    /// </summary>
    /// <param name="a">First guid.</param>
    /// <param name="b">Second guid.</param>
    public static bool operator !=(AssetGuid a, AssetGuid b) => a.Value != b.Value;

    /// <summary>
    /// Initialize a new asset guid with the given raw <see cref="Value"/>.
    /// Make sure <see cref="ReservedBits"/> are set to valid values.
    /// </summary>
    public static implicit operator AssetGuid(Int64 value) {
      // No check is made here. The type bits come straight from the raw value.
      return new AssetGuid() { Value = value };
    }

    /// <summary>
    /// Return a string with format [{value, X16}] where value is the raw 64bit integer value of the asset guid.
    /// </summary>
    public override readonly string ToString() {
      return ToString(includeBrackets: true);
    }

    /// <summary>
    /// Return a string with format [{value, X16}] or {value, X16} where value is the raw 64bit integer value
    /// of the asset guid.
    /// </summary>
    /// <param name="includeBrackets">Whether to include brackets in the resulting string.</param>
    public readonly string ToString(bool includeBrackets) {
      if (includeBrackets) {
        // X16 always gives 16 digits in two's complement, so negative values round-trip through
        // TryParse.
        return $"[{Value:X16}]";
      } else {
        return $"{Value:X16}";
      }
    }

    private static bool TryTrimBrackets(string str, out string result) {
      // At least "[]" is required. "[]" trims to an empty string, which then fails the hex parse.
      if (str.Length < 2 || str[0] != '[' || str[str.Length - 1] != ']') {
        result = default;
        return false;
      }

      result = str.Substring(1, str.Length - 2);
      return true;
    }

    /// <summary>
    /// A single provider in this nested class is shared by every NewGuid call.
    /// </summary>
    private static class Statics {
      public readonly static RNGCryptoServiceProvider Provider = new RNGCryptoServiceProvider();
    }
  }
}
