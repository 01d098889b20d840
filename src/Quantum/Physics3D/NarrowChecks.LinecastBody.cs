/*
 * Casts a segment from start to end against one body's sphere, box or capsule shape and fills a
 * Hit3D with the hit point, normalised cast distance, optional normal and the body's identity.
 * Spheres use a start-inside test followed by RaySphereProjection. Boxes move the segment into the
 * box frame and use HitBoundingBox. Capsules optionally test the start for overlap, then use
 * LineIntersectCylinder for the side and RaySphereProjection for both end caps, keeping the nearer
 * cap hit. Any other shape type returns false.
 */
namespace Quantum.Physics3D
{
    using System;
    using System.Runtime.CompilerServices;
    using Photon.Deterministic;
    using Quantum;
    using Quantum.Core;
    using Photon.Analyzer;

    partial class NarrowChecks
    {
        public static class LinecastBody
        {
            /// <summary>
            /// hit is reset on entry. On a hit, mapGuid is stored for static colliders and the
            /// entity reference otherwise, chosen by the sign of StaticColliderIndex.
            /// </summary>
            public static unsafe bool Check(AssetGuid mapGuid, Entry3D* b, ref FPVector3 start, ref FPVector3 end, bool computeNormal, out Hit3D hit, bool detectOverlapsAtCastOrigin)
            {
                hit = new Hit3D();

                var shape = b->Shape;
                switch (shape->_type)
                {
                    case Shape3DType.Sphere :
                    {
                        FPVector3 point = start;

                        // A start inside or on the sphere counts as a hit at the start with
                        // distance zero; RaySphereProjection handles only starts outside.
                        bool hasIntersection = (start - b->Narrow.Position).SqrMagnitude <= shape->Sphere.Radius * shape->Sphere.Radius;
                        if (!hasIntersection)
                            hasIntersection = RaySphereProjection(ref b->Narrow.Position, shape->Sphere.Radius, ref start, ref end, out point, out hit.CastDistanceNormalized);

                        if (hasIntersection)
                        {
                            // Example: a cast starting inside the sphere leaves
                            // CastDistanceNormalized at zero, so without
                            // detectOverlapsAtCastOrigin it is dropped.
                            if (hit.CastDistanceNormalized == 0 && !detectOverlapsAtCastOrigin)
                                return false;

                            // A negative StaticColliderIndex marks a dynamic entity; otherwise the
                            // hit refers to a static collider of the map.
                            hit._staticColliderIndex = b->StaticColliderIndex;
                            if (hit._staticColliderIndex < 0)
                                hit._entity = b->Ref;
                            else
                                hit._mapGuid = mapGuid;

                            hit.ShapeUserTag   = shape->UserTag;
                            hit.OffsetInCompound = b->OffsetInCompound;
                            hit.IsTrigger = b->Collider3D->IsTrigger;
                            hit.Point = point;

                            if (computeNormal)
                            {
                                // The sphere normal points from the centre to the hit point; for a
                                // start inside the sphere, that is toward the start.
                                var n = hit.Normal;
                                n.X.RawValue = hit.Point.X.RawValue - b->Narrow.Position.X.RawValue;
                                n.Y.RawValue = hit.Point.Y.RawValue - b->Narrow.Position.Y.RawValue;
                                n.Z.RawValue = hit.Point.Z.RawValue - b->Narrow.Position.Z.RawValue;
                                hit.Normal = FPVector3.Normalize(n);
                            }

                            return true;
                        }

                        break;
                    }

                    case Shape3DType.Box :
                    {
                        var ext   = shape->Box.Extents;
                        // Box bounds in its local frame, centred at the origin.
                        var min = new FPVector3();
                        min.X.RawValue = -ext.X.RawValue;
                        min.Y.RawValue = -ext.Y.RawValue;
                        min.Z.RawValue = -ext.Z.RawValue;
                        var max = ext;

                        var right = b->Narrow.RotatedRight;
                        var up    = b->Narrow.RotatedUp;
                        var fw    = b->Narrow.RotatedForward;

                        var v1 = new FPVector3();

                        // v1 is the cast vector; v2 is the start relative to the box centre.
                        v1.X.RawValue = end.X.RawValue - start.X.RawValue;
                        v1.Y.RawValue = end.Y.RawValue - start.Y.RawValue;
                        v1.Z.RawValue = end.Z.RawValue - start.Z.RawValue;

                        var v2 = new FPVector3();

                        v2.X.RawValue = start.X.RawValue - b->Narrow.Position.X.RawValue;
                        v2.Y.RawValue = start.Y.RawValue - b->Narrow.Position.Y.RawValue;
                        v2.Z.RawValue = start.Z.RawValue - b->Narrow.Position.Z.RawValue;

                        var p = new FPVector3();

                        // Dotting with each box axis applies the inverse rotation, giving the
                        // start in box space.
                        p.X.RawValue = (right.X.RawValue * v2.X.RawValue + 32768L >> 16) + (right.Y.RawValue * v2.Y.RawValue + 32768L >> 16) + (right.Z.RawValue * v2.Z.RawValue + 32768L >> 16);
                        p.Y.RawValue = (up.X.RawValue * v2.X.RawValue + 32768L >> 16) + (up.Y.RawValue * v2.Y.RawValue + 32768L >> 16) + (up.Z.RawValue * v2.Z.RawValue + 32768L >> 16);
                        p.Z.RawValue = (fw.X.RawValue * v2.X.RawValue + 32768L >> 16) + (fw.Y.RawValue * v2.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * v2.Z.RawValue + 32768L >> 16);

                        var f = new FP();

                        // f receives the cast length, which is passed below in raw form as the
                        // distance limit.
                        var v1Normalized = FPVector3.Normalize(v1, out f);

                        var d = new FPVector3();

                        // Cast direction in box space, still of unit length.
                        d.X.RawValue = (right.X.RawValue * v1Normalized.X.RawValue + 32768L >> 16) + (right.Y.RawValue * v1Normalized.Y.RawValue + 32768L >> 16) + (right.Z.RawValue * v1Normalized.Z.RawValue + 32768L >> 16);
                        d.Y.RawValue = (up.X.RawValue * v1Normalized.X.RawValue + 32768L >> 16) + (up.Y.RawValue * v1Normalized.Y.RawValue + 32768L >> 16) + (up.Z.RawValue * v1Normalized.Z.RawValue + 32768L >> 16);
                        d.Z.RawValue = (fw.X.RawValue * v1Normalized.X.RawValue + 32768L >> 16) + (fw.Y.RawValue * v1Normalized.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * v1Normalized.Z.RawValue + 32768L >> 16);

                        var normal = new FPVector3();

                        // On a hit, coord is the local hit point and normal the local face normal;
                        // both are rotated back with the box axes.
                        if (HitBoundingBox(ref min, ref max, ref p, ref d, out var coord, f.RawValue, out normal, out hit.CastDistanceNormalized, detectOverlapsAtCastOrigin))
                        {
                            hit._staticColliderIndex = b->StaticColliderIndex;
                            if (hit._staticColliderIndex < 0)
                                hit._entity = b->Ref;
                            else
                                hit._mapGuid = mapGuid;

                            hit.ShapeUserTag = shape->UserTag;
                            hit.OffsetInCompound = b->OffsetInCompound;
                            hit.IsTrigger = b->Collider3D->IsTrigger;
                            // World hit point: the box centre plus the axes weighted by the local
                            // coordinates.
                            hit.Point.X.RawValue = b->Narrow.Position.X.RawValue + (right.X.RawValue * coord.X.RawValue + 32768L >> 16) + (up.X.RawValue * coord.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * coord.Z.RawValue + 32768L >> 16);
                            hit.Point.Y.RawValue = b->Narrow.Position.Y.RawValue + (right.Y.RawValue * coord.X.RawValue + 32768L >> 16) + (up.Y.RawValue * coord.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * coord.Z.RawValue + 32768L >> 16);
                            hit.Point.Z.RawValue = b->Narrow.Position.Z.RawValue + (right.Z.RawValue * coord.X.RawValue + 32768L >> 16) + (up.Z.RawValue * coord.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * coord.Z.RawValue + 32768L >> 16);

                            if (computeNormal)
                            {
                                // The local normal is rotated the same way, without the
                                // translation.
                                hit.Normal.X.RawValue = (right.X.RawValue * normal.X.RawValue + 32768L >> 16) + (up.X.RawValue * normal.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * normal.Z.RawValue + 32768L >> 16);
                                hit.Normal.Y.RawValue = (right.Y.RawValue * normal.X.RawValue + 32768L >> 16) + (up.Y.RawValue * normal.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * normal.Z.RawValue + 32768L >> 16);
                                hit.Normal.Z.RawValue = (right.Z.RawValue * normal.X.RawValue + 32768L >> 16) + (up.Z.RawValue * normal.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * normal.Z.RawValue + 32768L >> 16);
                            }
                            return true;
                        }

                        break;
                    }

                    case Shape3DType.Capsule :
                    {
                        var     capsule = b->Shape->Capsule;
                        FPVector3 pos = b->Narrow.Position;

                        // Conjugating the stored inverse gives the body's rotation, which turns
                        // local up into the capsule's axis direction.
                        var     rot = b->Narrow.RotationInverse.Conjugated;

                        var halfHeight = capsule.Extent;
                        var radius     = capsule.Radius;

                        var dir    = rot * (FPVector3.Up * halfHeight);
                        var pointA = pos + dir;
                        var pointB = pos - dir;

                        bool hadIntersection = false;

                        var point = FPVector3.Zero;
                        var normal = FPVector3.Zero;

                        if(detectOverlapsAtCastOrigin)
                        {
                            // Overlap at the origin: the start lies strictly within the radius of
                            // the axis segment, so the hit is the start itself at distance zero.
                            var vv = FPCollision.ClosestPointInSegment(start, pointA, pointB);
                            if (FPVector3.DistanceSquared(vv, start) < radius * radius)
                            {
                                hadIntersection = true;
                               
                                point = start; // just pick the start of the linecast
                                var d = FPCollision.ClosestPointInSegment(point, pointA, pointB);
                                // The normal points from the axis toward the start.
                                normal = (point - d).Normalized;
                            }
                        }
                        
                        if(!hadIntersection)
                        {
                            // Start by testing the infinite cylinder
                            hadIntersection = LineIntersectCylinder(pos, pointA, pointB, radius, start, end, out hit.CastDistanceNormalized, out normal, out point);

                            // If it fails to intersect the cylinder, check the spheres at the ends
                            if (!hadIntersection) {
                                // Check sphere if the cylinder intersect fails
                                hadIntersection = RaySphereProjection(ref pointA, radius, ref start, ref end, out point, out hit.CastDistanceNormalized);
                                // Both caps are tried and the nearer hit wins; B's cap result is
                                // also taken whenever A's cap missed.
                                var castDistanceNormalizedTPM = FP._0;
                                FPVector3 pointTPM = new FPVector3();
                                var hadIntersectionTPM = RaySphereProjection(ref pointB, radius, ref start, ref end, out pointTPM, out castDistanceNormalizedTPM);
                                // Example: A's cap hit at 0.6 and B's at 0.4 select B. If A
                                // missed, B's result is taken whether or not it hit.
                                if ((castDistanceNormalizedTPM < hit.CastDistanceNormalized && hadIntersectionTPM) || !hadIntersection)
                                {
                                    point = pointTPM;
                                    hit.CastDistanceNormalized = castDistanceNormalizedTPM;
                                    hadIntersection = hadIntersectionTPM;
                                }

                                var pointOnLine = FPCollision.ClosestPointInSegment(point, pointA, pointB);
                                // The cap normal points from the nearest axis point to the hit
                                // point.
                                normal = (point - pointOnLine).Normalized;
                            }
                        }
                        
                        if (hadIntersection)
                        {
                            // A side or cap hit exactly at the start is dropped unless overlaps at
                            // the origin are wanted.
                            if (hit.CastDistanceNormalized == 0 && !detectOverlapsAtCastOrigin)
                                return false;

                            hit._staticColliderIndex = b->StaticColliderIndex;
                            if (hit._staticColliderIndex < 0)
                                hit._entity = b->Ref;
                            else
                                hit._mapGuid = mapGuid;

                            hit.ShapeUserTag   = shape->UserTag;
                            hit.OffsetInCompound = b->OffsetInCompound;
                            hit.IsTrigger = b->Collider3D->IsTrigger;
                            hit.Point = point;

                            if (computeNormal) 
                                hit.Normal = normal;
                            return true;
                        }
                        break;
                    }
                }

                // Reached for misses and for shape types not handled above.
                return false;
            }

