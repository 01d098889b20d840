/*
 * Turns joint settings into Physics2D Joint values. Joint2DConfig covers distance, spring and
 * hinge joints in one config and switches on JointType. Its constructors convert the three older
 * per-type configs, which build the same joints themselves. Materializing resolves the connected
 * map entity through the context, builds the joint with that type's factory, then writes Enabled
 * and UserTag. Spring stiffness depends on both physics bodies, so
 * OnEntityPrototypeMaterializedJoint computes it again once the entity is complete. CreateJoint
 * runs those two steps in that order.
 */
namespace Quantum.Prototypes {
  using Quantum.Core;
  using Photon.Deterministic;
  using Quantum.Physics2D;
  using System.Runtime.CompilerServices;
  using System;
  using static Quantum.CustomViewAttribute;
  
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.Physics2D.Joint))]
  public class Joint2DConfig : StructPrototype, Quantum.Physics2D.IJointConfig {
    
    [InlineHelpAttribute]
    [DrawIf("JointType", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, Compare = CompareOperator.NotEqual, Hide = true)]
    public bool StartDisabled;
    /// <summary>
    /// Selects the branch in Materialize. Any value other than the three handled types produces a
    /// default joint, though Enabled and UserTag are still written onto it.
    /// </summary>
    [InlineHelpAttribute]
    [DisplayName("Type")]
    public JointType JointType;
    [InlineHelpAttribute]
    [DrawIf("JointType", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, Compare = CompareOperator.NotEqual, Hide = true)]
    public int UserTag;
    [InlineHelpAttribute]
    [DrawIf("JointType", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, Compare = CompareOperator.NotEqual, Hide = true)]
    public MapEntityId ConnectedEntity;
    [InlineHelpAttribute]
    [DrawIf("JointType", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, Compare = CompareOperator.NotEqual, Hide = true)]
    public FPVector2 ConnectedAnchor;
    [InlineHelpAttribute]
    [DrawIf("JointType", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, Compare = CompareOperator.NotEqual, Hide = true)]
    public FPVector2 Anchor;
    
    // SpringJoint Paramter
    [InlineHelpAttribute]
    [DrawIf("JointType", (int)JointType.SpringJoint, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP Frequency;
    /// <summary>
    /// Only spring joints read Frequency and DampingRatio. They are converted into linear stiffness
    /// and damping in Materialize, and again in OnEntityPrototypeMaterializedJoint.
    /// </summary>
    [InlineHelpAttribute]
    [DrawIf("JointType", (int)JointType.SpringJoint, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP DampingRatio;

    // DistanceJointConfig
    [InlineHelpAttribute] // Shared with SpringJoint
    [DrawIf("JointType", (int)JointType.SpringJoint, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public FP Distance;
    /// <summary>
    /// MinDistance and MaxDistance are handed straight to DistanceJoint.CreateJoint with no
    /// conversion.
    /// </summary>
    [InlineHelpAttribute]
    [DrawIf("JointType", (int)JointType.DistanceJoint, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public FP MinDistance;
    [InlineHelpAttribute]
    [DrawIf("JointType", (int)JointType.DistanceJoint, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public FP MaxDistance;
    
    // HingeJointConfig
    [InlineHelpAttribute]
    [DrawIf("JointType", (int)JointType.HingeJoint, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public bool UseAngleLimits;
    /// <summary>
    /// Entered in degrees and converted with Deg2Rad before reaching the hinge, so 90 becomes about
    /// 1.5708. When UseAngleLimits is false, both limits are passed as null instead.
    /// </summary>
    [InlineHelpAttribute]
    [Unit(Units.Degrees)]
    [DrawIf("UseAngleLimits", 1, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    [DrawIf("JointType", (int)JointType.HingeJoint, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP LowerAngle;
    [InlineHelpAttribute]
    [Unit(Units.Degrees)]
    [DrawIf("UseAngleLimits", 1, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    [DrawIf("JointType", (int)JointType.HingeJoint, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP UpperAngle;
    /// <summary>
    /// Controls both MotorSpeed and MaxMotorTorque. When it is false, both reach the hinge as null.
    /// </summary>
    [InlineHelpAttribute]
    [DrawIf("JointType", (int)JointType.HingeJoint, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public bool UseMotor;
    /// <summary>
    /// Degrees, converted to radians the same way as the angle limits.
    /// </summary>
    [InlineHelpAttribute]
    [Unit(Units.Degrees)]
    [DrawIf("UseMotor", 1, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    [DrawIf("JointType", (int)JointType.HingeJoint, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP MotorSpeed;
    /// <summary>
    /// Passed without unit conversion. It is replaced by null when UseMotor is false, so a stored
    /// torque has no effect on a hinge without a motor.
    /// </summary>
    [InlineHelpAttribute]
    [DrawIf("UseMotor", 1, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    [DrawIf("JointType", (int)JointType.HingeJoint, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public NullableFP MaxMotorTorque;

    // Shared
    [InlineHelpAttribute]
    [DrawIf("JointType", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, Compare = CompareOperator.NotEqual, Hide = true)]
    [DrawIf("JointType", (int)JointType.HingeJoint, CompareOperator.Equal, DrawIfMode.ReadOnly, Compare = CompareOperator.NotEqual, Hide = true)]
    public bool AutoConfigureDistance = true;

    /// <summary>
    /// The converting constructors chain here before overwriting fields. Fields they don't set keep
    /// their defaults, so AutoConfigureDistance stays true after a hinge conversion.
    /// </summary>
    public Joint2DConfig() { }
    
    /// <summary>
    /// Entry point for entity materialization. The context supplies both the joint's own entity
    /// (context.Entity) and the lookup for ConnectedEntity.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref Quantum.Physics2D.Joint joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out var connectedAnchorEntityRef);
      Materialize(frame, ref joint, context.Entity, connectedAnchorEntityRef);
    }
    
    /// <summary>
    /// Each branch replaces the whole joint value with a new one from its factory. Shared settings
    /// are applied only afterwards.
    /// </summary>
    public unsafe void Materialize(FrameBase frame, ref Quantum.Physics2D.Joint joint, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef) {
      switch (JointType) {
        case JointType.DistanceJoint:
          // A distance joint needs no body data, so neither entity is inspected.
          joint = DistanceJoint.CreateJoint(MinDistance, MaxDistance, connectedAnchorEntityRef, Anchor, ConnectedAnchor);
          break;
        
        case JointType.SpringJoint:
          FP jointLinearStiffness;
          FP jointLinearDamping;
          // Stiffness is derived from the bodies, but only the joint entity's body is required.
          // The connected lookup's result is not checked, and ComputeStiffness receives the
          // connected pointer either way.
          if (frame.Unsafe.TryGetPointer<PhysicsBody2D>(jointEntityRef, out var selfPhysicsBody)) {
            frame.Unsafe.TryGetPointer<PhysicsBody2D>(connectedAnchorEntityRef, out var connectedPhysicsBody);
            SpringJoint.ComputeStiffness(Frequency, DampingRatio, selfPhysicsBody, connectedPhysicsBody, out jointLinearStiffness, out jointLinearDamping);
          } else {
            // With no body on the joint entity (for example when CreateJoint gets a default
            // EntityRef), stiffness and damping start at zero. OnEntityPrototypeMaterializedJoint
            // then leaves them as they are, because it needs the same body.
            jointLinearStiffness = 0;
            jointLinearDamping   = 0;
          }
          joint = SpringJoint.CreateJoint(jointLinearStiffness, jointLinearDamping, Distance, connectedAnchorEntityRef, Anchor, ConnectedAnchor);
          break;

        case JointType.HingeJoint:
          // Each optional hinge value becomes a NullableFP holding radians when its flag is set,
          // and null otherwise. For example, limits of -45 and 45 degrees reach the hinge as about
          // -0.7854 and 0.7854.
          var lowerAngle  = UseAngleLimits ? (NullableFP)(FPMath.Deg2Rad(LowerAngle)) : null;
          var upperAngle  = UseAngleLimits ? (NullableFP)(FPMath.Deg2Rad(UpperAngle)) : null;
          var motorSpeed  = UseMotor       ? (NullableFP)(FPMath.Deg2Rad(MotorSpeed)) : null;
          joint = HingeJoint.CreateJoint(lowerAngle, upperAngle, motorSpeed, UseMotor ? MaxMotorTorque : null, connectedAnchorEntityRef, Anchor, ConnectedAnchor);
          break;
        
        default:
          // The joint is reset to its default, and the lines after the switch still set Enabled
          // and UserTag on it.
          joint = default;
          break;
      }

      // Written after the switch because every branch overwrites the whole joint.
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Obsolete("Use 'OnEntityPrototypeMaterializedJoint(FrameBase, EntityRef, Joint*)' overload.")]
    public unsafe void OnEntityPrototypeMaterializedJoint(FrameBase f, EntityRef entity, EntityPrototypeRef prototypeRef, Quantum.Physics2D.Joint* joint) {
      OnEntityPrototypeMaterializedJoint(f, entity, joint);
    }
    
    /// <summary>
    /// Second pass, run once the entity is fully materialized so the body values are final. It
    /// touches only spring joints on an entity with a PhysicsBody2D. The connected entity is read
    /// from the joint itself, not from ConnectedEntity.
    /// </summary>
    public unsafe void OnEntityPrototypeMaterializedJoint(FrameBase f, EntityRef entity, Quantum.Physics2D.Joint* joint) {
      if (JointType == JointType.SpringJoint && f.Unsafe.TryGetPointer<PhysicsBody2D>(entity, out var physicsBody)) {
        // Don't make any assumption about the connectedEntity being valid
        f.Unsafe.TryGetPointer<PhysicsBody2D>(joint->ConnectedEntity, out var connectedPhysicsBody);

        // Re-compute material values after prototype has been fully materialized
        joint->SpringJoint.SetStiffness(Frequency, DampingRatio, physicsBody, connectedPhysicsBody);
      }
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Obsolete("Use the overload that receives the reference of the joint and (optional) anchor entities.")]
    public Quantum.Physics2D.Joint CreateJoint(FrameBase f) {
      // Both EntityRefs are default, so a spring joint finds no body and keeps zero stiffness and
      // damping.
      return CreateJoint(f, default, default);
    }
    
    /// <summary>
    /// Builds a joint outside entity materialization. It runs Materialize, then the spring pass on
    /// the local copy; taking its address needs unsafe. The caller receives a copy and must store
    /// it somewhere.
    /// </summary>
    public unsafe Quantum.Physics2D.Joint CreateJoint(FrameBase f, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef = default) {
      var joint = default(Quantum.Physics2D.Joint);
      Materialize(f, ref joint, jointEntityRef, connectedAnchorEntityRef);

      OnEntityPrototypeMaterializedJoint(f, jointEntityRef, &joint);
      return joint;
    }
    
    /// ---- Obsolete constructors below here ----
    
    [Obsolete("DistanceJointConfig is obsolete and will be removed in future versions.")]
    public Joint2DConfig(DistanceJointConfig config) : this() {
      // Copies the shared fields and the distance limits. The spring and hinge fields keep their
      // defaults.
      JointType            = JointType.DistanceJoint;
      StartDisabled        = config.StartDisabled;
      UserTag              = config.UserTag;
      ConnectedEntity      = config.ConnectedEntity;
      ConnectedAnchor      = config.ConnectedAnchor;
      Anchor               = config.Anchor;
      AutoConfigureDistance= config.AutoConfigureDistance;
      MinDistance          = config.MinDistance;
      MaxDistance          = config.MaxDistance;
    }
    
    [Obsolete("HingeJointConfig is obsolete and will be removed in future versions.")]
    public Joint2DConfig(HingeJointConfig config) : this() {
      // Angle and motor values are copied still in degrees, because Materialize does the radian
      // conversion.
      JointType         = JointType.HingeJoint;
      StartDisabled     = config.StartDisabled;
      UserTag           = config.UserTag;
      ConnectedEntity   = config.ConnectedEntity;
      ConnectedAnchor   = config.ConnectedAnchor;
      Anchor            = config.Anchor;
      UseAngleLimits    = config.UseAngleLimits;
      LowerAngle        = config.LowerAngle;
      UpperAngle        = config.UpperAngle;
      UseMotor          = config.UseMotor;
      MotorSpeed        = config.MotorSpeed;
      MaxMotorTorque    = config.MaxMotorTorque;
    }
    
    [Obsolete("SpringJointConfig is obsolete and will be removed in future versions.")]
    public Joint2DConfig(SpringJointConfig config) : this() {
      // Copies the spring settings including Distance. MinDistance and MaxDistance stay at zero.
      JointType             = JointType.SpringJoint;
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
  }
  
  /// <summary>
  /// Older config that builds only distance joints. Its Materialize mirrors the distance branch of
  /// Joint2DConfig.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.Physics2D.Joint))]
  [System.Obsolete("This type will be removed in future versions. Use a Joint2DConfig instead and pass in this config in its constructor.")]
  public class DistanceJointConfig : StructPrototype, Quantum.Physics2D.IJointConfig {
    [InlineHelpAttribute]
    public bool StartDisabled;
    [InlineHelpAttribute]
    public int UserTag;
    [InlineHelpAttribute]
    public MapEntityId ConnectedEntity;
    [InlineHelpAttribute]
    public FPVector2 ConnectedAnchor;
    [InlineHelpAttribute]
    public FPVector2 Anchor;
    /// <summary>
    /// Passed straight to DistanceJoint.CreateJoint together with MaxDistance.
    /// </summary>
    [InlineHelpAttribute]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public FP MinDistance;
    [InlineHelpAttribute]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public FP MaxDistance;
    [InlineHelpAttribute]
    public bool AutoConfigureDistance = true;
    
    /// <summary>
    /// Create a joint instance using this config.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref Quantum.Physics2D.Joint joint, in PrototypeMaterializationContext context) {
      // Resolves ConnectedEntity through the context and uses context.Entity as the joint entity.
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out var connectedAnchorEntityRef);
      Materialize(frame, ref joint, context.Entity, connectedAnchorEntityRef);
    }
    
    /// <summary>
    /// Create a joint instance using this config.
    /// </summary>
    public void Materialize(FrameBase frame, ref Quantum.Physics2D.Joint joint, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef) {
      // No body lookup happens here, so building a distance joint needs nothing from the frame.
      joint = DistanceJoint.CreateJoint(MinDistance, MaxDistance, connectedAnchorEntityRef, Anchor, ConnectedAnchor);
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }
    
    /// <summary>
    /// A default context is passed, so ConnectedEntity is resolved against an empty context and the
    /// joint entity is default.
    /// </summary>
    public Quantum.Physics2D.Joint CreateJoint(FrameBase f) {
      Quantum.Physics2D.Joint result = default;
      Materialize(f, ref result, default(PrototypeMaterializationContext));
      return result;
    }
    
    /// <summary>
    /// No second pass follows, since this config never produces a spring joint.
    /// </summary>
    public Quantum.Physics2D.Joint CreateJoint(FrameBase f, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef = default) {
      Quantum.Physics2D.Joint joint = default;
      Materialize(f, ref joint, jointEntityRef, connectedAnchorEntityRef);
      return joint;
    }
  }
  
  /// <summary>
  /// Older config that builds only hinge joints, with the same degree-to-radian handling as
  /// Joint2DConfig.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.Physics2D.Joint))]
  [System.Obsolete("This type will be removed in future versions. Use a Joint2DConfig instead and pass in this config in its constructor.")]
  public class HingeJointConfig : StructPrototype, Quantum.Physics2D.IJointConfig {
    [InlineHelpAttribute]
    public bool StartDisabled;
    [InlineHelpAttribute]
    public int UserTag;
    [InlineHelpAttribute]
    public MapEntityId ConnectedEntity;
    [InlineHelpAttribute]
    public FPVector2 ConnectedAnchor;
    [InlineHelpAttribute]
    public FPVector2 Anchor;
    [InlineHelpAttribute]
    public bool UseAngleLimits;
    [InlineHelpAttribute]
    [Unit(Units.Degrees)]
    [DrawIf("UseAngleLimits", 1, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public FP LowerAngle;
    [InlineHelpAttribute]
    [Unit(Units.Degrees)]
    [DrawIf("UseAngleLimits", 1, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public FP UpperAngle;
    [InlineHelpAttribute]
    public bool UseMotor;
    [InlineHelpAttribute]
    [Unit(Units.Degrees)]
    [DrawIf("UseMotor", 1, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public FP MotorSpeed;
    [InlineHelpAttribute]
    [DrawIf("UseMotor", 1, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public NullableFP MaxMotorTorque;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref Quantum.Physics2D.Joint joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out var connectedAnchorEntityRef);
      Materialize(frame, ref joint, context.Entity, connectedAnchorEntityRef);
    }
    
    /// <summary>
    /// Create a joint instance using this config.
    /// </summary>
    public void Materialize(FrameBase frame, ref Quantum.Physics2D.Joint joint, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef) {
      // Each value is null when its flag is off, and otherwise converted from degrees to radians.
      var lowerAngle    = UseAngleLimits ? (NullableFP)(FPMath.Deg2Rad(LowerAngle)) : null;
      var upperAngle    = UseAngleLimits ? (NullableFP)(FPMath.Deg2Rad(UpperAngle)) : null;
      var motorSpeed    = UseMotor       ? (NullableFP)(FPMath.Deg2Rad(MotorSpeed)) : null;
      joint             = HingeJoint.CreateJoint(lowerAngle, upperAngle, motorSpeed, UseMotor ? MaxMotorTorque : null,
                                                       connectedAnchorEntityRef, Anchor, ConnectedAnchor);
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }
    
    /// <summary>
    /// Materializes with a default context, so the connected entity comes from resolving
    /// ConnectedEntity in that empty context.
    /// </summary>
    public Quantum.Physics2D.Joint CreateJoint(FrameBase f) {
      Quantum.Physics2D.Joint result = default;
      Materialize(f, ref result, default(PrototypeMaterializationContext));
      return result;
    }
    
    public Quantum.Physics2D.Joint CreateJoint(FrameBase f, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef = default) {
      Quantum.Physics2D.Joint joint = default;
      Materialize(f, ref joint, jointEntityRef, connectedAnchorEntityRef);
      return joint;
    }
  }
}
