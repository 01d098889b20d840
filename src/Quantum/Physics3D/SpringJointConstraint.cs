/*
 * Applies a soft spring and damper between two anchor points along the line joining them, using
 * raw fixed-point arithmetic with 16 fractional bits. InitConstraint takes the timestep and turns
 * the spring and damper values into a softness term, Gamma. It caches the unit Direction between
 * the anchors, the effective mass along it and a Bias from the current stretch, and it disables
 * the position solver and, when a denominator is zero, the velocity solver.
 * SolveVelocityConstraint reads those cached values each iteration to compute an impulse along
 * Direction, adds it to AccumulatedImpulsesMag and writes opposite impulses for the two bodies
 * into the ConstraintData record.
 */
using Photon.Deterministic;
using System.Runtime.InteropServices;
using static Quantum.Assert;

namespace Quantum.Physics3D {
  [StructLayout(LayoutKind.Explicit)]
  unsafe struct SpringJointConstraint : IJointConstraint3D, IJointConstraintSolver3D<SpringJointConstraint> {
    /// <summary>
    /// Byte size of the explicit layout; Direction, the last field, ends at offset 231.
    /// </summary>
    public const int SIZE = 232;

    // ====================================================================================================
    [FieldOffset(0)]
    public JointConstraint JointConstraint;

    // 176 - 183 (8)
    [FieldOffset(176)]
    public FP Gamma;

    // 184 - 191 (8)
    [FieldOffset(184)]
    public FP Bias;

    // 192 - 199 (8)
    [FieldOffset(192)]
    public FP AccumulatedImpulsesMag;

    // 200 - 207 (8)
    [FieldOffset(200)]
    public FP ActiveMassInverse;

    // 208 - 231 (24)
    [FieldOffset(208)]
    public FPVector3 Direction;

    // ====================================================================================================

    public void InitConstraint(ConstraintData* cst, SpringJointConstraint* springCst, FP dt) {
      // The spring works only through velocities, and SolvePositionConstraint just reports
      // convergence.
      cst->IgnorePositionSolver = true;

      var joint = (Joint3D*)JointConstraint.JointAdr;

      // Gamma is first dt times (damper plus dt times spring): with dt 0.1, damper 1 and spring
      // 10, that is 0.1 times 2, which is 0.2.
      Gamma.RawValue = (dt.RawValue * (joint->SpringJoint.Damper.RawValue + (dt.RawValue * joint->SpringJoint.Spring.RawValue + FP._0_50.RawValue >> 16))) >> 16;

      // A zero product (spring and damper both zero, or zero dt) leaves nothing to solve, so the
      // velocity stage is switched off for this constraint.
      if (Gamma.RawValue == 0) {
        cst->IgnoreVelocitySolver = true;
        return;
      }

      // Reciprocal through 2^32 divided by the raw value, so the 0.2 above becomes a Gamma of 5.
      Gamma.RawValue = 4294967296L / Gamma.RawValue;
      // Gamma opens the sum of inverse masses, so a softer spring lowers the effective mass used
      // by the solver.
      ActiveMassInverse = Gamma;
      
      // Vector from A's world anchor point to B's, made from positions plus anchors; Normalize
      // turns it into a unit direction and returns its length in magnitude, which Bias uses as the
      // current spring length.
      Direction.X.RawValue = JointConstraint.PositionB.X.RawValue + JointConstraint.AnchorB.X.RawValue -
                             JointConstraint.PositionA.X.RawValue - JointConstraint.AnchorA.X.RawValue;
      Direction.Y.RawValue = JointConstraint.PositionB.Y.RawValue + JointConstraint.AnchorB.Y.RawValue -
                             JointConstraint.PositionA.Y.RawValue - JointConstraint.AnchorA.Y.RawValue;
      Direction.Z.RawValue = JointConstraint.PositionB.Z.RawValue + JointConstraint.AnchorB.Z.RawValue -
                             JointConstraint.PositionA.Z.RawValue - JointConstraint.AnchorA.Z.RawValue;
      Direction = FPVector3.Normalize(Direction, out FP magnitude);

    var entryA = (Entry3D*)JointConstraint.EntryAdrA;
    var entryB = (Entry3D*)JointConstraint.EntryAdrB;

    var bodyA = entryA->Body3D;
    // A's inverse mass plus the term ComputePerceivedMassRaw gives for the anchor offset and
    // Direction; B adds the same pair only when it is dynamic.
    ActiveMassInverse.RawValue += bodyA->_massInverseRawInt + Scene3D.ComputePerceivedMassRaw(entryA, ref JointConstraint.Ra, ref Direction);

      if (entryB != null && entryB->HasDynamicBody) {
        var bodyB = entryB->Body3D;
        ActiveMassInverse.RawValue += bodyB->_massInverseRawInt + Scene3D.ComputePerceivedMassRaw(entryB, ref JointConstraint.Rb, ref Direction);
      }

      if (ActiveMassInverse.RawValue == 0) {
        cst->IgnoreVelocitySolver = true;
        return;
      }

      // Effective mass along Direction is the reciprocal of Gamma plus the inverse-mass terms; a
      // zero sum was caught just above.
      ActiveMassInverse.RawValue = 4294967296L / ActiveMassInverse.RawValue;
      // Bias is (length minus rest Distance) times dt times spring times Gamma: a stretch of 0.5
      // with dt 0.1, spring 10 and Gamma 5 gives 0.05, then 0.5, then 2.5.
      Bias.RawValue = (((magnitude.RawValue - joint->SpringJoint.Distance.RawValue) * dt.RawValue + FP._0_50.RawValue >> 16) *
                      joint->SpringJoint.Spring.RawValue + FP._0_50.RawValue >> 16) * Gamma.RawValue + FP._0_50.RawValue >> 16;
    }

