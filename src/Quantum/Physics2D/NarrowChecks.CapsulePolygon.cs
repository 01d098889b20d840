/*
 * Tests a capsule against a convex polygon in the polygon's local frame by measuring each polygon
 * edge's closest approach to the capsule segment. A capsule centre behind every face is treated as
 * inside and reported with the full radius. Otherwise the edge with the smallest gap decides the
 * hit, the depth and the contact.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {
  internal partial class NarrowChecks {

    public static class CapsulePolygon {

      public unsafe static bool Check(FP capsuleRadius, FP capsuleExtent, NarrowData2D* capsuleNarrow, PolygonPolygon.Polygon* polygon, bool detailed, CollisionResultInfo2D* result) {
        var polyPos = (*polygon).Position;
        var verts = (*polygon).Vertices;
        var polyNormals = (*polygon).Normals;
        // The polygon angle, recovered with Atan2.
        var polyAngle = FPMath.Atan2((*polygon).RotSin, (*polygon).RotCos);

        // The capsule centre is moved into polygon space by subtracting the polygon position and
        // rotating by minus its angle.
        var capsulePosRelative = (*capsuleNarrow).Position;
        capsulePosRelative -= polyPos;
        capsulePosRelative = FPVector2.Rotate(capsulePosRelative, -polyAngle);

        var up = FPVector2.Up * capsuleExtent;
        up = -FPVector2.Rotate(up, (*capsuleNarrow).RotSin, (*capsuleNarrow).RotCos);
        up = FPVector2.Rotate(up, -polyAngle);

        var capsuleTop = capsulePosRelative + up;
        var capsuleBottom = capsulePosRelative - up;

        FPVector2 relVelocity = FPVector2.Zero;
        FPVector2 normalVelSum = FPVector2.Zero;
        FP totalPenetration = FP.MaxValue;
        int sum = 0;
        FPVector2 contactPoint = FPVector2.Zero;
        FPVector2 normal = FPVector2.Zero;
        FP minDist = FP.UseableMax;
        bool norIsVert = false;

        for (int i = 0; i < (*polygon).VerticesCount; i++) {
          int nextInd = i + 1;

          if (nextInd >= (*polygon).VerticesCount) {
            nextInd = 0;
          }

          // For each edge: the closest point between the edge and the capsule segment, the capsule
          // point nearest to it, their gap, and that point's distance from the capsule centre.
          var closestPoint = FPCollision.ClosestPointBetweenSegments(verts[i], verts[nextInd], capsuleTop, capsuleBottom);
          var closestCapSeg = FPCollision.ClosestPointOnSegment(closestPoint, capsuleTop, capsuleBottom);
          var distance = FPVector2.Distance(closestPoint, closestCapSeg);
          var capCenterDist = FPVector2.Distance(closestPoint, capsulePosRelative);

          // A gap under FP.EN2 means the capsule segment touches or crosses this edge.
          if (distance <= FP.EN2)
          {
            norIsVert = true;
          }

          // The edge closest to the capsule centre supplies the normal used in the inside case.
          if (capCenterDist < minDist)
          {
            minDist = capCenterDist;
            normal = polyNormals[i];
          }

          // A new smallest gap stores the contact and the direction from polygon to capsule. While
          // that gap is under the radius, the edge's normal is also added to the sum used when the
          // segment crosses edges.
          if (distance < totalPenetration)
          {
            totalPenetration = distance;
            relVelocity = (closestCapSeg - closestPoint).Normalized;
            contactPoint = closestPoint;

            if (distance < capsuleRadius) {
              normalVelSum += polyNormals[i];
            }
          }

          // Counts faces with the capsule centre behind them; the total is compared with
          // NormalsCount below.
          if (FPVector2.Dot(polyNormals[i], capsulePosRelative - verts[i]) < 0) {
            sum++;
          }

        }

        if (sum == (*polygon).NormalsCount) {

          if (detailed) {
            (*result).Normal = FPVector2.Rotate(-normal, polyAngle);
            (*result).Penetration = capsuleRadius;

            CollisionResultInfo2D.AddContactPoint(result, (*capsuleNarrow).Position);
          }

          return true;
        }

        // Depth is the radius minus the smallest gap, floored at zero. The normal is the negated
        // summed face normal when the segment crosses an edge, and otherwise the negated
        // polygon-to-capsule direction, rotated by the polygon angle.
        if (totalPenetration <= capsuleRadius) {
          if (detailed) {
            (*result).Penetration = (capsuleRadius - totalPenetration);

            if ((*result).Penetration < FP._0) {
              (*result).Penetration = FP._0;
            }

            FPVector2 normalSum;

            if (norIsVert)
            {
              normalSum = -normalVelSum.Normalized;
            }
            else
            {
              normalSum = -relVelocity.Normalized;
            }

            (*result).Normal = FPVector2.Rotate(normalSum, polyAngle);

            FPVector2 worldContactPoint = FPVector2.Rotate(contactPoint, polyAngle) + (*polygon).Position;
            CollisionResultInfo2D.AddContactPoint(result, worldContactPoint);
          }
          return true;
        }

        return false;
      }
    }
  }
}
