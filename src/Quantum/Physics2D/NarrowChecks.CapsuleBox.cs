/*
 * Runs a separating-axis test between a capsule and an oriented box in the box's local frame. It
 * tests the box's Y axis, its X axis and the axis perpendicular to the capsule, then confirms the
 * hit with the closest points between the capsule segment and one box face. Each box axis gives a
 * depth and a candidate face, and the higher-scoring one is kept. The capsule axis can take over
 * when the capsule sticks out past the box along both box axes. Results are rotated back by the
 * box angle recovered with Atan2.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {
  internal partial class NarrowChecks {

    public static class CapsuleBox {

      public unsafe static bool Check(FP capsuleRadius, FP capsuleExtent, FPVector2 boxExtents, NarrowData2D* capsuleNarrow, NarrowData2D* boxNarrow, bool detailed, CollisionResultInfo2D* result) {
        FPVector2 boxTransformPosition = (*boxNarrow).Position;
        FPVector2 transformedPosition = (*capsuleNarrow).Position;

        // The capsule centre is moved into box space by subtracting the box position and rotating
        // by minus the box angle.
        transformedPosition -= boxTransformPosition;

        var boxTransformRotation = FPMath.Atan2((*boxNarrow).RotSin, (*boxNarrow).RotCos);

        transformedPosition = FPVector2.Rotate(transformedPosition, -boxTransformRotation);

        // The capsule's half-axis is rotated by the capsule, negated, then turned into box space;
        // top and bottom are the centre plus and minus it.
        var up = FPVector2.Up * capsuleExtent;
        up = -FPVector2.Rotate(up, (*capsuleNarrow).RotSin, (*capsuleNarrow).RotCos);
        up = FPVector2.Rotate(up, -boxTransformRotation);

        var capsuleTop = transformedPosition + up;
        var capsuleBottom = transformedPosition - up;

        var capsuleAxis = capsuleBottom - capsuleTop;

        FPVector2 axisNormalized, faceNormalUD, faceNormalRL, centerDivWorld, capsuleDelta, boxFaceNormal;
        FP penetration;

        // The perpendicular of the capsule axis. A zero-length capsule has no direction, so Right
        // is used instead.
        FPVector2 faceNormalLR = new FPVector2(capsuleAxis.Y, -capsuleAxis.X);
        axisNormalized = faceNormalLR.Normalized;

        if (axisNormalized == FPVector2.Zero) {
          axisNormalized = FPVector2.Right;
        }

        // Each component is flipped toward the capsule centre's side, so the axis faces the
        // capsule.
        if (axisNormalized.X * transformedPosition.X < 0) {
          axisNormalized.X = -axisNormalized.X;
        }

        if (axisNormalized.Y * transformedPosition.Y < 0) {
          axisNormalized.Y = -axisNormalized.Y;
        }

        faceNormalUD = FPVector2.Up;
        faceNormalRL = FPVector2.Right;

        FPVector2 ul = new FPVector2(-boxExtents.X, boxExtents.Y);
        FPVector2 ur = new FPVector2(boxExtents.X, boxExtents.Y);
        FPVector2 ll = new FPVector2(-boxExtents.X, -boxExtents.Y);
        FPVector2 lr = new FPVector2(boxExtents.X, -boxExtents.Y);

        boxFaceNormal = faceNormalUD;
        // The top face is the default; capsuleDelta and centerDivWorld hold the two corner ends of
        // whichever face is chosen.
        penetration = FP.UseableMax;
        capsuleDelta = ul;
        centerDivWorld = ur;
        bool lessBot = false;
        bool moreTop = false;

        FP maxPenetration = FP.UseableMin;

        FP maxColliderPoint = FP.UseableMin;
        FP minColliderPoint = FP.UseableMax;

        // Box projection on Y. For the capsule, maxCapsulePoint ends as its lowest projection
        // (endpoint minus radius) and minCapsulePoint as its highest (endpoint plus radius).
        FP t = FPVector2.Dot(faceNormalUD, ul);
        if (t < minColliderPoint) minColliderPoint = t;
        if (t > maxColliderPoint) maxColliderPoint = t;

        t = FPVector2.Dot(faceNormalUD, ur);
        if (t < minColliderPoint) minColliderPoint = t;
        if (t > maxColliderPoint) maxColliderPoint = t;

        t = FPVector2.Dot(faceNormalUD, ll);
        if (t < minColliderPoint) minColliderPoint = t;
        if (t > maxColliderPoint) maxColliderPoint = t;

        t = FPVector2.Dot(faceNormalUD, lr);
        if (t < minColliderPoint) minColliderPoint = t;
        if (t > maxColliderPoint) maxColliderPoint = t;

        FP maxCapsulePoint = FP.UseableMax;
        FP minCapsulePoint = FP.UseableMin;

        t = FPVector2.Dot(faceNormalUD, capsuleTop);
        if (t - capsuleRadius < maxCapsulePoint) maxCapsulePoint = t - capsuleRadius;
        if (t + capsuleRadius > minCapsulePoint) minCapsulePoint = t + capsuleRadius;

        t = FPVector2.Dot(faceNormalUD, capsuleBottom);
        if (t - capsuleRadius < maxCapsulePoint) maxCapsulePoint = t - capsuleRadius;
        if (t + capsuleRadius > minCapsulePoint) minCapsulePoint = t + capsuleRadius;

        // No overlap on this axis means the shapes are apart.
        if (maxColliderPoint < maxCapsulePoint || minCapsulePoint < minColliderPoint) {
          return false;
        }

        // Depth is measured toward the side that holds the capsule centre. maxPenetration scores
        // the axis as the centre's distance plus radius minus the box half-extent. Example:
        // extents (2, 1) and a level capsule at y 1.3 with radius 0.5 give a depth of |1 - 0.8| =
        // 0.2 and a score of 1.3 + 0.5 - 1 = 0.8.
        penetration = FPMath.Abs(transformedPosition.Y > 0 ? maxColliderPoint - maxCapsulePoint : minColliderPoint - minCapsulePoint);
        maxPenetration = FPMath.Abs(transformedPosition.Y) + capsuleRadius - maxColliderPoint;

        // The face toward the capsule centre becomes the candidate: the top face (ul to ur) or the
        // bottom face (ll to lr).
        if (transformedPosition.Y > 0) {
          boxFaceNormal = faceNormalUD;
          capsuleDelta = ul;
          centerDivWorld = ur;
        } else {
          boxFaceNormal = -faceNormalUD;
          capsuleDelta = ll;
          centerDivWorld = lr;
        }

        // lessBot is set when the capsule's range reaches past the box on either side along Y.
        if (minCapsulePoint > maxColliderPoint || maxCapsulePoint < minColliderPoint) {
          lessBot = true;
        }

        minColliderPoint = FP.UseableMax;
        maxColliderPoint = FP.UseableMin;

        t = FPVector2.Dot(faceNormalRL, ul);
        if (t < minColliderPoint) minColliderPoint = t;
        if (t > maxColliderPoint) maxColliderPoint = t;

        t = FPVector2.Dot(faceNormalRL, ur);
        if (t < minColliderPoint) minColliderPoint = t;
        if (t > maxColliderPoint) maxColliderPoint = t;

        t = FPVector2.Dot(faceNormalRL, ll);
        if (t < minColliderPoint) minColliderPoint = t;
        if (t > maxColliderPoint) maxColliderPoint = t;

        t = FPVector2.Dot(faceNormalRL, lr);
        if (t < minColliderPoint) minColliderPoint = t;
        if (t > maxColliderPoint) maxColliderPoint = t;

        maxCapsulePoint = FP.UseableMax;
        minCapsulePoint = FP.UseableMin;

        t = FPVector2.Dot(faceNormalRL, capsuleTop);
        if (t - capsuleRadius < maxCapsulePoint) maxCapsulePoint = t - capsuleRadius;
        if (t + capsuleRadius > minCapsulePoint) minCapsulePoint = t + capsuleRadius;

        t = FPVector2.Dot(faceNormalRL, capsuleBottom);
        if (t - capsuleRadius < maxCapsulePoint) maxCapsulePoint = t - capsuleRadius;
        if (t + capsuleRadius > minCapsulePoint) minCapsulePoint = t + capsuleRadius;

        if (maxColliderPoint < maxCapsulePoint || minCapsulePoint < minColliderPoint) {
          return false;
        }

        // The same test along X. Its face replaces the Y face only with a strictly larger score.
        t = FPMath.Abs(transformedPosition.X > 0 ? maxColliderPoint - maxCapsulePoint : minColliderPoint - minCapsulePoint);

        FP t2 = FPMath.Abs(transformedPosition.X) + capsuleRadius - maxColliderPoint;

        if (t2 > maxPenetration) {
          maxPenetration = t2;
          penetration = t;

          if (transformedPosition.X > 0)
          {
            boxFaceNormal = faceNormalRL;
            capsuleDelta = ur;
            centerDivWorld = lr;
          }
          else
          {
            boxFaceNormal = -faceNormalRL;
            capsuleDelta = ul;
            centerDivWorld = ll;
          }
        }

        // moreTop is the X counterpart of lessBot.
        if (minCapsulePoint > maxColliderPoint || maxCapsulePoint < minColliderPoint) {
          moreTop = true;
        }

        minColliderPoint = FP.UseableMax;
        maxColliderPoint = FP.UseableMin;

        t = FPVector2.Dot(axisNormalized, ul);
        if (t < minColliderPoint) minColliderPoint = t;
        if (t > maxColliderPoint) maxColliderPoint = t;

        t = FPVector2.Dot(axisNormalized, ur);
        if (t < minColliderPoint) minColliderPoint = t;
        if (t > maxColliderPoint) maxColliderPoint = t;

        t = FPVector2.Dot(axisNormalized, ll);
        if (t < minColliderPoint) minColliderPoint = t;
        if (t > maxColliderPoint) maxColliderPoint = t;

        t = FPVector2.Dot(axisNormalized, lr);
        if (t < minColliderPoint) minColliderPoint = t;
        if (t > maxColliderPoint) maxColliderPoint = t;

        maxCapsulePoint = FP.UseableMax;
        minCapsulePoint = FP.UseableMin;

        t = FPVector2.Dot(axisNormalized, capsuleTop);
        if (t - capsuleRadius < maxCapsulePoint) maxCapsulePoint = t - capsuleRadius;
        if (t + capsuleRadius > minCapsulePoint) minCapsulePoint = t + capsuleRadius;

        t = FPVector2.Dot(axisNormalized, capsuleBottom);
        if (t - capsuleRadius < maxCapsulePoint) maxCapsulePoint = t - capsuleRadius;
        if (t + capsuleRadius > minCapsulePoint) minCapsulePoint = t + capsuleRadius;

        if (maxColliderPoint < maxCapsulePoint || minCapsulePoint < minColliderPoint) {
          return false;
        }

        // The overlap of the two ranges on the capsule's perpendicular. It replaces the box-axis
        // result only when the capsule sticks out along both box axes, beats the current depth by
        // more than FP.EN2, and stays under twice the radius.
        FP rotationalPenDist = FPMath.Min(maxColliderPoint, minCapsulePoint) - FPMath.Max(minColliderPoint, maxCapsulePoint);
        if (rotationalPenDist + FP.EN2 < penetration
                                    && lessBot && moreTop
                                    && rotationalPenDist < (capsuleRadius * 2)) {
          boxFaceNormal = axisNormalized;
          penetration = rotationalPenDist;
        }

        // The two calls pass the segments in opposite order. t1 is then clamped into the box and
        // must lie within one radius of its clamped point.
        FPVector2 s = FPCollision.ClosestPointBetweenSegments(centerDivWorld, capsuleDelta, capsuleTop, capsuleBottom);
        FPVector2 t1 = FPCollision.ClosestPointBetweenSegments(capsuleTop, capsuleBottom, centerDivWorld, capsuleDelta);

        FPCollision.ClampPointToAABB(t1, boxExtents, out FPVector2 clampedBoxPoint);

        if (FPVector2.Distance(t1, clampedBoxPoint) > capsuleRadius) {
          return false;
        }

        if (detailed) {
          // When the capsule sticks out along both axes, the normal runs from the capsule point to
          // the clamped box point in world space, and depth is radius minus that distance. Closer
          // than FP.EN1, the negated face normal is used instead. Otherwise the depth and face
          // from the axis tests are used. Either way the single contact is s in world space.
          if (lessBot && moreTop) {
            FPVector2 worldContactPoint = boxTransformPosition + FPVector2.Rotate(t1, boxTransformRotation);
            FPVector2 worldClampedPoint = boxTransformPosition + FPVector2.Rotate(clampedBoxPoint, boxTransformRotation);

            FP distance = FPVector2.Distance(worldClampedPoint, worldContactPoint);

            if (distance < FP.EN1) {
              (*result).Normal     = FPVector2.Rotate(-boxFaceNormal, boxTransformRotation);              
            } else {
              (*result).Normal = (worldClampedPoint - worldContactPoint).Normalized;
            }

            (*result).Penetration = capsuleRadius - FPVector2.Distance(worldContactPoint, worldClampedPoint);

            FPVector2 worldCapsuleCenter = boxTransformPosition + FPVector2.Rotate(s, boxTransformRotation);
            CollisionResultInfo2D.AddContactPoint(result, worldCapsuleCenter);

          } else {
            FPVector2 worldContactPoint = boxTransformPosition + FPVector2.Rotate(t1, boxTransformRotation);
            FPVector2 worldCapsuleCenter = boxTransformPosition + FPVector2.Rotate(s, boxTransformRotation);

            (*result).Penetration = penetration;
            (*result).Normal = FPVector2.Rotate(-boxFaceNormal.Normalized, boxTransformRotation);
            CollisionResultInfo2D.AddContactPoint(result, worldCapsuleCenter);
          }
        }

        return true;
      }
    }
  }
}
