/*
 * Keeps the distance between two joint anchor points within the distance joint's min and max,
 * working on raw 16.16 fixed-point values. InitConstraint must run first: it caches the unit axis
 * between the anchors, the effective mass along that axis, and velocity bounds from how far the
 * current length may change in one step. If no mass can move along the axis, it marks the
 * constraint to be skipped by both solvers. SolveVelocityConstraint checks the relative anchor
 * velocity along the cached axis against those bounds. SolvePositionConstraint checks the anchor
 * distance, recomputed from the transforms, against min and max. Both write impulses into the
 * owning ConstraintData and set WasSolved when no correction is needed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics3D
{
    /// <summary>
    /// By offset, JointConstraint fills bytes 0 to 175, and the three 8-byte FP fields and the
    /// 24-byte Direction end exactly at SIZE.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    unsafe internal struct DistanceJointConstraint : IJointConstraint3D, IJointConstraintSolver3D<DistanceJointConstraint>
    {
        public const Int32 SIZE = 224;
        [FieldOffset(0)] public JointConstraint JointConstraint;
        [FieldOffset(176)] public FP LowerVelBounds;
        [FieldOffset(184)] public FP UpperVelBounds;
        [FieldOffset(192)] public FP ActiveMassInverse;
        [FieldOffset(200)] public FPVector3 Direction;
        public void InitConstraint(ConstraintData* cst, DistanceJointConstraint* distCst, FP dt)
        {

            // Raw values add and subtract like the FP values themselves, so this is (PositionB +
            // AnchorB) - (PositionA + AnchorA) with no rescaling.
            Direction.X.RawValue = JointConstraint.PositionB.X.RawValue + JointConstraint.AnchorB.X.RawValue - JointConstraint.PositionA.X.RawValue - JointConstraint.AnchorA.X.RawValue;
            Direction.Y.RawValue = JointConstraint.PositionB.Y.RawValue + JointConstraint.AnchorB.Y.RawValue - JointConstraint.PositionA.Y.RawValue - JointConstraint.AnchorA.Y.RawValue;
            Direction.Z.RawValue = JointConstraint.PositionB.Z.RawValue + JointConstraint.AnchorB.Z.RawValue - JointConstraint.PositionA.Z.RawValue - JointConstraint.AnchorA.Z.RawValue;

            // dirLengthPrevious receives the pre-normalization length, the current anchor distance
            // used for the bounds below.
            Direction = FPVector3.Normalize(Direction, out FP dirLengthPrevious);

            var adrA = (Entry3D*)(void*)JointConstraint.EntryAdrA;
            var adrB = (Entry3D*)(void*)JointConstraint.EntryAdrB;

            {
                var bodyA = adrA->Body3D;
                // Body A is dereferenced unconditionally, so entry A must always exist; its
                // rotational share comes from Scene3D.ComputePerceivedMassRaw for lever Ra along
                // Direction.
                ActiveMassInverse.RawValue = bodyA->_massInverseRawInt + Scene3D.ComputePerceivedMassRaw(adrA, ref JointConstraint.Ra, ref Direction);
            }

            // A missing or non-dynamic B adds nothing, so a joint to a fixed point uses A's terms
            // alone.
            if (adrB != (Entry3D*)(void*)0 && adrB->HasDynamicBody)
            {
                var bodyB = adrB->Body3D;
                ActiveMassInverse.RawValue += bodyB->_massInverseRawInt + Scene3D.ComputePerceivedMassRaw(adrB, ref JointConstraint.Rb, ref Direction);
            }

            // A zero sum means nothing can move along the axis; returning here also avoids
            // dividing by zero below.
            if (ActiveMassInverse.RawValue == 0)
            {
                cst->IgnoreVelocitySolver = true;
                cst->IgnorePositionSolver = true;
                return;
            }

            // 2^32 divided by a 16.16 raw gives its reciprocal in 16.16. For example, a sum of 2.0
            // (raw 131072) becomes raw 32768 (0.5). From here on the field holds effective mass,
            // not inverse mass.
            ActiveMassInverse.RawValue = (((Int64)1) << (16 + 16)) / ActiveMassInverse.RawValue;

            var adr = (Joint3D*)(void*)JointConstraint.JointAdr;

            // Subtraction binds tighter than <<, so the gap (min - length) is shifted and then
            // divided by dt, which must be nonzero. For example, with min 1.0, length 1.5 and dt
            // raw 1092, raw -32768 << 16 / 1092 gives about -30 units per second.
            LowerVelBounds.RawValue = (adr->DistanceJoint._minDistance.RawValue - dirLengthPrevious.RawValue << 16) / dt.RawValue;
            UpperVelBounds.RawValue = (adr->DistanceJoint._maxDistance.RawValue - dirLengthPrevious.RawValue << 16) / dt.RawValue;

            // A lower bound that is positive or within 6 raw units of zero becomes 0. When the
            // joint is already shorter than min, this only forbids further shrinking, and the
            // position solver handles the rest.
            if (LowerVelBounds.RawValue > -7)
            {
                LowerVelBounds = default;
            }

            if (UpperVelBounds.RawValue < 7)
            {
                UpperVelBounds = default;
            }
        }

        /// <summary>
        /// Uses the Direction, bounds and effective mass cached by InitConstraint, not the current
        /// geometry.
        /// </summary>
        public void SolveVelocityConstraint(ConstraintData* cst, DistanceJointConstraint* distCst)
        {
            var adrA = (Entry3D*)JointConstraint.EntryAdrA;
            var bodyA = adrA->Body3D;

            var vA = bodyA->Velocity;
            var wA = bodyA->AngularVelocity;

            var velocityDiff = default(FPVector3);
            // Each term is -(vA + wA × Ra). Every raw product adds 32768 before >> 16 to round the
            // 16.16 multiply to nearest.
            velocityDiff.X.RawValue = -vA.X.RawValue - ((((wA.Y.RawValue) * (JointConstraint.Ra.Z.RawValue) + 32768) >> 16) - (((wA.Z.RawValue) * (JointConstraint.Ra.Y.RawValue) + 32768) >> 16));
            velocityDiff.Y.RawValue = -vA.Y.RawValue - ((((wA.Z.RawValue) * (JointConstraint.Ra.X.RawValue) + 32768) >> 16) - (((wA.X.RawValue) * (JointConstraint.Ra.Z.RawValue) + 32768) >> 16));
            velocityDiff.Z.RawValue = -vA.Z.RawValue - ((((wA.X.RawValue) * (JointConstraint.Ra.Y.RawValue) + 32768) >> 16) - (((wA.Y.RawValue) * (JointConstraint.Ra.X.RawValue) + 32768) >> 16));

            Entry3D* adrB;
            PhysicsBody3D* bodyB;

            if (JointConstraint.EntryAdrB == 0)
            {
                adrB = null;
                bodyB = null;
            }
            else
            {
                adrB = (Entry3D*)JointConstraint.EntryAdrB;
                bodyB = adrB->Body3D;
            }

            // B's velocity enters the difference whenever entry B exists. Writing impulses to B
            // further requires a dynamic body.
            if (bodyB != (PhysicsBody3D*)(void*)0)
            {
                var vB = bodyB->Velocity;
                var wB = bodyB->AngularVelocity;

                velocityDiff.X.RawValue = velocityDiff.X.RawValue + vB.X.RawValue + ((((wB.Y.RawValue) * (JointConstraint.Rb.Z.RawValue) + 32768) >> 16) - (((wB.Z.RawValue) * (JointConstraint.Rb.Y.RawValue) + 32768) >> 16));
                velocityDiff.Y.RawValue = velocityDiff.Y.RawValue + vB.Y.RawValue + ((((wB.Z.RawValue) * (JointConstraint.Rb.X.RawValue) + 32768) >> 16) - (((wB.X.RawValue) * (JointConstraint.Rb.Z.RawValue) + 32768) >> 16));
                velocityDiff.Z.RawValue = velocityDiff.Z.RawValue + vB.Z.RawValue + ((((wB.X.RawValue) * (JointConstraint.Rb.Y.RawValue) + 32768) >> 16) - (((wB.Y.RawValue) * (JointConstraint.Rb.X.RawValue) + 32768) >> 16));
            }

            FP velDiffActiveLengths;
            // The dot product with the unit axis gives the rate at which the anchor distance is
            // changing.
            velDiffActiveLengths.RawValue = (((velocityDiff.X.RawValue) * (Direction.X.RawValue) + 32768) >> 16) + (((velocityDiff.Y.RawValue) * (Direction.Y.RawValue) + 32768) >> 16) + (((velocityDiff.Z.RawValue) * (Direction.Z.RawValue) + 32768) >> 16);

            FP lambda;

            // lambda is the excess beyond whichever bound is violated: positive when separating
            // too fast, negative when closing too fast. Inside the range nothing is written to the
            // impulse slots.
            if (velDiffActiveLengths.RawValue > UpperVelBounds.RawValue)
            {
                lambda.RawValue = velDiffActiveLengths.RawValue - UpperVelBounds.RawValue;
            }
            else if (velDiffActiveLengths.RawValue < LowerVelBounds.RawValue)
            {
                lambda.RawValue = velDiffActiveLengths.RawValue - LowerVelBounds.RawValue;
            }
            else
            {
                cst->WasSolved = true;
                return;
            }

            cst->WasSolved = false;

            // For example, a rate of 2.0 against an upper bound of 1.5 gives lambda 0.5; with
            // effective mass 0.5, lambdaFactor is -0.25 (raw -16384), pushing B back toward A.
            var lambdaFactor = -lambda.RawValue * ActiveMassInverse.RawValue + 32768 >> 16;

            FPVector3 impulse;
            impulse.X.RawValue = ((Direction.X.RawValue) * (lambdaFactor) + 32768) >> 16;
            impulse.Y.RawValue = ((Direction.Y.RawValue) * (lambdaFactor) + 32768) >> 16;
            impulse.Z.RawValue = ((Direction.Z.RawValue) * (lambdaFactor) + 32768) >> 16;

            var impulseNeg = default(FPVector3);
            impulseNeg.X.RawValue = -impulse.X.RawValue;
            impulseNeg.Y.RawValue = -impulse.Y.RawValue;
            impulseNeg.Z.RawValue = -impulse.Z.RawValue;

            // A receives the opposite impulse, and its angular part is the torque impulse Ra ×
            // impulseNeg.
            cst->ImpulsesA.Linear = impulseNeg;
            cst->ImpulsesA.Angular.X.RawValue = ((((JointConstraint.Ra.Y.RawValue) * (impulseNeg.Z.RawValue) + 32768) >> 16) - (((JointConstraint.Ra.Z.RawValue) * (impulseNeg.Y.RawValue) + 32768) >> 16));
            cst->ImpulsesA.Angular.Y.RawValue = ((((JointConstraint.Ra.Z.RawValue) * (impulseNeg.X.RawValue) + 32768) >> 16) - (((JointConstraint.Ra.X.RawValue) * (impulseNeg.Z.RawValue) + 32768) >> 16));
            cst->ImpulsesA.Angular.Z.RawValue = ((((JointConstraint.Ra.X.RawValue) * (impulseNeg.Y.RawValue) + 32768) >> 16) - (((JointConstraint.Ra.Y.RawValue) * (impulseNeg.X.RawValue) + 32768) >> 16));

            if (adrB != (Entry3D*)(void*)0 && adrB->HasDynamicBody)
            {
                cst->ImpulsesB.Linear = impulse;
                cst->ImpulsesB.Angular.X.RawValue = (((JointConstraint.Rb.Y.RawValue) * (impulse.Z.RawValue) + 32768) >> 16) - (((JointConstraint.Rb.Z.RawValue) * (impulse.Y.RawValue) + 32768) >> 16);
                cst->ImpulsesB.Angular.Y.RawValue = (((JointConstraint.Rb.Z.RawValue) * (impulse.X.RawValue) + 32768) >> 16) - (((JointConstraint.Rb.X.RawValue) * (impulse.Z.RawValue) + 32768) >> 16);
                cst->ImpulsesB.Angular.Z.RawValue = (((JointConstraint.Rb.X.RawValue) * (impulse.Y.RawValue) + 32768) >> 16) - (((JointConstraint.Rb.Y.RawValue) * (impulse.X.RawValue) + 32768) >> 16);
            }
        }

        /// <summary>
        /// Unlike the velocity pass, this recomputes the anchor separation from the current
        /// transforms but reuses the effective mass cached by InitConstraint.
        /// </summary>
        public void SolvePositionConstraint(ConstraintData* cst, DistanceJointConstraint* distCst)
        {
            var adr = (Joint3D*)JointConstraint.JointAdr;
            var adrA = (Entry3D*)JointConstraint.EntryAdrA;
            var adrB = (Entry3D*)JointConstraint.EntryAdrB;
            var transA = adrA->Transform3D;
            var transB = (Transform3D*)JointConstraint.TransformAdrB;
            // The anchor is rotated into world orientation; dir starts as minus A's world anchor
            // point.
            var rotaWorldA = transA->Rotation * adr->Anchor;
            FPVector3 dir;
            dir.X.RawValue = -transA->Position.X.RawValue - rotaWorldA.X.RawValue;
            dir.Y.RawValue = -transA->Position.Y.RawValue - rotaWorldA.Y.RawValue;
            dir.Z.RawValue = -transA->Position.Z.RawValue - rotaWorldA.Z.RawValue;
            FPVector3 rImpulse;
            // This is the lever arm from A's rotated center of mass to the anchor, used for A's
            // angular impulse.
            rImpulse.X.RawValue = rotaWorldA.X.RawValue - adrA->RotatedCenterOfMass.X.RawValue;
            rImpulse.Y.RawValue = rotaWorldA.Y.RawValue - adrA->RotatedCenterOfMass.Y.RawValue;
            rImpulse.Z.RawValue = rotaWorldA.Z.RawValue - adrA->RotatedCenterOfMass.Z.RawValue;
            FPVector3 rotaWorldB;

            // Without a transform for B, ConnectedAnchor is taken directly as a world point.
            if (transB == (Transform3D*)(void*)0)
            {
                rotaWorldB = adr->ConnectedAnchor;
            }
            else
            {
                rotaWorldB = transB->Rotation * adr->ConnectedAnchor;
                dir.X.RawValue += transB->Position.X.RawValue;
                dir.Y.RawValue += transB->Position.Y.RawValue;
                dir.Z.RawValue += transB->Position.Z.RawValue;
            }

            dir.X.RawValue += rotaWorldB.X.RawValue;
            dir.Y.RawValue += rotaWorldB.Y.RawValue;
            dir.Z.RawValue += rotaWorldB.Z.RawValue;
            dir = FPVector3.Normalize(dir, out FP dirLength);

            // The error is the signed distance beyond the violated bound. For example, length 2.5
            // with max 2.0 gives 0.5, and length 0.8 with min 1.0 gives -0.2.
            if (dirLength.RawValue > adr->DistanceJoint._maxDistance.RawValue)
            {
                dirLength.RawValue = dirLength.RawValue - adr->DistanceJoint._maxDistance.RawValue;
            }
            else if (dirLength.RawValue < adr->DistanceJoint._minDistance.RawValue)
            {
                dirLength.RawValue = dirLength.RawValue - adr->DistanceJoint._minDistance.RawValue;
            }
            else
            {
                cst->WasSolved = true;
                return;
            }

            cst->WasSolved = false;

            FP lambda;
            // With error 0.5 and effective mass 0.5, lambda is -0.25, so the impulse along dir
            // moves B toward A and A toward B.
            lambda.RawValue = -dirLength.RawValue * ActiveMassInverse.RawValue + 32768 >> 16;

            FPVector3 linearImpulse;
            linearImpulse.X.RawValue = ((dir.X.RawValue) * (lambda.RawValue) + 32768) >> 16;
            linearImpulse.Y.RawValue = ((dir.Y.RawValue) * (lambda.RawValue) + 32768) >> 16;
            linearImpulse.Z.RawValue = ((dir.Z.RawValue) * (lambda.RawValue) + 32768) >> 16;

            FPVector3 linearImpulseInverse;
            linearImpulseInverse.X.RawValue = -linearImpulse.X.RawValue;
            linearImpulseInverse.Y.RawValue = -linearImpulse.Y.RawValue;
            linearImpulseInverse.Z.RawValue = -linearImpulse.Z.RawValue;

            cst->ImpulsesA.Linear = linearImpulseInverse;
            cst->ImpulsesA.Angular.X.RawValue = ((((rImpulse.Y.RawValue) * (linearImpulseInverse.Z.RawValue) + 32768) >> 16) - (((rImpulse.Z.RawValue) * (linearImpulseInverse.Y.RawValue) + 32768) >> 16));
            cst->ImpulsesA.Angular.Y.RawValue = ((((rImpulse.Z.RawValue) * (linearImpulseInverse.X.RawValue) + 32768) >> 16) - (((rImpulse.X.RawValue) * (linearImpulseInverse.Z.RawValue) + 32768) >> 16));
            cst->ImpulsesA.Angular.Z.RawValue = ((((rImpulse.X.RawValue) * (linearImpulseInverse.Y.RawValue) + 32768) >> 16) - (((rImpulse.Y.RawValue) * (linearImpulseInverse.X.RawValue) + 32768) >> 16));

            // This branch dereferences transB, so a dynamic B requires TransformAdrB to be set.
            if (adrB != (Entry3D*)(void*)0 && adrB->HasDynamicBody)
            {
                var bodyB = adrB->Body3D;
                var rImpulse2 = default(FPVector3);
                rImpulse2.X.RawValue = adr->ConnectedAnchor.X.RawValue - bodyB->CenterOfMass.X.RawValue;
                rImpulse2.Y.RawValue = adr->ConnectedAnchor.Y.RawValue - bodyB->CenterOfMass.Y.RawValue;
                rImpulse2.Z.RawValue = adr->ConnectedAnchor.Z.RawValue - bodyB->CenterOfMass.Z.RawValue;
                // B's lever arm is computed in B's local frame (ConnectedAnchor minus
                // CenterOfMass) and then rotated to world space.
                var rotaWorldImpulse2 = transB->Rotation * rImpulse2;
                cst->ImpulsesB.Linear = linearImpulse;
                cst->ImpulsesB.Angular.X.RawValue = (((rotaWorldImpulse2.Y.RawValue) * (linearImpulse.Z.RawValue) + 32768) >> 16) - (((rotaWorldImpulse2.Z.RawValue) * (linearImpulse.Y.RawValue) + 32768) >> 16);
                cst->ImpulsesB.Angular.Y.RawValue = (((rotaWorldImpulse2.Z.RawValue) * (linearImpulse.X.RawValue) + 32768) >> 16) - (((rotaWorldImpulse2.X.RawValue) * (linearImpulse.Z.RawValue) + 32768) >> 16);
                cst->ImpulsesB.Angular.Z.RawValue = (((rotaWorldImpulse2.X.RawValue) * (linearImpulse.Y.RawValue) + 32768) >> 16) - (((rotaWorldImpulse2.Y.RawValue) * (linearImpulse.X.RawValue) + 32768) >> 16);
            }
        }
    }
}
