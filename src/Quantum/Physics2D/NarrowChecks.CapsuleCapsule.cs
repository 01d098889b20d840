/*
 * Tests two capsules by comparing the distance between their core segments with the sum of the
 * radii, touching included. It builds a normal from capsule A toward B and a contact on A's
 * surface.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    public static class CapsuleCapsule {

      public unsafe static bool Check(FP radiusA, FP extentA, NarrowData2D* aNarrow, FP radiusB, FP extentB, NarrowData2D* bNarrow, bool detailed, CollisionResultInfo2D* result) {
        FPVector2 a = FPVector2.Up * extentA;
        a = -FPVector2.Rotate(a, (*aNarrow).RotSin, (*aNarrow).RotCos);

        FPVector2 aTop    = (*aNarrow).Position + a;
        FPVector2 aBottom = (*aNarrow).Position - a;

        a = FPVector2.Up * extentB;
        a = -FPVector2.Rotate(a, (*bNarrow).RotSin, (*bNarrow).RotCos);

        FPVector2 bTop    = (*bNarrow).Position + a;
        FPVector2 bBottom = (*bNarrow).Position - a;

        // p comes from the pair of segments, and closestB is the point of B's segment nearest to
        // p; their gap is the core distance.
        FPVector2 p         = FPCollision.ClosestPointBetweenSegments(aTop, aBottom, bTop, bBottom);
        FPVector2 closestB  = FPCollision.ClosestPointOnSegment(p, bTop, bBottom);

        if (FPVector2.Distance(p, closestB) <= radiusA + radiusB) {
          if (detailed) {
            FPVector2 normal      = FPVector2.Zero;
            FPVector2 point       = FPVector2.Zero;
            FP distance           = FPVector2.Distance(p, closestB);
            // Equal centres give no direction, so Right is used and the contact is B's centre.
            // Crossing segments (distance under FP.Epsilon) use the centre-to-centre direction,
            // and p moves to A's end that faces B.
            if ((*aNarrow).Position == (*bNarrow).Position) {
              normal              = FPVector2.Right;
              point               = (*bNarrow).Position;
            } else {
              if (distance < FP.Epsilon) {
                normal            = ((*bNarrow).Position - (*aNarrow).Position).Normalized;
                var aTopProduct   = FPVector2.Dot((aTop - (*aNarrow).Position).Normalized, ((*bNarrow).Position - (*aNarrow).Position).Normalized);
                if (aTopProduct > 0) {
                  p               = aTop;
                } else {
                  p               = aBottom;
                }
              } else {
                normal            = (closestB - p).Normalized;
              }
              // The contact sits radiusA along the normal from p. Penetration is radiusA + radiusB
              // - distance; for example, radii 1 and 0.5 at distance 1.2 give 0.3.
              point               = p + normal * radiusA;
            }

            CollisionResultInfo2D.AddContactPoint(result, point);
            (*result).Normal      = normal;
            (*result).Penetration = (radiusA + radiusB - distance);
          }

          return true;
        }

        return false;
      }
    }
  }
}
