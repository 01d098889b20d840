/*
 * Tests a sphere against an oriented box by moving the sphere centre into the box frame and
 * clamping it to the box. If the centre lies outside, the clamped point is the box's nearest
 * point, and the shapes collide when it is within the radius. If the centre lies inside, the
 * nearest face decides the normal and depth. The normal points from the sphere centre toward the
 * box surface point when outside, and inside it takes the same sign a centre just beyond the
 * nearest face would get. Detailed mode writes one contact point.
 */
using Photon.Deterministic;
using Quantum;
using Quantum.Core;

namespace Quantum.Physics3D
{
    internal partial class NarrowChecks
    {
        public static class SphereBox
        {
            public static unsafe bool Check(FP sphereRadius, FPVector3 aPos, FPVector3 boxExtents, NarrowData3D* boxNarrow, bool detailed, CollisionResultInfo3D* result)
            {
                var aExt = sphereRadius.RawValue;
                var extents = boxExtents;
                var right = boxNarrow->RotatedRight;
                var up    = boxNarrow->RotatedUp;
                var fw    = boxNarrow->RotatedForward;
                var pos   = boxNarrow->Position;

                var centerPoint = new FPVector3();

                centerPoint.X.RawValue = aPos.X.RawValue - pos.X.RawValue;
                centerPoint.Y.RawValue = aPos.Y.RawValue - pos.Y.RawValue;
                centerPoint.Z.RawValue = aPos.Z.RawValue - pos.Z.RawValue;

                var closestPointInAabb = new FPVector3();

                // closestPointInAabb starts as the unclamped centre in box coordinates;
                // closestPoint below is the clamped copy.
                closestPointInAabb.X.RawValue = (right.X.RawValue * centerPoint.X.RawValue + 32768L >> 16) + (right.Y.RawValue * centerPoint.Y.RawValue + 32768L >> 16) + (right.Z.RawValue * centerPoint.Z.RawValue + 32768L >> 16);
                closestPointInAabb.Y.RawValue = (up.X.RawValue * centerPoint.X.RawValue + 32768L >> 16) + (up.Y.RawValue * centerPoint.Y.RawValue + 32768L >> 16) + (up.Z.RawValue * centerPoint.Z.RawValue + 32768L >> 16);
                closestPointInAabb.Z.RawValue = (fw.X.RawValue * centerPoint.X.RawValue + 32768L >> 16) + (fw.Y.RawValue * centerPoint.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * centerPoint.Z.RawValue + 32768L >> 16);

                var sphereCenterInsideAabb = true;
                var closestPoint           = closestPointInAabb;

                var dist          = new FPVector3();
                var squaredLength = 0L;
                // Each axis outside the box is clamped to its face and its squared gap is added;
                // axes within the box contribute nothing. Example: extents 1 and a local centre of
                // (2, 0.5, 0) give a closest point of (1, 0.5, 0) and squaredLength 1.
                if (closestPointInAabb.X.RawValue < -extents.X.RawValue)
                {
                    closestPoint.X.RawValue = -extents.X.RawValue;
                    dist.X.RawValue         = closestPoint.X.RawValue - closestPointInAabb.X.RawValue;
                    squaredLength += dist.X.RawValue * dist.X.RawValue + 32768L >> 16;
                    sphereCenterInsideAabb = false;
                }
                else if (closestPointInAabb.X.RawValue > extents.X.RawValue)
                {
                    closestPoint.X.RawValue = extents.X.RawValue;
                    dist.X.RawValue         = closestPoint.X.RawValue - closestPointInAabb.X.RawValue;
                    squaredLength += dist.X.RawValue * dist.X.RawValue + 32768L >> 16;
                    sphereCenterInsideAabb = false;
                }

                if (closestPointInAabb.Y.RawValue < -extents.Y.RawValue)
                {
                    closestPoint.Y.RawValue = -extents.Y.RawValue;
                    dist.Y.RawValue         = closestPoint.Y.RawValue - closestPointInAabb.Y.RawValue;
                    squaredLength += dist.Y.RawValue * dist.Y.RawValue + 32768L >> 16;
                    sphereCenterInsideAabb = false;
                }
                else if (closestPointInAabb.Y.RawValue > extents.Y.RawValue)
                {
                    closestPoint.Y.RawValue = extents.Y.RawValue;
                    dist.Y.RawValue         = closestPoint.Y.RawValue - closestPointInAabb.Y.RawValue;
                    squaredLength += dist.Y.RawValue * dist.Y.RawValue + 32768L >> 16;
                    sphereCenterInsideAabb = false;
                }

                if (closestPointInAabb.Z.RawValue < -extents.Z.RawValue)
                {
                    closestPoint.Z.RawValue = -extents.Z.RawValue;
                    dist.Z.RawValue         = closestPoint.Z.RawValue - closestPointInAabb.Z.RawValue;
                    squaredLength += dist.Z.RawValue * dist.Z.RawValue + 32768L >> 16;
                    sphereCenterInsideAabb = false;
                }
                else if (closestPointInAabb.Z.RawValue > extents.Z.RawValue)
                {
                    closestPoint.Z.RawValue = extents.Z.RawValue;
                    dist.Z.RawValue         = closestPoint.Z.RawValue - closestPointInAabb.Z.RawValue;
                    squaredLength += dist.Z.RawValue * dist.Z.RawValue + 32768L >> 16;
                    sphereCenterInsideAabb = false;
                }

                if (sphereCenterInsideAabb)
                {
                    if (detailed)
                    {
                        var temp = new FPVector3();
                        temp.X.RawValue = extents.X.RawValue - closestPointInAabb.X.RawValue;
                        temp.Y.RawValue = extents.Y.RawValue - closestPointInAabb.Y.RawValue;
                        temp.Z.RawValue = extents.Z.RawValue - closestPointInAabb.Z.RawValue;
                        // Depth to each + face is the extent minus the coordinate. The search
                        // starts with Y, then X and Z, and only a strictly smaller value takes
                        // over.
                        var min    = temp.Y.RawValue;
                        var normal = up;

                        // invert stays true while a + face is nearest, and then the normal is
                        // negated.
                        var invert = true;
                        if (temp.X.RawValue < min)
                        {
                            min    = temp.X.RawValue;
                            normal = right;
                        }

                        if (temp.Z.RawValue < min)
                        {
                            min    = temp.Z.RawValue;
                            normal = fw;
                        }

                        // Depth to each - face is the coordinate plus the extent, and a win here
                        // keeps the axis unnegated. Example: local X = 0.8 with extents 1 gives
                        // 0.2 to +X and 1.8 to -X, so the normal is -right.
                        temp.X.RawValue = closestPointInAabb.X.RawValue + extents.X.RawValue;
                        temp.Y.RawValue = closestPointInAabb.Y.RawValue + extents.Y.RawValue;
                        temp.Z.RawValue = closestPointInAabb.Z.RawValue + extents.Z.RawValue;

                        if (temp.X.RawValue < min)
                        {
                            min    = temp.X.RawValue;
                            normal = right;
                            invert = false;
                        }

                        if (temp.Y.RawValue < min)
                        {
                            min    = temp.Y.RawValue;
                            normal = up;
                            invert = false;
                        }

                        if (temp.Z.RawValue < min)
                        {
                            min    = temp.Z.RawValue;
                            normal = fw;
                            invert = false;
                        }

                        if (invert)
                        {
                            normal.X.RawValue = -normal.X.RawValue;
                            normal.Y.RawValue = -normal.Y.RawValue;
                            normal.Z.RawValue = -normal.Z.RawValue;
                        }

                        result->Normal.X.RawValue  = normal.X.RawValue;
                        result->Normal.Y.RawValue  = normal.Y.RawValue;
                        result->Normal.Z.RawValue  = normal.Z.RawValue;
                        // The sphere must move the face depth plus its full radius to clear the
                        // box.
                        result->Penetration.RawValue = min + aExt;

                        var cp = new FPVector3();

                        // The contact is the sphere centre nudged along the normal by the raw
                        // normal shifted right 8 bits, which is one 256th of it.
                        cp.X.RawValue = aPos.X.RawValue + (normal.X.RawValue >> 8);
                        cp.Y.RawValue = aPos.Y.RawValue + (normal.Y.RawValue >> 8);
                        cp.Z.RawValue = aPos.Z.RawValue + (normal.Z.RawValue >> 8);

                        CollisionResultInfo3D.AddContactPoint(result, cp);
                    }

                    return true;
                }

                // squaredLength now holds the distance itself, as returned by SqrtRaw.
                squaredLength = FPMath.SqrtRaw(squaredLength);
                // Touching at exactly the radius counts as a collision.
                if (squaredLength <= aExt)
                {
                    if (detailed)
                    {
                        var vc = new FPVector3();

                        // The clamped point is rotated back to world orientation; adding the box
                        // position gives the contact on the box surface.
                        vc.X.RawValue = (right.X.RawValue * closestPoint.X.RawValue + 32768L >> 16) + (up.X.RawValue * closestPoint.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * closestPoint.Z.RawValue + 32768L >> 16);
                        vc.Y.RawValue = (right.Y.RawValue * closestPoint.X.RawValue + 32768L >> 16) + (up.Y.RawValue * closestPoint.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * closestPoint.Z.RawValue + 32768L >> 16);
                        vc.Z.RawValue = (right.Z.RawValue * closestPoint.X.RawValue + 32768L >> 16) + (up.Z.RawValue * closestPoint.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * closestPoint.Z.RawValue + 32768L >> 16);

                        var cp = new FPVector3();

                        cp.X.RawValue = pos.X.RawValue + vc.X.RawValue;
                        cp.Y.RawValue = pos.Y.RawValue + vc.Y.RawValue;
                        cp.Z.RawValue = pos.Z.RawValue + vc.Z.RawValue;

                        CollisionResultInfo3D.AddContactPoint(result, cp);

                        result->Penetration.RawValue = aExt - squaredLength;
                        // dist, the box-space offset from the centre to the clamped point, is
                        // normalised and rotated to world to become the normal. Example: a local
                        // centre of (2,0,0) with extents 1 gives dist (-1,0,0), normal -right and
                        // penetration equal to the radius minus 1.
                        dist                         = dist.Normalized;

                        var nor = new FPVector3();

                        nor.X.RawValue = (right.X.RawValue * dist.X.RawValue + 32768L >> 16) + (up.X.RawValue * dist.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * dist.Z.RawValue + 32768L >> 16);
                        nor.Y.RawValue = (right.Y.RawValue * dist.X.RawValue + 32768L >> 16) + (up.Y.RawValue * dist.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * dist.Z.RawValue + 32768L >> 16);
                        nor.Z.RawValue = (right.Z.RawValue * dist.X.RawValue + 32768L >> 16) + (up.Z.RawValue * dist.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * dist.Z.RawValue + 32768L >> 16);
                        result->Normal                 = nor;
                    }

                    return true;
                }

                return false;
            }
        }
    }
}
