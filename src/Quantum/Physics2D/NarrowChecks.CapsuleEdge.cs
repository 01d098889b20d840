/*
 * Tests a capsule against an edge in the edge's local frame, where the edge runs along X from
 * -edgeExtent to edgeExtent. The capsule must straddle the edge line. The edge must not lie
 * entirely on the negative side of the capsule's perpendicular axis. The closest points between
 * the capsule segment and the edge must lie within the capsule radius.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {
  internal partial class NarrowChecks {

    public static class CapsuleEdge {

      public unsafe static bool Check(FP capsuleRadius, FP capsuleExtent, NarrowData2D* capsuleNarrow, FP edgeExtent, NarrowData2D* edgeNarrow, bool detailed, CollisionResultInfo2D* result) { 
        FPVector2 edgeTransformPosition = (*edgeNarrow).Position;

        FPVector2 transformedPosition = (*capsuleNarrow).Position;

        transformedPosition -= edgeTransformPosition;

        var edgeTransformRotation = FPMath.Atan2((*edgeNarrow).RotSin, (*edgeNarrow).RotCos);

        transformedPosition = FPVector2.Rotate(transformedPosition, -edgeTransformRotation);

        var up = FPVector2.Up * capsuleExtent;
        up = -FPVector2.Rotate(up, (*capsuleNarrow).RotSin, (*capsuleNarrow).RotCos);
        up = FPVector2.Rotate(up, -edgeTransformRotation);

        var capsuleTop   = transformedPosition + up;
        var capsuleBottom = transformedPosition - up;

        var capsuleAxis = capsuleBottom - capsuleTop;

        FPVector2 axisNormalized = new FPVector2(capsuleAxis.Y, -capsuleAxis.X);
        axisNormalized = axisNormalized.Normalized;

        FPVector2 up2 = FPVector2.Up;
        FPVector2 left = new FPVector2(-edgeExtent, 0);
        FPVector2 right = new FPVector2(edgeExtent, 0);

        FP penetration = 0;

        FP upTop = FP.UseableMax;
        FP upBot = FP.UseableMin;

        // upTop ends as the capsule's lowest Y (endpoint minus radius) and upBot as its highest.
        // The capsule must reach both sides of y = 0, and depth is the shorter way out. Example: a
        // level capsule at y 0.3 with radius 0.5 spans -0.2 to 0.8, so depth is 0.2.
        FP upRes = FPVector2.Dot(up2, capsuleTop);
        if (upRes - capsuleRadius < upTop) upTop = upRes - capsuleRadius;
        if (upRes + capsuleRadius > upBot) upBot = upRes + capsuleRadius;

        upRes = FPVector2.Dot(up2, capsuleBottom);
        if (upRes - capsuleRadius < upTop) upTop = upRes - capsuleRadius;
        if (upRes + capsuleRadius > upBot) upBot = upRes + capsuleRadius;

        if (upTop > 0) return false;
        if (upBot < 0) return false;

        FP minDist = FPMath.Min(FPMath.Abs(upTop), FPMath.Abs(upBot));
        penetration = minDist;

        FP aMax = FP.UseableMax;
        FP aMin = FP.UseableMin;

        // aMax ends as the smaller projection of the edge endpoints on the capsule's
        // perpendicular, and aMin as the larger.
        FP aRes = FPVector2.Dot(axisNormalized, left);
        if (aRes < aMax) aMax = aRes;
        if (aRes > aMin) aMin = aRes;

        aRes = FPVector2.Dot(axisNormalized, right);
        if (aRes < aMax) aMax = aRes;
        if (aRes > aMin) aMin = aRes;


        if (aMax < 0 && aMin < 0) return false;

        FPVector2 closestA = FPCollision.ClosestPointBetweenSegments(capsuleBottom, capsuleTop, left, right);
        FPVector2 closestB = FPCollision.ClosestPointBetweenSegments(left, right, capsuleBottom, capsuleTop);

        FP distance = FPVector2.Distance(closestA, closestB);

        // Nearly parallel segments (cross product under FP.EN2) get a second try: the edge point
        // nearest the capsule centre, then the capsule point nearest to that.
        if (distance > capsuleRadius) {
          FPVector2 aDir = (capsuleBottom - capsuleTop);
          FPVector2 bDir = (left - right);
          FP cross = (aDir.X* bDir.Y - aDir.Y * bDir.X);
          if (FPMath.Abs(cross) < FP.EN2) {
            closestB = FPCollision.ClosestPointOnSegment(transformedPosition, left, right);
            closestA = FPCollision.ClosestPointOnSegment(closestB, capsuleBottom, capsuleTop);
            distance = FPVector2.Distance(closestA, closestB);
            if (distance > capsuleRadius) {
              return false;
            }
          }
          else {
            return false;
          }         
        }

        if (detailed) {
          // Touching or crossing segments: the contact is the capsule-side point in world space,
          // the normal is the edge's up axis pointing from the capsule centre's side toward the
          // edge, and depth comes from the Y test. Otherwise the contact is the edge point, the
          // normal runs from the capsule point to the edge point, and depth is radius minus their
          // gap.
          if (distance < FP.EN2) {

            FPVector2 worldContactPoint = edgeTransformPosition + FPVector2.Rotate(closestA, edgeTransformRotation);
            CollisionResultInfo2D.AddContactPoint(result, worldContactPoint);

            FPVector2 upWorld = transformedPosition.Y < 0 ? FPVector2.Down : FPVector2.Up;

            (*result).Normal = FPVector2.Rotate(-upWorld, edgeTransformRotation);
            (*result).Penetration = penetration;

          } else {

            FPVector2 worldContactPoint = edgeTransformPosition + FPVector2.Rotate(closestB, edgeTransformRotation);
            FPVector2 normal = closestA - closestB;
            FPVector2 normalNormalized = normal.Normalized;

            CollisionResultInfo2D.AddContactPoint(result, worldContactPoint);

            (*result).Normal = FPVector2.Rotate(-normalNormalized, edgeTransformRotation);
            (*result).Penetration = (capsuleRadius - distance);

          }
        }
        return true;
      }
    }
  }
}
