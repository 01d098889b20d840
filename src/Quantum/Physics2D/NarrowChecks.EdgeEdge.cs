/*
 * Tests one edge, the incident, against another, the reference, in the reference edge's local
 * frame, where the reference runs along X from -refEdgeExtent to refEdgeExtent. The incident must
 * cross the X axis within that span. Penetration and normal come from the shorter push of an
 * incident endpoint back across the line, or from a sideways push off the reference edge's end
 * when that is shorter. Both are then rotated back to world space.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    public static class EdgeEdge {

      public unsafe static bool Check(FP refEdgeExtent, FP incEdgeExtent, NarrowData2D* referenceEdge, NarrowData2D* incidentEdge, bool detailed, CollisionResultInfo2D* result) {

        // normal is the incident edge's direction negated, and point is one incident endpoint: the
        // centre plus that direction times the extent.
        FPVector2 normal;
        normal.X.RawValue = -(*incidentEdge).RotCos.RawValue;
        normal.Y.RawValue = -(*incidentEdge).RotSin.RawValue;
        FPVector2 point;
        point.X.RawValue = ((normal.X.RawValue * incEdgeExtent.RawValue + FP._0_50.RawValue) >> 16) + (*incidentEdge).Position.X.RawValue;
        point.Y.RawValue = ((normal.Y.RawValue * incEdgeExtent.RawValue + FP._0_50.RawValue) >> 16) + (*incidentEdge).Position.Y.RawValue;

        point.X.RawValue -= (*referenceEdge).Position.X.RawValue;
        point.Y.RawValue -= (*referenceEdge).Position.Y.RawValue;

        // Inverse rotation by the reference angle puts point into reference space; the direction
        // is rotated the same way below.
        long temp = (point.X.RawValue * (*referenceEdge).RotCos.RawValue + FP._0_50.RawValue) >> 16;
        temp += (point.Y.RawValue * (*referenceEdge).RotSin.RawValue + FP._0_50.RawValue) >> 16;
        long temp2 = (point.Y.RawValue * (*referenceEdge).RotCos.RawValue + FP._0_50.RawValue) >> 16;
        temp2 -= (point.X.RawValue * (*referenceEdge).RotSin.RawValue + FP._0_50.RawValue) >> 16;
        point.X.RawValue = temp;
        point.Y.RawValue = temp2;

        temp = (normal.X.RawValue * (*referenceEdge).RotCos.RawValue + FP._0_50.RawValue) >> 16;
        temp += (normal.Y.RawValue * (*referenceEdge).RotSin.RawValue + FP._0_50.RawValue) >> 16;
        temp2 = (normal.Y.RawValue * (*referenceEdge).RotCos.RawValue + FP._0_50.RawValue) >> 16;
        temp2 -= (normal.X.RawValue * (*referenceEdge).RotSin.RawValue + FP._0_50.RawValue) >> 16;
        normal.X.RawValue = temp;
        normal.Y.RawValue = temp2;

        FPVector2 other;
        // other is the incident's second endpoint, twice the extent back along the direction.
        other.X.RawValue = point.X.RawValue - (normal.X.RawValue * incEdgeExtent.RawValue * 2 + FP._0_50.RawValue >> 16);
        other.Y.RawValue = point.Y.RawValue - (normal.Y.RawValue * incEdgeExtent.RawValue * 2 + FP._0_50.RawValue >> 16);

        FP SmallX;
        FP BigX;
        if (point.X.RawValue >= other.X.RawValue) {
          SmallX.RawValue = other.X.RawValue;
          BigX.RawValue = point.X.RawValue;
        } else {
          SmallX.RawValue = point.X.RawValue;
          BigX.RawValue = other.X.RawValue;
        }

        // Rejected when the incident's X range misses the reference span, both ends lie on the
        // line, or both ends lie strictly on one side of it.
        if (SmallX.RawValue > refEdgeExtent.RawValue
         || BigX.RawValue < -refEdgeExtent.RawValue
         || point.Y.RawValue == 0 && other.Y.RawValue == 0
         || point.Y.RawValue * other.Y.RawValue > 0
         ) {
          return false;
        }


        FPVector2 line;
        line.X.RawValue = other.X.RawValue - point.X.RawValue;
        line.Y.RawValue = other.Y.RawValue - point.Y.RawValue;

        // The X offset from point to where the incident crosses y = 0, computed as line.X *
        // -point.Y / line.Y, with the product returned to fixed-point scale before the division.
        long collisionAlpha = (line.X.RawValue * -point.Y.RawValue + FP._0_50.RawValue >> 16 << 16) / line.Y.RawValue;

        FPVector2 collisionPoint = default;
        collisionPoint.X.RawValue = point.X.RawValue + collisionAlpha;

        FP distCollisionEdge = FPMath.Abs(collisionPoint.X);

        if (distCollisionEdge.RawValue > refEdgeExtent.RawValue) {
          return false;
        }

        if (!detailed) {
          return true;
        }
        
        // Depth is the smaller distance of an endpoint from the line, and the normal points so as
        // to move that endpoint back across. Example: point (0.5, 0.3) and other (0.5, -1); 0.3 is
        // less than 1, so depth is 0.3 and the normal is Down.
        if (point.Y.RawValue > 0) {
          if (point.Y.RawValue < -other.Y.RawValue) {
            (*result).Penetration.RawValue = point.Y.RawValue;
            (*result).Normal = FPVector2.Down;
          } else {
            (*result).Penetration.RawValue = -other.Y.RawValue;
            (*result).Normal = FPVector2.Up;
          }
        } else {
          if (-point.Y.RawValue < other.Y.RawValue) {
            (*result).Penetration.RawValue = -point.Y.RawValue;
            (*result).Normal = FPVector2.Up;
          } else {
            (*result).Penetration.RawValue = other.Y.RawValue > 0 ? other.Y.RawValue : 0;
            (*result).Normal = FPVector2.Down;
          }
        }
        
        // Sideways alternative: the distance from the crossing to the reference end, scaled by
        // |perp.X|, replaces the depth when smaller. perp's sign is chosen from the side of
        // point.Y and the sign of the crossing X. In the example, with a vertical incident and
        // extent 2, this gives 1.5 and is not used.
        FPVector2 perp;
        perp.X.RawValue = normal.Y.RawValue;
        perp.Y.RawValue = -normal.X.RawValue;

        long dist = (refEdgeExtent.RawValue - distCollisionEdge.RawValue) * FPMath.Abs(perp.X).RawValue + FP._0_50.RawValue >> 16;

        if (dist < (*result).Penetration.RawValue) {
          (*result).Penetration.RawValue = dist;
          if (point.Y.RawValue * collisionPoint.X.RawValue > 0) {
            (*result).Normal.X.RawValue = perp.X.RawValue;
            (*result).Normal.Y.RawValue = perp.Y.RawValue;
          } else {
            (*result).Normal.X.RawValue = -perp.X.RawValue;
            (*result).Normal.Y.RawValue = -perp.Y.RawValue;
          }
        }


        // Forward rotation plus the reference position returns the crossing point, and then the
        // normal, to world space.
        temp = (collisionPoint.X.RawValue * (*referenceEdge).RotCos.RawValue + FP._0_50.RawValue) >> 16;
        temp -= (collisionPoint.Y.RawValue * (*referenceEdge).RotSin.RawValue + FP._0_50.RawValue) >> 16;
        temp2 = (collisionPoint.X.RawValue * (*referenceEdge).RotSin.RawValue + FP._0_50.RawValue) >> 16;
        temp2 += (collisionPoint.Y.RawValue * (*referenceEdge).RotCos.RawValue + FP._0_50.RawValue) >> 16;
        collisionPoint.X.RawValue = temp + (*referenceEdge).Position.X.RawValue;
        collisionPoint.Y.RawValue = temp2 + (*referenceEdge).Position.Y.RawValue;

        CollisionResultInfo2D.AddContactPoint(result, collisionPoint);
        temp = ((*result).Normal.X.RawValue * (*referenceEdge).RotCos.RawValue + FP._0_50.RawValue) >> 16;
        temp -= ((*result).Normal.Y.RawValue * (*referenceEdge).RotSin.RawValue + FP._0_50.RawValue) >> 16;
        temp2 = ((*result).Normal.X.RawValue * (*referenceEdge).RotSin.RawValue + FP._0_50.RawValue) >> 16;
        temp2 += ((*result).Normal.Y.RawValue * (*referenceEdge).RotCos.RawValue + FP._0_50.RawValue) >> 16;
        (*result).Normal.X.RawValue = temp;
        (*result).Normal.Y.RawValue = temp2;

        return true;
      }
    }
  }
}
