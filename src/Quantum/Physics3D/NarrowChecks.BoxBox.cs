/*
 * Tests two oriented boxes for overlap with the separating-axis method and, when they overlap,
 * builds contact points by clipping the edges of each box against the other's face planes. Check
 * projects both boxes onto A's three face axes, B's three face axes and up to nine edge-pair cross
 * axes, and returns false at the first axis with no overlap. In detailed mode it also tracks the
 * axis of least overlap as the normal. It then moves B's precomputed rotated planes and edges into
 * a frame centred on A and hands both boxes to GetContactPoints. A collision is reported only if
 * at least one contact point comes out, and every point in the contact stage stays relative to A's
 * centre until A's world position is added when the point is stored.
 */
using Photon.Deterministic;
using Quantum;
using Quantum.Core;

namespace Quantum.Physics3D
{
    internal partial class NarrowChecks
    {
        public static class BoxBox
        {
            /// <summary>
            /// Nine dot products between A's and B's axes, named e_row_col: the row is A's axis and
            /// the column is B's, each in the order right, up, forward. Together they give B's
            /// orientation in A's frame. The signed form projects the centre offset onto B's axes,
            /// and the absolute form projects extents.
            /// </summary>
            private unsafe struct RotationMatrix
            {
                public FP e_0_0;
                public FP e_0_1;
                public FP e_0_2;
                public FP e_1_0;
                public FP e_1_1;
                public FP e_1_2;
                public FP e_2_0;
                public FP e_2_1;
                public FP e_2_2;
            }
            /// <summary>
            /// Threshold for the nine edge-pair axes. A pair is tested only while its absolute dot
            /// product, epsilon included, stays below this value. At or above it the two axes count
            /// as close enough to parallel to skip, because their cross product would be too short
            /// to use as an axis.
            /// </summary>
            private static FP allowedDotDiff
            {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                get
                {
                    return FP.FromRaw(63570L);
                }
            }

            /// <summary>
            /// Scale applied to a box's extents before the inside tests of the contact stage, so
            /// that points lying on a face or just past it still count as inside despite
            /// fixed-point rounding. GetContactPointPlaneEdge and BoxInAABB both use it, so the two
            /// stages agree on what inside means.
            /// </summary>
            private static FP extentsExpansionMultiplier { 
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                get {
                    return FP.FromRaw(66847L);
                }
            }

