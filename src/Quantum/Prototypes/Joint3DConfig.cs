/*
 * Single configuration for every 3D joint kind, chosen by JointType, and its converting
 * constructors take over the older per-kind configs. Materialization runs in two steps. First,
 * Materialize resolves the connected entity and builds the joint for the selected kind. Then
 * OnEntityPrototypeMaterializedJoint finishes spring stiffness and the hinge axis against the
 * joint entity's PhysicsBody3D. CreateJoint runs both steps in that order on a local joint, while
 * the context overload of Materialize covers only the first. Every kind, including an unhandled
 * one, ends with the configured enabled state and user tag.
 */
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics3D;
using System;
using System.Runtime.CompilerServices;

namespace Quantum.Prototypes {
  [Serializable]
  [Prototype(typeof(Joint3D))]
  public class Joint3DConfig : StructPrototype, IJointConfig3D {
    /// <summary>
    /// DrawIf numbers compare against JointType's underlying value. Fields shown for 1 are those
    /// the DistanceJoint case reads, 2 the SpringJoint case, and 3 the HingeJoint case.
    /// </summary>
    [InlineHelp, DrawIf("JointType", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true, Compare = CompareOperator.NotEqual)]
    public Boolean                 StartDisabled;
    [InlineHelp, DisplayName("Type")]
    public JointType3D             JointType;
    [InlineHelp, DrawIf("JointType", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true, Compare = CompareOperator.NotEqual)]
    public Int32                   UserTag;
    [InlineHelp, DrawIf("JointType", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true, Compare = CompareOperator.NotEqual)]
    public MapEntityId             ConnectedEntity;
    [InlineHelp, DrawIf("JointType", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true, Compare = CompareOperator.NotEqual)]
    public FPVector3               ConnectedAnchor;
    [InlineHelp, DrawIf("JointType", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true, Compare = CompareOperator.NotEqual)]
    public FPVector3               Anchor;
    [InlineHelp, DrawIf("JointType", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true, Compare = CompareOperator.NotEqual), DrawIf("JointType", 3L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true, Compare = CompareOperator.NotEqual)]
    public Boolean                 AutoConfigureDistance = true;
    [InlineHelp, DrawIf("JointType", 3L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FPVector3               Axis;
    [InlineHelp, DrawIf("JointType", 2L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP                      Frequency;
    [InlineHelp, DrawIf("JointType", 2L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP                      DampingRatio;
    /// <summary>
    /// Distance belongs to the spring case and, like MinDistance and MaxDistance, is read-only in
    /// the inspector while AutoConfigureDistance is true.
    /// </summary>
    [InlineHelp, DrawIf("JointType", 2L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DrawIf("AutoConfigureDistance", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public FP                      Distance;
    [InlineHelp, DrawIf("JointType", 1L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DrawIf("AutoConfigureDistance", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public FP                      MinDistance;
    [InlineHelp, DrawIf("JointType", 1L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DrawIf("AutoConfigureDistance", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public FP                      MaxDistance;
    /// <summary>
    /// Hinge-only settings; LowerAngle, UpperAngle and MotorSpeed are entered in degrees and
    /// converted to radians in Materialize.
    /// </summary>
    [InlineHelp, DrawIf("JointType", 3L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public Boolean                 UseAngleLimits;
    [InlineHelp, DrawIf("JointType", 3L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DrawIf("UseAngleLimits", 1L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP                      LowerAngle;
    [InlineHelp, DrawIf("JointType", 3L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DrawIf("UseAngleLimits", 1L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP                      UpperAngle;
    [InlineHelp, DrawIf("JointType", 3L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public Boolean                 UseMotor;
    [InlineHelp, DrawIf("JointType", 3L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DrawIf("UseMotor", 1L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP                      MotorSpeed;
    [InlineHelp, DrawIf("JointType", 3L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DrawIf("UseMotor", 1L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public NullableFP              MaxMotorTorque;

    /// <summary>
    /// Kept explicit so `new Joint3DConfig()` still works alongside the converting constructors,
    /// which chain to it; field initializers such as AutoConfigureDistance = true run either way.
    /// </summary>
    public Joint3DConfig() {
    }

    [Obsolete("DistanceJoint3DConfig is obsolete and will be removed in future versions.")]
    public Joint3DConfig(DistanceJoint3DConfig config) : this() {
      JointType             = JointType3D.DistanceJoint;
      StartDisabled         = config.StartDisabled;
      UserTag               = config.UserTag;
      ConnectedEntity       = config.ConnectedEntity;
      ConnectedAnchor       = config.ConnectedAnchor;
      Anchor                = config.Anchor;
      AutoConfigureDistance = config.AutoConfigureDistance;
      MinDistance           = config.MinDistance;
      MaxDistance           = config.MaxDistance;
    }

    [Obsolete("HingeJoint3DConfig is obsolete and will be removed in future versions.")]
    public Joint3DConfig(HingeJoint3DConfig config) : this() {
      JointType        = JointType3D.HingeJoint;
      StartDisabled    = config.StartDisabled;
      UserTag          = config.UserTag;
      ConnectedEntity  = config.ConnectedEntity;
      ConnectedAnchor  = config.ConnectedAnchor;
      Anchor           = config.Anchor;
      Axis             = config.Axis;
      UseAngleLimits   = config.UseAngleLimits;
      LowerAngle       = config.LowerAngle;
      UpperAngle       = config.UpperAngle;
      UseMotor         = config.UseMotor;
      MotorSpeed       = config.MotorSpeed;
      MaxMotorTorque   = config.MaxMotorTorque;
    }

    [Obsolete("SpringJoint3DConfig is obsolete and will be removed in future versions.")]
    public Joint3DConfig(SpringJoint3DConfig config) : this() {
      JointType             = JointType3D.SpringJoint;
      StartDisabled         = config.StartDisabled;
      UserTag               = config.UserTag;
      ConnectedEntity       = config.ConnectedEntity;
      ConnectedAnchor       = config.ConnectedAnchor;
      Anchor                = config.Anchor;
      Frequency             = config.Frequency;
      DampingRatio          = config.DampingRatio;
      AutoConfigureDistance = config.AutoConfigureDistance;
      Distance              = config.Distance;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref Joint3D joint, in PrototypeMaterializationContext context) {
      // Resolves the map entity id to an EntityRef; the joint entity itself comes from the
      // context.
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out EntityRef connectedAnchorEntityRef);
      Materialize(frame, ref joint, context.Entity, connectedAnchorEntityRef);
    }

    public unsafe void Materialize(FrameBase frame, ref Joint3D joint, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef) {
      switch (JointType) {
        case JointType3D.DistanceJoint:
          joint = DistanceJoint3D.CreateJoint(MinDistance, MaxDistance, connectedAnchorEntityRef, Anchor, ConnectedAnchor);
          break;
        case JointType3D.SpringJoint: {
            FP stiffness, damping;
            // Stiffness and damping come from the bodies only when the joint entity has a
            // PhysicsBody3D. Otherwise both start at zero, and OnEntityPrototypeMaterializedJoint
            // recomputes them when the entity has a body.
            if (frame.Unsafe.TryGetPointer(jointEntityRef, out PhysicsBody3D* jointBody)) {
              frame.Unsafe.TryGetPointer(connectedAnchorEntityRef, out PhysicsBody3D* connectedBody);
              SpringJoint3D.ComputeStiffness(Frequency, DampingRatio, jointBody, connectedBody, out stiffness, out damping);
            } else {
              stiffness = 0;
              damping = 0;
            }
            joint = SpringJoint3D.CreateJoint(stiffness, damping, Distance, connectedAnchorEntityRef, Anchor, ConnectedAnchor);
            break;
          }
        case JointType3D.HingeJoint: {
            // Same degree-to-radian conversion as the hinge config, e.g. UpperAngle 45 becomes
            // about 0.7854; limits and motor stay default(NullableFP) when their toggles are off.
            var minAngle = UseAngleLimits ? (NullableFP)(LowerAngle * FP.Deg2Rad) : default(NullableFP);
            var maxAngle = UseAngleLimits ? (NullableFP)(UpperAngle * FP.Deg2Rad) : default(NullableFP);
            var motor   = UseMotor ? (NullableFP)(MotorSpeed * FP.Deg2Rad) : default(NullableFP);
            joint = HingeJoint3D.CreateJoint(frame, jointEntityRef, Axis, minAngle, maxAngle, motor, UseMotor ? MaxMotorTorque : default(NullableFP), connectedAnchorEntityRef, Anchor, ConnectedAnchor);
          }
          break;
        // Any other JointType yields an empty Joint3D, which still receives the enabled state and
        // user tag below.
        default: joint = new Joint3D(); break;
      }
      // Placed after the switch because every case assigns a new joint, which would overwrite
      // these fields if they were set earlier.
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Obsolete("Use 'OnEntityPrototypeMaterializedJoint(FrameBase, EntityRef, Joint3D*)' overload.")]
    public unsafe void OnEntityPrototypeMaterializedJoint(FrameBase f, EntityRef entity, EntityPrototypeRef prototypeRef, Joint3D* joint) {
      OnEntityPrototypeMaterializedJoint(f, entity, joint);
    }

    /// <summary>
    /// Finishes setup that needs the joint's own entity. A spring has its stiffness recomputed from
    /// the entity's body and the connected entity stored in the joint. A hinge has its axis set
    /// against the entity. Distance joints and other types are left untouched.
    /// </summary>
    public unsafe void OnEntityPrototypeMaterializedJoint(FrameBase f, EntityRef entity, Joint3D* joint) {
      switch (JointType) {
        case JointType3D.SpringJoint: {
            // Without a PhysicsBody3D on the entity, the spring keeps the stiffness and damping
            // Materialize gave it, which may be zero.
            if (f.Unsafe.TryGetPointer(entity, out PhysicsBody3D* body)) {
              f.Unsafe.TryGetPointer(joint->ConnectedEntity, out PhysicsBody3D* connectedBody);
              joint->SpringJoint.SetStiffness(Frequency, DampingRatio, body, connectedBody);
            }
          }
          break;
        case JointType3D.HingeJoint: {
            joint->HingeJoint.SetAxis(f, entity, Axis, true);
          }
          break;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Obsolete("Use the overload that receives the reference of the joint and (optional) anchor entities.")]
    public Joint3D CreateJoint(FrameBase f) {
      // Unlike the older configs' CreateJoint(f), this passes default entity refs rather than an
      // empty context, and it also runs the post-materialization step.
      return CreateJoint(f, default(EntityRef), default(EntityRef));
    }

    public unsafe Joint3D CreateJoint(FrameBase f, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef = default) {
      var joint = default(Joint3D);
      Materialize(f, ref joint, jointEntityRef, connectedAnchorEntityRef);
      // Passes the local joint's address so the spring and hinge adjustments land in the value
      // returned below.
      OnEntityPrototypeMaterializedJoint(f, jointEntityRef, &joint);
      return joint;
    }
  }
}
