/*
 * Tests an oriented box against a circle in the box's local frame, writing a normal, depth and one
 * contact point when asked. A bounding-circle test on the box's half-diagonal rejects far pairs
 * first. The circle centre is then either inside the box, handled with the nearest face, or
 * outside, handled by clamping the centre to the box.
 */
using Photon.Deterministic;
using System;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    public static class BoxCircle {

      public unsafe static bool Check(FPVector2 boxExtents, FP circleRadius, NarrowData2D* boxNarrow, FPVector2 circlePosition, bool detailed, CollisionResultInfo2D* result) {
        long extents       = boxExtents.Magnitude.RawValue;
        long dX            = circlePosition.X.RawValue - (*boxNarrow).Position.X.RawValue;
        long dY            = circlePosition.Y.RawValue - (*boxNarrow).Position.Y.RawValue;
        // Squared distances are computed on raw values; each product is shifted right 16 after
        // adding half, which returns it to fixed-point scale with rounding. The box is bounded by
        // a circle whose radius is its half-diagonal, and touching at that distance counts as no
        // hit.
        long boxCirDistSqr = ((dX * dX + FP._0_50.RawValue) >> 16) + ((dY * dY + FP._0_50.RawValue) >> 16);
        long rSum          = circleRadius.RawValue + extents;

        if (boxCirDistSqr >= ((rSum * rSum + FP._0_50.RawValue) >> 16)) {
          return false;
        }

        FPVector2 d        = default;
        d.X.RawValue       = (circlePosition.X - (*boxNarrow).Position.X).RawValue;
        d.Y.RawValue       = (circlePosition.Y - (*boxNarrow).Position.Y).RawValue;

        FPVector2 localPoint;
        // Inverse rotation by the box angle (x cos + y sin, y cos - x sin) puts the circle centre
        // in box-local space.
        localPoint.X.RawValue = ((d.X.RawValue * (*boxNarrow).RotCos.RawValue + FP._0_50.RawValue) >> 16) + ((d.Y.RawValue * (*boxNarrow).RotSin.RawValue + FP._0_50.RawValue) >> 16);
        localPoint.Y.RawValue = ((d.Y.RawValue * (*boxNarrow).RotCos.RawValue + FP._0_50.RawValue) >> 16) - ((d.X.RawValue * (*boxNarrow).RotSin.RawValue + FP._0_50.RawValue) >> 16);

        BoxBox.OOBB local     = new BoxBox.OOBB();
        local.Set(boxExtents);

        FPVector2 localPointBox, localNormalBox, normal, contact = default;

        if (local.InsideLocal(localPoint)) {
          if (detailed) {
            // With the centre inside, the normal is the nearest face's normal rotated to world
            // space, because the two negations cancel. Penetration is reported as the full radius,
            // and the contact is the centre moved back along the normal by its raw components
            // shifted right 8.
            localNormalBox            = local.NormalFromClosestFace(localPoint);

            localNormalBox.X.RawValue = -localNormalBox.X.RawValue;
            localNormalBox.Y.RawValue = -localNormalBox.Y.RawValue;

            (*result).Penetration     = circleRadius;
            (*result).Normal          = -FPVector2.Rotate(localNormalBox, (*boxNarrow).RotSin, (*boxNarrow).RotCos);
            contact.X.RawValue        = circlePosition.X.RawValue - ((*result).Normal.X.RawValue >> 8);
            contact.Y.RawValue        = circlePosition.Y.RawValue - ((*result).Normal.Y.RawValue >> 8);
            CollisionResultInfo2D.AddContactPoint(result, contact);
          }
          return true;
        }

        // InsideLocal includes the boundary, so a centre reaching this line is strictly outside
        // and its offset to the clamped point is never zero before Normalize.
        localPointBox             = FPVector2.Clamp(localPoint, -boxExtents, boxExtents);

        if (FPVector2.DistanceSquared(localPointBox, localPoint).RawValue <= circleRadius.RawValue * circleRadius.RawValue >> 16) {
          normal.X.RawValue = localPointBox.X.RawValue - localPoint.X.RawValue;
          normal.Y.RawValue = localPointBox.Y.RawValue - localPoint.Y.RawValue;
          normal            = FPVector2.Normalize(normal, out FP normalLen);
          (*result).Penetration.RawValue = circleRadius.RawValue - normalLen.RawValue;
          if ((*result).Penetration.RawValue < 0) {
            return false;
          }
          normal            = FPVector2.Rotate(normal, (*boxNarrow).RotSin, (*boxNarrow).RotCos);
          if (detailed) {
            // The contact is the clamped box point in world space. The normal is the centre-to-box
            // direction negated, so it points from the box toward the circle.
            FPVector2 tempVec = FPVector2.Rotate(localPointBox, (*boxNarrow).RotSin, (*boxNarrow).RotCos);
            FPVector2 point;
            point.X.RawValue = (*boxNarrow).Position.X.RawValue + tempVec.X.RawValue;
            point.Y.RawValue = (*boxNarrow).Position.Y.RawValue + tempVec.Y.RawValue;
            CollisionResultInfo2D.AddContactPoint(result, point);
            (*result).Normal = -normal;
          }
          return true;
        }

        return false;
      }
    }
  }
}