            /// <summary>
            /// Returns true when every tested axis overlaps and narrowResult ends up holding at
            /// least one contact point. aNarrow and bNarrow must carry positions, rotated axis
            /// vectors and the precomputed rotated planes and edges. With detailed set, Penetration
            /// and a unit Normal oriented from A toward B are written as well. Without it the
            /// penetration bookkeeping is skipped, but contact points are still generated and a
            /// single one is enough.
            /// </summary>
            public static unsafe bool Check(FPVector3 aExtents, FPVector3 bExtents, NarrowData3D* aNarrow, NarrowData3D* bNarrow, bool detailed, CollisionResultInfo3D* narrowResult)
            {
                // Projected half-lengths of A and B on the axis currently being tested; every case
                // reuses them.
                FP distA, distB;
                // Because the axes come from rotations, each entry is the cosine between one of
                // A's axes and one of B's. For example, identical orientations give 1 on the
                // diagonal and 0 everywhere else.
                RotationMatrix aRotationMatrix = new RotationMatrix();

                // e_1_2, for instance, pairs A.up with B.forward; the row always follows A and the
                // column follows B.
                aRotationMatrix.e_0_0 = FPVector3.Dot(aNarrow->RotatedRight, bNarrow->RotatedRight);
                aRotationMatrix.e_0_1 = FPVector3.Dot(aNarrow->RotatedRight, bNarrow->RotatedUp);
                aRotationMatrix.e_0_2 = FPVector3.Dot(aNarrow->RotatedRight, bNarrow->RotatedForward);
                aRotationMatrix.e_1_0 = FPVector3.Dot(aNarrow->RotatedUp, bNarrow->RotatedRight);
                aRotationMatrix.e_1_1 = FPVector3.Dot(aNarrow->RotatedUp, bNarrow->RotatedUp);
                aRotationMatrix.e_1_2 = FPVector3.Dot(aNarrow->RotatedUp, bNarrow->RotatedForward);
                aRotationMatrix.e_2_0 = FPVector3.Dot(aNarrow->RotatedForward, bNarrow->RotatedRight);
                aRotationMatrix.e_2_1 = FPVector3.Dot(aNarrow->RotatedForward, bNarrow->RotatedUp);
                aRotationMatrix.e_2_2 = FPVector3.Dot(aNarrow->RotatedForward, bNarrow->RotatedForward);

                // The absolute values are what project one box's extents onto the other box's
                // axes. Adding 66 raw to each entry makes every projected radius slightly larger,
                // so rounding can only push a test toward overlap and never produce a false
                // separation. For example, an entry of exactly zero becomes 66 raw.
                RotationMatrix absoluteRotationMatrix = new RotationMatrix();

                // epsilon is added to the absolute matrix to reduce erros from edge cases
                absoluteRotationMatrix.e_0_0 = new FP() { RawValue = FPMath.Abs(aRotationMatrix.e_0_0).RawValue + 66L };
                absoluteRotationMatrix.e_0_1 = new FP() { RawValue = FPMath.Abs(aRotationMatrix.e_0_1).RawValue + 66L };
                absoluteRotationMatrix.e_0_2 = new FP() { RawValue = FPMath.Abs(aRotationMatrix.e_0_2).RawValue + 66L };
                absoluteRotationMatrix.e_1_0 = new FP() { RawValue = FPMath.Abs(aRotationMatrix.e_1_0).RawValue + 66L };
                absoluteRotationMatrix.e_1_1 = new FP() { RawValue = FPMath.Abs(aRotationMatrix.e_1_1).RawValue + 66L };
                absoluteRotationMatrix.e_1_2 = new FP() { RawValue = FPMath.Abs(aRotationMatrix.e_1_2).RawValue + 66L };
                absoluteRotationMatrix.e_2_0 = new FP() { RawValue = FPMath.Abs(aRotationMatrix.e_2_0).RawValue + 66L };
                absoluteRotationMatrix.e_2_1 = new FP() { RawValue = FPMath.Abs(aRotationMatrix.e_2_1).RawValue + 66L };
                absoluteRotationMatrix.e_2_2 = new FP() { RawValue = FPMath.Abs(aRotationMatrix.e_2_2).RawValue + 66L };

                // Starts at the largest FP value so the first overlap found in detailed mode
                // always replaces it; in non-detailed mode it never changes.
                var penetration = FP.MaxValue;
                FP distance = 0;
                // In detailed mode the first face axis always sets this, since any positive
                // overlap is below FP.MaxValue, so the final normalisation never sees a zero
                // vector.
                FPVector3 collisionNormal = FPVector3.Zero;
                // World-space offset from A's centre to B's. It is also the shift that later moves
                // B's planes and edges into A's centred frame, and the reference used to orient
                // the final normal.
                var translation = bNarrow->Position - aNarrow->Position;

                // The same offset in A's local frame: X, Y and Z are its lengths along A.right,
                // A.up and A.forward.
                var tInA = new FPVector3(
                    FPVector3.Dot(translation, aNarrow->RotatedRight),
                    FPVector3.Dot(translation, aNarrow->RotatedUp),
                    FPVector3.Dot(translation, aNarrow->RotatedForward)
                );

                #region Processing (Testing 15 separating axes)

                // first, test the faces from A
                // case1: axis = A.right
                distA = aExtents.X;
                // B's radius on A.right is the sum of its extents, each weighted by the matching
                // absolute cosine from row 0. Example: two axis-aligned boxes with all extents 1
                // and tInA.X = 1.5 give distB of about 1 and distance 1 + 1 - 1.5 = 0.5, an
                // overlap of 0.5. With tInA.X = 2.5 the distance is -0.5 and the method returns
                // false.
                distB = bExtents.X * absoluteRotationMatrix.e_0_0 + bExtents.Y * absoluteRotationMatrix.e_0_1 + bExtents.Z * absoluteRotationMatrix.e_0_2;
                distance = distA + distB - FPMath.Abs(tInA.X);

                // Exactly touching, with a distance of zero, counts as separated.
                if (distance <= FP._0)
                    return false;

                // An axis replaces the running normal only when its overlap is strictly smaller.
                // On ties the earlier axis wins, in the order A's faces, B's faces, then edge
                // pairs.
                if (detailed && distance < penetration)
                {
                    penetration = distance;
                    // The axis is stored with its own sign; the sign is corrected at the end by
                    // comparing it with the centre offset.
                    collisionNormal = aNarrow->RotatedRight;
                }

                // case2: axis = A.up
                distA = aExtents.Y;
                // Row 1 of the absolute matrix projects B's extents onto A.up.
                distB = bExtents.X * absoluteRotationMatrix.e_1_0 + bExtents.Y * absoluteRotationMatrix.e_1_1 + bExtents.Z * absoluteRotationMatrix.e_1_2;
                distance = distA + distB - FPMath.Abs(tInA.Y);

                if (distance <= FP._0)
                    return false;

                if (detailed && distance < penetration)
                {
                    penetration = distance;
                    collisionNormal = aNarrow->RotatedUp;
                }

                // case3: axis = A.forward
                distA = aExtents.Z;
                // Row 2 projects B onto A.forward, the last of A's three face axes.
                distB = bExtents.X * absoluteRotationMatrix.e_2_0 + bExtents.Y * absoluteRotationMatrix.e_2_1 + bExtents.Z * absoluteRotationMatrix.e_2_2;
                distance = distA + distB - FPMath.Abs(tInA.Z);

                // Passing this third test means B's centre lies within the combined slab on every
                // one of A's axes.
                if (distance <= FP._0)
                    return false;

                if (detailed && distance < penetration)
                {
                    penetration = distance;
                    collisionNormal = aNarrow->RotatedForward;
                }



                // second, test the faces from B
                // case4: axis = B.right
                distA = aExtents.X * absoluteRotationMatrix.e_0_0 + aExtents.Y * absoluteRotationMatrix.e_1_0 + aExtents.Z * absoluteRotationMatrix.e_2_0;
                distB = bExtents.X;
                // On B's axes the roles swap: A's extents are weighted by a column of the absolute
                // matrix. The centre offset is projected onto B.right as tInA dotted with column 0
                // of the signed matrix, which equals the world offset dotted with B.right.
                distance = distA + distB - FPMath.Abs(tInA.X * aRotationMatrix.e_0_0 + tInA.Y * aRotationMatrix.e_1_0 + tInA.Z * aRotationMatrix.e_2_0);

                if (distance <= FP._0)
                    return false;

                if (detailed && distance < penetration)
                {
                    penetration = distance;
                    collisionNormal = bNarrow->RotatedRight;
                }

                // case5: axis = B.up
                distA = aExtents.X * absoluteRotationMatrix.e_0_1 + aExtents.Y * absoluteRotationMatrix.e_1_1 + aExtents.Z * absoluteRotationMatrix.e_2_1;
                distB = bExtents.Y;
                // Column 1 of both matrices gives A's radius on B.up and the offset's component
                // along B.up.
                distance = distA + distB - FPMath.Abs(tInA.X * aRotationMatrix.e_0_1 + tInA.Y * aRotationMatrix.e_1_1 + tInA.Z * aRotationMatrix.e_2_1);

                if (distance <= FP._0)
                    return false;

                if (detailed && distance < penetration)
                {
                    penetration = distance;
                    collisionNormal = bNarrow->RotatedUp;
                }

                // case6: axis = B.forward
                distA = aExtents.X * absoluteRotationMatrix.e_0_2 + aExtents.Y * absoluteRotationMatrix.e_1_2 + aExtents.Z * absoluteRotationMatrix.e_2_2;
                distB = bExtents.Z;
                // Column 2 covers B.forward; once this test passes, all six face axes overlap.
                distance = distA + distB - FPMath.Abs(tInA.X * aRotationMatrix.e_0_2 + tInA.Y * aRotationMatrix.e_1_2 + tInA.Z * aRotationMatrix.e_2_2);

                if (distance <= FP._0)
                    return false;

                if (detailed && distance < penetration)
                {
                    penetration = distance;
                    collisionNormal = bNarrow->RotatedForward;
                }



                // third, test the degenerated cases (at least 1degree between axis (edge x edge degenerated)
                if (absoluteRotationMatrix.e_0_0 < allowedDotDiff)
                {
                    // case7: axis = A.right x B.right
                    distA = aExtents.Y * absoluteRotationMatrix.e_2_0 + aExtents.Z * absoluteRotationMatrix.e_1_0;
                    // For the axis A.right × B.right, A's radius uses its Y and Z extents with the
                    // cosines between those axes and B.right (entries 2_0 and 1_0). B's radius
                    // uses its Y and Z extents with A.right's cosines (0_2 and 0_1). All of these
                    // are measured along the unnormalised cross product, whose length is the sine
                    // of the angle between the two axes.
                    distB = bExtents.Y * absoluteRotationMatrix.e_0_2 + bExtents.Z * absoluteRotationMatrix.e_0_1;
                    // The offset term tInA.Z·R10 - tInA.Y·R20 is the centre offset projected onto
                    // the same unnormalised cross axis.
                    distance = distA + distB - FPMath.Abs(tInA.Z * aRotationMatrix.e_1_0 - tInA.Y * aRotationMatrix.e_2_0);

                    // A separating edge-pair axis ends the test even though all six face axes
                    // overlapped; this is the edge-against-edge case.
                    if (distance <= FP._0)
                        return false;

                    if (detailed && distance < penetration)
                    {
                        // The cross product is stored as the candidate normal without normalising
                        // it; it is normalised once, at the end.
                        var cross = FPVector3.Cross(aNarrow->RotatedRight, bNarrow->RotatedRight);
                        // A cross product whose squared length is 66 raw or less is too short to
                        // give a reliable direction. The axis still counts for separation but
                        // cannot become the normal.
                        if (cross.SqrMagnitude.RawValue > 66L)
                        {
                            penetration = distance;
                            collisionNormal = cross;
                        }
                    }
                }

                // Skipped when A.right and B.up are close to parallel; a skipped pair can neither
                // separate the boxes nor become the normal.
                if (absoluteRotationMatrix.e_0_1 < allowedDotDiff)
                {
                    // case8: axis = A.right x B.up
                    distA = aExtents.Y * absoluteRotationMatrix.e_2_1 + aExtents.Z * absoluteRotationMatrix.e_1_1;
                    // For A.right × B.up, A's radius uses the B.up column (2_1 and 1_1), and B's
                    // radius uses its X and Z extents with A.right's cosines (0_2 and 0_0).
                    distB = bExtents.X * absoluteRotationMatrix.e_0_2 + bExtents.Z * absoluteRotationMatrix.e_0_0;
                    // The offset term keeps the pattern of case 7 with column 1: tInA.Z·R11 -
                    // tInA.Y·R21.
                    distance = distA + distB - FPMath.Abs(tInA.Z * aRotationMatrix.e_1_1 - tInA.Y * aRotationMatrix.e_2_1);

                    // As with every edge pair, a non-positive result here means the boxes are
                    // separated along this cross axis.
                    if (distance <= FP._0)
                        return false;

                    if (detailed && distance < penetration)
                    {
                        var cross = FPVector3.Cross(aNarrow->RotatedRight, bNarrow->RotatedUp);
                        if (cross.SqrMagnitude.RawValue > 66L)
                        {
                            penetration = distance;
                            collisionNormal = cross;
                        }
                    }
                }

                // Entry 0_2 gates A.right × B.forward, the last pair built on A.right.
                if (absoluteRotationMatrix.e_0_2 < allowedDotDiff)
                {
                    // case9: axis = A.right x B.forward
                    distA = aExtents.Y * absoluteRotationMatrix.e_2_2 + aExtents.Z * absoluteRotationMatrix.e_1_2;
                    // B's radius here takes its X and Y extents, its two axes other than forward,
                    // weighted by entries 0_1 and 0_0.
                    distB = bExtents.X * absoluteRotationMatrix.e_0_1 + bExtents.Y * absoluteRotationMatrix.e_0_0;
                    distance = distA + distB - FPMath.Abs(tInA.Z * aRotationMatrix.e_1_2 - tInA.Y * aRotationMatrix.e_2_2);

                    if (distance <= FP._0)
                        return false;

                    if (detailed && distance < penetration)
                    {
                        var cross = FPVector3.Cross(aNarrow->RotatedRight, bNarrow->RotatedForward);
                        if (cross.SqrMagnitude.RawValue > 66L)
                        {
                            penetration = distance;
                            collisionNormal = cross;
                        }
                    }
                }

                // From here on the pairs are built on A.up. Their cross axes have no component
                // along A.up, so A's radius draws on its X and Z extents.
                if (absoluteRotationMatrix.e_1_0 < allowedDotDiff)
                {
                    // case10: axis = A.up x B.right
                    distA = aExtents.X * absoluteRotationMatrix.e_2_0 + aExtents.Z * absoluteRotationMatrix.e_0_0;
                    // For A.up × B.right, B's radius uses its Y and Z extents with A.up's cosines
                    // against B.forward and B.up (1_2 and 1_1).
                    distB = bExtents.Y * absoluteRotationMatrix.e_1_2 + bExtents.Z * absoluteRotationMatrix.e_1_1;
                    // For pairs built on A.up the offset term becomes tInA.X·R2j - tInA.Z·R0j,
                    // where j is the B axis index (0 here).
                    distance = distA + distB - FPMath.Abs(tInA.X * aRotationMatrix.e_2_0 - tInA.Z * aRotationMatrix.e_0_0);

                    if (distance <= FP._0)
                        return false;

                    if (detailed && distance < penetration)
                    {
                        var cross = FPVector3.Cross(aNarrow->RotatedUp, bNarrow->RotatedRight);
                        if (cross.SqrMagnitude.RawValue > 66L)
                        {
                            penetration = distance;
                            collisionNormal = cross;
                        }
                    }
                }
                // A.up × B.up is skipped whenever the two up axes are close to parallel. For
                // example, when both boxes are only turned about a shared up direction, entry 1_1
                // is one plus epsilon and this pair never runs.
                if (absoluteRotationMatrix.e_1_1 < allowedDotDiff)
                {
                    // case11: axis = A.up x B.up
                    distA = aExtents.X * absoluteRotationMatrix.e_2_1 + aExtents.Z * absoluteRotationMatrix.e_0_1;
                    // B's radius uses its X and Z extents, the axes other than up, weighted by 1_2
                    // and 1_0.
                    distB = bExtents.X * absoluteRotationMatrix.e_1_2 + bExtents.Z * absoluteRotationMatrix.e_1_0;
                    distance = distA + distB - FPMath.Abs(tInA.X * aRotationMatrix.e_2_1 - tInA.Z * aRotationMatrix.e_0_1);

                    if (distance <= FP._0)
                        return false;

                    if (detailed && distance < penetration)
                    {
                        var cross = FPVector3.Cross(aNarrow->RotatedUp, bNarrow->RotatedUp);
                        if (cross.SqrMagnitude.RawValue > 66L)
                        {
                            penetration = distance;
                            collisionNormal = cross;
                        }
                    }
                }
                // A.up × B.forward completes the pairs built on A.up.
                if (absoluteRotationMatrix.e_1_2 < allowedDotDiff)
                {
                    // case12: axis = A.up x B.forward
                    distA = aExtents.X * absoluteRotationMatrix.e_2_2 + aExtents.Z * absoluteRotationMatrix.e_0_2;
                    // B's X extent times entry 1_1 plus its Y extent times entry 1_0 gives B's
                    // radius on this axis.
                    distB = bExtents.X * absoluteRotationMatrix.e_1_1 + bExtents.Y * absoluteRotationMatrix.e_1_0;
                    distance = distA + distB - FPMath.Abs(tInA.X * aRotationMatrix.e_2_2 - tInA.Z * aRotationMatrix.e_0_2);

                    if (distance <= FP._0)
                        return false;

                    if (detailed && distance < penetration)
                    {
                        var cross = FPVector3.Cross(aNarrow->RotatedUp, bNarrow->RotatedForward);
                        if (cross.SqrMagnitude.RawValue > 66L)
                        {
                            penetration = distance;
                            collisionNormal = cross;
                        }
                    }
                }

                // Pairs built on A.forward follow, and A's radius now draws on its X and Y
                // extents.
                if (absoluteRotationMatrix.e_2_0 < allowedDotDiff)
                {
                    // case13: axis = A.forward x B.right
                    distA = aExtents.X * absoluteRotationMatrix.e_1_0 + aExtents.Y * absoluteRotationMatrix.e_0_0;
                    // For A.forward × B.right, B's Y and Z extents are weighted by entries 2_2 and
                    // 2_1.
                    distB = bExtents.Y * absoluteRotationMatrix.e_2_2 + bExtents.Z * absoluteRotationMatrix.e_2_1;
                    // For pairs built on A.forward the offset term is tInA.Y·R0j - tInA.X·R1j,
                    // where j is the B axis index.
                    distance = distA + distB - FPMath.Abs(tInA.Y * aRotationMatrix.e_0_0 - tInA.X * aRotationMatrix.e_1_0);

                    if (distance <= FP._0)
                        return false;

                    if (detailed && distance < penetration)
                    {
                        var cross = FPVector3.Cross(aNarrow->RotatedForward, bNarrow->RotatedRight);
                        if (cross.SqrMagnitude.RawValue > 66L)
                        {
                            penetration = distance;
                            collisionNormal = cross;
                        }
                    }
                }

                // A.forward × B.up, gated by entry 2_1.
                if (absoluteRotationMatrix.e_2_1 < allowedDotDiff)
                {
                    // case14: axis = A.forward x B.up
                    distA = aExtents.X * absoluteRotationMatrix.e_1_1 + aExtents.Y * absoluteRotationMatrix.e_0_1;
                    // B's X and Z extents are weighted by entries 2_2 and 2_0.
                    distB = bExtents.X * absoluteRotationMatrix.e_2_2 + bExtents.Z * absoluteRotationMatrix.e_2_0;
                    distance = distA + distB - FPMath.Abs(tInA.Y * aRotationMatrix.e_0_1 - tInA.X * aRotationMatrix.e_1_1);


                    if (distance <= FP._0)
                        return false;

                    if (detailed && distance < penetration)
                    {
                        var cross = FPVector3.Cross(aNarrow->RotatedForward, bNarrow->RotatedUp);
                        if (cross.SqrMagnitude.RawValue > 66L)
                        {
                            penetration = distance;
                            collisionNormal = cross;
                        }
                    }
                }

                // A.forward × B.forward is the ninth and last edge pair.
                if (absoluteRotationMatrix.e_2_2 < allowedDotDiff)
                {
                    // case15: axis = A.forward x B.forward
                    distA = aExtents.X * absoluteRotationMatrix.e_1_2 + aExtents.Y * absoluteRotationMatrix.e_0_2;
                    // B's X and Y extents are weighted by entries 2_1 and 2_0.
                    distB = bExtents.X * absoluteRotationMatrix.e_2_1 + bExtents.Y * absoluteRotationMatrix.e_2_0;
                    // Once this passes, every axis that was tried overlaps and the method moves on
                    // to generating contacts.
                    distance = distA + distB - FPMath.Abs(tInA.Y * aRotationMatrix.e_0_2 - tInA.X * aRotationMatrix.e_1_2);

                    if (distance <= FP._0)
                        return false;

                    if (detailed && distance < penetration)
                    {
                        var cross = FPVector3.Cross(aNarrow->RotatedForward, bNarrow->RotatedForward);
                        if (cross.SqrMagnitude.RawValue > 66L)
                        {
                            penetration = distance;
                            collisionNormal = cross;
                        }
                    }
                }

                #endregion


                // no separating axis found
                // compute relative orientation and generate contact points

                // Compute world space edges
                var boxAplanes = GetPlanesBox(bNarrow->BoxPlanesRotated, ref translation);
                // The shifted planes and edges both come from B even though the locals carry boxA
                // in their names. Both helpers take the struct by value, so bNarrow's stored data
                // is left unchanged and only the returned copies are shifted.
                var boxAedges = GetEdgesBox(bNarrow->BoxEdgesRotated, ref translation);

                // A's planes and edges go in by ref straight from aNarrow, already centred on A;
                // B's are the shifted copies. translation goes in as the offset that turns an
                // A-centred point into a B-centred one for B's inside test.
                GetContactPoints(
                    ref aNarrow->BoxPlanesRotated, ref boxAplanes,
                    ref aNarrow->BoxEdgesRotated, ref boxAedges,

                    aExtents, bExtents,
                    aNarrow, bNarrow,
                    ref translation,

                    narrowResult,

                    detailed
                );

                // Overlap on every axis is not enough on its own: if no clipped point landed
                // inside and neither box contains the other, the method still reports no
                // collision.
                if (narrowResult->ContactPointsCount == 0)
                    return false;

                if (detailed)
                {
                    // Face and edge axes carry no meaningful sign, so flipping against the centre
                    // offset makes the normal point from A toward B. For example, A.right with B
                    // lying on A's left side becomes -A.right.
                    if (FPVector3.Dot(translation, collisionNormal) < FP._0)
                        collisionNormal = -collisionNormal;

                    narrowResult->Penetration = penetration;
                    // Normalising here turns an edge-pair cross product into a unit normal.
                    narrowResult->Normal = collisionNormal.Normalized;
                }

                return true;
            }

