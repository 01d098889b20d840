using System;
using System.Runtime.CompilerServices;

namespace Quantum.Physics3D {
  using Photon.Deterministic;

  public unsafe partial struct CollisionResultInfo3D {
    internal QBoolean InvertNormal;
    private  Int32 _cpCount;
    public   FP    Penetration;
    public   FPVector3 Normal;
    /// <summary>
    /// Raw storage for up to four 24-byte FPVector3 contact points; only the first _cpCount entries
    /// are meaningful.
    /// </summary>
    private  fixed byte _contactPoints[96];

    public readonly Int32 ContactPointsCount => _cpCount;

    [System.Obsolete("Use GetAveragePoint instead, or GetPoint(CollisionResultInfo3D*, Int32) to get a specific contact point.")]
    public static FPVector3 GetPoint(CollisionResultInfo3D* result) {
      return GetAveragePoint(result);
    }

    /// <summary>
    /// Get the collision info's average contact point.
    /// </summary>
    /// <param name="collisionResultInfo">The collision result info object. This object can be generated via Narrow.CollisionChecks. E.g. CollisionChecks.Check(Shape3D.SphereShape sphereShapeA, Shape3D.SphereShape sphereShapeB, FPVector3 positionA, FPVector3 positionB, out CollisionResultInfo3D result).</param>
    public static FPVector3 GetAveragePoint(CollisionResultInfo3D* collisionResultInfo) {
      FPVector3 average = default;
      for (int i = 0; i < collisionResultInfo->ContactPointsCount; i++) {
        average += ContactPoints(collisionResultInfo)[i];
      }
      // Divides by the count, so with no contact points this divides by zero.
      average /= collisionResultInfo->ContactPointsCount;
      return average;
    }

    /// <summary>
    /// Get a specific contact's point.
    /// </summary>
    /// <param name="collisionResultInfo">The collision result info object. This object can be generated via Narrow.CollisionChecks.</param>
    public static FPVector3 GetPoint(CollisionResultInfo3D* collisionResultInfo, Int32 contactPointIndex) {
      // Only indices below the stored count are valid even though the buffer has room for more.
      if (contactPointIndex < 0 || contactPointIndex >= collisionResultInfo->_cpCount) {
        throw new System.IndexOutOfRangeException($"ContactPointIndex out of range. Valid range is: [0, {collisionResultInfo->_cpCount})");
      }
      return ContactPoints(collisionResultInfo)[contactPointIndex];
    }

    /// <summary>
    /// Updates a hit info object with the given result's data.
    /// </summary>
    /// <param name="result">The collision result. This object can be generated via Narrow.CollisionChecks.</param>
    /// <param name="hit">The hit to convert.</param>
    /// <returns>Returns the modified hit.</returns>
    public static Hit3D UpdateHitWithResult(CollisionResultInfo3D* result, ref Hit3D hit) {
      hit.Normal            = result->Normal;
      hit.OverlapPenetration = result->Penetration;
      hit.Point             = default;
      for (int i = 0; i < result->ContactPointsCount; i++) {
        hit.Point += ContactPoints(result)[i];
      }
      // The point is the average of all contact points, so a result with zero contacts makes this
      // a division by zero.
      hit.Point /= result->ContactPointsCount;
      // Some checks are run with the shapes swapped internally; this flag flips the normal back to
      // the caller's order.
      if (result->InvertNormal) {
        hit.Normal = -hit.Normal;
      }
      return hit;
    }
  }
}
