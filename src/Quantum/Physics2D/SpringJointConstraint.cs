/*
 * Velocity step of a soft spring joint in fixed point: it computes a scalar impulse along
 * Direction from the relative anchor velocity, Bias and the Gamma-weighted accumulated impulse,
 * then writes opposite linear and angular impulses for A and B into the ConstraintData. The
 * position step changes nothing.
 */
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics2D
{
    [StructLayout(LayoutKind.Explicit)]
    unsafe struct SpringJointConstraint : IJointConstraint, IJointConstraintSolver<SpringJointConstraint>
    {
        public const int SIZE = 176;

        // INTERFACE
        [FieldOffset(0)] public JointConstraint JointConstraint;

        // SPRING
        [FieldOffset(128)] public FP Gamma; // ΓAcc
        [FieldOffset(136)] public FP Bias; // beta * c * dt^-1
        /// <summary>
        /// Running sum of every applied lambda, fed back as Gamma × this sum in the next lambda.
        /// </summary>
        [FieldOffset(144)] public FP AccumulatedImpulsesMag;
        [FieldOffset(152)] public FP ActiveMassInverse; // Ka-1
        [FieldOffset(160)] public FPVector2 Direction; // u

        public void SolveVelocityConstraint(ConstraintData* cst, SpringJointConstraint* springCst) {
            var entryA = (Entry2D*)JointConstraint.EntryAdrA;
            var entryB = (Entry2D*)JointConstraint.EntryAdrB;

            var body = entryA->Body;
            FPVector2 relativeVelocity;
            // Relative anchor velocity vB + ωB×rB − vA − ωA×rA, where in 2D ω×r = (−ω·r.y, ω·r.x);
            // without B or its body, only A's terms count.
            relativeVelocity.X.RawValue = -body->Velocity.X.RawValue - ((-body->AngularVelocity.RawValue * JointConstraint.Ra.Y.RawValue + 32768L) >> 16);
            relativeVelocity.Y.RawValue = -body->Velocity.Y.RawValue - ((body->AngularVelocity.RawValue * JointConstraint.Ra.X.RawValue + 32768L) >> 16);

            if (entryB != null && entryB->Body != null) {
                body = entryB->Body;
                relativeVelocity.X.RawValue += body->Velocity.X.RawValue + ((-body->AngularVelocity.RawValue * JointConstraint.Rb.Y.RawValue + 32768L) >> 16);
                relativeVelocity.Y.RawValue += body->Velocity.Y.RawValue + ((body->AngularVelocity.RawValue * JointConstraint.Rb.X.RawValue + 32768L) >> 16);
              }

            var directional = ((relativeVelocity.X.RawValue * Direction.X.RawValue + 32768L) >> 16) + ((relativeVelocity.Y.RawValue * Direction.Y.RawValue + 32768L) >> 16);

            FP lambda;
            // lambda = −Ka⁻¹ (u·v + Bias + Gamma·accumulated); the last shift truncates instead of
            // rounding.
            lambda.RawValue = (-ActiveMassInverse.RawValue * (directional + Bias.RawValue + ((Gamma.RawValue * AccumulatedImpulsesMag.RawValue + 32768L) >> 16))) >> 16;

            // Raw values within ±7 (about 0.0001) count as converged: nothing is accumulated and
            // no impulse is written.
            if (lambda.RawValue <= 7 && lambda.RawValue >= -7) {
                cst->WasSolved = true;
                return;
            }

            cst->WasSolved = false;
            AccumulatedImpulsesMag.RawValue += lambda.RawValue;

            FPVector2 linearImpulseV;
            linearImpulseV.X.RawValue = (Direction.X.RawValue * lambda.RawValue + 32768L) >> 16;
            linearImpulseV.Y.RawValue = (Direction.Y.RawValue * lambda.RawValue + 32768L) >> 16;

            cst->ImpulsesA.Linear.X.RawValue = -linearImpulseV.X.RawValue;
            cst->ImpulsesA.Linear.Y.RawValue = -linearImpulseV.Y.RawValue;
            // Angular impulse is the 2D cross product r × P, with A taking −P and B taking P.
            cst->ImpulsesA.Angular.RawValue = ((JointConstraint.Ra.X.RawValue * -linearImpulseV.Y.RawValue + 32768L) >> 16) - ((JointConstraint.Ra.Y.RawValue * -linearImpulseV.X.RawValue + 32768L) >> 16);
            cst->ImpulsesB.Linear = linearImpulseV;
            cst->ImpulsesB.Angular.RawValue = ((JointConstraint.Rb.X.RawValue * linearImpulseV.Y.RawValue + 32768L) >> 16) - ((JointConstraint.Rb.Y.RawValue * linearImpulseV.X.RawValue + 32768L) >> 16);
          }

        public void SolvePositionConstraint(ConstraintData* cst, SpringJointConstraint* springCst) {
            // No position correction is done; the call only reports solved.
            cst->WasSolved = true;
          }
    }
}
