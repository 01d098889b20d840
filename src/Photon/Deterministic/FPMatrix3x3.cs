namespace Photon.Deterministic {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// 3x3 fixed-point matrix, row-major: M00, M01, M02, M10 ... M22 (Mrc is row r, column c).
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct FPMatrix3x3 {
    [FieldOffset(0)] public FP M00;
    [FieldOffset(8)] public FP M01;
    [FieldOffset(16)] public FP M02;
    [FieldOffset(24)] public FP M10;
    [FieldOffset(32)] public FP M11;
    [FieldOffset(40)] public FP M12;
    [FieldOffset(48)] public FP M20;
    [FieldOffset(56)] public FP M21;
    [FieldOffset(64)] public FP M22;

    public static FPMatrix3x3 Zero => default;

    /// <summary>The matrix times v as a column vector.</summary>
    public static FPVector3 operator *(FPMatrix3x3 m, FPVector3 v) => new FPVector3(
      m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z,
      m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z,
      m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
  }
}
