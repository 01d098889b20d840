namespace Photon.Deterministic {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// 4x4 fixed-point affine transform, row-major (Mrc is row r, column c); points are column
  /// vectors, so the translation sits in M03, M13, M23.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct FPMatrix4x4 {
    [FieldOffset(0)] public FP M00;
    [FieldOffset(8)] public FP M01;
    [FieldOffset(16)] public FP M02;
    [FieldOffset(24)] public FP M03;
    [FieldOffset(32)] public FP M10;
    [FieldOffset(40)] public FP M11;
    [FieldOffset(48)] public FP M12;
    [FieldOffset(56)] public FP M13;
    [FieldOffset(64)] public FP M20;
    [FieldOffset(72)] public FP M21;
    [FieldOffset(80)] public FP M22;
    [FieldOffset(88)] public FP M23;
    [FieldOffset(96)] public FP M30;
    [FieldOffset(104)] public FP M31;
    [FieldOffset(112)] public FP M32;
    [FieldOffset(120)] public FP M33;

    public static FPMatrix4x4 Identity => new FPMatrix4x4 { M00 = FP._1, M11 = FP._1, M22 = FP._1, M33 = FP._1 };

    /// <summary>
    /// Lengths of the three basis columns; X is negated when the 3x3 part mirrors (negative
    /// determinant), so the product of the components is negative exactly for mirroring transforms.
    /// </summary>
    public readonly FPVector3 LossyScale {
      get {
        var c0 = new FPVector3(M00, M10, M20);
        var c1 = new FPVector3(M01, M11, M21);
        var c2 = new FPVector3(M02, M12, M22);
        var x = c0.Magnitude;
        if (FPVector3.Dot(FPVector3.Cross(c0, c1), c2).RawValue < 0) x = -x;
        return new FPVector3(x, c1.Magnitude, c2.Magnitude);
      }
    }

    /// <summary>Transforms a point (w = 1) by the affine part.</summary>
    public readonly FPVector3 MultiplyPoint(FPVector3 p) => new FPVector3(
      M00 * p.X + M01 * p.Y + M02 * p.Z + M03,
      M10 * p.X + M11 * p.Y + M12 * p.Z + M13,
      M20 * p.X + M21 * p.Y + M22 * p.Z + M23);
  }
}