            /// <summary>
            /// Projects the segment from start to end onto the surface of a sphere centered at center.
            /// Returns the point on the sphere's surface at the intersection.
            /// http://www.realtimerendering.com/intersections.html
            /// </summary>
            public static bool RaySphereProjection(
                ref FPVector3 center,
                FP radius,
                ref FPVector3 start,
                ref FPVector3 end,
                out FPVector3 intersection,
                out FP normalizedDist)
            {
                // Finds where the segment first enters the sphere, for starts outside it. With l =
                // start - center and nd = end - start, t = (center - start)·nd / |nd|² is the
                // parameter of closest approach and v the offset from that point to the centre.
                // The entry parameter subtracts the half chord sqrt(r² - |v|²) divided by |nd|.
                // Example: centre at the origin, r = 1, start (-3,0,0), end (1,0,0): t = 12/16 =
                // 0.75, v = 0, half chord 1, entry (12 - 4)/16 = 0.5 and the point (-1,0,0).
                var radiusSqr = radius*radius;

                var l = new FPVector3
                {
                    X = {RawValue = start.X.RawValue - center.X.RawValue},
                    Y = {RawValue = start.Y.RawValue - center.Y.RawValue},
                    Z = {RawValue = start.Z.RawValue - center.Z.RawValue}
                };

                var l2 = l.SqrMagnitude;
                // A start strictly inside the sphere returns false; callers test that case
                // separately.
                if (l2.RawValue < radiusSqr.RawValue)
                {
                    intersection = FPVector3.Zero;
                    normalizedDist = FP._0;
                    return false;
                }

                var nd = new FPVector3
                {
                    X = {RawValue = end.X.RawValue - start.X.RawValue},
                    Y = {RawValue = end.Y.RawValue - start.Y.RawValue},
                    Z = {RawValue = end.Z.RawValue - start.Z.RawValue}
                };

                var ndMagSqr = nd.SqrMagnitude;
                // A zero-length segment has nothing to cast and would divide by zero below.
                if (ndMagSqr.RawValue == 0)
                {
                    intersection = FPVector3.Zero;
                    normalizedDist = FP._0;
                    return false;
                }

                var lDotNd = FPVector3.Dot(l, -nd);
                // A negative value means the centre lies behind the start, so a segment starting
                // outside moves away from the sphere.
                if (lDotNd.RawValue < 0)
                {
                    intersection = FPVector3.Zero;
                    normalizedDist = FP._0;
                    return false;
                }

                var t = new FP {RawValue = (lDotNd.RawValue << 16) / ndMagSqr.RawValue};
                var testP = new FPVector3()
                {
                    X = { RawValue = start.X.RawValue + (nd.X.RawValue * t.RawValue + 32768L >> 16) },
                    Y = { RawValue = start.Y.RawValue + (nd.Y.RawValue * t.RawValue + 32768L >> 16) },
                    Z = { RawValue = start.Z.RawValue + (nd.Z.RawValue * t.RawValue + 32768L >> 16) }
                };

                var v = new FPVector3()
                {
                    X = { RawValue = center.X.RawValue - testP.X.RawValue },
                    Y = { RawValue = center.Y.RawValue - testP.Y.RawValue },
                    Z = { RawValue = center.Z.RawValue - testP.Z.RawValue }
                };
                
                var vSqrMag = v.SqrMagnitude;

                // The closest approach is farther than the radius, so the line misses.
                if (vSqrMag.RawValue > radiusSqr.RawValue)
                {
                    intersection = FPVector3.Zero;
                    normalizedDist = FP._0;
                    return false;
                }

                var ndMag = FPMath.Sqrt(ndMagSqr);
                var a1 = FPMath.SqrtRaw(radiusSqr.RawValue - vSqrMag.RawValue);
                // a1 is the half chord in raw form; multiplied by |nd| here and divided by |nd|²
                // below, it becomes a parameter offset of a1 / |nd|.
                var a0 = new FP {RawValue = a1 * ndMag.RawValue + 32768L >> 16};
                normalizedDist = new FP {RawValue = (lDotNd.RawValue - a0.RawValue << 16) / ndMagSqr.RawValue};

                // An entry beyond the segment's end is a miss; an entry at exactly 1 still counts.
                if (normalizedDist.RawValue > FP._1.RawValue)
                {
                    intersection = FPVector3.Zero;
                    normalizedDist = FP._0;
                    return false;
                }


                intersection.X.RawValue = start.X.RawValue + (nd.X.RawValue * normalizedDist.RawValue + 32768L >> 16);
                intersection.Y.RawValue = start.Y.RawValue + (nd.Y.RawValue * normalizedDist.RawValue + 32768L >> 16);
                intersection.Z.RawValue = start.Z.RawValue + (nd.Z.RawValue * normalizedDist.RawValue + 32768L >> 16);
                return true;
            }