    public void SolveVelocityConstraint(ConstraintData* cst, SpringJointConstraint* springCst) {
      var entryA = (Entry3D*)JointConstraint.EntryAdrA;

      var bodyA = entryA->Body3D;
      var velA = bodyA->Velocity;
      var omegaA = bodyA->AngularVelocity;

      // jv starts as minus A's anchor velocity, linear plus omega cross Ra, expanded per
      // component.
      var jv = new FPVector3 {
        X = FP.FromRaw(-velA.X.RawValue - ((omegaA.Y.RawValue * JointConstraint.Ra.Z.RawValue + FP._0_50.RawValue >> 16) - (omegaA.Z.RawValue * JointConstraint.Ra.Y.RawValue + FP._0_50.RawValue >> 16))),
        Y = FP.FromRaw(-velA.Y.RawValue - ((omegaA.Z.RawValue * JointConstraint.Ra.X.RawValue + FP._0_50.RawValue >> 16) - (omegaA.X.RawValue * JointConstraint.Ra.Z.RawValue + FP._0_50.RawValue >> 16))),
        Z = FP.FromRaw(-velA.Z.RawValue - ((omegaA.X.RawValue * JointConstraint.Ra.Y.RawValue + FP._0_50.RawValue >> 16) - (omegaA.Y.RawValue * JointConstraint.Ra.X.RawValue + FP._0_50.RawValue >> 16)))
      };

      Entry3D* entryB;
      PhysicsBody3D* bodyB;
      // B's anchor velocity is included whenever entry B exists, dynamic or not, while impulses go
      // to B only when it is dynamic.
      if (JointConstraint.EntryAdrB != 0) {
        entryB = (Entry3D*)JointConstraint.EntryAdrB;
        bodyB = entryB->Body3D;
      } else {
        entryB = null;
        bodyB = null;
      }

      if (bodyB != null) {
        var velB = bodyB->Velocity;
        var omegaB = bodyB->AngularVelocity;

        jv.X.RawValue += velB.X.RawValue + ((omegaB.Y.RawValue * JointConstraint.Rb.Z.RawValue + FP._0_50.RawValue >> 16) - (omegaB.Z.RawValue * JointConstraint.Rb.Y.RawValue + FP._0_50.RawValue >> 16));
        jv.Y.RawValue += velB.Y.RawValue + ((omegaB.Z.RawValue * JointConstraint.Rb.X.RawValue + FP._0_50.RawValue >> 16) - (omegaB.X.RawValue * JointConstraint.Rb.Z.RawValue + FP._0_50.RawValue >> 16));
        jv.Z.RawValue += velB.Z.RawValue + ((omegaB.X.RawValue * JointConstraint.Rb.Y.RawValue + FP._0_50.RawValue >> 16) - (omegaB.Y.RawValue * JointConstraint.Rb.X.RawValue + FP._0_50.RawValue >> 16));
      }

      // Relative anchor speed along Direction, B minus A.
      var numerator = new FP {
        RawValue = (jv.X.RawValue * Direction.X.RawValue + FP._0_50.RawValue >> 16)
        + (jv.Y.RawValue * Direction.Y.RawValue + FP._0_50.RawValue >> 16)
        + (jv.Z.RawValue * Direction.Z.RawValue + FP._0_50.RawValue >> 16)
      };

      // Impulse from minus effective mass times (relative speed + Bias + Gamma times the running
      // total); the Gamma term lets the total impulse soften the response over iterations.
      var impulseMag = FP.FromRaw(-ActiveMassInverse.RawValue * (numerator.RawValue + Bias.RawValue + (Gamma.RawValue * AccumulatedImpulsesMag.RawValue + FP._0_50.RawValue >> 16)) >> 16);

      // A magnitude within 7 raw units counts as converged: nothing is added to the total and no
      // impulse is written.
      if (impulseMag.RawValue <= 7 && impulseMag.RawValue >= -7) {
        cst->WasSolved = true; // mark converged
        return;
      }

      cst->WasSolved = false; // mark unconverged

      AccumulatedImpulsesMag.RawValue += impulseMag.RawValue;

      var linImpulse = new FPVector3 {
        X = FP.FromRaw(Direction.X.RawValue * impulseMag.RawValue + FP._0_50.RawValue >> 16),
        Y = FP.FromRaw(Direction.Y.RawValue * impulseMag.RawValue + FP._0_50.RawValue >> 16),
        Z = FP.FromRaw(Direction.Z.RawValue * impulseMag.RawValue + FP._0_50.RawValue >> 16)
      };

      var impulseA = new FPVector3 {
        X = -linImpulse.X,
        Y = -linImpulse.Y,
        Z = -linImpulse.Z
      };

      cst->ImpulsesA.Linear = impulseA;
      // A's angular impulse is Ra crossed with A's linear impulse, so the push acts at the anchor
      // rather than at the center.
      cst->ImpulsesA.Angular.X.RawValue = (JointConstraint.Ra.Y.RawValue * impulseA.Z.RawValue + FP._0_50.RawValue >> 16) - (JointConstraint.Ra.Z.RawValue * impulseA.Y.RawValue + FP._0_50.RawValue >> 16);
      cst->ImpulsesA.Angular.Y.RawValue = (JointConstraint.Ra.Z.RawValue * impulseA.X.RawValue + FP._0_50.RawValue >> 16) - (JointConstraint.Ra.X.RawValue * impulseA.Z.RawValue + FP._0_50.RawValue >> 16);
      cst->ImpulsesA.Angular.Z.RawValue = (JointConstraint.Ra.X.RawValue * impulseA.Y.RawValue + FP._0_50.RawValue >> 16) - (JointConstraint.Ra.Y.RawValue * impulseA.X.RawValue + FP._0_50.RawValue >> 16);

      // B gets the opposite linear impulse and Rb crossed with it, only when it is dynamic.
      if (entryB != null && entryB->HasDynamicBody) {
        cst->ImpulsesB.Linear = linImpulse;
        cst->ImpulsesB.Angular.X.RawValue = (JointConstraint.Rb.Y.RawValue * linImpulse.Z.RawValue + FP._0_50.RawValue >> 16) - (JointConstraint.Rb.Z.RawValue * linImpulse.Y.RawValue + FP._0_50.RawValue >> 16);
        cst->ImpulsesB.Angular.Y.RawValue = (JointConstraint.Rb.Z.RawValue * linImpulse.X.RawValue + FP._0_50.RawValue >> 16) - (JointConstraint.Rb.X.RawValue * linImpulse.Z.RawValue + FP._0_50.RawValue >> 16);
        cst->ImpulsesB.Angular.Z.RawValue = (JointConstraint.Rb.X.RawValue * linImpulse.Y.RawValue + FP._0_50.RawValue >> 16) - (JointConstraint.Rb.Y.RawValue * linImpulse.X.RawValue + FP._0_50.RawValue >> 16);
      }
    }

    public void SolvePositionConstraint(ConstraintData* cst, SpringJointConstraint* springCst) {
      cst->WasSolved = true; // always mark converged, the spring doesn't have a position correction
    }
  }
}
