namespace Photon.Deterministic {
  using System;

  /// <summary>
  /// An optional FPVector3 that is blittable; the default value has no value. Converts implicitly
  /// from an FPVector3 and from null.
  /// </summary>
  [Serializable]
  public struct NullableFPVector3 {
    public long _hasValue;
    public FPVector3 _value;

    public readonly bool HasValue => _hasValue != 0;
    public readonly FPVector3 Value => _value;

    public static implicit operator NullableFPVector3(FPVector3? v) => v.HasValue ? new NullableFPVector3 { _hasValue = 1, _value = v.Value } : default;
  }
}
