/*
 * Solves the velocity step of a 3D hinge joint in fixed-point arithmetic. The code works on raw
 * integers with 16 fractional bits and rounds each product by adding half before shifting right by
 * 16. SolveVelocityConstraint reads both bodies' current velocities and first removes relative
 * motion at the anchors through JacobianTranslation. It then removes relative rotation about
 * ConnectedOrthoCrossHinge1 and ConnectedOrthoCrossHinge2 through JacobianRotation, leaves spin
 * about HingeAxisWorld free apart from an optional clamped motor and optional velocity bounds, and
 * writes the resulting impulses into the shared ConstraintData record, never into the bodies. The
 * other helpers invert 2x2 and 3x3 fixed-point matrices, pick an axis perpendicular to a vector
 * and measure the signed hinge angle; SolveVelocityConstraint only reads the cached axis, matrix
 * and bound fields, so those must be set before it runs.
 */
using System;
using Photon.Deterministic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static Photon.Deterministic.FPMath;
using static Quantum.Assert;

namespace Quantum.Physics3D {
  [StructLayout(LayoutKind.Explicit)]
  unsafe partial struct HingeJointConstraint : IJointConstraint3D, IJointConstraintSolver3D<HingeJointConstraint> {
    /// <summary>
    /// Byte size of the explicit layout: JacobianTranslation, the last field, ends at offset 423,
    /// so resizing or adding a field means moving this constant and every later offset together.
    /// </summary>
    public const int SIZE = 424;

    // ====================================================================================================
    [FieldOffset(0)]
    public JointConstraint JointConstraint;

    // ----------------
    // 176 - 179 (4)
    [FieldOffset(176)]
    public Int32 SolveMotor;

    // 180 - 183 (4)
    [FieldOffset(180)]
    public Int32 SolveAngleLimits;

    // 184 - 191 (8)

    [FieldOffset(184)]
    public FP ActiveInertiaInv;

    // 192 - 199 (8)
    [FieldOffset(192)]
    public FP LowerAngVelBounds;

    // 200 - 207 (8)
    [FieldOffset(200)]
    public FP UpperAngVelBounds;

    // 208 - 215 (8)
    [FieldOffset(208)]
    public FP MaxMotorImpulse;

    // 216 - 223 (8)
    [FieldOffset(216)]
    public FP AccMotorImpulse;

    // ----------------
    // 224 - 247 (24)
    [FieldOffset(224)]
    public FPVector3 HingeAxisWorld;

    // 248 - 271 (24)
    [FieldOffset(248)]
    public FPVector3 ConnectedAxisWorld;

    // 272 - 295 (24)
    [FieldOffset(272)]
    public FPVector3 ConnectedOrthoCrossHinge1;

    // 296 - 319 (24)
    [FieldOffset(296)]
    public FPVector3 ConnectedOrthoCrossHinge2;

    // 320 - 351 (32)
    [FieldOffset(320)]
    public FPMatrix2x2 JacobianRotation;

    // 352 - 423 (72)
    [FieldOffset(352)]
    public FPMatrix3x3 JacobianTranslation;

