/*
 * Tests an oriented box against a mesh triangle and, in detailed mode, finds a penetration depth
 * and up to four contact points. The triangle is first moved into the box's local frame, where the
 * box becomes an axis-aligned region centred at the origin. Check then runs the three box-face
 * axes, nine edge-cross axes and the triangle's plane, returning false at the first separation.
 * Detailed mode keeps the smallest overlap from those tests and from a closest-point estimate on
 * the triangle. Contacts then come from the triangle's corners when all three sit inside the
 * slightly enlarged box; otherwise triangle edges are clipped on box planes and box edges on the
 * triangle plane. Almost all arithmetic uses raw fixed-point longs, each product rounded back by
 * adding 32768 and shifting right by 16.
 */
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using Quantum;
using Quantum.Core;

namespace Quantum.Physics3D
{
    internal partial class NarrowChecks
    {
        public static class BoxTriangle
        {
            /// <summary>
            /// Returns true on overlap. With detailed unset it stops as soon as the plane test
            /// passes and writes nothing to result. With detailed set it writes Penetration, up to
            /// four contacts and Normal, and can still return false after writing Penetration if no
            /// contact point is produced. The stored Normal is always the triangle's world-space
            /// InverseNormal, never a box axis.
            /// </summary>
            public static unsafe bool Check(FPVector3 boxExtents, NarrowData3D* boxNarrow, TriangleCCW* tri, bool detailed, CollisionResultInfo3D* result)
            {
                // Only the box's position and inverse rotation are needed to map the triangle into
                // box space.
                var worldA = boxNarrow->Position;
                var worldAInv = boxNarrow->RotationInverse;

                // Each triangle vertex minus the box centre, computed directly on raw values read
                // from the triangle's raw integer vertices.
                var aToBl = new FPVector3
                {
                    X = { RawValue = tri->RawA.RawIntX - worldA.X.RawValue },
                    Y = { RawValue = tri->RawA.RawIntY - worldA.Y.RawValue },
                    Z = { RawValue = tri->RawA.RawIntZ - worldA.Z.RawValue },
                };

                var bToBl = new FPVector3
                {
                    X = { RawValue = tri->RawB.RawIntX - worldA.X.RawValue },
                    Y = { RawValue = tri->RawB.RawIntY - worldA.Y.RawValue },
                    Z = { RawValue = tri->RawB.RawIntZ - worldA.Z.RawValue },
                };

                var cToBl = new FPVector3
                {
                    X = { RawValue = tri->RawC.RawIntX - worldA.X.RawValue },
                    Y = { RawValue = tri->RawC.RawIntY - worldA.Y.RawValue },
                    Z = { RawValue = tri->RawC.RawIntZ - worldA.Z.RawValue },
                };

                // aInvTri holds the triangle in box space; every later test, including contact
                // generation, works on these three points.
                CustomVertexTriangle aInvTri = new CustomVertexTriangle();

                // Applying the inverse rotation lines the box axes up with X, Y and Z, so the box
                // becomes the region from -boxExtents to +boxExtents.
                aInvTri.v_0 = worldAInv * aToBl;
                aInvTri.v_1 = worldAInv * bToBl;
                aInvTri.v_2 = worldAInv * cToBl;

                // Per-axis triangle bounds; they are filled in detailed mode, where the bound
                // penetration tests use them.
                long rawMinX, rawMinY, rawMinZ;
                long rawMaxX, rawMaxY, rawMaxZ;
                // The fast path only asks whether all three vertices lie beyond the same face,
                // which is the face-axis separation test without tracking bounds.
                if (!detailed)
                {
                    var aExt = boxExtents.X.RawValue;
                    // Example: with extents X = 1 and vertex X values 1.2, 1.5 and 3, all three
                    // exceed 1, so the triangle lies past the +X face and there is no collision.
                    if (aInvTri.v_0.X.RawValue > aExt && aInvTri.v_1.X.RawValue > aExt && aInvTri.v_2.X.RawValue > aExt)
                    {
                        return false;
                    }

                    // For the -X face the bound is negated and the comparison becomes less-than.
                    aExt = -boxExtents.X.RawValue;
                    if (aInvTri.v_0.X.RawValue < aExt && aInvTri.v_1.X.RawValue < aExt && aInvTri.v_2.X.RawValue < aExt)
                    {
                        return false;
                    }

                    // Y and Z repeat the pattern, six face tests in all. A vertex exactly on a
                    // face plane is not past it, since the comparisons are strict.
                    aExt = boxExtents.Y.RawValue;
                    if (aInvTri.v_0.Y.RawValue > aExt && aInvTri.v_1.Y.RawValue > aExt && aInvTri.v_2.Y.RawValue > aExt)
                    {
                        return false;
                    }

                    aExt = -boxExtents.Y.RawValue;
                    if (aInvTri.v_0.Y.RawValue < aExt && aInvTri.v_1.Y.RawValue < aExt && aInvTri.v_2.Y.RawValue < aExt)
                    {
                        return false;
                    }

                    aExt = boxExtents.Z.RawValue;
                    if (aInvTri.v_0.Z.RawValue > aExt && aInvTri.v_1.Z.RawValue > aExt && aInvTri.v_2.Z.RawValue > aExt)
                    {
                        return false;
                    }

                    aExt = -boxExtents.Z.RawValue;
                    if (aInvTri.v_0.Z.RawValue < aExt && aInvTri.v_1.Z.RawValue < aExt && aInvTri.v_2.Z.RawValue < aExt)
                    {
                        return false;
                    }

                    // These zeros only satisfy definite assignment; the non-detailed path returns
                    // before the bound penetration tests read them.
                    rawMinX = 0L;
                    rawMinY = 0L;
                    rawMinZ = 0L;
                    rawMaxX = 0;
                    rawMaxY = 0;
                    rawMaxZ = 0;
                }
                else
                {
                    // get rawMin max
                    if (aInvTri.v_0.X.RawValue > aInvTri.v_1.X.RawValue)
                    {
                        // Min and max of three values from two comparisons: when v_0 exceeds v_1,
                        // the minimum is the smaller of v_1 and v_2 and the maximum the larger of
                        // v_0 and v_2. Example: X values 3, 1 and 2 give min 1 and max 3.
                        rawMinX = aInvTri.v_1.X.RawValue < aInvTri.v_2.X.RawValue ? aInvTri.v_1.X.RawValue : aInvTri.v_2.X.RawValue;
                        rawMaxX = aInvTri.v_0.X.RawValue > aInvTri.v_2.X.RawValue ? aInvTri.v_0.X.RawValue : aInvTri.v_2.X.RawValue;
                    }
                    else
                    {
                        // Otherwise v_0 is at most v_1, so v_0 and v_2 compete for the minimum and
                        // v_1 and v_2 for the maximum.
                        rawMinX = aInvTri.v_0.X.RawValue < aInvTri.v_2.X.RawValue ? aInvTri.v_0.X.RawValue : aInvTri.v_2.X.RawValue;
                        rawMaxX = aInvTri.v_1.X.RawValue > aInvTri.v_2.X.RawValue ? aInvTri.v_1.X.RawValue : aInvTri.v_2.X.RawValue;
                    }

                    // The same separation as the fast path, expressed with the bounds: the
                    // triangle lies entirely past +X or entirely before -X. Equality still counts
                    // as touching.
                    if (rawMinX > boxExtents.X.RawValue || rawMaxX < -boxExtents.X.RawValue)
                    {
                        return false;
                    }

                    if (aInvTri.v_0.Y.RawValue > aInvTri.v_1.Y.RawValue)
                    {
                        rawMinY = aInvTri.v_1.Y.RawValue < aInvTri.v_2.Y.RawValue ? aInvTri.v_1.Y.RawValue : aInvTri.v_2.Y.RawValue;
                        rawMaxY = aInvTri.v_0.Y.RawValue > aInvTri.v_2.Y.RawValue ? aInvTri.v_0.Y.RawValue : aInvTri.v_2.Y.RawValue;
                    }
                    else
                    {
                        rawMinY = aInvTri.v_0.Y.RawValue < aInvTri.v_2.Y.RawValue ? aInvTri.v_0.Y.RawValue : aInvTri.v_2.Y.RawValue;
                        rawMaxY = aInvTri.v_1.Y.RawValue > aInvTri.v_2.Y.RawValue ? aInvTri.v_1.Y.RawValue : aInvTri.v_2.Y.RawValue;
                    }

                    if (rawMinY > boxExtents.Y.RawValue || rawMaxY < -boxExtents.Y.RawValue)
                    {
                        return false;
                    }

                    // Z repeats the bound computation; after it, all three face axes have passed.
                    if (aInvTri.v_0.Z.RawValue > aInvTri.v_1.Z.RawValue)
                    {
                        rawMinZ = aInvTri.v_1.Z.RawValue < aInvTri.v_2.Z.RawValue ? aInvTri.v_1.Z.RawValue : aInvTri.v_2.Z.RawValue;
                        rawMaxZ = aInvTri.v_0.Z.RawValue > aInvTri.v_2.Z.RawValue ? aInvTri.v_0.Z.RawValue : aInvTri.v_2.Z.RawValue;
                    }
                    else
                    {
                        rawMinZ = aInvTri.v_0.Z.RawValue < aInvTri.v_2.Z.RawValue ? aInvTri.v_0.Z.RawValue : aInvTri.v_2.Z.RawValue;
                        rawMaxZ = aInvTri.v_1.Z.RawValue > aInvTri.v_2.Z.RawValue ? aInvTri.v_1.Z.RawValue : aInvTri.v_2.Z.RawValue;
                    }

                    if (rawMinZ > boxExtents.Z.RawValue || rawMaxZ < -boxExtents.Z.RawValue)
                    {
                        return false;
                    }
                }

                // Smallest overlap found so far, in raw units. Every axis test lowers it through
                // its ref argument, detailed or not.
                var rawPen = long.MaxValue;
                // Edges in winding order: fr0 from v_0 to v_1, fr1 from v_1 to v_2 and fr2 from
                // v_2 to v_0.
                var fr0 = aInvTri.v_1 - aInvTri.v_0;
                var fr1 = aInvTri.v_2 - aInvTri.v_1;
                var fr2 = aInvTri.v_0 - aInvTri.v_2;

                // The absolute edge components weight the box extents in each axis test's
                // projected radius, and are recomputed for every edge.
                var fa = FPMath.Abs(fr0.X);
                var fb = FPMath.Abs(fr0.Y);
                var fc = FPMath.Abs(fr0.Z);

                // test 9 separating axes (axis = e0 x edge)
                if (AxisTestX01(ref aInvTri, ref boxExtents, ref fr0, fc, fb, ref rawPen)
                 || AxisTestY02(ref aInvTri, ref boxExtents, ref fr0, fc, fa, ref rawPen)
                 || AxisTestZ12(ref aInvTri, ref boxExtents, ref fr0, fb, fa, ref rawPen)
                )
                {
                    // Each test returns true when its axis separates the shapes. The || stops at
                    // the first such axis, so later axes for this edge are never evaluated.
                    return false;
                }

                // For edge fr1, its endpoints v_1 and v_2 project to the same value on any axis
                // perpendicular to it, so the tests need v_0 and only one of them: X01 and Y02
                // read v_0 and v_2, and Z0 reads v_0 and v_1.
                fa = FPMath.Abs(fr1.X);
                fb = FPMath.Abs(fr1.Y);
                fc = FPMath.Abs(fr1.Z);

                if (AxisTestX01(ref aInvTri, ref boxExtents, ref fr1, fc, fb, ref rawPen)
                 || AxisTestY02(ref aInvTri, ref boxExtents, ref fr1, fc, fa, ref rawPen)
                 || AxisTestZ0(ref aInvTri, ref boxExtents, ref fr1, fb, fa, ref rawPen)
                )
                {
                    return false;
                }

                // Edge fr2 runs from v_2 to v_0, so the remaining vertex is v_1: X2 and Y1 use v_0
                // with v_1, and Z12 uses v_1 with v_2.
                fa = FPMath.Abs(fr2.X);
                fb = FPMath.Abs(fr2.Y);
                fc = FPMath.Abs(fr2.Z);

                if (AxisTestX2(ref aInvTri, ref boxExtents, ref fr2, fc, fb, ref rawPen)
                 || AxisTestY1(ref aInvTri, ref boxExtents, ref fr2, fc, fa, ref rawPen)
                 || AxisTestZ12(ref aInvTri, ref boxExtents, ref fr2, fb, fa, ref rawPen)
                )
                {
                    return false;
                }

                // Penetration test
                // plane compute
                var invTriNormal = worldAInv * tri->InverseNormal;
                // Besides the yes/no answer, PlaneBoxOverlaps returns the box corner furthest
                // along the normal and, in detailed mode, that corner projected onto the triangle
                // plane.
                if (!PlaneBoxOverlaps(ref invTriNormal, ref aInvTri, ref boxExtents, detailed, out var deepestBoxVertex, out var deepestBoxVertexProj))
                {
                    return false;
                }

                if (!detailed)
                {
                    // The non-detailed path has passed all 13 tests by now (three face axes, nine
                    // edge axes and the plane), so it reports overlap without building contacts.
                    return true;
                }

                // evaluate min abs max point for each axis
                // bound penetration tests
                var rtPen = boxExtents.X.RawValue - rawMinX;
                // Bound penetration on X is the smaller of two values: the triangle's minimum
                // measured from the +X face, or its maximum measured from the -X face. Example:
                // extents 1 and a triangle X range of 0.8 to 1.5 give 1 - 0.8 = 0.2 and 1 + 1.5 =
                // 2.5, so 0.2.
                var rawRange = boxExtents.X.RawValue + rawMaxX;
                if (rtPen > rawRange)
                {
                    rtPen = rawRange;
                }

                // The bound result replaces rawPen only when it is smaller than the best value
                // from the axis tests.
                if (rtPen < rawPen)
                {
                    rawPen = rtPen;
                }

                // Y and Z repeat the bound test, so rawPen ends as the minimum over the edge axes
                // and all three bounds.
                rtPen = boxExtents.Y.RawValue - rawMinY;
                rawRange = boxExtents.Y.RawValue + rawMaxY;
                if (rtPen > rawRange)
                {
                    rtPen = rawRange;
                }

                if (rtPen < rawPen)
                {
                    rawPen = rtPen;
                }

                rtPen = boxExtents.Z.RawValue - rawMinZ;
                rawRange = boxExtents.Z.RawValue + rawMaxZ;
                if (rtPen > rawRange)
                {
                    rtPen = rawRange;
                }

                if (rtPen < rawPen)
                {
                    rawPen = rtPen;
                }

                // ClosestPointOnTriangle reports whether the projected deepest corner falls inside
                // the triangle. If it does not, it returns the nearest point on the first edge
                // found to lie outside.
                var closestPoint = ClosestPointOnTriangle(tri, ref deepestBoxVertexProj, ref aInvTri, ref invTriNormal, out var pointIsInsideTri);
                if (pointIsInsideTri)
                {
                    // Inside case: the corner minus its projection is the corner's offset along
                    // the normal, and its length is how deep that corner sits below the plane.
                    deepestBoxVertex.X.RawValue -= deepestBoxVertexProj.X.RawValue;
                    deepestBoxVertex.Y.RawValue -= deepestBoxVertexProj.Y.RawValue;
                    deepestBoxVertex.Z.RawValue -= deepestBoxVertexProj.Z.RawValue;
                    // The length is built from raw values: each square is a rounded raw product,
                    // the three are summed, and SqrtRaw returns the root in raw form.
                    var distToBox = FPMath.SqrtRaw((deepestBoxVertex.X.RawValue* deepestBoxVertex.X.RawValue + 32768L >> 16) + (deepestBoxVertex.Y.RawValue* deepestBoxVertex.Y.RawValue + 32768L >> 16) + (deepestBoxVertex.Z.RawValue* deepestBoxVertex.Z.RawValue + 32768L >> 16));
                    if (distToBox < rawPen)
                    {
                        rawPen = distToBox;
                    }
                }
                else
                {
                    // Outside case: depth is measured from the edge point instead, as the distance
                    // along the normal from that point to the box face it would exit through.
                    var dist = PointPenetrationRaw(ref closestPoint, ref invTriNormal, ref boxExtents);
                    if (dist < rawPen)
                    {
                        rawPen = dist;
                    }
                }

                // A negative total is reported as no collision, and Penetration is left unwritten
                // on this path.
                if (rawPen < 0L)
                {
                    return false;
                }

                // Penetration is written before any contacts are generated, so a later false
                // return leaves it set.
                result->Penetration.RawValue = rawPen;

                // contact point generation
                // contacts A = box
                var extAlwaysClip = boxExtents;
                // Clipping uses extents grown by 655 raw on each axis, so points landing exactly
                // on a face still count as inside despite rounding.
                extAlwaysClip.X.RawValue += 655L;
                extAlwaysClip.Y.RawValue += 655L;
                extAlwaysClip.Z.RawValue += 655L;

                // If all three vertices lie inside, the whole triangle sits within the enlarged
                // box, its three vertices become the contacts, and no clipping is needed.
                var triInAABB = PointInAabb(ref aInvTri.v_0, ref extAlwaysClip) && PointInAabb(ref aInvTri.v_1, ref extAlwaysClip) && PointInAabb(ref aInvTri.v_2, ref extAlwaysClip);
                if (triInAABB)
                {
                    // These are the triangle's own vertices, not the box-space copies in aInvTri.
                    FPVector3 pOne = tri->A, pTwo = tri->B, pThree = tri->C;
                    CollisionResultInfo3D.AddContactPoint(result, pOne);
                    CollisionResultInfo3D.AddContactPoint(result, pTwo);
                    CollisionResultInfo3D.AddContactPoint(result, pThree);
                }
                else
                {
                    // Triangle edges are clipped against box faces first. Only if that gives fewer
                    // than four points does the second clipper add box edges cut by the triangle
                    // plane, up to the same total of four.
                    ClipTriEdgesOnBoxPlanes(boxNarrow, ref aInvTri, ref extAlwaysClip, result);

                    if (result->ContactPointsCount < 4)
                    {
                        ClipBoxEdgesOnTriPlane(boxNarrow, ref invTriNormal, ref aInvTri, result);
                    }
                }

                // Overlap without a single contact point is reported as no collision.
                if (result->ContactPointsCount == 0)
                {
                    return false;
                }

                result->Normal = tri->InverseNormal;

                return true;
            }

