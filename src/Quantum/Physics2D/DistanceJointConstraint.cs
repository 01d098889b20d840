/*
 * Enforces a minimum and maximum distance between an anchor on body A and a connected anchor on B,
 * or a fixed world point when B has no transform. The velocity step projects the relative anchor
 * velocity onto Direction and acts only outside [LowerVelBounds, UpperVelBounds]. The position
 * step rebuilds the anchor separation from the transforms and compares its length with the joint's
 * _minDistance and _maxDistance. Neither step moves a body: each writes equal and opposite
 * impulses into the shared ConstraintData, or sets WasSolved and leaves the impulse fields
 * untouched.
 */
using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics2D {
  [StructLayout(LayoutKind.Explicit)]
  unsafe internal struct DistanceJointConstraint : IJointConstraint, IJointConstraintSolver<DistanceJointConstraint> {
    public const Int32 SIZE = 168;

    [FieldOffset(0)]   public JointConstraint JointConstraint;
    [FieldOffset(128)] public FP LowerVelBounds;
    [FieldOffset(136)] public FP UpperVelBounds;
    [FieldOffset(144)] public FP ActiveMassInverse;
    [FieldOffset(152)] public FPVector2 Direction;

    public void SolveVelocityConstraint(ConstraintData* cst, DistanceJointConstraint* distCst) {
      var entry = (Entry2D*)JointConstraint.EntryAdrA;
      var entryB = (Entry2D*)JointConstraint.EntryAdrB;

      var body = entry->Body;
      // A's anchor velocity is v + ω×Ra, with the 2D cross ω×r written as (-ω·r.Y, ω·r.X); it is
      // subtracted so deltaVelocity ends as B's anchor velocity minus A's.
      var deltaVelocity = -body->Velocity - new FPVector2(-body->AngularVelocity * JointConstraint.Ra.Y, body->AngularVelocity * JointConstraint.Ra.X);
      // Without a B body, the other side counts as a point at rest.
      if (entryB != null && entryB->Body != null) {
        var bodyB = entryB->Body;
        deltaVelocity += bodyB->Velocity + new FPVector2(-bodyB->AngularVelocity * JointConstraint.Rb.Y, bodyB->AngularVelocity * JointConstraint.Rb.X);
      }
      
      var dot = FPVector2.Dot(deltaVelocity, Direction);
      // Only the excess beyond the violated bound is corrected: with bounds [-1, 1] and dot = 3,
      // dot becomes 2; a dot inside the bounds returns early.
      if (dot > UpperVelBounds) {
        dot -= UpperVelBounds;
      } else if (dot < LowerVelBounds) {
        dot -= LowerVelBounds;
      } else {
        cst->WasSolved = true;
        return;
      }

      cst->WasSolved = false;

      // With excess 2 and ActiveMassInverse 0.5, velError is -1 and jiA is -Direction, pulling the
      // relative speed back toward the bound.
      var velError = -dot * ActiveMassInverse;
      var jiA = Direction * velError;

      // A receives the opposite of B's impulse, and each angular part is the torque lever ×
      // impulse.
      cst->ImpulsesA.Linear.X = -jiA.X;
      cst->ImpulsesA.Linear.Y = -jiA.Y;
      cst->ImpulsesA.Angular = FPVector2.Cross(JointConstraint.Ra, -jiA);

      cst->ImpulsesB.Linear = jiA;
      cst->ImpulsesB.Angular = FPVector2.Cross(JointConstraint.Rb, jiA);
    }

    public void SolvePositionConstraint(ConstraintData* cst, DistanceJointConstraint* distCst) {
      var joint = (Joint*)JointConstraint.JointAdr;
      var entryA = (Entry2D*)JointConstraint.EntryAdrA;
      var entryB = (Entry2D*)JointConstraint.EntryAdrB;
      var transformB = (Transform2D*)JointConstraint.TransformAdrB;

      // A's rotation comes from the sin/cos cached in its Narrow data, while B's is computed from
      // its transform below.
      var sinTheta = entryA->Narrow.RotSin;
      var cosTheta = entryA->Narrow.RotCos;
      var p = new FPVector2(joint->Anchor.X * cosTheta - joint->Anchor.Y * sinTheta, joint->Anchor.X * sinTheta + joint->Anchor.Y * cosTheta);

      // delta accumulates (B position + rb) − (A position + p), the vector from A's anchor to B's
      // anchor.
      var delta = -entryA->Transform2D->Position - p;
      var ra = p - entryA->RotatedCenterOfMass;

      FPVector2 rb;
      FP sinThetaB, cosThetaB;
      // With no transform for B, ConnectedAnchor is used as a world point and B's rotation as
      // identity, which also leaves the later bodyRot unrotated.
      if (transformB == null) {
        rb = joint->ConnectedAnchor;
        sinThetaB = 0;
        cosThetaB = 1;
      } else {
        FPMath.SinCosRaw(transformB->Rotation, out var sinRawB, out var cosRawB);
        sinThetaB = FP.FromRaw(sinRawB);
        cosThetaB = FP.FromRaw(cosRawB);
        rb = new FPVector2(joint->ConnectedAnchor.X * cosThetaB - joint->ConnectedAnchor.Y * sinThetaB, joint->ConnectedAnchor.X * sinThetaB + joint->ConnectedAnchor.Y * cosThetaB);
        delta += transformB->Position;
      }
      delta += rb;

      // Normalize turns delta into a unit direction and outputs its original length as C; a length
      // of 5 with _maxDistance 4 leaves C = 1 to correct.
      delta = FPVector2.Normalize(delta, out var C);
      if (C > joint->DistanceJoint._maxDistance) {
        C -= joint->DistanceJoint._maxDistance;
      } else if (C < joint->DistanceJoint._minDistance) {
        C -= joint->DistanceJoint._minDistance;
      } else {
        cst->WasSolved = true;
        return;
      }

      cst->WasSolved = false;

      var impulseA = -C * ActiveMassInverse;
      var Pn = delta * impulseA;

      cst->ImpulsesA.Linear = -Pn;
      cst->ImpulsesA.Angular = FPVector2.Cross(ra, -Pn);

      // B only gets an impulse when it is dynamic, and its lever arm is measured from its center
      // of mass rather than taken from rb.
      if (entryB != null && entryB->HasDynamicBody) {
        var body = entryB->Body;
        var bodyR = joint->ConnectedAnchor - body->CenterOfMass;
        var bodyRot = new FPVector2(bodyR.X * cosThetaB - bodyR.Y * sinThetaB, bodyR.X * sinThetaB + bodyR.Y * cosThetaB);
        cst->ImpulsesB.Linear = Pn;
        cst->ImpulsesB.Angular = FPVector2.Cross(bodyRot, Pn);
      }
    }
  }
}