    // ====================================================================================================

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void ComputeRotationJacobianInverse(ref FPMatrix2x2 jacobian, out FPMatrix2x2 result) {
      var determinant = jacobian.Determinant;
      Int32 shift = 16;
      // Below 66 raw units the determinant keeps too few significant bits, so it is recomputed
      // from the unshifted products, which carry 32 fractional bits, and shift becomes 0 so the
      // entries below are not shifted back a second time.
      if (determinant.RawValue < 66 && determinant.RawValue > -66) {
        determinant.RawValue = (jacobian.M00.RawValue * jacobian.M11.RawValue + FP._0_50.RawValue) -
          (jacobian.M10.RawValue * jacobian.M01.RawValue + FP._0_50.RawValue);
        shift = 0;
      }

      // A singular matrix gives the zero matrix instead of a division by zero, so anything
      // multiplied by the result comes out zero.
      if (determinant == 0) {
        result = FPMatrix2x2.Zero;
        return;
      }
      // Reciprocal from dividing 2^32 by the raw value: a determinant of 2.0 (raw 131072) gives
      // 32768, the raw form of 0.5; in the small-determinant path the quotient is already the
      // plain reciprocal, matching shift 0.
      determinant.RawValue = 4294967296L / determinant.RawValue;

      // Inverse as adjugate times the reciprocal: the diagonal entries swap places and the
      // off-diagonal entries change sign.
      result.M00.RawValue = (jacobian.M11.RawValue * determinant.RawValue + FP._0_50.RawValue) >> shift;
      result.M01.RawValue = -((jacobian.M01.RawValue * determinant.RawValue + FP._0_50.RawValue) >> shift);

      result.M10.RawValue = -((jacobian.M10.RawValue * determinant.RawValue + FP._0_50.RawValue) >> shift);
      result.M11.RawValue = (jacobian.M00.RawValue * determinant.RawValue + FP._0_50.RawValue) >> shift;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void ComputeTranslationJacobianInverse(ref FPMatrix3x3 jacobian, out FPMatrix3x3 result) {
      var shift = 16;

      // Cofactors of the first row, each 2x2 minor rounded back to 16 fractional bits, reused both
      // for the determinant and for the first column of the result.
      FP cofactor00 = FP.FromRaw((jacobian.M11.RawValue * jacobian.M22.RawValue + FP._0_50.RawValue >> 16) - (jacobian.M12.RawValue * jacobian.M21.RawValue + FP._0_50.RawValue >> 16));
      FP cofactor10 = FP.FromRaw((jacobian.M10.RawValue * jacobian.M22.RawValue + FP._0_50.RawValue >> 16) - (jacobian.M12.RawValue * jacobian.M20.RawValue + FP._0_50.RawValue >> 16));
      FP cofactor20 = FP.FromRaw((jacobian.M10.RawValue * jacobian.M21.RawValue + FP._0_50.RawValue >> 16) - (jacobian.M11.RawValue * jacobian.M20.RawValue + FP._0_50.RawValue >> 16));

      // Determinant by expansion along the first row; the three terms are kept unshifted so the
      // small-determinant fallback below can use them at 32 fractional bits.
      long value_00 = jacobian.M00.RawValue * cofactor00.RawValue + FP._0_50.RawValue;
      long value_10 = jacobian.M01.RawValue * cofactor10.RawValue + FP._0_50.RawValue;
      long value_20 = jacobian.M02.RawValue * cofactor20.RawValue + FP._0_50.RawValue;

      var determinant = FP.FromRaw((value_00 >> 16) - (value_10 >> 16) + (value_20 >> 16));

      if (determinant.RawValue < 66 && determinant.RawValue > -66) {
        determinant.RawValue = value_00 - value_10 + value_20;
        shift = 0;
      }

      if (determinant == 0) {
        result = FPMatrix3x3.Zero;
        return;
      }

      determinant.RawValue = 4294967296L / determinant.RawValue;

      // Each entry is a transposed cofactor times the reciprocal, with the alternating sign
      // pattern; the first column reuses the cofactors above, and the other two columns compute
      // their minors inline.
      result.M00.RawValue = (cofactor00.RawValue * determinant.RawValue + FP._0_50.RawValue) >> shift;
      result.M10.RawValue = -((cofactor10.RawValue * determinant.RawValue + FP._0_50.RawValue) >> shift);
      result.M20.RawValue = (cofactor20.RawValue * determinant.RawValue + FP._0_50.RawValue) >> shift;

      result.M01.RawValue = -((((jacobian.M01.RawValue * jacobian.M22.RawValue + FP._0_50.RawValue >> 16) - (jacobian.M02.RawValue * jacobian.M21.RawValue + FP._0_50.RawValue >> 16)) * determinant.RawValue + FP._0_50.RawValue) >> shift);
      result.M11.RawValue = (((jacobian.M00.RawValue * jacobian.M22.RawValue + FP._0_50.RawValue >> 16) - (jacobian.M02.RawValue * jacobian.M20.RawValue + FP._0_50.RawValue >> 16)) * determinant.RawValue + FP._0_50.RawValue) >> shift;
      result.M21.RawValue = -((((jacobian.M00.RawValue * jacobian.M21.RawValue + FP._0_50.RawValue >> 16) - (jacobian.M01.RawValue * jacobian.M20.RawValue + FP._0_50.RawValue >> 16)) * determinant.RawValue + FP._0_50.RawValue) >> shift);

      result.M02.RawValue = (((jacobian.M01.RawValue * jacobian.M12.RawValue + FP._0_50.RawValue >> 16) - (jacobian.M02.RawValue * jacobian.M11.RawValue + FP._0_50.RawValue >> 16)) * determinant.RawValue + FP._0_50.RawValue) >> shift;
      result.M12.RawValue = -((((jacobian.M00.RawValue * jacobian.M12.RawValue + FP._0_50.RawValue >> 16) - (jacobian.M02.RawValue * jacobian.M10.RawValue + FP._0_50.RawValue >> 16)) * determinant.RawValue + FP._0_50.RawValue) >> shift);
      result.M22.RawValue = (((jacobian.M00.RawValue * jacobian.M11.RawValue + FP._0_50.RawValue >> 16) - (jacobian.M01.RawValue * jacobian.M10.RawValue + FP._0_50.RawValue >> 16)) * determinant.RawValue + FP._0_50.RawValue) >> shift;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private FPVector3 GetOrthogonalAxisNormalized(FPVector3 v) {
      FPVector3 ortho;
      var mu = FP._1;
      // Crossing with Up gives a perpendicular unless v is parallel to Up; a zero length from
      // Normalize marks that case, and Forward is crossed instead.
      ortho = FPVector3.Normalize(FPVector3.Cross(v, FPVector3.Up), out mu);
      if (mu != 0) {
        return ortho;
      } 
      return FPVector3.Cross(v, FPVector3.Forward).Normalized;
    }

    public unsafe void SolveVelocityConstraint(ConstraintData* cst, HingeJointConstraint* hingeCst) {
      var joint = (Joint3D*)JointConstraint.JointAdr;
      var entryA = (Entry3D*)JointConstraint.EntryAdrA;
      var entryB = (Entry3D*)JointConstraint.EntryAdrB;

      var bodyA = entryA->Body3D;
      var velA = bodyA->Velocity;
      var omegaA = bodyA->AngularVelocity;
      var invInertiaA = entryA->WorldInertiaTensorInverse;
      var massInvA = FP.FromRaw(bodyA->_massInverseRawInt);

      // Starts as minus A's anchor velocity (linear plus omega cross Ra) and gains B's anchor
      // velocity only when B is dynamic, so v ends as B minus A, with a missing or non-dynamic B
      // treated as fixed.
      var v = -(velA + FPVector3.Cross(omegaA, JointConstraint.Ra));

      FP massInvB;
      FPVector3 omegaB;
      FPMatrix3x3 invInertiaB;
      var useBodyB = entryB != null && entryB->HasDynamicBody;
      if (useBodyB) {
        var bodyB = entryB->Body3D;
        omegaB = bodyB->AngularVelocity;
        massInvB = FP.FromRaw(bodyB->_massInverseRawInt);
        invInertiaB = entryB->WorldInertiaTensorInverse;

        v += bodyB->Velocity + FPVector3.Cross(omegaB, JointConstraint.Rb);
      } else {
        omegaB = default;
        invInertiaB = default;
        massInvB = default;
      }

      // Linear impulse that cancels the relative anchor velocity; by the sign convention used
      // below, B receives tImp and A receives -tImp.
      var tImp = JacobianTranslation * -v;

      // Any nonzero component clears WasSolved; the motor and limit stages further down clear it
      // the same way when their impulse is nonzero.
      cst->WasSolved &= (tImp.X.RawValue | tImp.Y.RawValue | tImp.Z.RawValue) == 0;

      var torque1 = FPVector3.Cross(JointConstraint.Ra, -tImp);
      // Only the local omegaA copy changes, so the angular stage sees A's rotation after the
      // linear impulse; the body itself is never written here.
      omegaA += invInertiaA * torque1;

      // Relative angular velocity, B minus A, projected on the two constrained directions; A's
      // part is built here and B's part is added below when B is dynamic.
      var angularImpulse = new FPVector2(
        FPVector3.Dot(-ConnectedOrthoCrossHinge1, omegaA),
        FPVector3.Dot(-ConnectedOrthoCrossHinge2, omegaA)
      );

      FPVector2 rotationImpulse;
      FPVector3 impulseB2;

      if (useBodyB) {
        var torque2 = FPVector3.Cross(JointConstraint.Rb, tImp);
        omegaB += invInertiaB * torque2;
        angularImpulse.X += FPVector3.Dot(ConnectedOrthoCrossHinge1, omegaB);
        angularImpulse.Y += FPVector3.Dot(ConnectedOrthoCrossHinge2, omegaB);

        // The 2x2 matrix turns that angular error into impulse magnitudes along the two
        // directions; without a dynamic B, only A's angular velocity enters the error.
        rotationImpulse = JacobianRotation.MultiplyVector(-angularImpulse);

        impulseB2 = ConnectedOrthoCrossHinge1 * rotationImpulse.X + ConnectedOrthoCrossHinge2 * rotationImpulse.Y;

        // These assignments overwrite the impulses stored in cst; the motor and limit block at the
        // end adds on top of them.
        cst->ImpulsesB.Linear = tImp;
        cst->ImpulsesB.Angular = impulseB2 + torque2;
        omegaB += invInertiaB * impulseB2;
      } else {
        rotationImpulse = JacobianRotation.MultiplyVector(-angularImpulse);
      }

      var impulseA2 = -ConnectedOrthoCrossHinge1 * rotationImpulse.X - ConnectedOrthoCrossHinge2 * rotationImpulse.Y;

      cst->ImpulsesA.Linear = -tImp;
      cst->ImpulsesA.Angular = impulseA2 + torque1;

      omegaA += invInertiaA * impulseA2;

      // Relative spin about the hinge axis, the one rotation this joint leaves free; the motor and
      // both bounds act only on this scalar.
      var deltaAngVel = omegaB - omegaA;
      var relAngVel = FPVector3.Dot(deltaAngVel, HingeAxisWorld);

      var accTorqueA = default(FPVector3);
      var accTorqueB = default(FPVector3);

      FPVector3 torque;

      if (SolveMotor != 0) {
        // Motor impulse that would bring the relative spin to MotorSpeed, scaled by the cached
        // inverse of the inertia about the axis.
        var lambdaMotor = ActiveInertiaInv * (joint->HingeJoint.MotorSpeed - relAngVel);

        var accMotorImpulse = AccMotorImpulse;

        // The running total is clamped to plus or minus MaxMotorImpulse and only the change is
        // applied: with a limit of 1.0, a total of 0.8 and a new 0.5, the total clamps to 1.0 and
        // 0.2 is applied.
        AccMotorImpulse.RawValue += lambdaMotor.RawValue;

        if (AccMotorImpulse.RawValue < -MaxMotorImpulse.RawValue)
          AccMotorImpulse.RawValue = -MaxMotorImpulse.RawValue;

        if (AccMotorImpulse.RawValue > MaxMotorImpulse.RawValue)
          AccMotorImpulse.RawValue = MaxMotorImpulse.RawValue;

        lambdaMotor.RawValue = AccMotorImpulse.RawValue - accMotorImpulse.RawValue;

        cst->WasSolved &= lambdaMotor.RawValue == 0;

        torque = HingeAxisWorld * lambdaMotor;
        accTorqueA -= torque;
        omegaA -= invInertiaA * torque;

        // Relative spin is recomputed from the updated local angular velocities so the bound
        // checks see the effect of the motor.
        deltaAngVel = -omegaA;

        if (useBodyB) {
          accTorqueB += torque;
          omegaB += invInertiaB * torque;
          deltaAngVel += omegaB;
        }

        relAngVel = FPVector3.Dot(deltaAngVel, HingeAxisWorld);
      }

      // Below LowerAngVelBounds the impulse is positive and raises the spin to the bound; above
      // UpperAngVelBounds it is negative. Unlike the motor, these impulses are not kept or clamped
      // across iterations.
      if (SolveAngleLimits != 0 && relAngVel.RawValue < LowerAngVelBounds.RawValue) {
        var lambdaLower = ActiveInertiaInv * (LowerAngVelBounds - relAngVel);

        cst->WasSolved &= lambdaLower.RawValue == 0;

        torque = HingeAxisWorld * lambdaLower;
        accTorqueA -= torque;
        // accTorqueB gets the torque even when B is not dynamic; it is read only when massInvB is
        // nonzero, and massInvB stays zero in that case.
        accTorqueB += torque;
      }

      if (SolveAngleLimits != 0 && relAngVel.RawValue > UpperAngVelBounds.RawValue) {
        var lambdaUpper = ActiveInertiaInv * (UpperAngVelBounds - relAngVel);

        cst->WasSolved &= lambdaUpper.RawValue == 0;

        torque = HingeAxisWorld * lambdaUpper;
        accTorqueA -= torque;
        accTorqueB += torque;
      }

      FPVector3 numerator,
        impulseA;

      // Skipped when there is no accumulated torque or both bodies have zero inverse mass.
      if ((accTorqueA.X.RawValue | accTorqueA.Y.RawValue | accTorqueA.Z.RawValue) != 0 && (massInvA.RawValue != 0 || massInvB.RawValue != 0)) {
        // A's angular velocity change from the accumulated torque, invInertiaA times accTorqueA,
        // written out element by element in raw arithmetic.
        var inertiaTorque = new FPVector3 {
          X = FP.FromRaw((invInertiaA.M00.RawValue * accTorqueA.X.RawValue + FP._0_50.RawValue >> 16) + (invInertiaA.M01.RawValue * accTorqueA.Y.RawValue + FP._0_50.RawValue >> 16) + (invInertiaA.M02.RawValue * accTorqueA.Z.RawValue + FP._0_50.RawValue >> 16)),
          Y = FP.FromRaw((invInertiaA.M10.RawValue * accTorqueA.X.RawValue + FP._0_50.RawValue >> 16) + (invInertiaA.M11.RawValue * accTorqueA.Y.RawValue + FP._0_50.RawValue >> 16) + (invInertiaA.M12.RawValue * accTorqueA.Z.RawValue + FP._0_50.RawValue >> 16)),
          Z = FP.FromRaw((invInertiaA.M20.RawValue * accTorqueA.X.RawValue + FP._0_50.RawValue >> 16) + (invInertiaA.M21.RawValue * accTorqueA.Y.RawValue + FP._0_50.RawValue >> 16) + (invInertiaA.M22.RawValue * accTorqueA.Z.RawValue + FP._0_50.RawValue >> 16))
        };

        // numerator is that change crossed with Ra; when B has mass, B's change crossed with Rb is
        // subtracted below.
        numerator = new FPVector3 {
          X = FP.FromRaw((inertiaTorque.Y.RawValue * JointConstraint.Ra.Z.RawValue + FP._0_50.RawValue >> 16) - (inertiaTorque.Z.RawValue * JointConstraint.Ra.Y.RawValue + FP._0_50.RawValue >> 16)),
          Y = FP.FromRaw((inertiaTorque.Z.RawValue * JointConstraint.Ra.X.RawValue + FP._0_50.RawValue >> 16) - (inertiaTorque.X.RawValue * JointConstraint.Ra.Z.RawValue + FP._0_50.RawValue >> 16)),
          Z = FP.FromRaw((inertiaTorque.X.RawValue * JointConstraint.Ra.Y.RawValue + FP._0_50.RawValue >> 16) - (inertiaTorque.Y.RawValue * JointConstraint.Ra.X.RawValue + FP._0_50.RawValue >> 16))
        };

        // The denominator sums the inverse masses of both bodies, so impulseA spreads the anchor
        // velocity difference these torques produce over both masses.
        var denominator = massInvA;

        if (massInvB.RawValue != 0) {
          var rotation1 = new FPVector3 {
            X = FP.FromRaw((invInertiaB.M00.RawValue * accTorqueB.X.RawValue + FP._0_50.RawValue >> 16) + (invInertiaB.M01.RawValue * accTorqueB.Y.RawValue + FP._0_50.RawValue >> 16) + (invInertiaB.M02.RawValue * accTorqueB.Z.RawValue + FP._0_50.RawValue >> 16)),
            Y = FP.FromRaw((invInertiaB.M10.RawValue * accTorqueB.X.RawValue + FP._0_50.RawValue >> 16) + (invInertiaB.M11.RawValue * accTorqueB.Y.RawValue + FP._0_50.RawValue >> 16) + (invInertiaB.M12.RawValue * accTorqueB.Z.RawValue + FP._0_50.RawValue >> 16)),
            Z = FP.FromRaw((invInertiaB.M20.RawValue * accTorqueB.X.RawValue + FP._0_50.RawValue >> 16) + (invInertiaB.M21.RawValue * accTorqueB.Y.RawValue + FP._0_50.RawValue >> 16) + (invInertiaB.M22.RawValue * accTorqueB.Z.RawValue + FP._0_50.RawValue >> 16))
          };

          numerator.X.RawValue -= (rotation1.Y.RawValue * JointConstraint.Rb.Z.RawValue + FP._0_50.RawValue >> 16) - (rotation1.Z.RawValue * JointConstraint.Rb.Y.RawValue + FP._0_50.RawValue >> 16);
          numerator.Y.RawValue -= (rotation1.Z.RawValue * JointConstraint.Rb.X.RawValue + FP._0_50.RawValue >> 16) - (rotation1.X.RawValue * JointConstraint.Rb.Z.RawValue + FP._0_50.RawValue >> 16);
          numerator.Z.RawValue -= (rotation1.X.RawValue * JointConstraint.Rb.Y.RawValue + FP._0_50.RawValue >> 16) - (rotation1.Y.RawValue * JointConstraint.Rb.X.RawValue + FP._0_50.RawValue >> 16);

          denominator.RawValue += massInvB.RawValue;
        }

        if (denominator.RawValue == 0)
          impulseA = default;
        else {
          // Shifting the numerator left by FRACTIONAL_BITS before dividing keeps the quotient at
          // 16 fractional bits.
          impulseA.X.RawValue = (numerator.X.RawValue << FP.FRACTIONAL_BITS) / denominator.RawValue;
          impulseA.Y.RawValue = (numerator.Y.RawValue << FP.FRACTIONAL_BITS) / denominator.RawValue;
          impulseA.Z.RawValue = (numerator.Z.RawValue << FP.FRACTIONAL_BITS) / denominator.RawValue;
        }

        // A body receives its share only when its inverse mass is nonzero; A's linear part is
        // subtracted and B's added, as with tImp.
        if (massInvA.RawValue != 0) {
          cst->ImpulsesA.Linear.X.RawValue -= impulseA.X.RawValue;
          cst->ImpulsesA.Linear.Y.RawValue -= impulseA.Y.RawValue;
          cst->ImpulsesA.Linear.Z.RawValue -= impulseA.Z.RawValue;

          cst->ImpulsesA.Angular.X.RawValue += accTorqueA.X.RawValue;
          cst->ImpulsesA.Angular.Y.RawValue += accTorqueA.Y.RawValue;
          cst->ImpulsesA.Angular.Z.RawValue += accTorqueA.Z.RawValue;
        }

        if (massInvB.RawValue != 0) {
          cst->ImpulsesB.Linear.X.RawValue += impulseA.X.RawValue;
          cst->ImpulsesB.Linear.Y.RawValue += impulseA.Y.RawValue;
          cst->ImpulsesB.Linear.Z.RawValue += impulseA.Z.RawValue;

          cst->ImpulsesB.Angular.X.RawValue += accTorqueB.X.RawValue;
          cst->ImpulsesB.Angular.Y.RawValue += accTorqueB.Y.RawValue;
          cst->ImpulsesB.Angular.Z.RawValue += accTorqueB.Z.RawValue;
        }
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    FP ComputeCurrentHingeRelAngle(HingeJoint3D* hingeJoint, FPQuaternion rotJoint, FPQuaternion rotConnectedAnchor) {
      // Relative rotation of the connected anchor against the joint rotation, then taken against
      // _relRotRefInv so the angle is measured from that reference.
      var relRot = rotConnectedAnchor * rotJoint.Inverted;
      var finalRotation = relRot * hingeJoint->_relRotRefInv;

      var quatAxis = new FPVector3(finalRotation.X, finalRotation.Y, finalRotation.Z);

      var s = quatAxis.Magnitude;
      var w = finalRotation.W;

      // The sign of the axis projection flips w so the angle's sign follows HingeAxisWorld.
      // Example: +90 degrees about the axis gives xyz of about 0.707 along it and w of 0.707, so
      // atan2 is pi/4 and the result is pi/2; -90 degrees gives a negative dot, atan2(0.707,
      // -0.707) = 3pi/4, so 3pi/2, which the check below maps to -pi/2.
      FP relAngle = 2 * FPMath.Atan2(s, Sign(FPVector3.Dot(quatAxis, HingeAxisWorld)) * w);

      // Make sure the hinge angle is always mapped into the range (-Pi, Pi]
      if (relAngle < -FP.Pi)
        relAngle += FP.PiTimes2;

      else if (relAngle > FP.Pi)
        relAngle -= FP.PiTimes2;

      return relAngle;
    }
  }
}
