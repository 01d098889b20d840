/*
 * Fixed-point rotation quaternions: Euler and AngleAxis turn degrees into half-angle sines and
 * cosines through FPMath, Product composes rotations, and the vector operator applies one.
 * RotateTowards chains the private helpers: Angle measures the gap from the absolute dot product,
 * and Slerp moves a fraction of that gap and renormalizes. Each FP product rounds, so results
 * drift from unit length over many operations, and Normalize restores it.
 */
namespace Photon.Deterministic {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Rotation quaternion, components X, Y, Z, W at offsets 0, 8, 16, 24. Identity is (0, 0, 0, 1).
  /// Angles taken by Euler, AngleAxis and RotateTowards are degrees; CreateFromYawPitchRoll takes
  /// radians. Euler angles apply Z first, then X, then Y.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct FPQuaternion : IEquatable<FPQuaternion> {
    public const int SIZE = 32;

    [FieldOffset(0)] public FP X;
    [FieldOffset(8)] public FP Y;
    [FieldOffset(16)] public FP Z;
    [FieldOffset(24)] public FP W;

    public FPQuaternion(FP x, FP y, FP z, FP w) {
      X = x;
      Y = y;
      Z = z;
      W = w;
    }

    public static FPQuaternion Identity => new FPQuaternion(FP._0, FP._0, FP._0, FP._1);

    readonly FP SqrMagnitude => X * X + Y * Y + Z * Z + W * W;
    public readonly FPQuaternion Normalized => Normalize(this);
    public readonly FPQuaternion Conjugated => new FPQuaternion(-X, -Y, -Z, W);
    public readonly FPQuaternion Inverted => Inverse(this);

    public static bool IsIdentity(FPQuaternion q) => q.X.RawValue == 0 && q.Y.RawValue == 0 && q.Z.RawValue == 0 && q.W.RawValue == FP._1.RawValue;
    public static bool IsZero(FPQuaternion q) => q.X.RawValue == 0 && q.Y.RawValue == 0 && q.Z.RawValue == 0 && q.W.RawValue == 0;

    /// <summary>Unit quaternion of q; the zero quaternion gives identity.</summary>
    public static FPQuaternion Normalize(FPQuaternion q) {
      // SqrtRaw returns 0 for a non-positive input, so a zero quaternion, or one whose squared
      // length rounds to zero, takes the Identity branch instead of dividing by zero.
      var m = FP.FromRaw(FPMath.SqrtRaw(q.SqrMagnitude.RawValue));
      if (m.RawValue == 0) return Identity;
      return new FPQuaternion(q.X / m, q.Y / m, q.Z / m, q.W / m);
    }

    public static FPQuaternion Inverse(FPQuaternion q) {
      var s = q.SqrMagnitude;
      // The inverse is the conjugate divided by the squared length; a zero quaternion comes back
      // unchanged.
      if (s.RawValue == 0) return q;
      return new FPQuaternion(-q.X / s, -q.Y / s, -q.Z / s, q.W / s);
    }