            /// <summary>
            /// Shifts both endpoints of all twelve edges by translation and returns the shifted
            /// copy. Because edges is passed by value, the caller's source struct stays unchanged.
            /// Check uses it to express B's edges relative to A's centre.
            /// </summary>
            static private CustomEdgesBox GetEdgesBox(CustomEdgesBox edges, ref FPVector3 translation)
            {
                edges.e_00.start += translation;
                edges.e_00.end += translation;

                edges.e_01.start += translation;
                edges.e_01.end += translation;

                edges.e_02.start += translation;
                edges.e_02.end += translation;

                edges.e_03.start += translation;
                edges.e_03.end += translation;

                edges.e_04.start += translation;
                edges.e_04.end += translation;

                edges.e_05.start += translation;
                edges.e_05.end += translation;

                edges.e_06.start += translation;
                edges.e_06.end += translation;

                edges.e_07.start += translation;
                edges.e_07.end += translation;

                edges.e_08.start += translation;
                edges.e_08.end += translation;

                edges.e_09.start += translation;
                edges.e_09.end += translation;

                edges.e_10.start += translation;
                edges.e_10.end += translation;

                edges.e_11.start += translation;
                edges.e_11.end += translation;

                return edges;
            }

            /// <summary>
            /// Only each plane's point moves. Normals are directions and are unchanged by a
            /// translation, so a plane shifted this way is the same plane expressed in the
            /// A-centred frame.
            /// </summary>
            static private CustomPlanesBox GetPlanesBox(CustomPlanesBox planes, ref FPVector3 translation)
            {
                planes.p_0.pointOnPlane += translation;
                planes.p_1.pointOnPlane += translation;
                planes.p_2.pointOnPlane += translation;
                planes.p_3.pointOnPlane += translation;
                planes.p_4.pointOnPlane += translation;
                planes.p_5.pointOnPlane += translation;
                return planes;
            }

