namespace Photon.Deterministic {
  using System;

  /// <summary>
  /// An optional FPVector2 that is blittable; a zero _hasValue (the default) means no value.
  /// </summary>
  [Serializable]
  public struct NullableFPVector2 {
    public long _hasValue;
    public FPVector2 _value;
  }
}
