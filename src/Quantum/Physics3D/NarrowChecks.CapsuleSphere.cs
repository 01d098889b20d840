using Photon.Deterministic;
using Quantum;
using Quantum.Core;

namespace Quantum.Physics3D
{
    internal partial class NarrowChecks
    {
        public static class CapsuleSphere
        {
            /// <summary>
            /// Capsule against sphere. contactPointAtSphere puts the contact on the sphere's
            /// surface; otherwise it goes on the capsule's surface.
            /// </summary>
            public static unsafe bool Check(FP capsuleRadius, FP capsuleExtent, FP sphereRadius, NarrowData3D* capsuleNarrow, FPVector3 spherePosition, bool detailed, CollisionResultInfo3D* result, bool contactPointAtSphere = false)
            {
                // World-space offset from the capsule centre to one end of its core segment.
                var topOffset         = capsuleNarrow->RotationInverse.Conjugated * (FPVector3.Up * capsuleExtent);
                var capsulePointA     = capsuleNarrow->Position + topOffset;
                var capsulePointB     = capsuleNarrow->Position - topOffset;
                var pointOnCapsuleSeg = FPCollision.ClosestPointInSegment(spherePosition, capsulePointB, capsulePointA);

                var distance                 = FPVector3.Distance(pointOnCapsuleSeg, spherePosition);
                // Points from the capsule toward the sphere. It is zero when the sphere centre
                // lies on the segment, which is handled below.
                var normalizedPointToCapsule = (spherePosition - pointOnCapsuleSeg).Normalized;

                var penetrationToDiscardIfBigger = capsuleRadius + sphereRadius;
                // The test is inclusive: touching counts as a hit.
                if (distance <= penetrationToDiscardIfBigger)
                {
                    if (detailed)
                    {
                        // The sphere centre sits on the capsule's core segment, so the normal
                        // falls back to the direction from the capsule centre to the sphere.
                        if (distance <= FP.Epsilon)
                        {
                            result->Normal = (spherePosition - capsuleNarrow->Position).Normalized;
                            if (result->Normal == FPVector3.Zero)
                            {
                                // wild case where is exactly equal
                                result->Normal = capsuleNarrow->RotatedRight;
                                result->Penetration = penetrationToDiscardIfBigger;
                            }
                            else
                            {
                                FP distSegment = FPVector3.Distance(capsuleNarrow->Position, spherePosition);
                                // Penetration here also adds the half-height, less the centre
                                // distance. Example: radii 1 and 1, extent 2, centres 1 apart
                                // gives 1 + 1 + 2 - 1 = 3.
                                result->Penetration = penetrationToDiscardIfBigger + capsuleExtent - distSegment;
                            }

                            // shapes on top of each other, just pick one contact point for simplicity
                            if (contactPointAtSphere)
                            {
                                var p = spherePosition - (result->Normal * sphereRadius);
                                CollisionResultInfo3D.AddContactPoint(result, p);
                            }
                            else
                            {
                                var p = pointOnCapsuleSeg + (result->Normal * capsuleRadius);
                                CollisionResultInfo3D.AddContactPoint(result, p);
                            }
                        }
                        else
                        {

                            result->Penetration = penetrationToDiscardIfBigger - distance;
                            result->Normal = normalizedPointToCapsule;

                            if (contactPointAtSphere)
                            {
                                // contact point at the outside of the sphere
                                var p = spherePosition - (normalizedPointToCapsule * sphereRadius);
                                CollisionResultInfo3D.AddContactPoint(result, p);
                            }
                            else // we want by default contact point on the closest point on the capsule (collider anchor, you never want your collider out (that could leed to the collider to be hidden outside walls) you want contact point inside of other colliders so the collider doesn't leave parts of itsself out
                            {
                                var p = pointOnCapsuleSeg + (normalizedPointToCapsule * capsuleRadius);
                                CollisionResultInfo3D.AddContactPoint(result, p);
                            }


                        }
                    }


                    return true;

                }

                return false;
            }
        }
    }
}