            /// <summary>
            /// Tests the axis X × edge = (0, -edge.Z, edge.Y) in box space. p0 and p2 are the
            /// projections of v_0 and v_2 with the sign flipped, which leaves the interval length
            /// unchanged. v_1 is not needed: for edge fr0 it projects like v_0, and for fr1 like
            /// v_2. r is the box's projected radius fa·extents.Y + fb·extents.Z, where the caller
            /// passes |edge.Z| as fa and |edge.Y| as fb. Returns true when the axis separates, and
            /// lowers penetrationRaw when this axis overlaps less.
            /// </summary>
            static private bool AxisTestX01(ref CustomVertexTriangle tri, ref FPVector3 extends, ref FPVector3 edge, FP fa, FP fb, ref long penetrationRaw)
            {
                // Zero Y and Z make the axis a zero vector, which can separate nothing, so the
                // test passes and leaves penetrationRaw untouched.
                if (edge.Z.RawValue == 0 && edge.Y.RawValue == 0)
                {
                    return false;
                }

                // project boxNarrow and tri onto axis
                // calculate local radius of aInvTri onto the new axis
                // calculate penetration depth
                FP p0, p2, r;
                // Each term is a raw-by-raw product rounded back to raw by adding 32768 and
                // shifting right by 16.
                p0.RawValue = (edge.Z.RawValue * tri.v_0.Y.RawValue + 32768L >> 16) - (edge.Y.RawValue * tri.v_0.Z.RawValue + 32768L >> 16);
                p2.RawValue = (edge.Z.RawValue * tri.v_2.Y.RawValue + 32768L >> 16) - (edge.Y.RawValue * tri.v_2.Z.RawValue + 32768L >> 16);

                FP min, max;
                if (p0.RawValue < p2.RawValue)
                {
                    min = p0;
                    max = p2;
                }
                else
                {
                    min = p2;
                    max = p0;
                }
                // abs r
                r.RawValue = (fa.RawValue * extends.Y.RawValue + 32768L >> 16) + (fb.RawValue * extends.Z.RawValue + 32768L >> 16);
                // Sign-mask absolute value: nr is -1 for a negative r and 0 otherwise, and (r +
                // nr) ^ nr negates r in the first case. For example, r = -5 gives (-6) ^ -1 = 5.
                var nr = r.RawValue >> 63;
                r.RawValue = (r.RawValue + nr) ^ nr;

                FP rawPenetration;
                // This is the overlap of the triangle interval [min, max] with the box interval
                // [-r, r]: when the triangle interval's midpoint is positive, r - min is the
                // shorter side, otherwise r + max. Example: r = 2, min = 1, max = 3 gives 2 - 1 =
                // 1; min = 3, max = 4 gives -1, a gap.
                rawPenetration.RawValue = min.RawValue > -max.RawValue ? r.RawValue - min.RawValue : r.RawValue + max.RawValue;

                // penetrationRaw keeps the smallest value over all axes tested. Values here are
                // measured along the unnormalised axis, so they scale with the edge's length.
                if (rawPenetration.RawValue < penetrationRaw)
                {
                    penetrationRaw = rawPenetration.RawValue;
                }

                // So a small negative overlap of up to 65 raw still counts as touching.
                return rawPenetration.RawValue <= -66L; // no collision if value is less than zero, accounts for FP precision

            }

