/*
 * Tests two circles with raw fixed-point arithmetic and reports a normal from A toward B, a depth,
 * and a contact on A's surface.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    public static class CircleCircle {

      public unsafe static bool Check(FP radiusA, FPVector2 aPos, FP radiusB, FPVector2 bPos, bool detailed, CollisionResultInfo2D* result) {
        FP   dXRaw        = bPos.X - aPos.X;
        FP   dYRaw        = bPos.Y - aPos.Y;
        long dX           = dXRaw.RawValue;
        long dY           = dYRaw.RawValue;
        long distSqr      = (dX * dX + FP._0_50.RawValue >> 16) + (dY * dY + FP._0_50.RawValue >> 16);
        long rSum         = radiusA.RawValue + radiusB.RawValue;

        // Circles that only touch, with distance equal to the radius sum, are not a hit.
        if (distSqr >= (rSum * rSum + FP._0_50.RawValue) >> 16) {
          return false;
        }

        long distance;
        if (detailed) {
          
          distance            = FPMath.SqrtRaw(distSqr);

          // Centres within raw 66 of each other give no usable direction, so the normal is (1, 0)
          // and A's centre is the contact. Otherwise, for example, A at (0, 0) with r 1 and B at
          // (1.5, 0) with r 1 give depth 0.5, normal (1, 0) and contact (1, 0).
          if (distance <= 66) {
            (*result).Penetration = radiusA;

            (*result).Normal.X.RawValue = FP._1.RawValue;
            (*result).Normal.Y.RawValue = 0;

            CollisionResultInfo2D.AddContactPoint(result, aPos);

          } else {
            (*result).Penetration.RawValue = rSum - distance;

            (*result).Normal.X.RawValue = (dX << 16) / distance;
            (*result).Normal.Y.RawValue = (dY << 16) / distance;

            FPVector2 point;
            point.X.RawValue = (((*result).Normal.X.RawValue * radiusA.RawValue + FP._0_50.RawValue) >> 16) + aPos.X.RawValue;
            point.Y.RawValue = (((*result).Normal.Y.RawValue * radiusA.RawValue + FP._0_50.RawValue) >> 16) + aPos.Y.RawValue;

            CollisionResultInfo2D.AddContactPoint(result, point);
          } 
        }

        return true;
      }
    }
  }
}
