/*
 * Fixed-point 3D vector math: component-wise operators, dot and cross products, distances,
 * normalization and angles, with XY and XZ projections to FPVector2. Magnitude takes the square
 * root of SqrMagnitude's raw value through FPMath.SqrtRaw. Normalized and Angle both go through
 * Normalize, which turns a zero vector into zero instead of dividing by its zero length.
 */
namespace Photon.Deterministic {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Three fixed-point components at offsets 0, 8 and 16 (X, Y, Z).
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct FPVector3 : IEquatable<FPVector3> {
    /// <summary>
    /// Three 8-byte fields at offsets 0, 8 and 16 make 24 bytes, so this must change with the field
    /// offsets.
    /// </summary>
    public const int SIZE = 24;

    [FieldOffset(0)] public FP X;
    [FieldOffset(8)] public FP Y;
    [FieldOffset(16)] public FP Z;

    public FPVector3(FP x, FP y, FP z) {
      X = x;
      Y = y;
      Z = z;
    }

    public static FPVector3 Zero => default;
    public static FPVector3 One => new FPVector3(FP._1, FP._1, FP._1);
    public static FPVector3 Up => new FPVector3(FP._0, FP._1, FP._0);
    public static FPVector3 Down => new FPVector3(FP._0, -FP._1, FP._0);
    public static FPVector3 Right => new FPVector3(FP._1, FP._0, FP._0);
    public static FPVector3 Left => new FPVector3(-FP._1, FP._0, FP._0);
    public static FPVector3 Forward => new FPVector3(FP._0, FP._0, FP._1);
    public static FPVector3 Back => new FPVector3(FP._0, FP._0, -FP._1);

    public readonly FP SqrMagnitude => X * X + Y * Y + Z * Z;
    public readonly FP Magnitude => FP.FromRaw(FPMath.SqrtRaw(SqrMagnitude.RawValue));
    public readonly FPVector3 Normalized => Normalize(this);
    public readonly FPVector2 XY => new FPVector2(X, Y);
    /// <summary>
    /// Drops Y, which undoes FPVector2.XOY: (x, 0, y).XZ gives (x, y).
    /// </summary>
    public readonly FPVector2 XZ => new FPVector2(X, Z);

    /// <summary>Unit vector of v; the zero vector stays zero.</summary>
    public static FPVector3 Normalize(FPVector3 v) => Normalize(v, out _);

    /// <summary>
    /// Returns the length as well. A zero length yields the zero vector and magnitude 0, so Angle
    /// with a zero input takes Acos of a zero dot.
    /// </summary>
    public static FPVector3 Normalize(FPVector3 v, out FP magnitude) {
      magnitude = v.Magnitude;
      if (magnitude.RawValue == 0) return default;
      return new FPVector3(v.X / magnitude, v.Y / magnitude, v.Z / magnitude);
    }

    public static FP Dot(FPVector3 a, FPVector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    /// <summary>
    /// Worked through the formula, Right x Up = (0*0 - 0*1, 0*0 - 1*0, 1*1 - 0*0) = (0, 0, 1),
    /// which is Forward.
    /// </summary>
    public static FPVector3 Cross(FPVector3 a, FPVector3 b) => new FPVector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static FP Distance(FPVector3 a, FPVector3 b) => (a - b).Magnitude;
    public static FP DistanceSquared(FPVector3 a, FPVector3 b) => (a - b).SqrMagnitude;
    /// <summary>Unsigned angle between a and b in degrees.</summary>
    public static FP Angle(FPVector3 a, FPVector3 b) => FPMath.Acos(Dot(a.Normalized, b.Normalized)) * FP.Rad2Deg;

    public static FPVector3 operator +(FPVector3 a, FPVector3 b) => new FPVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static FPVector3 operator -(FPVector3 a, FPVector3 b) => new FPVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static FPVector3 operator -(FPVector3 a) => new FPVector3(-a.X, -a.Y, -a.Z);
    public static FPVector3 operator *(FPVector3 a, FP s) => new FPVector3(a.X * s, a.Y * s, a.Z * s);
    public static FPVector3 operator *(FP s, FPVector3 a) => new FPVector3(a.X * s, a.Y * s, a.Z * s);
    public static FPVector3 operator /(FPVector3 a, FP s) => new FPVector3(a.X / s, a.Y / s, a.Z / s);
    /// <summary>
    /// Exact comparison of all three components, consistent with GetHashCode over the same fields.
    /// </summary>
    public static bool operator ==(FPVector3 a, FPVector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(FPVector3 a, FPVector3 b) => !(a == b);

    public readonly bool Equals(FPVector3 other) => this == other;
    public override readonly bool Equals(object obj) => obj is FPVector3 other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
  }
}
