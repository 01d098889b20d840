/*
 * Tests a circle against an edge by projecting the circle centre onto the edge and taking the
 * nearest edge point: the first endpoint, the second endpoint, or the foot of the projection. It
 * is a hit when that distance is at most the radius, touching included.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    public static class CircleEdge {

      public unsafe static bool Check(FP circleRadius, FPVector2 circlePosition, FP edgeExtent, NarrowData2D* edgeNarrow, bool detailed, CollisionResultInfo2D* result) {
        FPVector2 point;

        FPVector2 Lf = FPVector2.Left * edgeExtent;
        Lf = FPVector2.Rotate(Lf, (*edgeNarrow).RotSin, (*edgeNarrow).RotCos);
        FPVector2 Lt = -Lf;
        Lf += (*edgeNarrow).Position;
        Lt += (*edgeNarrow).Position;

        // linearProjection is the centre's distance along the edge from its first endpoint, using
        // (cos, sin) as the edge direction. pointX, pointY is the foot of that projection on the
        // edge line.
        long circleEdgeDist = circlePosition.X.RawValue - Lf.X.RawValue;
        long circleEdgeDistY = circlePosition.Y.RawValue - Lf.Y.RawValue;
        long edgeLength = edgeExtent.RawValue + edgeExtent.RawValue;
        long rotCos = (*edgeNarrow).RotCos.RawValue;
        long rotSin = (*edgeNarrow).RotSin.RawValue;

        long linearProjection = ((rotCos * circleEdgeDist + FP._0_50.RawValue) >> 16) + ((rotSin * circleEdgeDistY + FP._0_50.RawValue) >> 16);
        long pointX = Lf.X.RawValue + ((rotCos * linearProjection + FP._0_50.RawValue) >> 16);
        long pointY = Lf.Y.RawValue + ((rotSin * linearProjection + FP._0_50.RawValue) >> 16);

        FPVector2 edgeNormal;
        edgeNormal.X.RawValue = circlePosition.X.RawValue - pointX;
        edgeNormal.Y.RawValue = circlePosition.Y.RawValue - pointY;
        edgeNormal = FPVector2.Normalize(edgeNormal);

        long penetration = 0;

        // Before the first endpoint, the distance to that endpoint decides. The normal points from
        // the circle centre to the endpoint.
        if (linearProjection < 0) {
          
          penetration = ((Lf.X.RawValue - circlePosition.X.RawValue) * (Lf.X.RawValue - circlePosition.X.RawValue) >> 16);
          penetration += ((Lf.Y.RawValue - circlePosition.Y.RawValue) * (Lf.Y.RawValue - circlePosition.Y.RawValue) >> 16);

          penetration = FPMath.SqrtRaw(penetration);

          if (penetration <= circleRadius.RawValue) {
            if (detailed) {
              CollisionResultInfo2D.AddContactPoint(result, Lf);

              (*result).Normal.X.RawValue = -circleEdgeDist;
              (*result).Normal.Y.RawValue = -circleEdgeDistY;
              (*result).Normal  = FPVector2.Normalize((*result).Normal);
              (*result).Penetration.RawValue = circleRadius.RawValue - penetration;
            }

            return true;
          }
          return false;
        }

        // Past the second endpoint; the edge length is twice the extent.
        if (linearProjection > edgeLength) {

          penetration = ((Lt.X.RawValue - circlePosition.X.RawValue) * (Lt.X.RawValue - circlePosition.X.RawValue) >> 16);
          penetration += ((Lt.Y.RawValue - circlePosition.Y.RawValue) * (Lt.Y.RawValue - circlePosition.Y.RawValue) >> 16);

          penetration = FPMath.SqrtRaw(penetration);

          if (penetration <= circleRadius.RawValue) {
            if (detailed) {
              CollisionResultInfo2D.AddContactPoint(result, Lt);

              (*result).Normal = Lt - circlePosition;
              (*result).Normal = FPVector2.Normalize((*result).Normal);
              (*result).Penetration.RawValue = circleRadius.RawValue - penetration;
            }

            return true;
          }
          return false;
        }


        // Example: an unrotated edge of extent 1 at the origin and a circle of radius 0.5 at (0.5,
        // 0.3). The projection 1.5 lies within 0 to 2, the foot is (0.5, 0), the distance is 0.3,
        // the depth 0.2 and the normal (0, -1).
        penetration = ((pointX - circlePosition.X.RawValue) * (pointX - circlePosition.X.RawValue) + FP._0_50.RawValue >> 16);
        penetration += ((pointY - circlePosition.Y.RawValue) * (pointY - circlePosition.Y.RawValue) + FP._0_50.RawValue >> 16);
        penetration = FPMath.SqrtRaw(penetration);

        if (penetration <= circleRadius.RawValue) {
          if (detailed) {
            point.X.RawValue  = pointX;
            point.Y.RawValue  = pointY;
            CollisionResultInfo2D.AddContactPoint(result, point);

            (*result).Normal  = -edgeNormal;
            (*result).Penetration.RawValue = circleRadius.RawValue - penetration;
          }
          return true;
        }

        return false;
      }
    }
  }
}