            // Checks if a line intersects the infinite cylinder that is defined by the top and bottom points of the capsule
            // Communicates the normal at the intersection position only is radius == capsule radius, meaning this is the rounded cylinder part
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool LineIntersectCylinder(
                FPVector3 position,
                FPVector3 top, FPVector3 bottom, FP radius,
                FPVector3 p1, FPVector3 p2,
                out FP normalizedDist,
                out FPVector3 normal, out FPVector3 intersection)
            {
                // Intersects the line from p1 toward p2 with the infinite cylinder of the given
                // radius around the axis through position along top - bottom. The hit is kept only
                // if it lies within radius plus FP.EN3 of the finite segment. p = w × v is
                // perpendicular to both lines, and D, the offset p1 - position taken along its
                // unit form, is the distance between the two lines. t1 is where the cast line
                // passes closest to the axis, and subtracting the half chord measured along the
                // line gives the entry distance t.
                normalizedDist = 0;
                normal = FPVector3.Zero;
                intersection = FPVector3.Zero;

                var v = top - bottom;
                var w = (p2 - p1).Normalized;
                var w_p = p1 - position;

                var p = FPVector3.Cross(w, v);
                var p_len = p.Magnitude;

                // A cast parallel to the axis has no side entry, so it returns false and the
                // caller tries the caps.
                if (FPMath.Abs(p_len) < FP.Epsilon)
                {
                    return false;
                }

                p = p.Normalized;

                var D = FPMath.Abs(FPVector3.Dot(w_p, p));
                // Lines farther apart than the radius never meet the cylinder.
                if (D > radius)
                {
                    return false;
                }

                var p_c = FPVector3.Cross(w_p, v);
                var t1 = -FPVector3.Dot(p_c, p) / p_len;

                p_c = FPVector3.Cross(p, v).Normalized;
                // Half chord along the cast line: sqrt(r² - D²) in the cross-section, divided by
                // the cosine between the line and the in-plane direction p × v.
                var ptt0t1 = FPMath.Abs(FPMath.Sqrt(radius * radius - (D * D)) / FPVector3.Dot(w, p_c));

                var t = t1 - ptt0t1;
                // An entry behind p1 is a miss, apart from a tolerance of FP.Epsilon, and so is an
                // entry past p2.
                if (t < -FP.Epsilon || t > FPVector3.Distance(p2, p1))
                {
                    return false;
                }

                var dist = t;
                intersection = p1 + (w * dist);

                var w_pp = intersection - position;
                var dp = FPVector3.Dot(w_pp, v.Normalized);
                // The normal is the radial part of the hit's offset from the centre, with its
                // component along the axis removed.
                normal = (w_pp - (v.Normalized * dp)).Normalized;

                var proj1 = FPCollision.ClosestPointInSegment(intersection, top, bottom);
                // Hits past the ends of the segment, beyond FP.EN3 of tolerance, belong to the
                // caps and are rejected here.
                if (FPVector3.Distance(proj1, intersection) - FP.EN3 > radius)
                {
                    return false;
                }

                // t is a distance along the unit direction, so dividing by the segment length
                // gives the 0..1 fraction; p1 equal to p2 leaves it at zero.
                if (p2 != p1)
                    normalizedDist = dist / FPVector3.Distance(p2, p1);

                return true;
            }

