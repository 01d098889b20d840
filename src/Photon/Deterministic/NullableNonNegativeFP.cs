namespace Photon.Deterministic {
  using System;

  /// <summary>
  /// An optional FP that cannot be negative, packed into 8 bytes: the raw value is stored plus one,
  /// so 0 (the default) means no value.
  /// </summary>
  [Serializable]
  public struct NullableNonNegativeFP {
    public long _rawPlusOne;

    public readonly bool HasValue => _rawPlusOne > 0;

    public readonly FP ValueOrDefault(FP defaultValue = default) => _rawPlusOne > 0 ? FP.FromRaw(_rawPlusOne - 1) : defaultValue;

    public static explicit operator NullableNonNegativeFP(FP v) => new NullableNonNegativeFP { _rawPlusOne = v.RawValue + 1 };
  }
}