            /// <summary>
            /// Same axis as AxisTestX01, but it projects v_0 and v_1, the pair that differs for
            /// edge fr2, whose endpoints v_2 and v_0 share one projection.
            /// </summary>
            static private bool AxisTestX2(ref CustomVertexTriangle tri, ref FPVector3 extends, ref FPVector3 edge, FP fa, FP fb, ref long penetrationRaw)
            {
                if (edge.Z.RawValue == 0 && edge.Y.RawValue == 0)
                {
                    return false;
                }

                // project boxNarrow and tri onto axis
                // calculate local radius of aInvTri onto the new axis
                // calculate penetration depth
                FP p0, p1, r;
                p0.RawValue = (edge.Z.RawValue * tri.v_0.Y.RawValue + 32768L >> 16) - (edge.Y.RawValue * tri.v_0.Z.RawValue + 32768L >> 16);
                p1.RawValue = (edge.Z.RawValue * tri.v_1.Y.RawValue + 32768L >> 16) - (edge.Y.RawValue * tri.v_1.Z.RawValue + 32768L >> 16);

                
                FP min, max;
                if (p0.RawValue < p1.RawValue)
                {
                    min = p0;
                    max = p1;
                }
                else
                {
                    min = p1;
                    max = p0;
                }
                // abs r
                r.RawValue = (fa.RawValue * extends.Y.RawValue + 32768L >> 16) + (fb.RawValue * extends.Z.RawValue + 32768L >> 16);
                var nr = r.RawValue >> 63;
                r.RawValue = (r.RawValue + nr) ^ nr;

                FP rawPenetration;
                rawPenetration.RawValue = min.RawValue > -max.RawValue ? r.RawValue - min.RawValue : r.RawValue + max.RawValue;

                if (rawPenetration.RawValue < penetrationRaw)
                {
                    penetrationRaw = rawPenetration.RawValue;
                }

                return rawPenetration.RawValue <= -66L; // no collision if value is less than zero, accounts for FP precision

            }