            /// <summary>
            /// Slab-style ray test against the box from minB to maxB in box space. For each axis
            /// the origin is classed as below, above or within the slab, and an origin within all
            /// three is an interior hit. Otherwise each outside axis with a non-zero direction gets
            /// t = (plane - origin) / dir, the largest t picks the entry face, and the hit point
            /// must lie within the box and within maxDistanceRaw of the origin. Example: origin
            /// (-3,0,0), dir (1,0,0), extents 1 and length 4 give t = 2, hit (-1,0,0), normal Left
            /// and normalizedDist 0.5.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static bool HitBoundingBox(ref FPVector3 minB, ref FPVector3 maxB, ref FPVector3 origin, ref FPVector3 dir, out FPVector3 coord, long maxDistanceRaw, out FPVector3 normal, out FP normalizedDist, bool detectOverlapsAtCastOrigin)
            {
                // leftX, leftY and leftZ are true when the origin lies within that axis's slab.
                bool leftX = false, leftY = false, leftZ = false;

                // distance holds, for each axis, the coordinate of the face the origin lies
                // outside of.
                var distance = new FPVector3();

                var maxT = new FPVector3();

                if (origin.X.RawValue < minB.X.RawValue)
                {
                    distance.X = minB.X;
                }
                else if (origin.X.RawValue > maxB.X.RawValue)
                {
                    distance.X = maxB.X;
                }
                else
                {
                    leftX = true;
                }

                if (origin.Y.RawValue < minB.Y.RawValue)
                {
                    distance.Y = minB.Y;
                }
                else if (origin.Y.RawValue > maxB.Y.RawValue)
                {
                    distance.Y = maxB.Y;
                }
                else
                {
                    leftY = true;
                }

                if (origin.Z.RawValue < minB.Z.RawValue)
                {
                    distance.Z = minB.Z;
                }
                else if (origin.Z.RawValue > maxB.Z.RawValue)
                {
                    distance.Z = maxB.Z;
                }
                else
                {
                    leftZ = true;
                }

                // The start lies inside the box: the hit is the start itself at distance zero, and
                // it is rejected unless overlaps at the origin are wanted.
                if (leftX && leftY && leftZ)
                {
                    coord = origin; // interior point
                    normalizedDist = FP._0;

                    if (!detectOverlapsAtCastOrigin)
                    {
                        normal = FPVector3.Zero;
                        return false;
                    }

                    normal = FPVector3.Zero;

                    // Picks a normal from the origin's components. It starts with X's sign,
                    // switches to Y when origin.Y lies outside the range from -origin.X to
                    // origin.X, then to Z by the same rule against origin.Y; the result is
                    // normalised.
                    normal.X = origin.X.RawValue > 0 ? FP._1 : -FP._1;
                    if (origin.Y.RawValue > origin.X.RawValue || origin.Y.RawValue < -origin.X.RawValue)
                    {
                        normal.X.RawValue = 0;
                        normal.Y = origin.Y.RawValue > 0 ? FP._1 : -FP._1;
                    }

                    if (origin.Z.RawValue > origin.Y.RawValue || origin.Z.RawValue < -origin.Y.RawValue)
                    {
                        normal.Y.RawValue = 0;
                        normal.Z = origin.Z.RawValue > 0 ? FP._1 : -FP._1;
                    }

                    normal = normal.Normalized;
                    return true;
                }

                // Axes the origin lies within, or along which the direction is zero, get -1 so
                // they never win the maximum.
                maxT.X.RawValue = leftX || dir.X.RawValue == 0 ? -FP._1.RawValue : (distance.X.RawValue - origin.X.RawValue << 16) / dir.X.RawValue;
                maxT.Y.RawValue = leftY || dir.Y.RawValue == 0 ? -FP._1.RawValue : (distance.Y.RawValue - origin.Y.RawValue << 16) / dir.Y.RawValue;
                maxT.Z.RawValue = leftZ || dir.Z.RawValue == 0 ? -FP._1.RawValue : (distance.Z.RawValue - origin.Z.RawValue << 16) / dir.Z.RawValue;

                // The largest t is the last slab the ray enters, which is where it enters the box.
                var whichPlane = 0;
                var value = maxT.X;
                if (value.RawValue < maxT.Y.RawValue)
                {
                    whichPlane = 1;
                    value = maxT.Y;
                }

                if (value.RawValue < maxT.Z.RawValue)
                {
                    whichPlane = 2;
                    value = maxT.Z;
                }

                // A negative largest t means the ray points away from every face the origin is
                // outside of.
                if (value.RawValue < 0)
                {
                    // outside
                    coord = new FPVector3();
                    normal = new FPVector3();
                    normalizedDist = FP._0;
                    return false;
                }
                // On the entry face the coordinate is the face value exactly; the other two follow
                // the ray to t.
                coord.X.RawValue = whichPlane == 0 ? distance.X.RawValue : origin.X.RawValue + (value.RawValue * dir.X.RawValue + 32768L >> 16);
                coord.Y.RawValue = whichPlane == 1 ? distance.Y.RawValue : origin.Y.RawValue + (value.RawValue * dir.Y.RawValue + 32768L >> 16);
                coord.Z.RawValue = whichPlane == 2 ? distance.Z.RawValue : origin.Z.RawValue + (value.RawValue * dir.Z.RawValue + 32768L >> 16);

                // An entry point outside the box on another axis means the ray passes by. This
                // also catches a zero-direction axis where the origin sits outside that slab.
                if (coord.X.RawValue < minB.X.RawValue || coord.X.RawValue > maxB.X.RawValue || coord.Y.RawValue < minB.Y.RawValue || coord.Y.RawValue > maxB.Y.RawValue || coord.Z.RawValue < minB.Z.RawValue || coord.Z.RawValue > maxB.Z.RawValue)
                {
                    coord = new FPVector3();
                    normal = new FPVector3();
                    normalizedDist = FP._0;
                    return false;
                }

                var n = new FPVector3()
                {
                    X = { RawValue = origin.X.RawValue - coord.X.RawValue },
                    Y = { RawValue = origin.Y.RawValue - coord.Y.RawValue },
                    Z = { RawValue = origin.Z.RawValue - coord.Z.RawValue }
                };

                var distSqr = new FP { RawValue = (n.X.RawValue* n.X.RawValue + 32768L >> 16) + (n.Y.RawValue* n.Y.RawValue + 32768L >> 16) + (n.Z.RawValue* n.Z.RawValue + 32768L >> 16) };
                // Squared distances are compared so that hits farther away than the segment's
                // length count as misses.
                if (distSqr.RawValue <= maxDistanceRaw * maxDistanceRaw + 32768L >> 16)
                {
                    switch (whichPlane)
                    {
                        // The normal faces the side the ray came from: an origin at larger X than
                        // the hit gives +X.
                        case 0: normal = origin.X.RawValue > coord.X.RawValue ? FPVector3.Right : FPVector3.Left; break;
                        case 1: normal = origin.Y.RawValue > coord.Y.RawValue ? FPVector3.Up : FPVector3.Down; break;
                        case 2: normal = origin.Z.RawValue > coord.Z.RawValue ? FPVector3.Forward : FPVector3.Back; break;
                        default: throw new ArgumentOutOfRangeException();
                    }

                    // t is a distance because dir is of unit length, so dividing by the raw length
                    // gives the 0..1 fraction.
                    normalizedDist = new FP { RawValue = (value.RawValue << 16) / maxDistanceRaw};
                    return true;
                }

                coord = new FPVector3();
                normal = new FPVector3();
                normalizedDist = FP._0;
                return false;
            }
        }
    }
}
