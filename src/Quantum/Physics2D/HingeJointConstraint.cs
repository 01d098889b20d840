/*
 * Pins an anchor on body A to a connected anchor on B and can drive their relative rotation with a
 * motor and keep it within angle limits. The velocity step removes relative anchor velocity
 * through the 2x2 matrix K, applies clamped accumulated motor and limit impulses on the relative
 * spin, then adds a linear impulse so those torques don't pull the pin apart. The position step
 * corrects the angle first and then the anchor gap using the corrected angles, rebuilding K
 * whenever a gap exists. WasSolved stays true only when every applied correction is zero.
 */
using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics2D {
  [StructLayout(LayoutKind.Explicit)]
  unsafe internal struct HingeJointConstraint : IJointConstraint, IJointConstraintSolver<HingeJointConstraint> {
    public const Int32 SIZE = 208;

    [FieldOffset(0)]    public JointConstraint JointConstraint;
    [FieldOffset(128)]  public Int32 SolveMotor;
    [FieldOffset(132)]  public Int32 SolveAngleLimits;
    [FieldOffset(136)]  public FP ActiveInertiaInv;
    [FieldOffset(144)]  public FP LowerAngVelBounds;
    [FieldOffset(152)]  public FP UpperAngVelBounds;
    [FieldOffset(160)]  public FP MaxMotorImpulse;
    [FieldOffset(168)]  public FP AccMotorImpulse;
    /// <summary>
    /// Effective-mass matrix of the pin: inverse masses on the diagonal plus each body's inverse
    /// inertia times the skew terms of its lever arm.
    /// </summary>
    [FieldOffset(176)]  public FPMatrix2x2 K;

    public void SolveVelocityConstraint(ConstraintData* cst, HingeJointConstraint* hingeCst) {
      var joint = (Joint*)JointConstraint.JointAdr;
      var entryA = (Entry2D*)JointConstraint.EntryAdrA;
      var entryB = (Entry2D*)JointConstraint.EntryAdrB;

      var linVelA = entryA->Body->Velocity;
      var angVelA = entryA->Body->AngularVelocity;
      var invInertiaA = entryA->Body->InertiaInverse;
      var massInverseA = entryA->Body->_massInverseRawInt;

      FP angVelB;
      FPVector2 linVelB;
      FP invInertiaB;
      long massInverseB;
      // A non-dynamic B contributes its velocity but no inverse mass or inertia, so it enters the
      // error without being moved; a missing B counts as at rest.
      if (entryB != null && entryB->Body != null) {
        angVelB = entryB->Body->AngularVelocity;
        linVelB = entryB->Body->Velocity;
        if (entryB->HasDynamicBody) {
          invInertiaB = entryB->Body->InertiaInverse;
          massInverseB = entryB->Body->_massInverseRawInt;
        }
        else {
          invInertiaB = 0;
          massInverseB = 0;
        }
      }
      else {
        angVelB = 0;
        linVelB = FPVector2.Zero;
        invInertiaB = 0;
        massInverseB = 0;
      }

      cst->WasSolved = true;

      // solve point constraint
      var vpDot = linVelB + new FPVector2(-angVelB * JointConstraint.Rb.Y, angVelB * JointConstraint.Rb.X) - linVelA - new FPVector2(-angVelA * JointConstraint.Ra.Y, angVelA * JointConstraint.Ra.X);
      // invK holds the determinant of K; at zero, K can't be inverted and the point step is
      // skipped.
      var invK = K.M00 * K.M11 - K.M01 * K.M10;
      if (invK != 0) {
        // This is impulse = -K⁻¹·vpDot written out with the adjugate; K = 2·I (determinant 4) and
        // vpDot = (1, 0) give impulse (-0.5, 0).
        var impulse = new FPVector2((K.M01 * vpDot.Y - K.M11 * vpDot.X) / invK, (K.M10 * vpDot.X - K.M00 * vpDot.Y) / invK);
        cst->WasSolved = cst->WasSolved && impulse.X == 0 && impulse.Y == 0;

        cst->ImpulsesA.Linear.X = -impulse.X;
        cst->ImpulsesA.Linear.Y = -impulse.Y;
        cst->ImpulsesA.Angular = FPVector2.Cross(JointConstraint.Ra, -impulse);

        cst->ImpulsesB.Linear = impulse;
        cst->ImpulsesB.Angular = FPVector2.Cross(JointConstraint.Rb, impulse);

        // Only these local angular velocities change, so the motor and limit steps see the spin
        // left after the point correction.
        angVelA += cst->ImpulsesA.Angular * invInertiaA;
        angVelB += cst->ImpulsesB.Angular * invInertiaB;
      }

      // Despite its name, lin is the relative angular velocity of B over A.
      var lin = angVelB - angVelA;
      FP impulseA = 0, impulseB = 0;

      // solve motor constraint
      if (SolveMotor != 0) {
        // The motor impulse accumulates across iterations, clamped to ±MaxMotorImpulse, and only
        // the change is applied: with Max 5, AccMotorImpulse 4 and velError 3, the total clamps to
        // 5 and motorImpulse is 1.
        var velError = ActiveInertiaInv * (joint->HingeJoint.MotorSpeed - lin);
        var oldAccMotorImpulse = AccMotorImpulse;

        AccMotorImpulse += velError;
        if (AccMotorImpulse < -MaxMotorImpulse)
          AccMotorImpulse = -MaxMotorImpulse;
        if (AccMotorImpulse > MaxMotorImpulse)
          AccMotorImpulse = MaxMotorImpulse;

        var motorImpulse = AccMotorImpulse - oldAccMotorImpulse;
        cst->WasSolved = cst->WasSolved && motorImpulse == 0;
        impulseA -= motorImpulse;
        impulseB += motorImpulse;

        angVelA -= motorImpulse * invInertiaA;
        angVelB += motorImpulse * invInertiaB;
        lin = angVelB - angVelA;
      }

      // solve limit constraint
      if (SolveAngleLimits != 0 && lin < LowerAngVelBounds) {
        var lowImpulse = ActiveInertiaInv * (LowerAngVelBounds - lin);
        cst->WasSolved = cst->WasSolved && lowImpulse == 0;

        impulseA -= lowImpulse;
        impulseB += lowImpulse;
      }

      // Above the upper bound the impulse is negative, slowing B relative to A.
      if (SolveAngleLimits != 0 && lin > UpperAngVelBounds) {
        var highImpulse = ActiveInertiaInv * (UpperAngVelBounds - lin);
        cst->WasSolved = cst->WasSolved && highImpulse == 0;

        impulseA -= highImpulse;
        impulseB += highImpulse;
      }

      // Motor and limit torques also move the anchor points; a compensating linear impulse keeps
      // the pin. It is skipped when both bodies have zero inverse mass.
      if ((impulseA.RawValue | impulseB.RawValue) != 0 && (massInverseA != 0 || massInverseB != 0)) {
        // adjust changes in velocity due to solving limits and motor
        var impulse1 = invInertiaA * impulseA;
        // impulse1 is A's change in angular velocity, and adjR is the velocity that change gives
        // A's anchor (its 2D cross with Ra).
        var adjR = new FPVector2(-impulse1 * JointConstraint.Ra.Y, impulse1 * JointConstraint.Ra.X);
        var massInverse = FP.FromRaw(massInverseA);

        // B's anchor contributes with opposite sign, and the two inverse masses are summed by
        // adding their raw fixed-point values.
        if (massInverseB != 0) {
          var impulse2 = invInertiaB * impulseB;
          adjR.X += impulse2 * JointConstraint.Rb.Y;
          adjR.Y -= impulse2 * JointConstraint.Rb.X;
          massInverse.RawValue += massInverseB;
        }

        FPVector2 adjImpulse;
        // Guards the division when the summed inverse mass is zero.
        if (massInverse.RawValue == 0) {
          adjImpulse = FPVector2.Zero;
        } else {
          adjImpulse = new FPVector2(adjR.X / massInverse, adjR.Y / massInverse);
        }

        // A side with zero inverse mass gets neither the linear correction nor the motor and limit
        // torque.
        if (massInverseA != 0) {
          cst->ImpulsesA.Linear.X -= adjImpulse.X;
          cst->ImpulsesA.Linear.Y -= adjImpulse.Y;
          cst->ImpulsesA.Angular += impulseA;
        }
        if (massInverseB != 0) {
          cst->ImpulsesB.Linear.X += adjImpulse.X;
          cst->ImpulsesB.Linear.Y += adjImpulse.Y;
          cst->ImpulsesB.Angular += impulseB;
        }
      }
    }

    public void SolvePositionConstraint(ConstraintData* cst, HingeJointConstraint* hingeCst) {
      // WasSolved starts true and is cleared by any nonzero correction below.
      cst->WasSolved = true;
      var joint = (Joint*)JointConstraint.JointAdr;
      var entryA = (Entry2D*)JointConstraint.EntryAdrA;

      var massInverseA = entryA->Body->_massInverseRawInt;
      var invInertiaA = entryA->Body->InertiaInverse;
      var rotationA = entryA->Transform2D->Rotation;
      var posErr = -entryA->Transform2D->Position;

      FP rotationB;
      // A TransformAdrB of 0 treats B as sitting at the origin with zero rotation, so posErr is
      // just the negated position of A.
      if (JointConstraint.TransformAdrB == 0) {
        rotationB = 0;
      } else {
        var transformB = (Transform2D*)JointConstraint.TransformAdrB;
        rotationB = transformB->Rotation;
        posErr += transformB->Position;
      }

      var entryB = (Entry2D*)JointConstraint.EntryAdrB;
      PhysicsBody2D* body = entryB == null ? null : entryB->Body;

      FP invInertiaB;
      long massInverseB;
      if (body != null && entryB->HasDynamicBody) {
        massInverseB = body->_massInverseRawInt;
        invInertiaB = body->InertiaInverse;
      }
      else {
        invInertiaB = 0;
        massInverseB = 0;
      }

      FP impulse1 = 0, impulse2 = 0;
      // angErr is B's rotation minus A's, compared directly against the hinge's limits in radians.
      var angErr = rotationB - rotationA;

      // solve angle limit constraint
      if (SolveAngleLimits != 0 && angErr < joint->HingeJoint.LowerLimitRad) {
        // With LowerLimitRad -0.5 and angErr -0.7 the impulse is 0.2·ActiveInertiaInv; the local
        // rotations are shifted so the anchors below use the corrected angles.
        var impulse = ActiveInertiaInv * (joint->HingeJoint.LowerLimitRad - angErr);
        cst->WasSolved = cst->WasSolved && impulse == 0;
        impulse1 -= impulse;
        impulse2 += impulse;

        rotationA -= impulse * invInertiaA;
        rotationB += impulse * invInertiaB;
      }

      // The upper check also uses the original angErr, not the rotations adjusted by the lower
      // check.
      if (SolveAngleLimits != 0 && angErr > joint->HingeJoint.UpperLimitRad) {
        var impulse = ActiveInertiaInv * (joint->HingeJoint.UpperLimitRad - angErr);
        cst->WasSolved = cst->WasSolved && impulse == 0;
        impulse1 -= impulse;
        impulse2 += impulse;

        rotationA -= impulse * invInertiaA;
        rotationB += impulse * invInertiaB;
      }

      // solve position constraint
      FPMath.SinCosRaw(rotationA, out var sinRaw, out var cosRaw);
      var sin = FP.FromRaw(sinRaw);
      var cos = FP.FromRaw(cosRaw);
      // Anchors are rotated by the limit-corrected angles into world offsets from each body's
      // position.
      var anchor = new FPVector2(joint->Anchor.X * cos - joint->Anchor.Y * sin, joint->Anchor.X * sin + joint->Anchor.Y * cos);

      FPMath.SinCosRaw(rotationB, out var sinRawB, out var cosRawB);
      var sinB = FP.FromRaw(sinRawB);
      var cosB = FP.FromRaw(cosRawB);
      var anchorB = new FPVector2(joint->ConnectedAnchor.X * cosB - joint->ConnectedAnchor.Y * sinB, joint->ConnectedAnchor.X * sinB + joint->ConnectedAnchor.Y * cosB);

      // posError = (B position + anchorB) − (A position + anchor), the gap between the two pin
      // points.
      var posError = posErr + anchorB - anchor;
      // With no gap, K is not rebuilt and the linear impulse fields are not written; only the
      // angular fields are set at the end.
      if (posError.X != 0 || posError.Y != 0) {
        // Lever arms run from each center of mass, unlike anchor and anchorB, which run from the
        // body positions.
        var radiusA = joint->Anchor - entryA->Body->CenterOfMass;
        var rA = new FPVector2(radiusA.X * cos - radiusA.Y * sin, radiusA.X * sin + radiusA.Y * cos);
        var massInvA = FP.FromRaw(massInverseA);

        // For A, K = m⁻¹·I + I⁻¹·[[ry², −rx·ry], [−rx·ry, rx²]], with B's terms added when it is
        // dynamic; the stored K is what the velocity step later reads.
        K.M00 = massInvA + rA.Y * rA.Y * invInertiaA;
        K.M01 = -rA.Y * rA.X * invInertiaA;
        K.M10 = K.M01;
        K.M11 = massInvA + rA.X * rA.X * invInertiaA;

        FPVector2 rB;
        // A missing or non-dynamic B leaves rB zero, so its angular term below adds nothing.
        if (body != null && entryB->HasDynamicBody) {
          var massInvB = FP.FromRaw(massInverseB);
          var radiusB = joint->ConnectedAnchor - body->CenterOfMass;
          rB = new FPVector2(radiusB.X * cosB - radiusB.Y * sinB, radiusB.X * sinB + radiusB.Y * cosB);
          K.M00 += massInvB + rB.Y * rB.Y * invInertiaB;
          K.M01 -= rB.Y * rB.X * invInertiaB;
          K.M10 = K.M01;
          K.M11 += massInvB + rB.X * rB.X * invInertiaB;
        } else {
          rB = FPVector2.Zero;
        }

        var invK = K.M00 * K.M11 - K.M01 * K.M10;
        if (invK != 0) {
          // Same adjugate solve as the velocity step, now giving -K⁻¹·posError.
          var impulse = new FPVector2((K.M01 * posError.Y - K.M11 * posError.X) / invK, (K.M10 * posError.X - K.M00 * posError.Y) / invK);
          cst->WasSolved &= impulse.X == 0 && impulse.Y == 0;

          cst->ImpulsesA.Linear.X = -impulse.X;
          cst->ImpulsesA.Linear.Y = -impulse.Y;
          impulse1 += FPVector2.Cross(rA, -impulse);

          cst->ImpulsesB.Linear = impulse;
          impulse2 += FPVector2.Cross(rB, impulse);
        }
      }

      // The angular fields are always written, combining the limit impulses with the point
      // correction's torques.
      cst->ImpulsesA.Angular = impulse1;
      cst->ImpulsesB.Angular = impulse2;
    }
  }
}