            /// <summary>
            /// Tests the axis Y × edge = (edge.Z, 0, -edge.X); p0 and p2 compute -edge.Z·x +
            /// edge.X·z, the negated projection. It is used for fr0 and fr1, where v_0 and v_2 span
            /// the interval. The radius is fa·extents.X + fb·extents.Z, with fa = |edge.Z| and fb =
            /// |edge.X| from the caller, and no sign-mask step follows it, unlike the X tests.
            /// </summary>
            static private bool AxisTestY02(ref CustomVertexTriangle tri, ref FPVector3 extends, ref FPVector3 edge, FP fa, FP fb, ref long penetrationRaw)
            {
                // Zero X and Z leave a zero axis, which is treated as passing.
                if (edge.Z.RawValue == 0 && edge.X.RawValue == 0)
                {
                    return false;
                }

                // project boxNarrow and tri onto axis
                // calculate local radius of aInvTri onto the new axis
                // calculate penetration depth
                FP p0, p2, r;
                p0.RawValue = (-edge.Z.RawValue * tri.v_0.X.RawValue + 32768L >> 16) + (edge.X.RawValue * tri.v_0.Z.RawValue + 32768L >> 16);
                p2.RawValue = (-edge.Z.RawValue * tri.v_2.X.RawValue + 32768L >> 16) + (edge.X.RawValue * tri.v_2.Z.RawValue + 32768L >> 16);

                
                FP min, max;
                if (p0.RawValue < p2.RawValue)
                {
                    min = p0;
                    max = p2;
                }
                else
                {
                    min = p2;
                    max = p0;
                }
                // abs r
                r.RawValue = (fa.RawValue * extends.X.RawValue + 32768L >> 16) + (fb.RawValue * extends.Z.RawValue + 32768L >> 16);
                

                FP rawPenetration;
                // The overlap is chosen the same way as in the X tests: the shorter side of the
                // intersection of [min, max] with [-r, r].
                rawPenetration.RawValue = min.RawValue > -max.RawValue ? r.RawValue - min.RawValue : r.RawValue + max.RawValue;

                if (rawPenetration.RawValue < penetrationRaw)
                {
                    penetrationRaw = rawPenetration.RawValue;
                }

                return rawPenetration.RawValue <= -66L; // no collision if value is less than zero, accounts for FP precision

            }

            /// <summary>
            /// Y-axis variant for edge fr2, whose endpoints v_2 and v_0 coincide in projection, so
            /// v_0 and v_1 span the interval.
            /// </summary>
            static private bool AxisTestY1(ref CustomVertexTriangle tri, ref FPVector3 extends, ref FPVector3 edge, FP fa, FP fb, ref long penetrationRaw)
            {
                if (edge.Z.RawValue == 0 && edge.X.RawValue == 0)
                {
                    return false;
                }

                // project boxNarrow and tri onto axis
                // calculate local radius of aInvTri onto the new axis
                // calculate penetration depth
                FP p0, p1, r;
                p0.RawValue = (-edge.Z.RawValue * tri.v_0.X.RawValue + 32768L >> 16) + (edge.X.RawValue * tri.v_0.Z.RawValue + 32768L >> 16);
                p1.RawValue = (-edge.Z.RawValue * tri.v_1.X.RawValue + 32768L >> 16) + (edge.X.RawValue * tri.v_1.Z.RawValue + 32768L >> 16);

                
                FP min, max;
                if (p0.RawValue < p1.RawValue)
                {
                    min = p0;
                    max = p1;
                }
                else
                {
                    min = p1;
                    max = p0;
                }
                // abs r
                r.RawValue = (fa.RawValue * extends.X.RawValue + 32768L >> 16) + (fb.RawValue * extends.Z.RawValue + 32768L >> 16);
                

                FP rawPenetration;
                rawPenetration.RawValue = min.RawValue > -max.RawValue ? r.RawValue - min.RawValue : r.RawValue + max.RawValue;

                if (rawPenetration.RawValue < penetrationRaw)
                {
                    penetrationRaw = rawPenetration.RawValue;
                }

                return rawPenetration.RawValue <= -66L; // no collision if value is less than zero, accounts for FP precision

            }

            /// <summary>
            /// Tests the axis Z × edge = (-edge.Y, edge.X, 0); p1Raw and p2Raw compute edge.Y·x -
            /// edge.X·y, the negated projections of v_1 and v_2. It is used for fr0, where v_0 and
            /// v_1 coincide in projection, and for fr2, where v_2 and v_0 do. The radius is
            /// fa·extents.X + fb·extents.Y, with fa = |edge.Y| and fb = |edge.X| from the caller.
            /// </summary>
            static private bool AxisTestZ12(ref CustomVertexTriangle tri, ref FPVector3 extends, ref FPVector3 edge, FP fa, FP fb, ref long penetrationRaw)
            {
                if (edge.Y.RawValue == 0 && edge.X.RawValue == 0)
                {
                    return false;
                }

                // project boxNarrow and tri onto axis
                // calculate local radius of aInvTri onto the new axis
                // calculate penetration depth
                FP p1Raw, p2Raw, r;
                p1Raw.RawValue = (edge.Y.RawValue * tri.v_1.X.RawValue + 32768L >> 16) - (edge.X.RawValue * tri.v_1.Y.RawValue + 32768L >> 16);
                p2Raw.RawValue = (edge.Y.RawValue * tri.v_2.X.RawValue + 32768L >> 16) - (edge.X.RawValue * tri.v_2.Y.RawValue + 32768L >> 16);

                FP min, max;
                // The comparison lists p2Raw first; on a tie p1Raw becomes the minimum, which
                // yields the same interval.
                if (p2Raw.RawValue < p1Raw.RawValue)
                {
                    min = p2Raw;
                    max = p1Raw;
                }
                else
                {
                    min = p1Raw;
                    max = p2Raw;
                }
                // abs r
                r.RawValue = (fa.RawValue * extends.X.RawValue + 32768L >> 16) + (fb.RawValue * extends.Y.RawValue + 32768L >> 16);

                FP rawPenetration;
                rawPenetration.RawValue = min.RawValue > -max.RawValue ? r.RawValue - min.RawValue : r.RawValue + max.RawValue;

                if (rawPenetration.RawValue < penetrationRaw)
                {
                    penetrationRaw = rawPenetration.RawValue;
                }

                return rawPenetration.RawValue <= -66L; // no collision if value is less than zero, accounts for FP precision
            }

