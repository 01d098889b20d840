/*
 * Tests a capsule against a circle by finding the point of the capsule segment nearest the circle
 * centre. It is a hit when that distance is at most the sum of the radii. The contact can be
 * placed on the circle's surface or on the capsule's.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    public static class CapsuleCircle {

      public unsafe static bool Check(FP capsuleRadius, FP capsuleExtent, NarrowData2D* capsuleNarrow, FP circleRadius, FPVector2 circlePosition, bool detailed, CollisionResultInfo2D* result, bool contactPointAtCircle = false) {
        FPVector2 capsulePosition = (*capsuleNarrow).Position;
        FPVector2 up = capsulePosition + FPVector2.Up * capsuleExtent;
        FP rotSin    = (*capsuleNarrow).RotSin;
        FP rotCos    = (*capsuleNarrow).RotCos;

        FPVector2 capsuleAxis = FPVector2.Up * capsuleExtent;
        // The half-axis is rotated by the capsule and negated; top and bottom are the centre plus
        // and minus it.
        capsuleAxis           = -FPVector2.Rotate(capsuleAxis, rotSin, rotCos);
        FPVector2 capsuleTop  = capsulePosition + capsuleAxis;
        FPVector2 capsuleBot  = capsulePosition - capsuleAxis;
                  
        FPVector2 collision = FPCollision.ClosestPointOnSegment(circlePosition, capsuleTop, capsuleBot);
        FP distance         = FPVector2.Distance(collision, circlePosition);

        FPVector2 norm       = circlePosition - collision;
        FP minimumDistance   = capsuleRadius + circleRadius;

        if (distance > minimumDistance) {
          return false;
        }

        if (detailed) {
          // When the centre lies on the segment, the direction is taken from the capsule centre
          // instead. If that is zero as well, the capsule's rotated Right is used with the full
          // radius sum as depth. Otherwise depth also adds the extent: minimumDistance +
          // capsuleExtent - centre distance.
          if (distance <= FP.Epsilon) {
            (*result).Normal = (circlePosition - (*capsuleNarrow).Position).Normalized;
            if ((*result).Normal == FPVector2.Zero) {
              (*result).Normal = FPVector2.Rotate(FPVector2.Right, rotSin, rotCos);
              (*result).Penetration = minimumDistance;
            } else {
              FP length = FPVector2.Distance((*capsuleNarrow).Position, circlePosition);
              (*result).Penetration = minimumDistance + capsuleExtent - length;
            }

            if (contactPointAtCircle) {
              FPVector2 contact = circlePosition - (*result).Normal * circleRadius;
              CollisionResultInfo2D.AddContactPoint(result, contact);

            } else {
              FPVector2 contact = collision + (*result).Normal * capsuleRadius;
              CollisionResultInfo2D.AddContactPoint(result, contact);
            }

          } else {
            (*result).Penetration = minimumDistance - distance;
            (*result).Normal = norm.Normalized;

            // Example: radii 1 and 0.5 with the centre 1.2 from the segment give depth 0.3. The
            // capsule-side contact sits 1 from the segment point along the normal; the circle-side
            // contact sits 0.5 back from the circle centre.
            if (contactPointAtCircle) {
              FPVector2 contact = circlePosition - (*result).Normal * circleRadius;
              CollisionResultInfo2D.AddContactPoint(result, contact);

            } else {
              FPVector2 contact = collision + (*result).Normal * capsuleRadius;
              CollisionResultInfo2D.AddContactPoint(result, contact);
            }
          }
        }

        return true;
      }

    }
  }
}
