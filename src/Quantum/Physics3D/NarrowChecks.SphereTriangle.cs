/*
 * Tests a sphere against a mesh triangle. GetNearestPoint drops the centre onto the triangle plane
 * and rejects it when the plane is farther away than the radius. It then checks each edge with
 * CheckForVertex: the first edge the projection lies outside of decides the answer by whether its
 * nearest segment point is within the radius, and a projection inside all three edges is its own
 * nearest point. Check turns that result into a depth, one contact and the triangle's inverse
 * normal, and CapsuleTriangle calls GetNearestPoint directly.
 */
using System.Runtime.CompilerServices;
using Quantum.Core;
using Photon.Deterministic;

namespace Quantum.Physics3D
{
    internal partial class NarrowChecks
    {
        public static class SphereTriangle
        {
            public unsafe static bool Check(FP sphereRadius, FPVector3 center, TriangleCCW* tri, bool detailed, bool smoothSphereMeshCollision, CollisionResultInfo3D* result)
            {
                long rawRadius = sphereRadius.RawValue;
                FPVector3 nearestPoint, planePoint;
                if (GetNearestPoint(tri, ref center, rawRadius, out nearestPoint, out planePoint))
                {
                    if (detailed)
                    {
                        FPVector3 diff = new FPVector3();
                        diff.X.RawValue = nearestPoint.X.RawValue - center.X.RawValue;
                        diff.Y.RawValue = nearestPoint.Y.RawValue - center.Y.RawValue;
                        diff.Z.RawValue = nearestPoint.Z.RawValue - center.Z.RawValue;

                        // Depth is the radius minus the distance to the nearest triangle point.
                        result->Penetration.RawValue = rawRadius - diff.Magnitude.RawValue;
                        // precision bug fix
                        if (result->Penetration.RawValue < 0L)
                        {
                            return false;
                        }
                        if (smoothSphereMeshCollision)
                            CollisionResultInfo3D.AddContactPoint(result, planePoint);
                        else
                            CollisionResultInfo3D.AddContactPoint(result, nearestPoint);

                        result->Normal = tri->InverseNormal;
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Returns false with zeroed outputs when the centre is farther than radiusRaw from the
            /// plane, or when its nearest point lies on an edge beyond radiusRaw. pointOnPlane is
            /// the centre's projection onto the plane.
            /// </summary>
            internal unsafe static bool GetNearestPoint(TriangleCCW* tri, ref FPVector3 center, long radiusRaw, out FPVector3 nearestPoint, out FPVector3 pointOnPlane)
            {
                FPVector3 fromTriToCenter;
                fromTriToCenter = new FPVector3();
                fromTriToCenter.X.RawValue = center.X.RawValue - tri->RawCenter.RawIntX;
                fromTriToCenter.Y.RawValue = center.Y.RawValue - tri->RawCenter.RawIntY;
                fromTriToCenter.Z.RawValue = center.Z.RawValue - tri->RawCenter.RawIntZ;

                // distance projected to the tri normal
                long distToPlaneX100 = (tri->RawNormal.RawIntX * fromTriToCenter.X.RawValue + 32768L >> 16) + (tri->RawNormal.RawIntY * fromTriToCenter.Y.RawValue + 32768L >> 16) + (tri->RawNormal.RawIntZ * fromTriToCenter.Z.RawValue + 32768L >> 16);

                // abs value
                long mask = distToPlaneX100 >> 63;
                // Sign-mask absolute value of the signed plane distance; operator precedence makes
                // this (d + mask) ^ mask.
                long radiusTotal = distToPlaneX100 + mask ^ mask;

                if (radiusTotal > radiusRaw)
                {
                    nearestPoint = new FPVector3();
                    pointOnPlane = new FPVector3();
                    return false;
                }

                // closest point on plane
                pointOnPlane.X.RawValue = center.X.RawValue - (distToPlaneX100 * tri->RawNormal.RawIntX + 32768L >> 16);
                pointOnPlane.Y.RawValue = center.Y.RawValue - (distToPlaneX100 * tri->RawNormal.RawIntY + 32768L >> 16);
                pointOnPlane.Z.RawValue = center.Z.RawValue - (distToPlaneX100 * tri->RawNormal.RawIntZ + 32768L >> 16);

                // Radius squared in raw form, for comparison with the squared distance to an edge
                // point.
                long rCheckX100 = radiusRaw * radiusRaw + 32768L >> 16;

                bool? nearestPointFound;
                // null from CheckForVertex means the projection lies on the inner side of that
                // edge, so the next edge is tried; true or false ends the search.
                if ((nearestPointFound = CheckForVertex(tri, ref pointOnPlane, ref tri->RawA, ref tri->RawB, ref tri->RawDirectionAB, tri->RawLengthEdgeAB, ref center, rCheckX100, out nearestPoint)) != null)
                {
                    return (bool)nearestPointFound;
                }
                if ((nearestPointFound = CheckForVertex(tri, ref pointOnPlane, ref tri->RawB, ref tri->RawC, ref tri->RawDirectionBC, tri->RawLengthEdgeBC, ref center, rCheckX100, out nearestPoint)) != null)
                {
                    return (bool)nearestPointFound;
                }
                if ((nearestPointFound = CheckForVertex(tri, ref pointOnPlane, ref tri->RawC, ref tri->RawA, ref tri->RawDirectionCA, tri->RawLengthEdgeCA, ref center, rCheckX100, out nearestPoint)) != null)
                {
                    return (bool)nearestPointFound;
                }

                // Inside all three edges, the projection itself is the nearest point, and the
                // plane test has already placed it within the radius.
                nearestPoint = pointOnPlane;
                return true;
            }

            /// <summary>
            /// Works on one edge from rawA to rawB, with rawDir used as a unit direction and
            /// rawLength as its length. The cross of rawDir with the projection's offset from rawB,
            /// dotted with the triangle normal, is positive when the projection lies outside. The
            /// offset along rawDir from rawA is then clamped to 0..rawLength to get the nearest
            /// edge point, and the result says whether that point lies within the radius of p.
            /// </summary>
            private unsafe static bool? CheckForVertex(TriangleCCW* tri, ref FPVector3 projected, ref FPVector3RawInt rawA, ref FPVector3RawInt rawB, ref FPVector3RawInt rawDir, long rawLength, ref FPVector3 p, long radiusSqr, out FPVector3 nearestPoint)
            {
                long pvX = projected.X.RawValue - rawB.RawIntX;
                long pvY = projected.Y.RawValue - rawB.RawIntY;
                long pvZ = projected.Z.RawValue - rawB.RawIntZ;

                long innerCross_x = (rawDir.RawIntY * pvZ + 32768L >> 16) - (rawDir.RawIntZ * pvY + 32768L >> 16);
                long innerCross_y = (rawDir.RawIntZ * pvX + 32768L >> 16) - (rawDir.RawIntX * pvZ + 32768L >> 16);
                long innerCross_z = (rawDir.RawIntX * pvY + 32768L >> 16) - (rawDir.RawIntY * pvX + 32768L >> 16);

                long dot = (innerCross_x * tri->RawNormal.RawIntX + 32768L >> 16) + (innerCross_y * tri->RawNormal.RawIntY + 32768L >> 16) + (innerCross_z * tri->RawNormal.RawIntZ + 32768L >> 16);

                if (dot > 0)
                {
                    pvX = projected.X.RawValue - rawA.RawIntX;
                    pvY = projected.Y.RawValue - rawA.RawIntY;
                    pvZ = projected.Z.RawValue - rawA.RawIntZ;

                    long dist = (rawDir.RawIntX * pvX + 32768L >> 16) + (rawDir.RawIntY * pvY + 32768L >> 16) + (rawDir.RawIntZ * pvZ + 32768L >> 16);
                    // Example: for an edge of length 2, a projection at -0.5 along it clamps to
                    // rawA, one at 2.5 clamps to rawB, and one at 1 gives the midpoint.
                    if (dist <= 0L)
                    {
                        nearestPoint = (FPVector3)rawA;
                    }
                    else if (dist >= rawLength)
                    {
                        nearestPoint = (FPVector3)rawB;
                    }
                    else
                    {
                        nearestPoint.X.RawValue = rawA.RawIntX + (dist * rawDir.RawIntX + 32768L >> 16);
                        nearestPoint.Y.RawValue = rawA.RawIntY + (dist * rawDir.RawIntY + 32768L >> 16);
                        nearestPoint.Z.RawValue = rawA.RawIntZ + (dist * rawDir.RawIntZ + 32768L >> 16);
                    }

                    FPVector3 pointLocal = new FPVector3();
                    pointLocal.X.RawValue = nearestPoint.X.RawValue - p.X.RawValue;
                    pointLocal.Y.RawValue = nearestPoint.Y.RawValue - p.Y.RawValue;
                    pointLocal.Z.RawValue = nearestPoint.Z.RawValue - p.Z.RawValue;
                    return pointLocal.SqrMagnitude.RawValue <= radiusSqr;
                }

                nearestPoint = new FPVector3();
                return null;
            }
        }
    }
}