            /// <summary>
            /// Z-axis variant for edge fr1, whose endpoints v_1 and v_2 coincide in projection, so
            /// v_0 and v_1 span the interval.
            /// </summary>
            static private bool AxisTestZ0(ref CustomVertexTriangle tri, ref FPVector3 extends, ref FPVector3 edge, FP fa, FP fb, ref long penetrationRaw)
            {
                if (edge.Y.RawValue == 0 && edge.X.RawValue == 0)
                {
                    return false;
                }

                // project boxNarrow and tri onto axis
                // calculate local radius of aInvTri onto the new axis
                // calculate penetration depth
                FP p0, p1, r;
                p0.RawValue= (edge.Y.RawValue * tri.v_0.X.RawValue + 32768L >> 16) - (edge.X.RawValue * tri.v_0.Y.RawValue + 32768L >> 16);
                p1.RawValue= (edge.Y.RawValue * tri.v_1.X.RawValue + 32768L >> 16) - (edge.X.RawValue * tri.v_1.Y.RawValue + 32768L >> 16);

                FP min, max;
                if (p0.RawValue < p1.RawValue)
                {
                    min = p0;
                    max = p1;
                }
                else
                {
                    min = p1;
                    max = p0;
                }
                // abs r
                r.RawValue = (fa.RawValue * extends.X.RawValue + 32768L >> 16) + (fb.RawValue * extends.Y.RawValue + 32768L >> 16);

                FP rawPenetration;
                rawPenetration.RawValue = min.RawValue > -max.RawValue ? r.RawValue - min.RawValue : r.RawValue + max.RawValue;
                if (rawPenetration.RawValue < penetrationRaw)
                {
                    penetrationRaw = rawPenetration.RawValue;
                }
                return rawPenetration.RawValue <= -66L; // no collision if value is less than zero, accounts for FP precision
            }

            /// <summary>
            /// Decides whether the triangle's plane passes through the box by checking the two box
            /// corners that are extreme along the normal. deepestBoxVertex starts at +extents, and
            /// each component takes the sign of the matching normal component, which gives the
            /// corner with the largest projection; its negation is the corner with the smallest. If
            /// the largest corner lies below the plane through v_0, or the smallest lies above it,
            /// the whole box is on one side. Example: normal (0,1,0), extents 1 and v_0 at y = 0.5
            /// give 1 - 0.5 = 0.5 ≥ 0 and -1 - 0.5 = -1.5 ≤ 0, so the plane cuts the box.
            /// </summary>
            static private bool PlaneBoxOverlaps(ref FPVector3 triInverseNormal, ref CustomVertexTriangle tri, ref FPVector3 extents, bool detailedManifold, out FPVector3 deepestBoxVertex, out FPVector3 deepestBoxVertexProj)
            {
                deepestBoxVertex = extents;
                deepestBoxVertexProj = new FPVector3();

                // vmin is simply v_0, the point used to place the plane; any vertex of the
                // triangle would place the same plane.
                FPVector3 vmin = tri.v_0;

                // find corner of box aligned to plane normal
                if (triInverseNormal.X.RawValue < 0)
                {
                    // A zero normal component keeps the positive extent; either sign would give
                    // the same projection on that axis.
                    deepestBoxVertex.X.RawValue = -deepestBoxVertex.X.RawValue;
                }

                if (triInverseNormal.Y.RawValue < 0)
                {
                    deepestBoxVertex.Y.RawValue = -deepestBoxVertex.Y.RawValue;
                }

                if (triInverseNormal.Z.RawValue < 0)
                {
                    deepestBoxVertex.Z.RawValue = -deepestBoxVertex.Z.RawValue;
                }

                // get distance from plane
                FPVector3 dist;
                dist = new FPVector3();
                dist.X.RawValue = deepestBoxVertex.X.RawValue - vmin.X.RawValue;
                dist.Y.RawValue = deepestBoxVertex.Y.RawValue - vmin.Y.RawValue;
                dist.Z.RawValue = deepestBoxVertex.Z.RawValue - vmin.Z.RawValue;

                // rawPenetration is how far the extreme corner lies past the plane along the
                // normal, 0.5 in the example above.
                var rawPenetration = FPVector3.Dot(triInverseNormal, dist).RawValue;

                if (rawPenetration < 0)
                {
                    return false;
                }

                FPVector3 nvert;
                nvert = new FPVector3();
                nvert.X.RawValue = -deepestBoxVertex.X.RawValue - vmin.X.RawValue;
                nvert.Y.RawValue = -deepestBoxVertex.Y.RawValue - vmin.Y.RawValue;
                nvert.Z.RawValue = -deepestBoxVertex.Z.RawValue - vmin.Z.RawValue;

                // The opposite corner must lie on or below the plane; if it lies above, the box
                // sits entirely on the normal's side.
                if (FPVector3.Dot(triInverseNormal, nvert).RawValue > 0)
                {
                    return false;
                }

                // only needed for a detailed manifold
                if (detailedManifold)
                {
                    // The extreme corner projected onto the plane as corner -
                    // rawPenetration·normal, which treats the normal as unit length. Check uses
                    // this both to choose between the inside and edge cases and to measure the
                    // corner's depth.
                    deepestBoxVertexProj.X.RawValue = deepestBoxVertex.X.RawValue - (rawPenetration * triInverseNormal.X.RawValue + 32768L >> 16);
                    deepestBoxVertexProj.Y.RawValue = deepestBoxVertex.Y.RawValue - (rawPenetration * triInverseNormal.Y.RawValue + 32768L >> 16);
                    deepestBoxVertexProj.Z.RawValue = deepestBoxVertex.Z.RawValue - (rawPenetration * triInverseNormal.Z.RawValue + 32768L >> 16);
                }

                return true;
            }

