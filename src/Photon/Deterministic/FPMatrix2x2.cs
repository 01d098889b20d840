namespace Photon.Deterministic {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// 2x2 fixed-point matrix, row-major: M00, M01, M10, M11 (Mrc is row r, column c).
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct FPMatrix2x2 {
    [FieldOffset(0)] public FP M00;
    [FieldOffset(8)] public FP M01;
    [FieldOffset(16)] public FP M10;
    [FieldOffset(24)] public FP M11;

    public static FPMatrix2x2 Zero => default;

    public readonly FP Determinant => M00 * M11 - M01 * M10;

    /// <summary>The matrix times v as a column vector.</summary>
    public readonly FPVector2 MultiplyVector(FPVector2 v) => new FPVector2(M00 * v.X + M01 * v.Y, M10 * v.X + M11 * v.Y);
  }
}