            /// <summary>
            /// Runs up to two clipping passes and then a containment fallback. The first pass clips
            /// B's edges against A's planes and keeps points inside A. The second runs when nothing
            /// was found, or when a detailed manifold still has fewer than four points, and clips
            /// A's edges against B's planes, keeping points inside B. Only if both passes yield
            /// nothing does it check whether one box lies inside the other, and if so it adds that
            /// box's centre as the single contact.
            /// </summary>
            static private unsafe void GetContactPoints(
                    ref CustomPlanesBox planesA,
                    ref CustomPlanesBox planesB,
                    ref CustomEdgesBox edgesA,
                    ref CustomEdgesBox edgesB,
                    FPVector3 aExtents, FPVector3 bExtents,
                    NarrowData3D* boxNarrowA, NarrowData3D* boxNarrowB,
                    ref FPVector3 boxAToBoxBOffset,
                    CollisionResultInfo3D* narrowResult,
                    bool detailedManifold)
            {
                // A zero offset: A's own centre is the origin of the A-centred frame, so points
                // need no shift before A's inside test.
                FPVector3 temp = FPVector3.Zero;

                // boxAPosition is A's world position in this pass and in the second, because every
                // intersection is relative to A's centre in both.
                GetContactPointPlaneEdge(ref planesA, ref edgesB, aExtents, boxNarrowA, ref temp, ref boxNarrowA->Position, narrowResult, detailedManifold);

                if (narrowResult->ContactPointsCount == 0 || (detailedManifold && narrowResult->ContactPointsCount < 4))
                {
                    // The cap of four in the second pass includes the first pass's points, since
                    // both append to the same narrowResult. For example, three points from the
                    // first pass leave room for only one more.
                    GetContactPointPlaneEdge(ref planesB, ref edgesA, bExtents, boxNarrowB, ref boxAToBoxBOffset, ref boxNarrowA->Position, narrowResult, detailedManifold);
                }

                // win: BoxB inside (or atleast partially), generate bottom face inside BoxA
                // edge case: 2 box share same face, no plane clip due to all clip points are outside of the other boxes - workaround = more penetration checks 

                if (narrowResult->ContactPointsCount > 0)
                {
                    // Any clipped point ends the search; the containment fallback runs only when
                    // both passes found nothing.
                    return;
                }

                // win: BoxA points inside BoxA and vice-versa
                if (BoxInAABB(ref edgesB, aExtents, boxNarrowA, ref temp))
                {

                    // A's position plus the A-to-B offset is B's world centre, used as the contact
                    // when all of B's tested points lie inside A.
                    FPVector3 v = (boxAToBoxBOffset + boxNarrowA->Position);
                    CollisionResultInfo3D.AddContactPoint(narrowResult, v);
                }
                else if (BoxInAABB(ref edgesA, bExtents, boxNarrowB, ref boxAToBoxBOffset))
                {
                    // Reached only when B did not fit inside A; A's centre becomes the contact
                    // when A's tested points lie inside B.
                    CollisionResultInfo3D.AddContactPoint(narrowResult, boxNarrowA->Position);
                }
            }