            /// <summary>
            /// Clips the three box-space triangle edges against the six box face planes, in the
            /// order p_0 to p_5, each with edges e_0, e_1, e_2. An intersection is kept only when
            /// it lies within the enlarged box. Each kept point is rotated by the box axes and
            /// moved by the box position into world space before it is stored. The method returns
            /// as soon as the result's total count reaches four.
            /// </summary>
            static private unsafe void ClipTriEdgesOnBoxPlanes(
                NarrowData3D* boxNarrow,

                ref CustomVertexTriangle tri, ref FPVector3 boxExtents,
                CollisionResultInfo3D* m)
            {

                // Box centre in world space, added after each local intersection has been rotated.
                FPVector3 temp = boxNarrow->Position;

                // The box axes as world vectors are the columns of the box rotation, so right·x +
                // up·y + forward·z rotates a local point into world orientation.
                FPVector3 rt = boxNarrow->RotatedRight;
                FPVector3 up = boxNarrow->RotatedUp;
                FPVector3 fw = boxNarrow->RotatedForward;

                FPVector3 intersection = new FPVector3();
                FPVector3 worldSpaceIntersection = new FPVector3();

                // Edges follow the triangle's winding: v_0 to v_1, v_1 to v_2 and v_2 to v_0.
                var trEdges = new CustomEdgesTriangle();

                trEdges.e_0 = new CustomLine(ref tri.v_0, ref tri.v_1);
                trEdges.e_1 = new CustomLine(ref tri.v_1, ref tri.v_2);
                trEdges.e_2 = new CustomLine(ref tri.v_2, ref tri.v_0);

                // BoxPlanes is used here with box-space points. An edge that crosses a face's
                // infinite plane outside the face itself is dropped by the bounds test.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_0, ref trEdges.e_0, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {

                    // Local to world: each world component combines the matching components of the
                    // three axis vectors, weighted by the local coordinates, each product rounded
                    // in raw form.
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    // intersection is overwritten with the world point; the next ClipToPlane call
                    // writes a new value before it is read again.
                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    // Points from this clipper are added before the box-edge clipper runs, so they
                    // take priority within the four-point cap.
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // Second edge on the same plane; an edge parallel to this face is rejected by
                // ClipToPlane's tolerance.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_0, ref trEdges.e_1, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // Third edge on p_0; a triangle vertex lying exactly on the plane is returned by
                // both edges that meet there.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_0, ref trEdges.e_2, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // p_1 repeats the three edges. Planes are visited in a fixed order, so which four
                // points are kept depends on that order.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_1, ref trEdges.e_0, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_1, ref trEdges.e_1, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // Each plane contributes at most three points, one per triangle edge, because
                // ClipToPlane returns a single crossing per segment.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_1, ref trEdges.e_2, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // p_2 onward is reached only while fewer than four points have been stored.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_2, ref trEdges.e_0, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_2, ref trEdges.e_1, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    // Same rotation as for the other planes; rt, up and fw were read once at the
                    // top.
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_2, ref trEdges.e_2, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // p_3 keeps the edge order e_0, e_1, e_2, as every plane does.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_3, ref trEdges.e_0, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_3, ref trEdges.e_1, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_3, ref trEdges.e_2, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // By the time p_4 is reached, up to twelve clip tests have run.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_4, ref trEdges.e_0, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_4, ref trEdges.e_1, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_4, ref trEdges.e_2, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // p_5 is the last plane; its three tests complete the 18 possible.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_5, ref trEdges.e_0, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_5, ref trEdges.e_1, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // Last test of all; no count check follows because nothing remains to skip.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_5, ref trEdges.e_2, ref intersection) && PointInAabb(ref intersection,  ref boxExtents))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                }
            }

            /// <summary>
            /// Raw fixed-point version of the segment–plane intersection. nAB is n·(end - start)
            /// and nAPlane is n·(pointOnPlane - start), each product rounded back to raw. t is
            /// nAPlane / nAB, with nAPlane shifted left 16 first so the quotient stays in raw form.
            /// The hit is accepted for raw t from 0 to 65536 inclusive, which covers both
            /// endpoints. Example: nAPlane raw 32768 and nAB raw 65536 give t raw 32768, the
            /// segment's midpoint.
            /// </summary>
            static private bool ClipToPlane(ref CustomPlane plane, ref CustomLine line, ref FPVector3 intersection)
            {

                FPVector3 ab;
                ab = new FPVector3();
                ab.X.RawValue = line.end.X.RawValue - line.start.X.RawValue;
                ab.Y.RawValue = line.end.Y.RawValue - line.start.Y.RawValue;
                ab.Z.RawValue = line.end.Z.RawValue - line.start.Z.RawValue;
                FP nAB;
                nAB.RawValue = (ab.X.RawValue* plane.normal.X.RawValue + 32768L >> 16) + (ab.Y.RawValue* plane.normal.Y.RawValue + 32768L >> 16) + (ab.Z.RawValue* plane.normal.Z.RawValue + 32768L >> 16);

                // A denominator within ±7 raw counts as parallel to the plane, which also keeps
                // the division below away from zero.
                if (nAB.RawValue <= 7L && nAB.RawValue >= -7L)
                {
                    return false;
                }

                // planeCameToLinePoint runs from the segment start to the plane's point.
                FPVector3 planeCameToLinePoint;
                planeCameToLinePoint = new FPVector3();
                planeCameToLinePoint.X.RawValue = plane.pointOnPlane.X.RawValue - line.start.X.RawValue;
                planeCameToLinePoint.Y.RawValue = plane.pointOnPlane.Y.RawValue - line.start.Y.RawValue;
                planeCameToLinePoint.Z.RawValue = plane.pointOnPlane.Z.RawValue - line.start.Z.RawValue;

                FP nAPlane;
                nAPlane.RawValue = (planeCameToLinePoint.X.RawValue* plane.normal.X.RawValue + 32768L >> 16) + (planeCameToLinePoint.Y.RawValue* plane.normal.Y.RawValue + 32768L >> 16) + (planeCameToLinePoint.Z.RawValue* plane.normal.Z.RawValue + 32768L >> 16);
                FP t;
                // Shifting the numerator left 16 before dividing keeps t in raw scale.
                t.RawValue = (nAPlane.RawValue << 16)/nAB.RawValue;

                if (t.RawValue >= 0L && t.RawValue <= 65536L)
                {
                    // Written only on success; a rejected t leaves intersection as it was.
                    intersection.X.RawValue = line.start.X.RawValue + (ab.X.RawValue* t.RawValue + 32768L >> 16);
                    intersection.Y.RawValue = line.start.Y.RawValue + (ab.Y.RawValue* t.RawValue + 32768L >> 16);
                    intersection.Z.RawValue = line.start.Z.RawValue + (ab.Z.RawValue* t.RawValue + 32768L >> 16);

                    return true;
                }

                return false;
            }


            /// <summary>
            /// Inclusive test of a box-space point against ±extents, with no rotation or offset
            /// because the triangle has already been mapped into the box's frame. Check passes
            /// extents enlarged by 655 raw.
            /// </summary>
            static private bool PointInAabb(ref FPVector3 point, ref FPVector3 extents)
            {
                if (point.X.RawValue > extents.X.RawValue || point.Y.RawValue > extents.Y.RawValue || point.Z.RawValue > extents.Z.RawValue)
                    return false;
                if (point.X.RawValue < -extents.X.RawValue || point.Y.RawValue < -extents.Y.RawValue || point.Z.RawValue < -extents.Z.RawValue)
                    return false;
                return true;
            }

