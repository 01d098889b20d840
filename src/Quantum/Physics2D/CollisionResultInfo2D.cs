using System;
using Photon.Deterministic;

namespace Quantum.Physics2D {

  public unsafe partial struct CollisionResultInfo2D {
    /// <summary>
    /// When set, the stored normal points the opposite way to what callers expect, and
    /// UpdateHitWithResult flips it.
    /// </summary>
    internal QBoolean InvertNormal;
    int _cpCount;
    public FP Penetration;
    public FPVector2 Normal;
    /// <summary>
    /// Raw storage read through ContactPoints; only the first _cpCount entries hold valid points.
    /// </summary>
    fixed byte _contactPoints[32];

    public static FPVector2 GetPoint(CollisionResultInfo2D* result, int contactPointIndex) {
      // Indices beyond the current count refer to stale or unset storage even if they fit in the
      // buffer.
      if (contactPointIndex < 0 || contactPointIndex >= result->_cpCount) {
        throw new IndexOutOfRangeException($"ContactPointIndex out of range. Valid range is: [0, {result->_cpCount})");
      }
      return ContactPoints(result)[contactPointIndex];
    }

    public readonly int ContactPointsCount => _cpCount;

    [Obsolete("Use GetAveragePoint instead, or GetPoint(CollisionResultInfo2D*, Int32) to get a specific contact point.")]
    public static FPVector2 GetPoint(CollisionResultInfo2D* result) {
      return GetAveragePoint(result);
    }

    public static FPVector2 GetAveragePoint(CollisionResultInfo2D* result) {
      // While they can theoretically have more than 2 contact points, in practice no 2D polygons or circles can produce
      //  more than 2 contact points, so we only need to cover the case of 1 or 2 contacts.
      var p = ContactPoints(result);
      // A single contact is returned directly, which avoids a fixed-point division.
      if (result->ContactPointsCount == 1) {
        return p[0];
      } else {
        var avePoint = new FPVector2();
        for (int i = 0; i < result->ContactPointsCount; i++) {
          avePoint += p[i];
        }
        // With zero contacts this divides by zero.
        avePoint /= result->ContactPointsCount;
        return avePoint;
      }
    }

    /// <summary>
    /// Updates a hit based on a per-contact result.
    /// </summary>
    public static Hit UpdateHitWithResult(CollisionResultInfo2D* result, ref Hit hit) {
      hit.Normal = result->Normal;
      hit.OverlapPenetration = result->Penetration;

      // calculate an average for the point
      hit.Point = default;
      for (int i = 0; i < result->ContactPointsCount; i++) {
        hit.Point += ContactPoints(result)[i];
      }
      // Assumes at least one contact point; a count of zero makes this a division by zero.
      hit.Point /= result->ContactPointsCount;

      // account for invert normals
      if (result->InvertNormal) {
        hit.Normal = -hit.Normal;
      }

      return hit;
    }
  }
}
