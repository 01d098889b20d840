namespace Photon.Deterministic {
  /// <summary>
  /// Closest-point and intersection tests on segments, circles and triangles. Segment parameters
  /// are normalized: 0 at the first end point, 1 at the second.
  /// </summary>
  public static class FPCollision {
    static FP SegmentParameter(FP dot, FP lengthSqr) => lengthSqr.RawValue == 0 ? FP._0 : FPMath.Clamp01(dot / lengthSqr);

    public static FPVector2 ClosestPointOnSegment(FPVector2 p, FPVector2 a, FPVector2 b) {
      var ab = b - a;
      return a + ab * SegmentParameter(FPVector2.Dot(p - a, ab), ab.SqrMagnitude);
    }

    public static FPVector3 ClosestPointOnSegment(FPVector3 p, FPVector3 a, FPVector3 b) {
      var ab = b - a;
      return a + ab * SegmentParameter(FPVector3.Dot(p - a, ab), ab.SqrMagnitude);
    }

    public static FPVector3 ClosestPointInSegment(FPVector3 p, FPVector3 a, FPVector3 b) => ClosestPointOnSegment(p, a, b);

    /// <summary>
    /// Parameters s on p1-q1 and t on p2-q2 of the closest pair of points of two segments, from
    /// the dot products of their directions d1, d2 and of r = p1 - p2.
    /// </summary>
    static void SegmentParameters(FP a, FP e, FP b, FP c, FP f, out FP s, out FP t) {
      // a = d1.d1, e = d2.d2, b = d1.d2, c = d1.r, f = d2.r
      if (a.RawValue == 0 && e.RawValue == 0) {
        s = t = FP._0;
        return;
      }
      if (a.RawValue == 0) {
        s = FP._0;
        t = FPMath.Clamp01(f / e);
        return;
      }
      if (e.RawValue == 0) {
        t = FP._0;
        s = FPMath.Clamp01(-c / a);
        return;
      }
      var denom = a * e - b * b;
      s = denom.RawValue > 0 ? FPMath.Clamp01((b * f - c * e) / denom) : FP._0;
      t = (b * s + f) / e;
      if (t.RawValue < 0) {
        t = FP._0;
        s = FPMath.Clamp01(-c / a);
      } else if (t > FP._1) {
        t = FP._1;
        s = FPMath.Clamp01((b - c) / a);
      }
    }

    /// <summary>The point on segment p1-q1 closest to segment p2-q2.</summary>
    public static FPVector2 ClosestPointBetweenSegments(FPVector2 p1, FPVector2 q1, FPVector2 p2, FPVector2 q2) {
      FPVector2 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
      SegmentParameters(d1.SqrMagnitude, d2.SqrMagnitude, FPVector2.Dot(d1, d2), FPVector2.Dot(d1, r), FPVector2.Dot(d2, r), out var s, out _);
      return p1 + d1 * s;
    }

    /// <summary>The point on segment p1-q1 closest to segment p2-q2.</summary>
    public static FPVector3 ClosestPointBetweenSegments(FPVector3 p1, FPVector3 q1, FPVector3 p2, FPVector3 q2) {
      ClosestPointBetweenSegments(p1, q1, p2, q2, out var c1, out _);
      return c1;
    }

    /// <summary>The closest pair: c1 on segment p1-q1, c2 on segment p2-q2.</summary>
    public static void ClosestPointBetweenSegments(FPVector3 p1, FPVector3 q1, FPVector3 p2, FPVector3 q2, out FPVector3 c1, out FPVector3 c2) {
      FPVector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
      SegmentParameters(d1.SqrMagnitude, d2.SqrMagnitude, FPVector3.Dot(d1, d2), FPVector3.Dot(d1, r), FPVector3.Dot(d2, r), out var s, out var t);
      c1 = p1 + d1 * s;
      c2 = p2 + d2 * t;
    }

    public static void ClampPointToAABB(FPVector2 point, FPVector2 extents, out FPVector2 clamped) {
      clamped = FPVector2.Clamp(point, -extents, extents);
    }

    public static bool LineIntersectsLine(FPVector2 p1, FPVector2 p2, FPVector2 q1, FPVector2 q2, out FPVector2 point) =>
      LineIntersectsLine(p1, p2, q1, q2, out point, out _, out _);

    public static bool LineIntersectsLine(FPVector2 p1, FPVector2 p2, FPVector2 q1, FPVector2 q2, out FPVector2 point, out FP alpha) =>
      LineIntersectsLine(p1, p2, q1, q2, out point, out alpha, out _);

    /// <summary>
    /// Whether segments p1-p2 and q1-q2 cross. On a hit, point is the crossing, alpha its
    /// parameter on q1-q2 and t its parameter on p1-p2. Parallel segments never cross.
    /// </summary>
    public static bool LineIntersectsLine(FPVector2 p1, FPVector2 p2, FPVector2 q1, FPVector2 q2, out FPVector2 point, out FP alpha, out FP t) {
      var d1 = p2 - p1;
      var d2 = q2 - q1;
      var denom = FPVector2.Cross(d1, d2);
      point = default;
      alpha = t = default;
      if (denom.RawValue == 0) return false;
      var r = q1 - p1;
      t = FPVector2.Cross(r, d2) / denom;
      alpha = FPVector2.Cross(r, d1) / denom;
      if (t.RawValue < 0 || t > FP._1 || alpha.RawValue < 0 || alpha > FP._1) return false;
      point = p1 + d1 * t;
      return true;
    }

    public static bool LineIntersectsCircle(FPVector2 start, FPVector2 end, FPVector2 center, FP radius, bool ignoreStartInside) =>
      LineIntersectsCircle(start, end, center, radius, out _, out _, ignoreStartInside);

    /// <summary>
    /// Whether segment start-end touches the circle; point is the first contact and t its
    /// parameter. A start inside the circle is a hit at t = 0 unless ignoreStartInside is set,
    /// in which case it is no hit.
    /// </summary>
    public static bool LineIntersectsCircle(FPVector2 start, FPVector2 end, FPVector2 center, FP radius, out FPVector2 point, out FP t, bool ignoreStartInside) {
      point = start;
      t = FP._0;
      var f = start - center;
      var c = f.SqrMagnitude - radius * radius;
      if (c.RawValue <= 0) return !ignoreStartInside;
      var d = end - start;
      var a = d.SqrMagnitude;
      var b = FPVector2.Dot(f, d);
      if (a.RawValue == 0 || b.RawValue >= 0) return false;
      var disc = b * b - a * c;
      if (disc.RawValue < 0) return false;
      t = (-b - FPMath.Sqrt(disc)) / a;
      if (t > FP._1) return false;
      point = start + d * t;
      return true;
    }

    public static bool CircleIntersectsCircle(FPVector2 p1, FP r1, FPVector2 p2, FP r2) => (p1 - p2).SqrMagnitude <= (r1 + r2) * (r1 + r2);

    public static bool CircleIntersectsTriangle(FPVector2 center, FP radius, FPVector2 v0, FPVector2 v1, FPVector2 v2) {
      if (TriangleContains(center, v0, v1, v2, true)) return true;
      var r2 = radius * radius;
      return (ClosestPointOnSegment(center, v0, v1) - center).SqrMagnitude <= r2
          || (ClosestPointOnSegment(center, v1, v2) - center).SqrMagnitude <= r2
          || (ClosestPointOnSegment(center, v2, v0) - center).SqrMagnitude <= r2;
    }

    static bool TriangleContains(FPVector2 p, FPVector2 a, FPVector2 b, FPVector2 c, bool inclusive) {
      long d0 = FPVector2.Cross(b - a, p - a).RawValue;
      long d1 = FPVector2.Cross(c - b, p - b).RawValue;
      long d2 = FPVector2.Cross(a - c, p - c).RawValue;
      if (inclusive) return (d0 >= 0 && d1 >= 0 && d2 >= 0) || (d0 <= 0 && d1 <= 0 && d2 <= 0);
      return (d0 > 0 && d1 > 0 && d2 > 0) || (d0 < 0 && d1 < 0 && d2 < 0);
    }

    /// <summary>Containment in the XZ plane, edges and corners included.</summary>
    public static bool TriangleContainsPointInclusive(FPVector3 p, FPVector3 v0, FPVector3 v1, FPVector3 v2) => TriangleContains(p.XZ, v0.XZ, v1.XZ, v2.XZ, true);

    /// <summary>Containment in the XZ plane, edges and corners excluded.</summary>
    public static bool TriangleContainsPointExclusive(FPVector3 p, FPVector3 v0, FPVector3 v1, FPVector3 v2) => TriangleContains(p.XZ, v0.XZ, v1.XZ, v2.XZ, false);

    /// <summary>Distance from p to the triangle; closest is the nearest point on it.</summary>
    public static FP ClosestDistanceToTriangle(FPVector3 p, FPVector3 a, FPVector3 b, FPVector3 c, out FPVector3 closest, out FP sqrDistance) {
      closest = ClosestPointOnTriangle(p, a, b, c);
      sqrDistance = (p - closest).SqrMagnitude;
      return FPMath.Sqrt(sqrDistance);
    }

    // Voronoi regions of the triangle: corners, then edges, then the face.
    static FPVector3 ClosestPointOnTriangle(FPVector3 p, FPVector3 a, FPVector3 b, FPVector3 c) {
      FPVector3 ab = b - a, ac = c - a, ap = p - a;
      FP d1 = FPVector3.Dot(ab, ap), d2 = FPVector3.Dot(ac, ap);
      if (d1.RawValue <= 0 && d2.RawValue <= 0) return a;
      var bp = p - b;
      FP d3 = FPVector3.Dot(ab, bp), d4 = FPVector3.Dot(ac, bp);
      if (d3.RawValue >= 0 && d4 <= d3) return b;
      var vc = d1 * d4 - d3 * d2;
      if (vc.RawValue <= 0 && d1.RawValue >= 0 && d3.RawValue <= 0) return a + ab * (d1 / (d1 - d3));
      var cp = p - c;
      FP d5 = FPVector3.Dot(ab, cp), d6 = FPVector3.Dot(ac, cp);
      if (d6.RawValue >= 0 && d5 <= d6) return c;
      var vb = d5 * d2 - d1 * d6;
      if (vb.RawValue <= 0 && d2.RawValue >= 0 && d6.RawValue <= 0) return a + ac * (d2 / (d2 - d6));
      var va = d3 * d6 - d5 * d4;
      if (va.RawValue <= 0 && (d4 - d3).RawValue >= 0 && (d5 - d6).RawValue >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
      var sum = va + vb + vc;
      if (sum.RawValue == 0) return a;
      return a + ab * (vb / sum) + ac * (vc / sum);
    }
  }
}
