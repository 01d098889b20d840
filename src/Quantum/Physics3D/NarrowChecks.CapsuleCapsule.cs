/*
 * Tests two capsules by finding the closest points between their core segments and comparing that
 * distance with the sum of the radii. Each segment runs from the capsule position plus its rotated
 * half-height along local up to the position minus it. In detailed mode it writes one contact on
 * B's surface, a unit normal from A toward B and the penetration.
 */
using Photon.Deterministic;

using Quantum;
using Quantum.Core;

namespace Quantum.Physics3D
{
    internal partial class NarrowChecks
    {
        public static class CapsuleCapsule
        {
            public static unsafe bool Check(FP extentA, FP radiusA, FP extentB, FP radiusB, NarrowData3D* aNarrow, NarrowData3D* bNarrow, bool detailed, CollisionResultInfo3D* result)
            {
                var aTopOffset = aNarrow->RotationInverse.Conjugated * (FPVector3.Up * extentA);
                var pA0 = aNarrow->Position + aTopOffset;
                var pA1 = aNarrow->Position - aTopOffset;

                var bTopOffset = bNarrow->RotationInverse.Conjugated * (FPVector3.Up * extentB);
                var pB0 = bNarrow->Position + bTopOffset;
                var pB1 = bNarrow->Position - bTopOffset;

                // The point returned for the two segments is taken as A's; B's closest point is
                // then found relative to that point.
                var pointOnA = FPCollision.ClosestPointBetweenSegments(pA0, pA1, pB0, pB1);
                var pointOnB = FPCollision.ClosestPointInSegment(pointOnA, pB0, pB1);

                var distance = FPVector3.Distance(pointOnA, pointOnB);

                if (distance <= radiusA + radiusB)
                {
                    if (detailed)
                    {
                        // The normal points from A's segment toward B's. If the segments meet,
                        // a direction across both segments, oriented from A toward B, is used instead.
                        var n = pointOnB - pointOnA;
                        if (n == FPVector3.Zero)
                        {
                            n = FPVector3.Cross(pA1 - pA0, pB1 - pB0);
                            if (n == FPVector3.Zero)
                            {
                                n = bNarrow->Position - aNarrow->Position;
                            }
                            if (n == FPVector3.Zero)
                            {
                                n = FPVector3.Up;
                            }
                            if (FPVector3.Dot(n, bNarrow->Position - aNarrow->Position) < FP._0)
                            {
                                n = -n;
                            }
                        }
                        n = n.Normalized;
                        // The contact lies on B's surface: B's closest point moved back toward A
                        // by radiusB. Example: radii 1 and 1 with axes 1.5 apart give a
                        // penetration of 0.5.
                        var p = pointOnB - n * radiusB;
                        CollisionResultInfo3D.AddContactPoint(result, p);
                        result->Normal = n;
                        result->Penetration = radiusA + radiusB - distance;
                    }

                    return true;
                }

                return false;
            }
        }
    }
}
