/*
 * Turns serialized prototype data into runtime transform, collider, body, joint and
 * physics-callback components. Each component prototype follows the same path: AddToEntity starts
 * from a default component, the three-argument Materialize fills it from the public fields, and
 * Set attaches it to the entity. Materialize is therefore the one place where configuration values
 * are translated, for instance degrees to radians or shape configs to shapes. The two-argument
 * Materialize overloads just forward with a default context. Joint prototypes add a listener hook
 * that walks the joints stored on the entity, and callback prototypes register flags with the
 * physics engine instead of calling Set.
 */
using System;
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Prototypes {
  /// <summary>
  /// Prototype for <see cref="Transform2D"/>.
  /// </summary>
  [System.Serializable]
  [Prototype(typeof(Transform2D))]
  public class Transform2DPrototype : ComponentPrototype<Transform2D> {
    /// <summary>
    /// Editor-display metadata only; Materialize copies Position whatever the referenced
    /// AutoSetPosition member holds.
    /// </summary>
    [DrawIf("^AutoSetPosition", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FPVector2 Position;
    /// <summary>
    /// Stored in degrees for editing; Materialize converts it to radians.
    /// </summary>
    [Unit(Units.Degrees)]
    [DrawIf("^AutoSetRotation", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FP       Rotation;

    /// <summary>
    /// Returns true only when Set reports ComponentAdded; any other SetResult gives false even
    /// though Set was called.
    /// </summary>
    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var comp = default(Transform2D);
      Materialize(f, ref comp, in context);
      return f.Set(entity, comp) == SetResult.ComponentAdded;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref Transform2D component) {
      // Uses a default PrototypeMaterializationContext, for callers that have no context to pass.
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    public void Materialize(FrameBase frame, ref Transform2D result, in PrototypeMaterializationContext context) {
      result.Position = Position;
      // Fixed-point multiply with rounding. The raw product of two FP values carries 32 fractional
      // bits, so shifting right by 16 returns it to FP scale. Adding raw 0.5 (1 << 15) first makes
      // the shift round to nearest instead of truncating.
      result.Rotation.RawValue = ((Rotation.RawValue * FP.Deg2Rad.RawValue) + FP._0_50.RawValue) >> 16;
    }
  }
  /// <summary>
  /// Prototype for <see cref="Transform3D"/>.
  /// </summary>
  [System.Serializable]
  [Prototype(typeof(Transform3D))]
  public class Transform3DPrototype : ComponentPrototype<Transform3D> {
    [DrawIf("^AutoSetPosition", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FPVector3 Position;
    [Unit(Units.Degrees)]
    [DrawIf("^AutoSetRotation", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FPVector3 Rotation;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var comp = default(Transform3D);
      Materialize(f, ref comp, in context);
      return f.Set(entity, comp) == SetResult.ComponentAdded;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref Transform3D component) {
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    public void Materialize(FrameBase frame, ref Transform3D result, in PrototypeMaterializationContext context) {
      result.Position = Position;
      // Rotation is passed to FPQuaternion.Euler as entered, with no conversion here, unlike the
      // explicit degree-to-radian step in the 2D prototype.
      result.Rotation = FPQuaternion.Euler(Rotation);
    }
  }
  /// <summary>
  /// Prototype for <see cref="Transform2DVertical"/>.
  /// </summary>
  [System.Serializable]
  [Prototype(typeof(Transform2DVertical))]
  public class Transform2DVerticalPrototype : ComponentPrototype<Transform2DVertical> {
    [DrawIf("^AutoSetPosition", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FP Position;
    [DrawIf("^AutoSetHeight", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FP Height;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var comp = default(Transform2DVertical);
      Materialize(f, ref comp, in context);
      return f.Set(entity, comp) == SetResult.ComponentAdded;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref Transform2DVertical component) {
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    public void Materialize(FrameBase frame, ref Transform2DVertical result, in PrototypeMaterializationContext context) {
      result.Position = Position;
      result.Height = Height;
    }
  }
  /// <summary>
  /// Prototype for <see cref="PhysicsCollider2D"/>.
  /// </summary>
  [System.Serializable]
  [Prototype(typeof(PhysicsCollider2D))]
  public class PhysicsCollider2DPrototype : ComponentPrototype<PhysicsCollider2D> {
    /// <summary>
    /// Turned into a shape through CreateShape each time Materialize runs.
    /// </summary>
    public Shape2DConfig ShapeConfig;
    [Layer]
    [DrawIf("^LayerSource", 1, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public Int32 Layer;
    [DrawIf("^SourceCollider", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public Boolean IsTrigger;
    /// <summary>
    /// Resolved by id through FindAsset at materialization time.
    /// </summary>
    public Quantum.AssetRef<PhysicsMaterial> PhysicsMaterial;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var comp = default(PhysicsCollider2D);
      Materialize(f, ref comp, in context);
      return f.Set(entity, comp) == SetResult.ComponentAdded;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref PhysicsCollider2D component) {
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    public void Materialize(FrameBase frame, ref PhysicsCollider2D result, in PrototypeMaterializationContext context) {
      // The shape is created against the frame first, because Create below needs both the shape
      // and the resolved material.
      var shape = ShapeConfig.CreateShape(frame);
      var material = frame.FindAsset<PhysicsMaterial>(PhysicsMaterial.Id);
      // Overwrites the whole result, so any values the caller placed in it beforehand are
      // discarded.
      result = PhysicsCollider2D.Create(frame, shape, material, IsTrigger, Layer);
      // A persistent compound shape produced by CreateShape is released only after Create has run,
      // so Create still sees the compound's data. Moving this above Create would hand it a
      // released shape.
      if (shape.Type == Shape2DType.Compound && shape.Compound.IsPersistent)
        shape.Compound.FreePersistent(frame, true);
    }
  }
  /// <summary>
  /// Prototype for <see cref="PhysicsBody2D"/>.
  /// </summary>
  [System.Serializable]
  [Prototype(typeof(PhysicsBody2D))]
  public class PhysicsBody2DPrototype : ComponentPrototype<PhysicsBody2D> {
    /// <summary>
    /// Default flags; InertiaMode can strip some of them in Materialize.
    /// </summary>
    public QEnum8<PhysicsBody2D.ConfigFlags> Config = PhysicsBody2D.ConfigFlags.IsAllowedToSleep | PhysicsBody2D.ConfigFlags.ResetInertiaOnAdded | PhysicsBody2D.ConfigFlags.IsAwakenedByKinematics | PhysicsBody2D.ConfigFlags.ResetCenterOfMassOnAdded;
    public FP       Mass = 1;
    public FP       Drag = FP._0_50;
    public FP       AngularDrag = FP._0_50;
    public FPVector2 CenterOfMass = FPVector2.Zero;
    /// <summary>
    /// Nullable fields hold 1 by default; they are passed to InitBody unchanged.
    /// </summary>
    public NullableFP GravityScale = FP._1;
    public NullableFP InertiaScale = FP._1;
    public PhysicsBodyInertiaMode InertiaMode;
    [DrawIf("^InertiaMode", (int)PhysicsBodyInertiaMode.Explicit, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FP       ExplicitInertia = FP._1;
    [DrawIf("^InertiaMode", (int)PhysicsBodyInertiaMode.ParametricShape, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public Shape2DConfig ParametricInertiaShape = new Shape2DConfig { ShapeType = Shape2DType.Box, BoxExtents = FPVector2.One * FP._0_50 };

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var comp = default(PhysicsBody2D);
      Materialize(f, ref comp, in context);
      return f.Set(entity, comp) == SetResult.ComponentAdded;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref PhysicsBody2D component) {
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    /// <summary>
    /// Picks the inertia value from InertiaMode. Null in the default case, or a concrete value for
    /// ParametricShape and Explicit. It then passes everything to InitBody.
    /// </summary>
    public void Materialize(FrameBase frame, ref PhysicsBody2D result, in PrototypeMaterializationContext context) {
      NullableFP inertia;
      var flags = (PhysicsBody2D.ConfigFlags)Config;
      switch (InertiaMode) {
        case PhysicsBodyInertiaMode.ParametricShape:
          // The shape's inertia factor about CenterOfMass is scaled by Mass. For example, Mass 2
          // gives twice the factor the shape returns.
          inertia = Mass * ParametricInertiaShape.CreateShape(frame).CalculateInertiaFactor(frame, CenterOfMass);
          // Keeps only the listed flags, and ResetInertiaOnAdded is not among them, because an
          // inertia value is being supplied. With the default Config this leaves IsAllowedToSleep,
          // IsAwakenedByKinematics and ResetCenterOfMassOnAdded.
          flags &= PhysicsBody2D.ConfigFlags.IsKinematic | PhysicsBody2D.ConfigFlags.FreezeRotation | PhysicsBody2D.ConfigFlags.IsAllowedToSleep | PhysicsBody2D.ConfigFlags.IsAwakenedByForces | PhysicsBody2D.ConfigFlags.IsAwakenedByKinematics | PhysicsBody2D.ConfigFlags.ResetCenterOfMassOnAdded | PhysicsBody2D.ConfigFlags.UseContinuousCollisionDetection;
          break;
        case PhysicsBodyInertiaMode.Explicit:
          inertia = ExplicitInertia;
          // Same mask as the parametric case, so any flag not named here is cleared as well.
          flags &= PhysicsBody2D.ConfigFlags.IsKinematic | PhysicsBody2D.ConfigFlags.FreezeRotation | PhysicsBody2D.ConfigFlags.IsAllowedToSleep | PhysicsBody2D.ConfigFlags.IsAwakenedByForces | PhysicsBody2D.ConfigFlags.IsAwakenedByKinematics | PhysicsBody2D.ConfigFlags.ResetCenterOfMassOnAdded | PhysicsBody2D.ConfigFlags.UseContinuousCollisionDetection;
          break;
        default:
          // No inertia is supplied and the flags stay as configured, including ResetInertiaOnAdded
          // if set.
          inertia = null;
          break;
      }
      result.InitBody(Mass, Drag, AngularDrag, flags, CenterOfMass, GravityScale, InertiaScale, inertia);
    }
  }
  /// <summary>
  /// Prototype for <see cref="PhysicsCollider3D"/>.
  /// </summary>
  [System.Serializable]
  [Prototype(typeof(PhysicsCollider3D))]
  public class PhysicsCollider3DPrototype : ComponentPrototype<PhysicsCollider3D> {
    public Shape3DConfig ShapeConfig;
    [Layer]
    [DrawIf("^LayerSource", 1, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public Int32 Layer;
    [DrawIf("^SourceCollider", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public Boolean IsTrigger;
    public Quantum.AssetRef<PhysicsMaterial> PhysicsMaterial;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var comp = default(PhysicsCollider3D);
      Materialize(f, ref comp, in context);
      return f.Set(entity, comp) == SetResult.ComponentAdded;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref PhysicsCollider3D component) {
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    public void Materialize(FrameBase frame, ref PhysicsCollider3D result, in PrototypeMaterializationContext context) {
      var shape = ShapeConfig.CreateShape(frame);
      var material = frame.FindAsset<PhysicsMaterial>(PhysicsMaterial.Id);
      result = PhysicsCollider3D.Create(frame, shape, material, IsTrigger, Layer);
      if (shape.Type == Shape3DType.Compound && shape.Compound.IsPersistent)
        shape.Compound.FreePersistent(frame, true);
    }
  }
  /// <summary>
  /// Prototype for <see cref="PhysicsBody3D"/>.
  /// </summary>
  [System.Serializable]
  [Prototype(typeof(PhysicsBody3D))]
  public class PhysicsBody3DPrototype : ComponentPrototype<PhysicsBody3D> {
    public QEnum8<PhysicsBody3D.ConfigFlags> Config = PhysicsBody3D.ConfigFlags.IsAllowedToSleep | PhysicsBody3D.ConfigFlags.ResetInertiaOnAdded | PhysicsBody3D.ConfigFlags.IsAwakenedByKinematics | PhysicsBody3D.ConfigFlags.ResetCenterOfMassOnAdded;
    public FP       Mass = 1;
    public FP       Drag = FP._0_50;
    public FP       AngularDrag = FP._0_50;
    public FPVector3 CenterOfMass = FPVector3.Zero;
    public NullableFP GravityScale = FP._1;
    public NullableFP InertiaScale = FP._1;
    /// <summary>
    /// Passed to InitBody as a separate argument rather than folded into the config flags.
    /// </summary>
    public QEnum8<RotationFreezeFlags> RotationFreeze;
    public PhysicsBodyInertiaMode InertiaMode;
    [DrawIf("^InertiaMode", (int)PhysicsBodyInertiaMode.Explicit, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FPVector3 ExplicitInertiaTensor = FPVector3.One;
    [DrawIf("^InertiaMode", (int)PhysicsBodyInertiaMode.ParametricShape, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public Shape3DConfig ParametricInertiaShape = new Shape3DConfig { ShapeType = Shape3DType.Box, BoxExtents = FPVector3.One * FP._0_50 };

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var comp = default(PhysicsBody3D);
      Materialize(f, ref comp, in context);
      return f.Set(entity, comp) == SetResult.ComponentAdded;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref PhysicsBody3D component) {
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    /// <summary>
    /// Same three-way inertia choice as the 2D body, but with a per-axis tensor instead of a
    /// scalar.
    /// </summary>
    public void Materialize(FrameBase frame, ref PhysicsBody3D result, in PrototypeMaterializationContext context) {
      NullableFPVector3 inertiaTensor;
      var flags = (PhysicsBody3D.ConfigFlags)Config;
      switch (InertiaMode) {
        case PhysicsBodyInertiaMode.ParametricShape:
          // Mass scales each axis of the shape's tensor factor about CenterOfMass.
          inertiaTensor = Mass * ParametricInertiaShape.CreateShape(frame).CalculateInertiaTensorFactor(frame, CenterOfMass);
          // Unlike the 2D mask, only ResetInertiaOnAdded is cleared and every other configured
          // flag survives.
          flags &= ~PhysicsBody3D.ConfigFlags.ResetInertiaOnAdded;
          break;
        case PhysicsBodyInertiaMode.Explicit:
          inertiaTensor = ExplicitInertiaTensor;
          flags &= ~PhysicsBody3D.ConfigFlags.ResetInertiaOnAdded;
          break;
        default:
          inertiaTensor = null;
          break;
      }
      result.InitBody(Mass, Drag, AngularDrag, flags, RotationFreeze, CenterOfMass, GravityScale, InertiaScale, inertiaTensor);
    }
  }
  /// <summary>
  /// Prototype for <see cref="PhysicsJoints2D"/>.
  /// </summary>
  [System.Serializable]
  [Prototype(typeof(PhysicsJoints2D))]
  public class PhysicsJoints2DPrototype : ComponentPrototype<PhysicsJoints2D> , IEntityPrototypeMaterializedListener{
    /// <summary>
    /// Empty by default, so a prototype with no joints materializes without adding any.
    /// </summary>
    [DynamicCollection, FreeOnComponentRemoved]
    public Joint2DConfig[] JointConfigs = new Joint2DConfig[0];

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var comp = default(PhysicsJoints2D);
      Materialize(f, ref comp, in context);
      return f.Set(entity, comp) == SetResult.ComponentAdded;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref PhysicsJoints2D component) {
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    /// <summary>
    /// Adds one joint per config in array order; a null or empty array leaves result as passed in.
    /// </summary>
    public void Materialize(FrameBase frame, ref PhysicsJoints2D result, in PrototypeMaterializationContext context) {
      if (JointConfigs != null && JointConfigs.Length > 0) {
        for (Int32 i = 0; i < JointConfigs.Length; ++i) {
          // A fresh default joint for each config, so no fields carry over from the previous
          // iteration.
          var joint    = default(Quantum.Physics2D.Joint);
          var jointCfg = JointConfigs[i];

          jointCfg.Materialize(frame, ref joint, in context);

          result.AddJoint(frame, ref joint);
        }
      }
    }
    /// <summary>
    /// Pairs config i with the entity's joint i by position, assuming they were added in config
    /// order. The entity must carry PhysicsJoints2D, because the returned pointer is dereferenced
    /// directly.
    /// </summary>
    public unsafe void OnEntityPrototypeMaterialized(FrameBase f, EntityRef entity, EntityPrototypeRef prototypeRef) {
      if (JointConfigs != null && JointConfigs.Length > 0) {
        var prototypeJoints        = f.Unsafe.GetPointer<PhysicsJoints2D>(entity)->GetJoints(f, out var jointCount);
        // Bounded by both counts. For example, 3 configs and 2 stored joints visit only indices 0
        // and 1.
        for (Int32 i = 0; i < JointConfigs.Length && i < jointCount; ++i) {
          var joint    = prototypeJoints + i;
          var jointCfg = JointConfigs[i];
  
          jointCfg.OnEntityPrototypeMaterializedJoint(f, entity, joint);
        }
      }
    }
  }

  /// <summary>
  /// Prototype for <see cref="PhysicsJoints3D"/>.
  /// </summary>
  [System.Serializable]
  [Prototype(typeof(PhysicsJoints3D))]
  public class PhysicsJoints3DPrototype : ComponentPrototype<PhysicsJoints3D> , IEntityPrototypeMaterializedListener{
    [DynamicCollection, FreeOnComponentRemoved]
    public Joint3DConfig[] JointConfigs = new Joint3DConfig[0];

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var comp = default(PhysicsJoints3D);
      Materialize(f, ref comp, in context);
      return f.Set(entity, comp) == SetResult.ComponentAdded;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref PhysicsJoints3D component) {
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    /// <summary>
    /// Same per-config loop as the 2D joints, building Joint3D values instead.
    /// </summary>
    public void Materialize(FrameBase frame, ref PhysicsJoints3D result, in PrototypeMaterializationContext context) {
      if (JointConfigs != null && JointConfigs.Length > 0) {
        for (Int32 i = 0; i < JointConfigs.Length; ++i) {
          var joint    = default(Quantum.Physics3D.Joint3D);
          var jointCfg = JointConfigs[i];

          jointCfg.Materialize(frame, ref joint, in context);

          result.AddJoint(frame, ref joint);
        }
      }
    }
    /// <summary>
    /// Mirrors the 2D hook; the dual bound stops pointer arithmetic past jointCount.
    /// </summary>
    public unsafe void OnEntityPrototypeMaterialized(FrameBase f, EntityRef entity, EntityPrototypeRef prototypeRef) {
      if (JointConfigs != null && JointConfigs.Length > 0) {
        var prototypeJoints        = f.Unsafe.GetPointer<PhysicsJoints3D>(entity)->GetJoints(f, out var jointCount);
        for (Int32 i = 0; i < JointConfigs.Length && i < jointCount; ++i) {
          var joint    = prototypeJoints + i;
          var jointCfg = JointConfigs[i];
  
          jointCfg.OnEntityPrototypeMaterializedJoint(f, entity, joint);
        }
      }
    }
  }
  /// <summary>
  /// Prototype for <see cref="PhysicsCallbacks2D"/>.
  /// </summary>
  [System.Serializable]
  [Prototype(typeof(PhysicsCallbacks2D))]
  public class PhysicsCallbacks2DPrototype : ComponentPrototype<PhysicsCallbacks2D> {
    /// <summary>
    /// Handed to the physics engine as is; this prototype defines no Materialize.
    /// </summary>
    public QEnum32<Quantum.CallbackFlags> CallbackFlags;

    /// <summary>
    /// No component is set on the entity. The flags are registered with the 2D physics engine only
    /// when the frame has one, and the method reports true even when that step is skipped.
    /// </summary>
    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      if (f.Context.Physics2D != null) {
        f.Physics2D.SetCallbacks(entity, CallbackFlags);
      }
      return true;
    }
  }
  /// <summary>
  /// Prototype for <see cref="PhysicsCallbacks3D"/>.
  /// </summary>
  [System.Serializable]
  [Prototype(typeof(PhysicsCallbacks3D))]
  public class PhysicsCallbacks3DPrototype : ComponentPrototype<PhysicsCallbacks3D> {
    public QEnum32<Quantum.CallbackFlags> CallbackFlags;

    /// <summary>
    /// Same as the 2D version, gated on the frame's Physics3D context; it always returns true.
    /// </summary>
    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      if (f.Context.Physics3D != null) {
        f.Physics3D.SetCallbacks(entity, CallbackFlags);
      }
      return true;
    }
  }
}
