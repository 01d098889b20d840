/*
 * Turns inspector settings into a hinge-type Joint3D. The context overload resolves
 * ConnectedEntity to an EntityRef and delegates to the explicit overload. That overload converts
 * the angle settings and passes them, with the frame, joint entity, axis and anchors, to
 * HingeJoint3D.CreateJoint, then applies the start state and user tag. The CreateJoint overloads
 * wrap Materialize around a default joint.
 */
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics3D;
using System;
using System.Runtime.CompilerServices;

namespace Quantum.Prototypes {
  [Serializable]
  [Prototype(typeof(Joint3D))]
  [Obsolete("This type will be removed in future versions. Use a Joint3DConfig instead and pass in this config in its constructor.")]
  public class HingeJoint3DConfig : StructPrototype, IJointConfig3D {
    [InlineHelp]
    public Boolean                 StartDisabled;
    [InlineHelp]
    public Int32                   UserTag;
    [InlineHelp]
    public MapEntityId             ConnectedEntity;
    [InlineHelp]
    public FPVector3               ConnectedAnchor;
    [InlineHelp]
    public FPVector3               Anchor;
    [InlineHelp]
    public FPVector3               Axis;
    [InlineHelp]
    public Boolean                 UseAngleLimits;
    [InlineHelp, DrawIf("UseAngleLimits", 1L, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public FP                      LowerAngle;
    [InlineHelp, DrawIf("UseAngleLimits", 1L, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public FP                      UpperAngle;
    [InlineHelp]
    public Boolean                 UseMotor;
    [InlineHelp, DrawIf("UseMotor", 1L, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public FP                      MotorSpeed;
    [InlineHelp, DrawIf("UseMotor", 1L, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public NullableFP              MaxMotorTorque;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref Joint3D joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out EntityRef connectedAnchorEntityRef);
      Materialize(frame, ref joint, context.Entity, connectedAnchorEntityRef);
    }

    public void Materialize(FrameBase frame, ref Joint3D joint, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef) {
      // Inspector angles are in degrees and are converted to radians, e.g. LowerAngle 90 becomes
      // about 1.5708; with UseAngleLimits off both limits stay default(NullableFP).
      var minAngle = UseAngleLimits ? (NullableFP)(LowerAngle * FP.Deg2Rad) : default(NullableFP);
      var maxAngle = UseAngleLimits ? (NullableFP)(UpperAngle * FP.Deg2Rad) : default(NullableFP);
      // Motor speed gets the same degree-to-radian conversion. MaxMotorTorque is forwarded only
      // while UseMotor is on, so a torque left in the field otherwise has no effect.
      var motor = UseMotor ? (NullableFP)(MotorSpeed * FP.Deg2Rad) : default(NullableFP);
      joint = HingeJoint3D.CreateJoint(frame, jointEntityRef, Axis, minAngle, maxAngle, motor, UseMotor ? MaxMotorTorque : default(NullableFP), connectedAnchorEntityRef, Anchor, ConnectedAnchor);
      // Applied after creation, since CreateJoint replaces the whole joint.
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }

    public Joint3D CreateJoint(FrameBase f) {
      var joint = default(Joint3D);
      // This default binds to the context overload, giving an empty materialization context.
      Materialize(f, ref joint, default);
      return joint;
    }

    public Joint3D CreateJoint(FrameBase f, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef = default) {
      var joint = default(Joint3D);
      Materialize(f, ref joint, jointEntityRef, connectedAnchorEntityRef);
      return joint;
    }
  }
}
