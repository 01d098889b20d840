namespace Photon.Deterministic {
  using System;

  /// <summary>
  /// An optional FP that is blittable; the default value has no value. Converts implicitly from an
  /// FP and from null.
  /// </summary>
  [Serializable]
  public struct NullableFP {
    public long _hasValue;
    public FP _value;

    public readonly bool HasValue => _hasValue != 0;

    public readonly FP Value => _value;

    public readonly FP ValueOrDefault(FP defaultValue = default) => _hasValue != 0 ? _value : defaultValue;

    public static implicit operator NullableFP(FP? v) => v.HasValue ? new NullableFP { _hasValue = 1, _value = v.Value } : default;
  }
}