            /// <summary>
            /// Clips each of the box's twelve edges against the triangle's plane in box space and
            /// keeps intersections that lie within the triangle, converting them to world space the
            /// same way as the triangle-edge clipper. The plane is built from the box-space normal
            /// and v_0. The method stops when the result holds four points; since Check calls it
            /// only with fewer than four, it adds at most the remainder.
            /// </summary>
            static private unsafe void ClipBoxEdgesOnTriPlane(NarrowData3D* boxNarrow, ref FPVector3 triNormal, ref CustomVertexTriangle triVertex, CollisionResultInfo3D* m)
            {



                // A plane through v_0 with the box-space normal; the same plane would result from
                // any triangle vertex.
                var clipPlane = new CustomPlane(ref triNormal, ref triVertex.v_0);

                FPVector3 temp = boxNarrow->Position;

                FPVector3 rt = boxNarrow->RotatedRight;
                FPVector3 up = boxNarrow->RotatedUp;
                FPVector3 fw = boxNarrow->RotatedForward;

                FPVector3 intersection = new FPVector3();
                FPVector3 worldSpaceIntersection = new FPVector3();

                // Top
                if (ClipToPlane(ref clipPlane, ref boxNarrow->BoxEdges.e_00, ref intersection) && PointInTriangle(ref intersection,  ref triVertex))
                {
                    // Local to world as in the triangle-edge clipper: the box axes weighted by the
                    // local coordinates.
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // BoxEdges is clipped directly against a box-space plane, so no shift is applied
                // first.
                if (ClipToPlane(ref clipPlane, ref boxNarrow->BoxEdges.e_01, ref intersection) && PointInTriangle(ref intersection,  ref triVertex))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // An edge parallel to the triangle plane fails ClipToPlane's tolerance and
                // contributes nothing, even when it lies in the plane.
                if (ClipToPlane(ref clipPlane, ref boxNarrow->BoxEdges.e_02, ref intersection) && PointInTriangle(ref intersection,  ref triVertex))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                if (ClipToPlane(ref clipPlane, ref boxNarrow->BoxEdges.e_03, ref intersection) && PointInTriangle(ref intersection,  ref triVertex))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // The in-triangle test runs only after a successful clip, because the &&
                // short-circuits.
                if (ClipToPlane(ref clipPlane, ref boxNarrow->BoxEdges.e_04, ref intersection) && PointInTriangle(ref intersection,  ref triVertex))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                if (ClipToPlane(ref clipPlane, ref boxNarrow->BoxEdges.e_05, ref intersection) && PointInTriangle(ref intersection,  ref triVertex))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // A point on a triangle edge passes PointInTriangle, since a zero cross product
                // gives a zero dot product.
                if (ClipToPlane(ref clipPlane, ref boxNarrow->BoxEdges.e_06, ref intersection) && PointInTriangle(ref intersection,  ref triVertex))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                if (ClipToPlane(ref clipPlane, ref boxNarrow->BoxEdges.e_07, ref intersection) && PointInTriangle(ref intersection,  ref triVertex))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // Bottom
                if (ClipToPlane(ref clipPlane, ref boxNarrow->BoxEdges.e_08, ref intersection) && PointInTriangle(ref intersection,  ref triVertex))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // Edges e_08 to e_11 finish the twelve; once four points are stored the method has
                // already returned.
                if (ClipToPlane(ref clipPlane, ref boxNarrow->BoxEdges.e_09, ref intersection) && PointInTriangle(ref intersection,  ref triVertex))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                if (ClipToPlane(ref clipPlane, ref boxNarrow->BoxEdges.e_10, ref intersection) && PointInTriangle(ref intersection,  ref triVertex))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }
                // Last box edge; no count check follows.
                if (ClipToPlane(ref clipPlane, ref boxNarrow->BoxEdges.e_11, ref intersection) && PointInTriangle(ref intersection,  ref triVertex))
                {
                    worldSpaceIntersection.X.RawValue = (rt.X.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.X.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.X.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Y.RawValue = (rt.Y.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Y.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Y.RawValue * intersection.Z.RawValue + 32768L >> 16);
                    worldSpaceIntersection.Z.RawValue = (rt.Z.RawValue * intersection.X.RawValue + 32768L >> 16) + (up.Z.RawValue * intersection.Y.RawValue + 32768L >> 16) + (fw.Z.RawValue * intersection.Z.RawValue + 32768L >> 16);

                    intersection.X.RawValue = temp.X.RawValue + worldSpaceIntersection.X.RawValue;
                    intersection.Y.RawValue = temp.Y.RawValue + worldSpaceIntersection.Y.RawValue;
                    intersection.Z.RawValue = temp.Z.RawValue + worldSpaceIntersection.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                }
            }

            /// <summary>
            /// Assumes p lies in the triangle's plane. a, b and c point from p to the vertices, and
            /// b×c, c×a and a×b are the normals of the sub-triangles p-b-c, p-c-a and p-a-b; these
            /// all face the same way when p is inside or on the border. Two dot products against
            /// b×c check that agreement, and a zero dot product is accepted, so border points count
            /// as inside.
            /// </summary>
            static private bool PointInTriangle(ref FPVector3 p, ref CustomVertexTriangle tri)
            {
                FPVector3 a, b, c;

                a = tri.v_0 - p;
                b = tri.v_1 - p;
                c = tri.v_2 - p;

                var normPBC = FPVector3.Cross(b, c);
                var normPCA = FPVector3.Cross(c, a);
                var normPAB = FPVector3.Cross(a, b);

                // Example: p at the centroid gives three cross products pointing the same way and
                // positive dots. A p beyond the edge from v_1 to v_2 flips b×c relative to the
                // others, making a dot negative.
                if (FPVector3.Dot(normPBC, normPCA) < FP._0)
                    return false;
                if (FPVector3.Dot(normPBC, normPAB) < FP._0)
                    return false;

                return true;
            }

            /// <summary>
            /// Runs the outside test for edges AB, BC and CA in that order and returns the nearest
            /// point on the first edge that pointOnPlane lies outside. If no edge reports outside,
            /// the point is inside, and it is returned unchanged with pointIsInsideTri set.
            /// </summary>
            static private unsafe FPVector3 ClosestPointOnTriangle(
                TriangleCCW* tri,
                ref FPVector3 pointOnPlane,
                ref CustomVertexTriangle customTri,
                ref FPVector3 triInverseNormal,
                out bool pointIsInsideTri)
            {
                pointIsInsideTri = false;
                FPVector3 nearestPoint;
                // Edge lengths come from the triangle's precomputed raw lengths, while the
                // box-space copies supply the endpoints; rotation does not change a length.
                if (CheckForEdge(ref pointOnPlane, ref triInverseNormal, ref customTri.v_0, ref customTri.v_1, (tri->RawLengthEdgeAB), out nearestPoint))
                {
                    return nearestPoint;
                }
                if (CheckForEdge(ref pointOnPlane, ref triInverseNormal, ref customTri.v_1, ref customTri.v_2, (tri->RawLengthEdgeBC), out nearestPoint))
                {
                    return nearestPoint;
                }
                if (CheckForEdge(ref pointOnPlane, ref triInverseNormal, ref customTri.v_2, ref customTri.v_0, (tri->RawLengthEdgeCA), out nearestPoint))
                {
                    return nearestPoint;
                }

                pointIsInsideTri = true;
                return pointOnPlane;
            }

            /// <summary>
            /// Decides whether pointOnPlane lies outside the edge from vertexA to vertexB and, if
            /// so, clamps it onto that segment. The cross product of (point - vertexB) with the
            /// edge, dotted with the triangle's inverse normal, is treated as outside when
            /// positive. The projection length along the unit edge direction then selects vertexA
            /// when it is at most zero, vertexB when it reaches the edge length, and the foot of
            /// the perpendicular otherwise. rawEdgeMagnitude must be non-zero, since it is divided
            /// by.
            /// </summary>
            static private bool CheckForEdge(ref FPVector3 pointOnPlane, ref FPVector3 triInverseNormal, ref FPVector3 vertexA, ref FPVector3 vertexB, long rawEdgeMagnitude, out FPVector3 closestPoint)
            {
                FPVector3 edge;
                edge = new FPVector3();
                edge.X.RawValue = vertexB.X.RawValue - vertexA.X.RawValue;
                edge.Y.RawValue = vertexB.Y.RawValue - vertexA.Y.RawValue;
                edge.Z.RawValue = vertexB.Z.RawValue - vertexA.Z.RawValue;

                long fromVertexToCenter_x = pointOnPlane.X.RawValue - vertexB.X.RawValue;
                long fromVertexToCenter_y = pointOnPlane.Y.RawValue - vertexB.Y.RawValue;
                long fromVertexToCenter_z = pointOnPlane.Z.RawValue - vertexB.Z.RawValue;

                // Components of (point - vertexB) × edge, each raw product rounded back to raw.
                long vertexCrossVertexToCenter_x = (fromVertexToCenter_y * edge.Z.RawValue + 32768L >> 16) - (fromVertexToCenter_z * edge.Y.RawValue + 32768L >> 16);
                long vertexCrossVertexToCenter_y = (fromVertexToCenter_z * edge.X.RawValue + 32768L >> 16) - (fromVertexToCenter_x * edge.Z.RawValue + 32768L >> 16);
                long vertexCrossVertexToCenter_z = (fromVertexToCenter_x * edge.Y.RawValue + 32768L >> 16) - (fromVertexToCenter_y * edge.X.RawValue + 32768L >> 16);

                long dot = (vertexCrossVertexToCenter_x * triInverseNormal.X.RawValue + 32768L >> 16) + (vertexCrossVertexToCenter_y * triInverseNormal.Y.RawValue + 32768L >> 16) + (vertexCrossVertexToCenter_z * triInverseNormal.Z.RawValue + 32768L >> 16);
                if (dot > 0)
                {
                    // select point in perpendicular line from edge to inside point
                    long vertexToEdgeVectorX = pointOnPlane.X.RawValue - vertexA.X.RawValue;
                    long vertexToEdgeVectorY = pointOnPlane.Y.RawValue - vertexA.Y.RawValue;
                    long vertexToEdgeVectorZ = pointOnPlane.Z.RawValue - vertexA.Z.RawValue;

                    // don't need sqr/sqrt from dot and magnitude
                    long oneOverVertexToVertexMag = 4294967296L / rawEdgeMagnitude;
                    FPVector3 normalizedEdgeDir;
                    normalizedEdgeDir = new FPVector3();
                    normalizedEdgeDir.X.RawValue = edge.X.RawValue * oneOverVertexToVertexMag + 32768L >> 16;
                    normalizedEdgeDir.Y.RawValue = edge.Y.RawValue * oneOverVertexToVertexMag + 32768L >> 16;
                    normalizedEdgeDir.Z.RawValue = edge.Z.RawValue * oneOverVertexToVertexMag + 32768L >> 16;

                    // closest point dist 
                    long dist = (normalizedEdgeDir.X.RawValue * vertexToEdgeVectorX + 32768L >> 16) + (normalizedEdgeDir.Y.RawValue * vertexToEdgeVectorY + 32768L >> 16) + (normalizedEdgeDir.Z.RawValue * vertexToEdgeVectorZ + 32768L >> 16);
                    if (dist <= 0)
                    {
                        closestPoint = vertexA;
                    }
                    else if (dist >= rawEdgeMagnitude)
                    {
                        closestPoint = vertexB;
                    }
                    else
                    {
                        // Foot of the perpendicular: vertexA plus the unit direction times that
                        // distance.
                        closestPoint.X.RawValue = vertexA.X.RawValue + (dist * normalizedEdgeDir.X.RawValue + 32768L >> 16);
                        closestPoint.Y.RawValue = vertexA.Y.RawValue + (dist * normalizedEdgeDir.Y.RawValue + 32768L >> 16);
                        closestPoint.Z.RawValue = vertexA.Z.RawValue + (dist * normalizedEdgeDir.Z.RawValue + 32768L >> 16);
                    }

                    return true;
                }

                // Zeroed in the inside case only so the out parameter is assigned; callers do not
                // use it then.
                closestPoint = new FPVector3();
                return false;
            }

            /// <summary>
            /// Casts a ray from point along the normal and returns the smallest distance at which
            /// it reaches one of the box faces it is heading toward, which is how far the point can
            /// travel along the normal before leaving the box. For each non-zero normal component,
            /// the face on the side that component points to gives rayDist, and rayDist divided by
            /// the component is the distance along the normal. A negative distance on any axis pins
            /// the result to zero, and a normal whose three components are all zero leaves
            /// long.MaxValue.
            /// </summary>
            static private long PointPenetrationRaw(ref FPVector3 point, ref FPVector3 triInvertedNormal, ref FPVector3 boxExtents)
            {
                long rayDist;
                long closestDist = long.MaxValue;

                if (triInvertedNormal.X.RawValue != 0)
                {

                    if (triInvertedNormal.X.RawValue > 0)
                    {
                        // Example: extents X = 1, point X = 0.5 and normal X = 0.5 (raw 32768)
                        // give rayDist 0.5 and a distance of 0.5 / 0.5 = 1.
                        rayDist = boxExtents.X.RawValue - point.X.RawValue;
                    }
                    else
                    {
                        rayDist = -boxExtents.X.RawValue - point.X.RawValue;
                    }

                    // Shifting rayDist left 16 keeps the quotient in raw scale.
                    var dist = (rayDist << 16)/triInvertedNormal.X.RawValue;

                    if (dist < 0L)
                    {
                        // A negative distance means the point is already past that face along the
                        // ray. Zero then stays the result, because no later distance can fall
                        // below it.
                        closestDist = 0L;
                    }
                    else if (dist < closestDist)
                    {
                        closestDist = dist;
                    }

                }

                if (triInvertedNormal.Y.RawValue != 0)
                {
                    if (triInvertedNormal.Y.RawValue > 0)
                    {
                        rayDist = boxExtents.Y.RawValue - point.Y.RawValue;
                    }
                    else
                    {
                        rayDist = -boxExtents.Y.RawValue - point.Y.RawValue;
                    }

                    var dist = (rayDist << 16)/triInvertedNormal.Y.RawValue;

                    if (dist < 0L)
                    {
                        closestDist = 0L;
                    }
                    else if (dist < closestDist)
                    {
                        closestDist = dist;
                    }

                }

                if (triInvertedNormal.Z.RawValue != 0)
                {
                    if (triInvertedNormal.Z.RawValue > 0)
                    {
                        rayDist = boxExtents.Z.RawValue - point.Z.RawValue;
                    }
                    else
                    {
                        rayDist = -boxExtents.Z.RawValue - point.Z.RawValue;
                    }

                    var dist = (rayDist << 16)/triInvertedNormal.Z.RawValue;

                    if (dist < 0L)
                    {
                        closestDist = 0L;
                    }
                    else if (dist < closestDist)
                    {
                        closestDist = dist;
                    }
                }

                return closestDist;
            }
        }
    }
}
