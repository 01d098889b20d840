/*
 * Tests a capsule against a mesh triangle by reducing it to a sphere test at one chosen point on
 * the capsule's axis, with a ray test as fallback. Both segment ends are projected onto the
 * triangle plane. If a projection falls inside the triangle, the end lower along the triangle
 * normal becomes the sphere centre, or the capsule centre when both ends sit at about the same
 * height. Otherwise the closest point found between the axis and the nearest triangle edge within
 * radius is used. SphereTriangle.GetNearestPoint then decides the hit and supplies contact and
 * depth. If that misses, a ray along the axis, extended by the radius at both ends, is cast
 * against the triangle.
 */
using Photon.Deterministic;
using Quantum;
using Quantum.Core;

namespace Quantum.Physics3D
{
    internal partial class NarrowChecks
    {
        public static class CapsuleTriangle
        {
            // This is the narrow for mesh triangles.
            public static unsafe bool Check(FP radius, FP extent, NarrowData3D* capsuleNarrow, TriangleCCW* tri, bool detailed, bool smoothSphereMeshCollision, CollisionResultInfo3D* result)
            {
                // Half-height along local up, rotated into world space; the two ends are the
                // centre plus and minus it.
                var npTopOffset = capsuleNarrow->RotationInverse.Conjugated * (FPVector3.Up * extent);
                var capsulePointA = capsuleNarrow->Position + npTopOffset;
                var capsulePointB = capsuleNarrow->Position - npTopOffset;

                var nearestPointOnCapsuleAxis = FPVector3.Zero;

                var closestAToTriCenter = new FPVector3();
                // End A relative to the triangle centre, computed on raw values; its dot product
                // with the raw normal below is A's signed height above the plane.
                closestAToTriCenter.X.RawValue = capsulePointA.X.RawValue - tri->RawCenter.RawIntX;
                closestAToTriCenter.Y.RawValue = capsulePointA.Y.RawValue - tri->RawCenter.RawIntY;
                closestAToTriCenter.Z.RawValue = capsulePointA.Z.RawValue - tri->RawCenter.RawIntZ;

                var closestBToTriCenter = new FPVector3();
                closestBToTriCenter.X.RawValue = capsulePointB.X.RawValue - tri->RawCenter.RawIntX;
                closestBToTriCenter.Y.RawValue = capsulePointB.Y.RawValue - tri->RawCenter.RawIntY;
                closestBToTriCenter.Z.RawValue = capsulePointB.Z.RawValue - tri->RawCenter.RawIntZ;

                FP projectedDist, projectedDistB;
                projectedDist.RawValue = (tri->RawNormal.RawIntX * closestAToTriCenter.X.RawValue + 32768L >> 16) + (tri->RawNormal.RawIntY * closestAToTriCenter.Y.RawValue + 32768L >> 16) + (tri->RawNormal.RawIntZ * closestAToTriCenter.Z.RawValue + 32768L >> 16);
                projectedDistB.RawValue = (tri->RawNormal.RawIntX * closestBToTriCenter.X.RawValue + 32768L >> 16) + (tri->RawNormal.RawIntY * closestBToTriCenter.Y.RawValue + 32768L >> 16) + (tri->RawNormal.RawIntZ * closestBToTriCenter.Z.RawValue + 32768L >> 16);

                var projectedOffsetA = new FPVector3();
                // Moving each end back along the normal by its height drops it onto the triangle
                // plane.
                projectedOffsetA.X.RawValue = tri->RawNormal.RawIntX * projectedDist.RawValue + 32768L >> 16;
                projectedOffsetA.Y.RawValue = tri->RawNormal.RawIntY * projectedDist.RawValue + 32768L >> 16;
                projectedOffsetA.Z.RawValue = tri->RawNormal.RawIntZ * projectedDist.RawValue + 32768L >> 16;

                var projectedOffsetB = new FPVector3();
                projectedOffsetB.X.RawValue = tri->RawNormal.RawIntX * projectedDistB.RawValue + 32768L >> 16;
                projectedOffsetB.Y.RawValue = tri->RawNormal.RawIntY * projectedDistB.RawValue + 32768L >> 16;
                projectedOffsetB.Z.RawValue = tri->RawNormal.RawIntZ * projectedDistB.RawValue + 32768L >> 16;

                var tmpOne = capsulePointA - projectedOffsetA;
                var tmpTwo = capsulePointB - projectedOffsetB;

                bool aIsInsideTri, bIsInsideTri;

                // Because the point already lies in the plane, GetNearestPoint with radius FP.EN2
                // returns true when it falls inside the triangle or within that small radius of an
                // edge. The out points are discarded into x and y.
                aIsInsideTri = SphereTriangle.GetNearestPoint(tri, ref tmpOne, FP.EN2.RawValue, out var x, out var y);
                bIsInsideTri = SphereTriangle.GetNearestPoint(tri, ref tmpTwo, FP.EN2.RawValue, out y, out x);

                if (aIsInsideTri && bIsInsideTri)
                {
                    nearestPointOnCapsuleAxis = capsulePointA;

                    // use tri normal to avoid belly flop in pools - capsule at segment center
                    if (FPMath.Abs(projectedDist - projectedDistB) < FP.EN2)
                    {
                        // Heights differing by less than FP.EN2 mean the axis runs roughly
                        // parallel to the plane, so the capsule centre is used instead of either
                        // end.
                        nearestPointOnCapsuleAxis = capsuleNarrow->Position;
                    }
                    // use tri normal to avoid belly flop in pools - capsule at segment Min
                    else if (projectedDistB < projectedDist)
                    {
                        // Otherwise the end with the smaller signed height is chosen. Example:
                        // heights of 0.3 for A and 0.1 for B select B.
                        nearestPointOnCapsuleAxis = capsulePointB;
                    }
                }
                else if (aIsInsideTri && projectedDist <= projectedDistB)
                {
                    // Only A projects inside, and it is no higher than B, so A becomes the sphere
                    // centre.
                    nearestPointOnCapsuleAxis = capsulePointA;

                    // use tri normal to avoid belly flop in pools - capsule at segment center
                    if (FPMath.Abs(projectedDist - projectedDistB) < FP.EN2)
                    {
                        nearestPointOnCapsuleAxis = capsuleNarrow->Position;
                    }
                }
                else if (bIsInsideTri && projectedDistB <= projectedDist)
                {
                    // Mirror of the previous case, for B.
                    nearestPointOnCapsuleAxis = capsulePointB;

                    // use tri normal to avoid belly flop in pools - capsule at segment center
                    if (FPMath.Abs(projectedDist - projectedDistB) < FP.EN2)
                    {
                        nearestPointOnCapsuleAxis = capsuleNarrow->Position;
                    }
                }
                else // we need to test the edges 3 edges (for each axis) and 3 rays (capsule to axis to edge point to the capsule radius)
                {
                    // find closest edge point
                    FPCollision.ClosestPointBetweenSegments(capsulePointA, capsulePointB, tri->A, tri->B, out var edgePointA, out var capsuleEdgeA);
                    // Together with the call above, this gives closest-point pairs between the
                    // capsule axis and edges AB, BC and CA.
                    FPCollision.ClosestPointBetweenSegments(capsulePointA, capsulePointB, tri->B, tri->C, out var edgePointB, out var capsuleEdgeB);
                    FPCollision.ClosestPointBetweenSegments(capsulePointA, capsulePointB, tri->C, tri->A, out var edgePointC, out var capsuleEdgeC);

                    // Squared length of the difference within each pair, summed from rounded raw
                    // products.
                    var distEdgeA = ((edgePointA.X.RawValue - capsuleEdgeA.X.RawValue) * (edgePointA.X.RawValue - capsuleEdgeA.X.RawValue) + 32768L >> 16) + ((edgePointA.Y.RawValue - capsuleEdgeA.Y.RawValue) * (edgePointA.Y.RawValue - capsuleEdgeA.Y.RawValue) + 32768L >> 16) + ((edgePointA.Z.RawValue - capsuleEdgeA.Z.RawValue) * (edgePointA.Z.RawValue - capsuleEdgeA.Z.RawValue) + 32768L >> 16);
                    var distEdgeB = ((edgePointB.X.RawValue - capsuleEdgeB.X.RawValue) * (edgePointB.X.RawValue - capsuleEdgeB.X.RawValue) + 32768L >> 16) + ((edgePointB.Y.RawValue - capsuleEdgeB.Y.RawValue) * (edgePointB.Y.RawValue - capsuleEdgeB.Y.RawValue) + 32768L >> 16) + ((edgePointB.Z.RawValue - capsuleEdgeB.Z.RawValue) * (edgePointB.Z.RawValue - capsuleEdgeB.Z.RawValue) + 32768L >> 16);
                    var distEdgeC = ((edgePointC.X.RawValue - capsuleEdgeC.X.RawValue) * (edgePointC.X.RawValue - capsuleEdgeC.X.RawValue) + 32768L >> 16) + ((edgePointC.Y.RawValue - capsuleEdgeC.Y.RawValue) * (edgePointC.Y.RawValue - capsuleEdgeC.Y.RawValue) + 32768L >> 16) + ((edgePointC.Z.RawValue - capsuleEdgeC.Z.RawValue) * (edgePointC.Z.RawValue - capsuleEdgeC.Z.RawValue) + 32768L >> 16);

                    var edgePoint = FPVector3.Zero;

                    // Radius squared in raw form; each squared edge distance is compared against
                    // it.
                    var radiusForCompareInnervalsSqr = radius.RawValue * radius.RawValue + 32768L >> 16;

                    var minDistFound = false;

                    if (distEdgeA <= radiusForCompareInnervalsSqr)
                    {
                        edgePoint = edgePointA;
                        minDistFound = true;
                    }

                    // Selection keeps the smallest squared distance within the radius: A is taken
                    // when in range and is replaced by B or C only when they are strictly smaller.
                    // Example: squared distances 5, 3 and 2 with radius squared 4 pick C, while 1,
                    // 3 and 2 keep A.
                    if (distEdgeB < distEdgeA && distEdgeB <= radiusForCompareInnervalsSqr)
                    {
                        if (distEdgeC < distEdgeB && distEdgeC <= radiusForCompareInnervalsSqr)
                        {
                            edgePoint = edgePointC;
                        }
                        else
                        {
                            edgePoint = edgePointB;
                        }
                        minDistFound = true;
                    }

                    if (distEdgeC < distEdgeA && distEdgeC <= radiusForCompareInnervalsSqr)
                    {
                        if (distEdgeB < distEdgeC && distEdgeB <= radiusForCompareInnervalsSqr)
                        {
                            edgePoint = edgePointB;
                        }
                        else
                        {
                            edgePoint = edgePointC;

                        }
                        minDistFound = true;
                    }

                    // No edge lies within the radius, so the capsule misses the triangle.
                    if (!minDistFound)
                        return false;

                    // The chosen pair's edgePoint becomes the sphere centre for the final test.
                    nearestPointOnCapsuleAxis = edgePoint;
                }

                // Final sphere test with the capsule radius. pointOnAxis receives the nearest
                // point on the triangle, and pointOnTriangle receives the sphere centre's
                // projection on the plane.
                var triClosestNormal = SphereTriangle.GetNearestPoint(tri, ref nearestPointOnCapsuleAxis, radius.RawValue, out var pointOnAxis, out var pointOnTriangle);

                if (triClosestNormal)
                {
                    if (detailed)
                    {
                        var d = pointOnAxis - nearestPointOnCapsuleAxis;
                        // Depth is the radius minus the distance from the sphere centre to that
                        // nearest triangle point.
                        result->Penetration = radius - d.Magnitude;

                        // cheap early out fixed.
                        // sometimes the narrow fails because the raw values are so close to 0 (like 8 below it) that the fp can't quite account for the real value
                        if (result->Penetration < FP._0)
                            return false;

                        // Smooth mode places the contact at the plane projection; otherwise it
                        // goes at the nearest triangle point.
                        if(smoothSphereMeshCollision)
                            CollisionResultInfo3D.AddContactPoint(result, pointOnTriangle); // this uses tri normal, smoother transition between tris, less fiddling, slower
                        else
                            CollisionResultInfo3D.AddContactPoint(result, pointOnAxis);

                        result->Normal = tri->InverseNormal;
                    }

                    return true; // hit!
                }


                // sphere missed the triangle - try to intersect edges from each elt
                var axisOffsetToCheck = npTopOffset.Normalized * radius;

                // we need to make sure the edge is always inside of the tri substraction of the edge (or we will generate a false positive)
                var coastAxisPoint = capsulePointA + axisOffsetToCheck;
                // Both ends are pushed outward by the radius along the axis so the ray also covers
                // the rounded caps; normalising the offset first makes the push exactly one radius
                // long.
                var coastAxisPoint2 = capsulePointB - axisOffsetToCheck;

                var point1EdgeCheck = tri->RayIntersectsTriangle(ref coastAxisPoint2, coastAxisPoint - coastAxisPoint2, out var planeHitPoint, out var hitDistance, smoothSphereMeshCollision);
                // Distance from the far end to the hit point, measured along the triangle normal,
                // is used as the depth.
                var distToHitPoint1 = FPMath.Abs(FPVector3.Dot(coastAxisPoint - planeHitPoint, tri->Normal));
                if (point1EdgeCheck == false)
                {

                    // A miss when casting from the B side is retried in the opposite direction,
                    // from the A side.
                    point1EdgeCheck = tri->RayIntersectsTriangle(ref coastAxisPoint, coastAxisPoint2 - coastAxisPoint, out planeHitPoint, out hitDistance, smoothSphereMeshCollision);
                    distToHitPoint1 = FPMath.Abs(FPVector3.Dot(coastAxisPoint2 - planeHitPoint, tri->Normal));
                }

                // A hit without detailed returns true and writes nothing.
                if (point1EdgeCheck == true && detailed)
                {

                    result->Penetration = distToHitPoint1;
                    result->Normal      = tri->InverseNormal;

                    CollisionResultInfo3D.AddContactPoint(result, planeHitPoint);
                }

                return point1EdgeCheck;
            }
        }
    }
}
