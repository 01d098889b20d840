/*
 * Fixed-point 2D vector math: arithmetic, normalization, angles and rotations. It also has polygon
 * helpers that treat each vertex and the next one as an edge, with the last vertex wrapping back
 * to the first. The area and winding helpers share SignedArea2's sum of edge crosses.
 * CalculatePolygonNormals expects counter-clockwise order, which MakeCounterClockWise sets up in
 * place. CalculatePolygonInertiaFactor calls CalculatePolygonCentroid to move its moment from the
 * origin to the centroid.
 */
namespace Photon.Deterministic {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Two fixed-point components, X at offset 0 and Y at offset 8.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct FPVector2 : IEquatable<FPVector2> {
    /// <summary>
    /// Byte size of the explicit layout: X at offset 0 and Y at offset 8 take 8 bytes each, so this
    /// must change with the field offsets.
    /// </summary>
    public const int SIZE = 16;

    [FieldOffset(0)] public FP X;
    [FieldOffset(8)] public FP Y;

    public FPVector2(FP x, FP y) {
      X = x;
      Y = y;
    }

    public static FPVector2 Zero => default;
    public static FPVector2 One => new FPVector2(FP._1, FP._1);
    public static FPVector2 Up => new FPVector2(FP._0, FP._1);
    public static FPVector2 Down => new FPVector2(FP._0, -FP._1);
    public static FPVector2 Left => new FPVector2(-FP._1, FP._0);
    public static FPVector2 Right => new FPVector2(FP._1, FP._0);

    public static FPVector2 FromRawUnchecked(long x, long y) => new FPVector2(FP.FromRaw(x), FP.FromRaw(y));

    public readonly FP SqrMagnitude => X * X + Y * Y;
    /// <summary>
    /// Takes the square root of SqrMagnitude's raw value through FPMath.SqrtRaw and wraps the
    /// result back with FP.FromRaw.
    /// </summary>
    public readonly FP Magnitude => FP.FromRaw(FPMath.SqrtRaw(SqrMagnitude.RawValue));
    public readonly FPVector2 Normalized => Normalize(this);
    /// <summary>The vector in the XZ plane of 3D space: (X, 0, Y).</summary>
    public readonly FPVector3 XOY => new FPVector3(X, FP._0, Y);
    public readonly FPVector3 XYY => new FPVector3(X, Y, Y);

    /// <summary>Unit vector of v; the zero vector stays zero.</summary>
    public static FPVector2 Normalize(FPVector2 v) => Normalize(v, out _);

    /// <summary>
    /// Also hands back the length it divided by, so a caller that needs both pays for one square
    /// root. A zero length returns the zero vector with magnitude 0 instead of dividing.
    /// </summary>
    public static FPVector2 Normalize(FPVector2 v, out FP magnitude) {
      magnitude = v.Magnitude;
      if (magnitude.RawValue == 0) return default;
      return new FPVector2(v.X / magnitude, v.Y / magnitude);
    }

    public static FP Dot(FPVector2 a, FPVector2 b) => a.X * b.X + a.Y * b.Y;
    /// <summary>The z of the 3D cross product: a.X * b.Y - a.Y * b.X.</summary>
    public static FP Cross(FPVector2 a, FPVector2 b) => a.X * b.Y - a.Y * b.X;
    public static FP Determinant(FPVector2 a, FPVector2 b) => a.X * b.Y - a.Y * b.X;
    public static FP Distance(FPVector2 a, FPVector2 b) => (a - b).Magnitude;
    public static FP DistanceSquared(FPVector2 a, FPVector2 b) => (a - b).SqrMagnitude;
    /// <summary>
    /// t is clamped to [0, 1] first, so the result stays on the segment: t = 2 gives b.
    /// </summary>
    public static FPVector2 Lerp(FPVector2 a, FPVector2 b, FP t) => a + (b - a) * FPMath.Clamp01(t);
    public static FPVector2 Clamp(FPVector2 v, FPVector2 min, FPVector2 max) => new FPVector2(FPMath.Clamp(v.X, min.X, max.X), FPMath.Clamp(v.Y, min.Y, max.Y));

    /// <summary>Counter-clockwise rotation by an angle in radians.</summary>
    public static FPVector2 Rotate(FPVector2 v, FP radians) {
      FPMath.SinCos(radians, out var sin, out var cos);
      return Rotate(v, sin, cos);
    }

    /// <summary>
    /// The rotation matrix with sine and cosine already computed, so many vectors can share one
    /// angle: (1, 0) with sin 1 and cos 0 gives (0, 1).
    /// </summary>
    public static FPVector2 Rotate(FPVector2 v, FP sin, FP cos) => new FPVector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);

    /// <summary>Unsigned angle between a and b in degrees.</summary>
    public static FP Angle(FPVector2 a, FPVector2 b) => FPMath.Acos(Dot(a.Normalized, b.Normalized)) * FP.Rad2Deg;

    /// <summary>Signed angle in radians from a to b, positive counter-clockwise.</summary>
    public static FP RadiansSigned(FPVector2 a, FPVector2 b) => RadiansSignedSkipNormalize(a.Normalized, b.Normalized);

    /// <summary>
    /// From (1, 0) to (0, 1) the cross is 1 and the dot is 0, so the result is Atan2(1, 0), a
    /// quarter turn counter-clockwise.
    /// </summary>
    public static FP RadiansSignedSkipNormalize(FPVector2 a, FPVector2 b) => FPMath.Atan2(Cross(a, b), Dot(a, b));