    /// <summary>
    /// Hamilton product, not commutative: rotating a vector by a * b applies b first, then a.
    /// </summary>
    public static FPQuaternion Product(FPQuaternion a, FPQuaternion b) => new FPQuaternion(
      a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
      a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
      a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
      a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

    /// <summary>Rotation by yaw about Y, pitch about X and roll about Z, in radians; roll is applied first.</summary>
    public static FPQuaternion CreateFromYawPitchRoll(FP yaw, FP pitch, FP roll) {
      // A quaternion holds the sine and cosine of half the rotation angle, hence the halving.
      FPMath.SinCos(roll / 2, out var sr, out var cr);
      FPMath.SinCos(pitch / 2, out var sp, out var cp);
      FPMath.SinCos(yaw / 2, out var sy, out var cy);
      return new FPQuaternion(
        cy * sp * cr + sy * cp * sr,
        sy * cp * cr - cy * sp * sr,
        cy * cp * sr - sy * sp * cr,
        cy * cp * cr + sy * sp * sr);
    }

    /// <summary>
    /// Here x is pitch, y is yaw and z is roll, each converted from degrees with FPMath.Deg2Rad.
    /// </summary>
    public static FPQuaternion Euler(FP x, FP y, FP z) => CreateFromYawPitchRoll(FPMath.Deg2Rad(y), FPMath.Deg2Rad(x), FPMath.Deg2Rad(z));
    public static FPQuaternion Euler(FPVector3 degrees) => Euler(degrees.X, degrees.Y, degrees.Z);

    public static FPQuaternion AngleAxis(FP degrees, FPVector3 axis) {
      // For 90 degrees about Y, both values are about 0.7071, giving roughly (0, 0.7071, 0,
      // 0.7071).
      FPMath.SinCos(FPMath.Deg2Rad(degrees) / 2, out var s, out var c);
      var a = axis.Normalized * s;
      return new FPQuaternion(a.X, a.Y, a.Z, c);
    }

    static FP Dot(FPQuaternion a, FPQuaternion b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;

    /// <summary>Angle between two rotations in degrees.</summary>
    static FP Angle(FPQuaternion a, FPQuaternion b) => FPMath.Acos(FPMath.Abs(Dot(a, b))) * 2 * FP.Rad2Deg;

    /// <summary>Spherical interpolation along the shorter arc, t in [0, 1].</summary>
    static FPQuaternion Slerp(FPQuaternion a, FPQuaternion b, FP t) {
      var dot = Dot(a, b);
      // q and -q are the same rotation, so flipping b on a negative dot makes the interpolation
      // take the shorter arc.
      if (dot.RawValue < 0) {
        dot = -dot;
        b = new FPQuaternion(-b.X, -b.Y, -b.Z, -b.W);
      }
      FP wa = FP._1 - t, wb = t;
      // Near-identical rotations make sin(theta) tiny, so above 1 - EN3 the linear weights are
      // kept and Normalize fixes the length.
      if (dot < FP._1 - FP.EN3) {
        var theta = FPMath.Acos(dot);
        var sin = FPMath.Sin(theta);
        wa = FPMath.Sin(wa * theta) / sin;
        wb = FPMath.Sin(wb * theta) / sin;
      }
      return Normalize(new FPQuaternion(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb));
    }

    /// <summary>Turns from toward to by at most maxDegreesDelta.</summary>
    public static FPQuaternion RotateTowards(FPQuaternion from, FPQuaternion to, FP maxDegreesDelta) {
      var angle = Angle(from, to);
      // Returning to when it is within reach avoids overshooting and keeps an angle of 0 from
      // reaching the division below.
      if (angle.RawValue == 0 || angle <= maxDegreesDelta) return to;
      // The step is a fraction of the remaining angle: 30 degrees allowed out of 90 gives t = 1/3.
      return Slerp(from, to, maxDegreesDelta / angle);
    }

    public static FPQuaternion operator *(FPQuaternion a, FPQuaternion b) => Product(a, b);

    /// <summary>Rotates v by q (q assumed unit length).</summary>
    public static FPVector3 operator *(FPQuaternion q, FPVector3 v) {
      var u = new FPVector3(q.X, q.Y, q.Z);
      var t = FPVector3.Cross(u, v) * 2;
      // Expands q v q* as v + 2w(u x v) + 2u x (u x v), with u the vector part; the expansion
      // holds only for unit q.
      return v + t * q.W + FPVector3.Cross(u, t);
    }

    /// <summary>
    /// Raw components are compared exactly, so q and -q are unequal even though they give the same
    /// rotation.
    /// </summary>
    public static bool operator ==(FPQuaternion a, FPQuaternion b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
    public static bool operator !=(FPQuaternion a, FPQuaternion b) => !(a == b);

    public readonly bool Equals(FPQuaternion other) => this == other;
    public override readonly bool Equals(object obj) => obj is FPQuaternion other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"({X}, {Y}, {Z}, {W})";
  }
}