            /// <summary>
            /// Clips each of the twelve edges against each of the six planes, plane by plane from
            /// p_0 to p_5 and edge by edge from e_00 to e_11. An intersection is kept only if it
            /// lies inside the box whose extents and inverse rotation are passed in, measured after
            /// subtracting offset. Kept points have boxAPosition added to make them world points.
            /// Without a detailed manifold the method stops at the first kept point; with one it
            /// stops when narrowResult holds four, so this order decides which points survive. At
            /// most 72 clip tests run.
            /// </summary>
            static private unsafe void GetContactPointPlaneEdge(
                ref CustomPlanesBox planes, ref CustomEdgesBox edges, FPVector3 extents, NarrowData3D* boxNarrow, ref FPVector3 offset, ref FPVector3 boxAPosition, CollisionResultInfo3D* narrowResult, bool detailedManifold)
            {

                // Enlarged once per call and reused by all 72 inside tests; bEx holds the extents
                // of whichever box was passed in, A or B.
                FPVector3 bEx = extents * extentsExpansionMultiplier;

                // Shared by every clip call. ClipToPlane writes it only on success, and the &&
                // keeps a stale value from ever reaching PointInAABB.
                FPVector3 intersection = FPVector3.Zero;

                // A plane is unbounded, so an edge can cross it far outside the actual face; the
                // inside test against the enlarged box discards such points.
                if (ClipToPlane(ref planes.p_0, ref edges.e_00, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    // intersection is relative to A's centre, so adding A's world position gives
                    // the world-space contact.
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);

                    // The count checked is the total in narrowResult, not just the points added by
                    // this call.
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }


                // Same plane p_0 with the next edge. If two edges share an endpoint lying on the
                // plane, both yield that point, and nothing in this method compares points.
                if (ClipToPlane(ref planes.p_0, ref edges.e_01, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // An edge parallel to the plane, including one lying in it, is rejected by
                // ClipToPlane's near-zero test and yields nothing from this plane.
                if (ClipToPlane(ref planes.p_0, ref edges.e_02, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_0, ref edges.e_03, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // An edge lying wholly on one side of the plane gives t outside 0..1 and is
                // rejected.
                if (ClipToPlane(ref planes.p_0, ref edges.e_04, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_0, ref edges.e_05, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // Later edges are reached only while more points are wanted; in a non-detailed
                // call any earlier hit has already returned.
                if (ClipToPlane(ref planes.p_0, ref edges.e_06, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_0, ref edges.e_07, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_0, ref edges.e_08, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_0, ref edges.e_09, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_0, ref edges.e_10, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // Last edge against p_0; reaching the next plane means p_0 gave fewer than the
                // required points.
                if (ClipToPlane(ref planes.p_0, ref edges.e_11, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }


                // Back
                if (ClipToPlane(ref planes.p_1, ref edges.e_00, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // Plane p_1 repeats the twelve edges. Its points are appended after p_0's, so in a
                // detailed call they only fill the slots p_0 left free.
                if (ClipToPlane(ref planes.p_1, ref edges.e_01, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_1, ref edges.e_02, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_1, ref edges.e_03, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_1, ref edges.e_04, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    // The same A position is added whichever box's planes are being clipped.
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_1, ref edges.e_05, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // Each plane can contribute several points here, one per edge that crosses it
                // inside the enlarged box.
                if (ClipToPlane(ref planes.p_1, ref edges.e_06, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_1, ref edges.e_07, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_1, ref edges.e_08, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_1, ref edges.e_09, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_1, ref edges.e_10, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_1, ref edges.e_11, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // Left

                if (ClipToPlane(ref planes.p_2, ref edges.e_00, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // For p_2 the inside test still uses the enlarged extents and the offset given by
                // the caller, unchanged across planes.
                if (ClipToPlane(ref planes.p_2, ref edges.e_01, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_2, ref edges.e_02, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_2, ref edges.e_03, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_2, ref edges.e_04, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_2, ref edges.e_05, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_2, ref edges.e_06, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_2, ref edges.e_07, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_2, ref edges.e_08, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_2, ref edges.e_09, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_2, ref edges.e_10, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_2, ref edges.e_11, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }


                // Right
                if (ClipToPlane(ref planes.p_3, ref edges.e_00, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // p_3 starts after up to 36 clip tests have run on the first three planes.
                if (ClipToPlane(ref planes.p_3, ref edges.e_01, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_3, ref edges.e_02, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_3, ref edges.e_03, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_3, ref edges.e_04, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_3, ref edges.e_05, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_3, ref edges.e_06, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_3, ref edges.e_07, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // With four points already stored, a detailed call never gets this far.
                if (ClipToPlane(ref planes.p_3, ref edges.e_08, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_3, ref edges.e_09, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_3, ref edges.e_10, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_3, ref edges.e_11, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // Top
                if (ClipToPlane(ref planes.p_4, ref edges.e_00, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // p_4 repeats the same twelve edges; points here are accepted only while the cap
                // has room.
                if (ClipToPlane(ref planes.p_4, ref edges.e_01, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_4, ref edges.e_02, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_4, ref edges.e_03, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_4, ref edges.e_04, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_4, ref edges.e_05, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_4, ref edges.e_06, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // The inside test guards every plane equally; an intersection past a neighbouring
                // face is dropped even when it lies on this plane.
                if (ClipToPlane(ref planes.p_4, ref edges.e_07, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_4, ref edges.e_08, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_4, ref edges.e_09, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_4, ref edges.e_10, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_4, ref edges.e_11, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // Bottom
                if (ClipToPlane(ref planes.p_5, ref edges.e_00, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // p_5 is the last plane; its twelve tests complete the 72.
                if (ClipToPlane(ref planes.p_5, ref edges.e_01, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_5, ref edges.e_02, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_5, ref edges.e_03, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_5, ref edges.e_04, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_5, ref edges.e_05, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_5, ref edges.e_06, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // Later blocks of the last plane only run when fewer points than needed have been
                // found overall.
                if (ClipToPlane(ref planes.p_5, ref edges.e_07, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_5, ref edges.e_08, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_5, ref edges.e_09, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                if (ClipToPlane(ref planes.p_5, ref edges.e_10, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4)
                    {
                        return;
                    }
                }

                // Final test; nothing is left to stop early for, so no count check follows.
                if (ClipToPlane(ref planes.p_5, ref edges.e_11, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref bEx, ref offset))
                {
                    var ip = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, ip);
                }
            }

            /// <summary>
            /// Intersects the segment from line.start to line.end with the plane. t =
            /// n·(pointOnPlane - start) / n·(end - start), the hit is start + t·(end - start), and
            /// it is accepted only for t in 0..1. Example: start (0,0,0), end (0,2,0) and a plane
            /// through (0,1,0) with normal (0,1,0) give t = 1/2 and intersection (0,1,0). On a miss
            /// it returns false without writing intersection.
            /// </summary>
            static private bool ClipToPlane(ref CustomPlane plane, ref CustomLine line, ref FPVector3 intersection)
            {
                var ab = line.end - line.start;
                var nAB = FPVector3.Dot(ab, plane.normal);
                // A denominator within 66 raw of zero means the segment runs parallel to the
                // plane; returning here also avoids dividing by it.
                if (FPMath.Abs(nAB).RawValue <= 66L)
                {
                    return false;
                }
                var nAPlane = FPVector3.Dot(plane.pointOnPlane - line.start, plane.normal);
                var t = nAPlane / nAB;
                // Both ends are inclusive, so an endpoint lying exactly on the plane counts as an
                // intersection.
                if (t >= FP._0 && t <= FP._1)
                {
                    // The point is written only when accepted; callers rely on the false return
                    // rather than on the value being reset.
                    intersection = line.start + (ab * t);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Tests the start and end points of edges e_00, e_02, e_04 and e_06, eight points in
            /// all, against the box given by extents, inverse rotation and offset. It returns false
            /// at the first point outside, so true means all eight lie inside the enlarged box.
            /// </summary>
            static private unsafe bool BoxInAABB(ref CustomEdgesBox edges, FPVector3 extents, NarrowData3D* boxNarrow, ref FPVector3 offset)
            {
                // Enlarged with the same multiplier as the clipping stage, so a box sitting flush
                // on another's face is still treated as inside.
                var extentsExpanded = extents * extentsExpansionMultiplier; // expand bounds

                if (!PointInAABB(edges.e_00.start,boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                    return false;
                if (!PointInAABB(edges.e_02.start,boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                    return false;
                if (!PointInAABB(edges.e_04.start,boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                    return false;
                if (!PointInAABB(edges.e_06.start,boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                    return false;
                if (!PointInAABB(edges.e_00.end,boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                    return false;
                if (!PointInAABB(edges.e_02.end,boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                    return false;
                if (!PointInAABB(edges.e_04.end,boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                    return false;
                if (!PointInAABB(edges.e_06.end,boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                    return false;

                return true;
            }

            /// <summary>
            /// Moves the point into the box's frame by subtracting the box-centre offset and
            /// applying the inverse rotation, then checks it against ±extentsExpanded with
            /// inclusive bounds. Example: with extents (1,1,1), a zero offset and no rotation,
            /// (1,0,0) is inside, and (1.1,0,0) is inside only if the expansion reaches that far.
            /// </summary>
            static private bool PointInAABB(FPVector3 point, FPQuaternion rotationInverse, ref FPVector3 extentsExpanded, ref FPVector3 offset)
            {
                // point is a by-value copy, so overwriting it does not affect the caller.
                point = rotationInverse * (point - offset);
                var min = -extentsExpanded;
                var max = extentsExpanded;

                // Any axis below its minimum rejects the point before the maximum checks run.
                if (point.X < min.X || point.Y < min.Y || point.Z < min.Z)
                    return false;

                if (point.X > max.X || point.Y > max.Y || point.Z > max.Z)
                    return false;

                return true;
            }
        }
    }
}