    /// <summary>Twice the signed area; positive for counter-clockwise winding.</summary>
    static FP SignedArea2(FPVector2[] v) {
      // The modulo wraps the last vertex back to the first. For the square (0,0), (2,0), (2,2),
      // (0,2) the crosses are 0, 4, 4, 0, which sum to 8. An empty array gives zero.
      FP sum = default;
      for (int i = 0; i < v.Length; i++) {
        sum += Cross(v[i], v[(i + 1) % v.Length]);
      }
      return sum;
    }

    /// <summary>Reverses the vertex order in place when it winds clockwise.</summary>
    public static void MakeCounterClockWise(FPVector2[] vertices) {
      if (SignedArea2(vertices).RawValue < 0) {
        Array.Reverse(vertices);
      }
    }

    /// <summary>
    /// Half the absolute doubled area, so the winding does not matter: the square above gives 4.
    /// </summary>
    public static FP CalculatePolygonArea(FPVector2[] vertices) => FPMath.Abs(SignedArea2(vertices)) / 2;

    /// <summary>Largest distance of a vertex from the local origin.</summary>
    public static FP CalculatePolygonRadius(FPVector2[] vertices) {
      FP r = default;
      foreach (var v in vertices) {
        r = FPMath.Max(r, v.Magnitude);
      }
      return r;
    }

    /// <summary>Outward unit normal of each edge i -> i + 1 of a counter-clockwise polygon.</summary>
    public static FPVector2[] CalculatePolygonNormals(FPVector2[] vertices) {
      var normals = new FPVector2[vertices.Length];
      for (int i = 0; i < vertices.Length; i++) {
        // (e.Y, -e.X) turns the edge a quarter turn clockwise, which points outward only for
        // counter-clockwise winding: the edge (0,0) to (2,0) gives (0, -1).
        var e = vertices[(i + 1) % vertices.Length] - vertices[i];
        normals[i] = new FPVector2(e.Y, -e.X).Normalized;
      }
      return normals;
    }

    public static FPVector2 CalculatePolygonCentroid(FPVector2[] vertices) {
      FPVector2 c = default;
      FP area2 = default;
      for (int i = 0; i < vertices.Length; i++) {
        var a = vertices[i];
        var b = vertices[(i + 1) % vertices.Length];
        var cross = Cross(a, b);
        area2 += cross;
        c += (a + b) * cross;
      }
      // The sum of (a + b) * cross over three times the doubled area: the square gives (24, 24) /
      // 24 = (1, 1). A zero area, such as collinear vertices, returns the zero vector instead of
      // dividing.
      return area2.RawValue == 0 ? default : c / (area2 * 3);
    }

    /// <summary>Moment of inertia per unit mass about the polygon's centroid.</summary>
    public static FP CalculatePolygonInertiaFactor(FPVector2[] vertices) {
      FP num = default, den = default;
      for (int i = 0; i < vertices.Length; i++) {
        var a = vertices[i];
        var b = vertices[(i + 1) % vertices.Length];
        var cross = Cross(a, b);
        num += cross * (Dot(a, a) + Dot(a, b) + Dot(b, b));
        den += cross;
      }
      if (den.RawValue == 0) return default;
      // num / (6 * den) is the moment per unit area about the origin, and subtracting the
      // centroid's squared distance moves it to the centroid. The 2 by 2 square gives 128 / 48 - 2
      // = 2/3.
      return num / (den * 6) - CalculatePolygonCentroid(vertices).SqrMagnitude;
    }

    /// <summary>The vertex farthest along dir.</summary>
    public static unsafe FPVector2 CalculatePolygonLocalSupport(FPVector2[] vertices, ref FPVector2 dir) {
      fixed (FPVector2* v = vertices) {
        return CalculatePolygonLocalSupport(v, vertices.Length, ref dir);
      }
    }

    public static unsafe FPVector2 CalculatePolygonLocalSupport(FPVector2* vertices, int count, ref FPVector2 dir) {
      int best = 0;
      // Starts from vertex 0, so count must be at least one. The strict comparison keeps the
      // earliest vertex when two tie.
      FP bestDot = Dot(vertices[0], dir);
      for (int i = 1; i < count; i++) {
        var d = Dot(vertices[i], dir);
        if (d > bestDot) {
          bestDot = d;
          best = i;
        }
      }
      return vertices[best];
    }

    public static FPVector2 operator +(FPVector2 a, FPVector2 b) => new FPVector2(a.X + b.X, a.Y + b.Y);
    public static FPVector2 operator -(FPVector2 a, FPVector2 b) => new FPVector2(a.X - b.X, a.Y - b.Y);
    public static FPVector2 operator -(FPVector2 a) => new FPVector2(-a.X, -a.Y);
    public static FPVector2 operator *(FPVector2 a, FP s) => new FPVector2(a.X * s, a.Y * s);
    public static FPVector2 operator *(FP s, FPVector2 a) => new FPVector2(a.X * s, a.Y * s);
    public static FPVector2 operator /(FPVector2 a, FP s) => new FPVector2(a.X / s, a.Y / s);
    /// <summary>
    /// Exact comparison of the components with no tolerance. GetHashCode combines the same two
    /// fields, so equal vectors hash alike.
    /// </summary>
    public static bool operator ==(FPVector2 a, FPVector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(FPVector2 a, FPVector2 b) => !(a == b);

    public readonly bool Equals(FPVector2 other) => this == other;
    public override readonly bool Equals(object obj) => obj is FPVector2 other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
  }
}
