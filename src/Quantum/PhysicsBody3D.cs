/*
 * Holds the per-entity rigid-body state for deterministic 3D physics as an explicitly laid out
 * struct. Most scalars are stored as raw fixed-point integers with 16 fractional bits, and mass
 * and inertia are kept as precomputed inverses. Mass, MassInverse, InertiaScale and
 * SetInertiaTensor keep the inverse inertia tensor consistent by rescaling it whenever one of them
 * changes. The factory methods and InitBody set config, mass and scales; when the component is
 * added, the OnAdded hook can derive center of mass and then inertia from the entity's
 * PhysicsCollider3D. Force, torque, impulse and angular impulse accumulate through the Add
 * methods, which ignore kinematic bodies and can wake sleeping ones.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics3D;

namespace Quantum
{
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct PhysicsBody3D: IComponent
  {
    /// <summary>
    /// Must equal the byte span of the explicit layout: the full vectors start at byte 88, and four
    /// 24-byte FPVector3 fields end at 88 + 96 = 184.
    /// </summary>
    public const int SIZE                     = 184;
    /// <summary>
    /// Drag and angular drag are kept in a ushort with the lowest 6 raw bits dropped. That gives
    /// steps of 1/1024, and the largest stored value is 65535 &lt;&lt; 6 = 4194240 raw, just under
    /// 64.
    /// </summary>
    private const int DRAG_PRECISION          = 6;

    // This is 24
    private const int FirstVector3RawInt      = sizeof(int) * 2 + // Config, RotationFreeze, Status, padding, Drag, AngularDrag
                                                sizeof(int) * 4;  // SleepTime, MassInverse, GravityScale, InertiaScale

    /// <summary>
    /// The compact vectors take 64 bytes (four 12-byte FPVector3RawInt plus one 16-byte
    /// FPQuaternionRawInt), so the full-precision vectors start at 24 + 64 = 88.
    /// </summary>
    private const int FirstVector3            = FirstVector3RawInt + sizeof(int) * 4 * 4;

    /// <summary>
    /// The three flag and status bytes share the first word with the padding byte and the two
    /// packed drag values; every later offset and SIZE depend on these byte positions.
    /// </summary>
    [FieldOffset(0)] internal ConfigFlags                      Config;
    [FieldOffset(1)] public RotationFreezeFlags                RotationFreeze;
    [FieldOffset(2)] internal PhysicsCommon.PhysicsBodyStatus  Status;

    // 1 byte unused

    [FieldOffset(3)]  private byte                             _padding1;
    /// <summary>
    /// Packed drag, read and written through Drag and AngularDrag, which apply the 6-bit shift.
    /// </summary>
    [FieldOffset(4)]  private ushort                           _drag;
    [FieldOffset(6)]  private ushort                           _angularDrag;

    // Raw field accessors 
    [FieldOffset(8)]  internal int                             _sleepTimeRawInt;
    /// <summary>
    /// Stores 1/mass as a raw FP; Mass, the IsKinematic setter and ResetInertia treat 0 as infinite
    /// mass.
    /// </summary>
    [FieldOffset(12)] internal int                             _massInverseRawInt;
    /// <summary>
    /// Plain raw gravity multiplier; InitBody sets it to 1 unless a value is given.
    /// </summary>
    [FieldOffset(16)] internal int                             _gravityScaleRawInt;
    /// <summary>
    /// Raw InertiaScale. The stored inverse inertia tensor already has this scale folded in, so the
    /// scale and the tensor are changed together through InertiaScale or SetInertiaTensor.
    /// </summary>
    [FieldOffset(20)] internal int                             _inertiaScaleRawInt;

    // RawInt vectors 
    [FieldOffset(FirstVector3RawInt + 0)]  internal FPVector3RawInt   _inertiaTensorInverse;
    /// <summary>
    /// Center of mass in the body's local frame, zero by default; the at-position helpers rotate it
    /// into world space before building lever arms.
    /// </summary>
    [FieldOffset(FirstVector3RawInt + 12)] internal FPVector3RawInt   _centerOfMass;
    /// <summary>
    /// Accumulates angular impulse from AddLinearImpulse with a lever arm and from
    /// AddAngularImpulse, in raw ints; ClearTorque resets it.
    /// </summary>
    [FieldOffset(FirstVector3RawInt + 24)] internal FPVector3RawInt   _angularImpulse;
    [FieldOffset(FirstVector3RawInt + 36)] internal FPVector3RawInt   _lastPosition;
    /// <summary>
    /// InitBody sets this to identity; nothing else in this struct reads or writes it.
    /// </summary>
    [FieldOffset(FirstVector3RawInt + 48)] internal FPQuaternionRawInt _lastRotation;

    // Rest is vectors only
    [FieldOffset(FirstVector3 + 0)]  private FPVector3          _force;
    [FieldOffset(FirstVector3 + 24)]  private FPVector3         _torque;
    /// <summary>
    /// Velocity and AngularVelocity are public and written directly; linear impulses change
    /// Velocity immediately, while angular impulse only accumulates in _angularImpulse.
    /// </summary>
    [FieldOffset(FirstVector3 + 48)]  public FPVector3          Velocity;
    [FieldOffset(FirstVector3 + 72)] public FPVector3           AngularVelocity;

    /// <summary>
    /// Force and Torque are read-only views of the accumulators: AddForce and AddTorque add to
    /// them, ClearForce and ClearTorque reset them, and making the body kinematic zeroes both.
    /// </summary>
    public readonly FPVector3 Force {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _force;
    }

    public readonly FPVector3 Torque {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _torque;
    }

    /// <summary>
    /// Disabled means status None. Enabling always sets Active, so it also takes a sleeping body
    /// out of sleep, without resetting its sleep time.
    /// </summary>
    public bool Enabled {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => Status != PhysicsCommon.PhysicsBodyStatus.None;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Status = value ? PhysicsCommon.PhysicsBodyStatus.Active : PhysicsCommon.PhysicsBodyStatus.None;
    }

    /// <summary>
    /// The flag setters OR in or mask out one bit using literals that match ConfigFlags: 2 and 253
    /// here, 4 and 251 for IsAwakenedByKinematics, 64 and 191 for continuous collision detection.
    /// </summary>
    public bool AllowSleeping {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Config & ConfigFlags.IsAllowedToSleep) == ConfigFlags.IsAllowedToSleep;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Config = (ConfigFlags)(value?((byte)Config | 2):((byte)Config & 253));
    }

    public bool IsAwakenedByKinematics {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Config & ConfigFlags.IsAwakenedByKinematics) == ConfigFlags.IsAwakenedByKinematics;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Config = (ConfigFlags)(value ? ((byte)Config | 4) : ((byte)Config & 251));
    }

    /// <summary>
    /// True only for Asleep; a disabled body is neither sleeping nor enabled.
    /// </summary>
    public readonly bool IsSleeping {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => Status == PhysicsCommon.PhysicsBodyStatus.Asleep;
    }

    public bool UseContinuousCollisionDetection {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Config & ConfigFlags.UseContinuousCollisionDetection) == ConfigFlags.UseContinuousCollisionDetection;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Config = (ConfigFlags)(value ? ((byte)Config | 64) : ((byte)Config & 191));
    }

    /// <summary>
    /// Example: setting 0.5 (raw 32768) stores 512, which reads back as 32768; any bits below
    /// 1/1024 are lost to the right shift.
    /// </summary>
    public FP Drag
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => new FP { RawValue = _drag << DRAG_PRECISION };
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _drag = (ushort)( value.RawValue >> DRAG_PRECISION );
    }

    public FP AngularDrag
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => new FP { RawValue = _angularDrag << DRAG_PRECISION };
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _angularDrag = (ushort)( value.RawValue >> DRAG_PRECISION );
    }

    /// <summary>
    /// Mass based on 1/x formula to be able to reset it to 0 and make an object kinematic.
    /// To avoid division at runtime, internaly 1/mass is saved as a RawInt (int with scale specified by FP).
    /// </summary>
    public FP Mass
    {
      // Recovers the mass as 2^32 / raw inverse, which is the raw form of 1/x with 16 fractional
      // bits. For example, inverse raw 32768 (0.5) gives 131072 (2.0). A zero inverse reads as
      // mass 0.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => new FP { RawValue = _massInverseRawInt > 0 ? 0x100000000 / _massInverseRawInt : 0 };
      set
      {
        // A positive mass keeps the body dynamic. The inverse inertia is scaled by old mass / new
        // mass, so the inertia tensor grows in proportion to the mass.
        if (value.RawValue > 0)
        {
          // rescale mass inverse
          if (_massInverseRawInt > 0)
          {
            // ratio = 1 / (oldInverse × newMass). Example: old mass 2 (inverse raw 32768), new
            // mass 4 (raw 262144): the product is 2^33, >> 16 gives 131072 (2.0), ratio = 2^32 /
            // 131072 = 32768 (0.5), so each inverse inertia axis halves.
            var massInverseRatio = 0x100000000 / ((_massInverseRawInt * value.RawValue + FP._0_50.RawValue) >> 16);
            _inertiaTensorInverse.RawIntX = (int)((_inertiaTensorInverse.RawIntX * massInverseRatio + FP._0_50.RawValue) >> 16);
            _inertiaTensorInverse.RawIntY = (int)((_inertiaTensorInverse.RawIntY * massInverseRatio + FP._0_50.RawValue) >> 16);
            _inertiaTensorInverse.RawIntZ = (int)((_inertiaTensorInverse.RawIntZ * massInverseRatio + FP._0_50.RawValue) >> 16);
          }
          
          // Continuing the example, 2^32 / 262144 = 16384, or 0.25. This assignment comes after
          // the rescale because the ratio above reads the old inverse.
          _massInverseRawInt = (int)(0x100000000 / value.RawValue);
        }
        else
        {
          // Zero or negative mass turns the body kinematic: inverse mass and inverse inertia both
          // go to 0, and the IsKinematic setter also clears pending force and torque.
          _massInverseRawInt = 0;

          _inertiaTensorInverse = default;
          this.IsKinematic = true;
        }
      }
    }

    public FP MassInverse
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => FP.FromRaw(_massInverseRawInt);
      set
      {
        if (value.RawValue > 0)
        {
          // The ratio is new inverse / old inverse as a raw FP. For example, (16384 << 16) / 32768
          // = 32768 (0.5) when the inverse drops from 0.5 to 0.25, which halves the inverse
          // inertia just as the Mass setter does.
          if (_massInverseRawInt > 0)
          {
            // rescale real inertia tensors
            var massInverseRatio = (value.RawValue << FP.FRACTIONAL_BITS) / _massInverseRawInt;
            _inertiaTensorInverse.RawIntX = (int)((_inertiaTensorInverse.RawIntX * massInverseRatio + FP._0_50.RawValue) >> 16);
            _inertiaTensorInverse.RawIntY = (int)((_inertiaTensorInverse.RawIntY * massInverseRatio + FP._0_50.RawValue) >> 16);
            _inertiaTensorInverse.RawIntZ = (int)((_inertiaTensorInverse.RawIntZ * massInverseRatio + FP._0_50.RawValue) >> 16);
          }

          _massInverseRawInt = (int)value.RawValue;
        }
        else
        {
          // Same kinematic fallback as the Mass setter.
          _massInverseRawInt = 0;

          _inertiaTensorInverse = default;
          this.IsKinematic = true;
        }
      }
    }

    /// <summary>
    /// Stored as a plain raw int with no range check.
    /// </summary>
    public FP GravityScale
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => FP.FromRaw(_gravityScaleRawInt);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _gravityScaleRawInt = (int)value.RawValue;
    }
    
    public FP InertiaScale
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => FP.FromRaw(_inertiaScaleRawInt);
      
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set
      {
        // The old scale is read before it is overwritten, because the stored inverse tensor has it
        // folded in.
        var prevInertiaScale = this.InertiaScale;
        _inertiaScaleRawInt = (int)value.RawValue;

        // rescale inertia tensor
        if (value.RawValue > 0)
        {
          // Multiplying by the previous scale removes it, and dividing by the new one applies it:
          // prev 1, new 2 halves every inverse axis. On a freshly constructed body the previous
          // scale is 0, so this gives a zero inverse tensor until SetInertiaTensor or ResetInertia
          // fills it.
          var inertiaTensorInverseScaled = this.GetInertiaTensorInverse() * prevInertiaScale;
          this.SetInertiaTensorScaledInverse(inertiaTensorInverseScaled / value);
        }
        else
        {
          // A zero or negative scale clears the inverse tensor.
          this.SetInertiaTensorScaledInverse(default);
        }
      }
    }

    public FPVector3 CenterOfMass
    {
      // Converted between the full FPVector3 and the compact raw-int form on every read and write.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (FPVector3)_centerOfMass;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _centerOfMass = (FPVector3RawInt)value;
    }

    public bool IsKinematic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic;
      set
      {
        // Setting kinematic wakes a sleeping body and drops pending force and torque. Velocity,
        // mass and _angularImpulse are left as they are.
        if (value)
        {
          Config       |= ConfigFlags.IsKinematic;
          WakeUpInternal();
          _force    = default;
          _torque = default;
        }
        else if (_massInverseRawInt != 0)
        {
          // Clearing only takes effect while inverse mass is nonzero, so a zero-mass body stays
          // kinematic; give it a positive Mass first, then clear the flag.
          Config &= (ConfigFlags)0b1111_1110;
        }
      }
    }

    /// <summary>
    /// Returns the tensor with InertiaScale folded in, as 2^32 / x per axis; a zero inverse axis
    /// reads as 0 instead of dividing by zero.
    /// </summary>
    public FPVector3 GetInertiaTensor()
    {
      FPVector3 result = default;
      result.X.RawValue = _inertiaTensorInverse.RawIntX == 0 ? 0 : 0x100000000 / _inertiaTensorInverse.RawIntX;
      result.Y.RawValue = _inertiaTensorInverse.RawIntY == 0 ? 0 : 0x100000000 / _inertiaTensorInverse.RawIntY;
      result.Z.RawValue = _inertiaTensorInverse.RawIntZ == 0 ? 0 : 0x100000000 / _inertiaTensorInverse.RawIntZ;
      return result;
    }

    public FPVector3 GetInertiaTensorInverse()
    {
      return (FPVector3)_inertiaTensorInverse;
    }

    /// <summary>
    /// Takes the unscaled tensor. With resetInertiaScale the stored scale is replaced by that
    /// value; otherwise the current InertiaScale is used. Either way the stored inverse is 1 /
    /// (tensor × scale).
    /// </summary>
    public void SetInertiaTensor(FPVector3 inertiaTensor, NullableFP resetInertiaScale = default)
    {
      if (resetInertiaScale.HasValue)
      {
        // we are resetting the inertia scale as well
        inertiaTensor *= resetInertiaScale.Value;
        _inertiaScaleRawInt = (int)resetInertiaScale.Value.RawValue;
      }
      else
      {
        // scale inertia tensor by a specified scale and lock the scale
        inertiaTensor *= this.InertiaScale;
      }

      // Example: an axis of 2.0 (raw 131072) with scale 1 stores 2^32 / 131072 = 32768 (0.5); a
      // zero axis stores 0.
      _inertiaTensorInverse.RawIntX = (int)(inertiaTensor.X.RawValue == 0 ? 0 : 0x100000000 / inertiaTensor.X.RawValue);
      _inertiaTensorInverse.RawIntY = (int)(inertiaTensor.Y.RawValue == 0 ? 0 : 0x100000000 / inertiaTensor.Y.RawValue);
      _inertiaTensorInverse.RawIntZ = (int)(inertiaTensor.Z.RawValue == 0 ? 0 : 0x100000000 / inertiaTensor.Z.RawValue);
    }

    /// <summary>
    /// Writes an already scaled inverse directly; only the InertiaScale setter calls it, after
    /// doing the scaling.
    /// </summary>
    private void SetInertiaTensorScaledInverse(FPVector3 inertiaTensorInverse)
    {
      _inertiaTensorInverse = (FPVector3RawInt)inertiaTensorInverse;
    }

    /// <summary>
    /// A helper construct to initialize a dynamic physics body.
    /// </summary>
    public static PhysicsBody3D CreateDynamic(FP                   mass,
                                              FP                   drag,
                                              FP                   angularDrag,
                                              bool                 allowSleeping,
                                              bool                 awakenByKinematics = false,
                                              RotationFreezeFlags  flags              = RotationFreezeFlags.None,
                                              FPVector3?           centerOfMass       = null,
                                              NullableFP           gravityScale       = default)
    {
      // Always asks OnAdded to derive center of mass and inertia from the collider, so a
      // centerOfMass passed here is replaced by the collider centroid once OnAdded runs. Unlike
      // ConfigFlags.Default, this overload never sets IsAwakenedByForces, so forces and impulses
      // do not wake a sleeping body created here.
      var config = ConfigFlags.ResetInertiaOnAdded | ConfigFlags.ResetCenterOfMassOnAdded;
      if (allowSleeping)      config |= ConfigFlags.IsAllowedToSleep;
      if (awakenByKinematics) config |= ConfigFlags.IsAwakenedByKinematics;
      
      PhysicsBody3D body = new PhysicsBody3D();
      body.InitBody(mass, drag, angularDrag, config, flags, centerOfMass, gravityScale);
      return body;
    }

    /// <summary>
    /// A helper construct to initialize a dynamic physics body with the default setup flag method.
    /// </summary>
    public static PhysicsBody3D CreateDynamic(FP                  mass,
                                              FP                  drag         = default,
                                              FP                  angularDrag  = default,
                                              ConfigFlags         bodyConfig   = ConfigFlags.Default,
                                              RotationFreezeFlags flags        = RotationFreezeFlags.None,
                                              FPVector3?          centerOfMass = null,
                                              NullableFP          gravityScale = default)
    {
      // bodyConfig is passed through unchanged, so inertia and center of mass are reset on add
      // only if it carries those flags (Default does).
      PhysicsBody3D body = new PhysicsBody3D();
      body.InitBody(mass, drag, angularDrag, bodyConfig, flags, centerOfMass, gravityScale);
      return body;
    }

    /// <summary>
    /// A helper construct to initialize a kinematic physics body.
    /// </summary>
    public static PhysicsBody3D CreateKinematic()
    {
      var body = new PhysicsBody3D();
      // Mass 0 makes InitBody zero the inverse mass and keep IsKinematic. No reset flags are set,
      // so OnAdded leaves center of mass and inertia alone.
      body.InitBody(default, default, default, ConfigFlags.IsKinematic, default);
      return body;
    }


    /// <summary>
    ///   Use this method to configure physics body manually.
    ///   Depending on the mass, the final config can be different from the passed value.
    /// 
    ///   It does apply all changes at once.
    /// </summary>
    public void InitBody(FP                   bodyMass,
                              FP                   drag,
                              FP                   angularDrag,
                              ConfigFlags          bodyConfig,
                              RotationFreezeFlags  rotationFlags,
                              FPVector3?           centerOfMass  = default,
                              NullableFP           gravityScale  = default,
                              NullableFP           inertiaScale  = default,
                              NullableFPVector3    inertiaTensor = default)
    {
      // Config is assigned before the mass branch so that the kinematic flag added for a
      // non-positive mass is not overwritten. A kinematic flag passed in bodyConfig with a
      // positive mass is kept as well.
      this.Config = bodyConfig;

      // setup mass
      if (bodyMass.RawValue > 0)
      {
        _massInverseRawInt = (int)(0x100000000 / bodyMass.RawValue);
      }
      else
      {
        _massInverseRawInt = 0;
        // Through the setter, this also calls WakeUpInternal and clears force and torque.
        this.IsKinematic   = true;
      }

      // setup everything else
      this.Status = PhysicsCommon.PhysicsBodyStatus.Active;
      // Status has just been forced to Active, whatever it was before; the stored rotation starts
      // at identity.
      this._lastRotation = (FPQuaternionRawInt)FPQuaternion.Identity;
      // Goes through the property, so drag is rounded down to 1/1024 steps.
      this.Drag = drag;
      this.AngularDrag = angularDrag;
      this.RotationFreeze = rotationFlags;
      // A null center of mass means the local origin.
      this._centerOfMass = (FPVector3RawInt)(centerOfMass ?? default);

      // setup inertiaModifier
      this._gravityScaleRawInt = gravityScale.HasValue ? (int)gravityScale.Value.RawValue : (int)FP._1.RawValue;
      // Goes through the InertiaScale setter, which rescales any existing inverse tensor. It has
      // to run before SetInertiaTensor below, so that the explicit tensor is multiplied by the new
      // scale.
      this.InertiaScale = inertiaScale.HasValue ? inertiaScale.Value : FP._1;

      if (inertiaTensor.HasValue)
        this.SetInertiaTensor(inertiaTensor.Value);
    }

    /// <summary>
    /// Recalculate the inertiaTensor using the attached <see cref="PhysicsCollider3D.Shape"/> and the center of mass.
    /// 
    /// <para>
    /// If an entity is kinematic, there is no reason to recalculate an inertia tensor.
    /// It's being done automatically when you set mass to 0.
    /// </para>
    /// </summary>
    public void ResetInertia(FrameBase frame, EntityRef entity)
    {
      // A body with zero inverse mass gets a zero inverse tensor without a collider lookup.
      if (_massInverseRawInt == 0)
      {
        _inertiaTensorInverse = default;
        return;
      }

      // The entity must have a PhysicsCollider3D. The shape's factor is computed around the
      // current CenterOfMass, which is why OnAdded resets the center of mass first.
      var collider = frame.Unsafe.GetPointer<PhysicsCollider3D>(entity);
      var inertiaFactor = collider->Shape.CalculateInertiaTensorFactor(frame, this.CenterOfMass);

      // fix any factor that couldn't be set with center of mass and rebalance inertiaTensor to match existing mass
      inertiaFactor *= this.InertiaScale;

      // IMPORTANT!
      // Workaround for overflow. Private field should be used for importing the data,
      // but when this function is being called on the runtime it should be consistent with what user is getting:
      // user gets scaled inertia tensor, i.e. _inertiaScaleRawInt * InertiaTensorInverse
      long massInverse = (long)_massInverseRawInt << FP.FRACTIONAL_BITS; // No rounding needed here

      // Each axis gets (inverse mass << 16) / (factor × scale), that is 1 / (mass × factor ×
      // scale). Example: mass 2 (inverse raw 32768), factor 0.5 (raw 32768), scale 1: (32768 <<
      // 16) / 32768 = 65536, an inverse inertia of 1.0. A factor at or below 0 stores 0.
      _inertiaTensorInverse.RawIntX = (int)(inertiaFactor.X.RawValue <= 0 ? 0 : (massInverse / inertiaFactor.X.RawValue));
      _inertiaTensorInverse.RawIntY = (int)(inertiaFactor.Y.RawValue <= 0 ? 0 : (massInverse / inertiaFactor.Y.RawValue));
      _inertiaTensorInverse.RawIntZ = (int)(inertiaFactor.Z.RawValue <= 0 ? 0 : (massInverse / inertiaFactor.Z.RawValue));
    }

    /// <summary>
    /// Recalculate the center of mass using the attached <see cref="PhysicsCollider3D.Shape"/>
    /// </summary>
    public void ResetCenterOfMass(FrameBase f, EntityRef entity)
    {
      // Requires a PhysicsCollider3D on the entity and overwrites the local center of mass with
      // the shape's centroid.
      var collider = f.Unsafe.GetPointer<PhysicsCollider3D>(entity);
      this._centerOfMass = (FPVector3RawInt)collider->Shape.Centroid;
    }


    /// <summary>
    /// Add linear impulse to the physics body to change linear velocity quickly for one frame.
    /// </summary>
    public void AddLinearImpulse(FPVector3 amount, FPVector3? relativePoint = default)
    {
      // Kinematic bodies ignore impulses entirely, including the angular part.
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic)
        return;

      // Each velocity axis gains amount × inverse mass, rounded to nearest by adding half before
      // the shift. Example: with mass 2 (inverse 32768) and amount X of 4.0 (raw 262144), (2^33 +
      // 32768) >> 16 = 131072 is added, or 2.0.
      long n = _massInverseRawInt;
      Velocity.X.RawValue += (amount.X.RawValue * n + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      Velocity.Y.RawValue += (amount.Y.RawValue * n + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      Velocity.Z.RawValue += (amount.Z.RawValue * n + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      // The body wakes only with IsAwakenedByForces; otherwise the velocity still changes but the
      // status stays Asleep.
      if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces)
        WakeUpInternal();

      // relativePoint is a lever arm measured from the center of mass. The rounded cross product r
      // × amount is accumulated into _angularImpulse instead of being applied to AngularVelocity
      // here.
      if (relativePoint.HasValue)
      {
        FPVector3 r = relativePoint.Value;
        _angularImpulse.RawIntX += (int)(((r.Y.RawValue * amount.Z.RawValue + FP._0_50.RawValue) >> 16) -
                                       ((r.Z.RawValue * amount.Y.RawValue + FP._0_50.RawValue) >> 16));
        _angularImpulse.RawIntY += (int)(((r.Z.RawValue * amount.X.RawValue + FP._0_50.RawValue) >> 16) -
                                       ((r.X.RawValue * amount.Z.RawValue + FP._0_50.RawValue) >> 16));
        _angularImpulse.RawIntZ += (int)(((r.X.RawValue * amount.Y.RawValue + FP._0_50.RawValue) >> 16) -
                                       ((r.Y.RawValue * amount.X.RawValue + FP._0_50.RawValue) >> 16));
      }
    }

    /// <summary>
    /// Add linear impulse to the physics body to change linear velocity quickly for one frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddLinearImpulseAtPosition(FPVector3 impulse, FPVector3 position, Transform3D transform)
    {
      // The parameter copy lives for the whole call, so its address can be handed to the pointer
      // overload.
      AddLinearImpulseAtPosition(impulse, position, &transform);
    }

    /// <summary>
    /// Add linear impulse to the physics body to change linear velocity quickly for one frame.
    /// </summary>
    public void AddLinearImpulseAtPosition(FPVector3 impulse, FPVector3 position, Transform3D* transform)
    {
      // Checked here as well, so the offset computation is skipped for kinematic bodies.
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic)
        return;

      // Turns the world-space position into a lever arm from the world-space center of mass before
      // AddLinearImpulse uses it.
      ComputeCenterOfMassOffset(ref position, transform);
      AddLinearImpulse(impulse, position);
    }

    /// <summary>
    /// Computes position − transform.Position − R·centerOfMass in place, where R is the rotation
    /// matrix of transform.Rotation; the matrix formula assumes a unit quaternion.
    /// </summary>
    private void ComputeCenterOfMassOffset(ref FPVector3 position, Transform3D* transform)
    {
      position.X.RawValue -= transform->Position.X.RawValue;
      position.Y.RawValue -= transform->Position.Y.RawValue;
      position.Z.RawValue -= transform->Position.Z.RawValue;

      // With a zero center of mass, the lever arm is just the offset from the body position.
      if (_centerOfMass.RawIntX != 0 || _centerOfMass.RawIntY != 0 || _centerOfMass.RawIntZ != 0)
      {
        // PossitionCorrection = Rotation * Anchor(CenterOfMass)
        // Qauternion rotation identity is <0, 0, 0, 65536>
        FPQuaternion q = transform->Rotation;
        // An identity rotation leaves the local center of mass unchanged, so it is subtracted
        // directly.
        if (FPQuaternion.IsIdentity(q))
        {
          position.X.RawValue -= _centerOfMass.RawIntX;
          position.Y.RawValue -= _centerOfMass.RawIntY;
          position.Z.RawValue -= _centerOfMass.RawIntZ;
        }
        else
        {
          // xx, yy and zz are the doubled components, so products such as q.Y × yy give the 2y²
          // terms of the rotation matrix.
          long xx = q.X.RawValue << 1;
          long yy = q.Y.RawValue << 1;
          long zz = q.Z.RawValue << 1;

          // Each nonzero anchor component is multiplied by one column of the rotation matrix, the
          // same entries GetWorldInertiaTensorInverse builds. Zero components are skipped because
          // they add nothing.
          if (_centerOfMass.RawIntX != 0)
          {
            long anchorX = _centerOfMass.RawIntX;
            position.X.RawValue -= ((FP._1.RawValue - ((q.Y.RawValue * yy + FP._0_50.RawValue) >> 16) - ((q.Z.RawValue * zz + FP._0_50.RawValue) >> 16)) * anchorX + FP._0_50.RawValue) >> 16;
            position.Y.RawValue -= ((((q.X.RawValue * yy + FP._0_50.RawValue) >> 16) + ((q.W.RawValue * zz + FP._0_50.RawValue) >> 16)) * anchorX                   + FP._0_50.RawValue) >> 16;
            position.Z.RawValue -= ((((q.X.RawValue * zz + FP._0_50.RawValue) >> 16) - ((q.W.RawValue * yy + FP._0_50.RawValue) >> 16)) * anchorX                   + FP._0_50.RawValue) >> 16;
          }

          if (_centerOfMass.RawIntY != 0)
          {
            long anchorY = _centerOfMass.RawIntY;
            position.X.RawValue -= ((((q.X.RawValue * yy + FP._0_50.RawValue) >> 16) - ((q.W.RawValue * zz + FP._0_50.RawValue) >> 16)) * anchorY                   + FP._0_50.RawValue) >> 16;
            position.Y.RawValue -= ((FP._1.RawValue - ((q.X.RawValue * xx + FP._0_50.RawValue) >> 16) - ((q.Z.RawValue * zz + FP._0_50.RawValue) >> 16)) * anchorY + FP._0_50.RawValue) >> 16;
            position.Z.RawValue -= ((((q.Y.RawValue * zz + FP._0_50.RawValue) >> 16) + ((q.W.RawValue * xx + FP._0_50.RawValue) >> 16)) * anchorY                   + FP._0_50.RawValue) >> 16;
          }

          if (_centerOfMass.RawIntZ != 0)
          {
            long anchorZ = _centerOfMass.RawIntZ;

            position.X.RawValue -= ((((q.X.RawValue * zz + FP._0_50.RawValue) >> 16) + ((q.W.RawValue * yy + FP._0_50.RawValue) >> 16)) * anchorZ                   + FP._0_50.RawValue) >> 16;
            position.Y.RawValue -= ((((q.Y.RawValue * zz + FP._0_50.RawValue) >> 16) - ((q.W.RawValue * xx + FP._0_50.RawValue) >> 16)) * anchorZ                   + FP._0_50.RawValue) >> 16;
            position.Z.RawValue -= ((FP._1.RawValue - ((q.X.RawValue * xx + FP._0_50.RawValue) >> 16) - ((q.Y.RawValue * yy + FP._0_50.RawValue) >> 16)) * anchorZ + FP._0_50.RawValue) >> 16;
          }
        }
      }
    }

    /// <summary>
    /// Add angle impulse to the physics body to spin in quickly for one frame.
    /// </summary>
    public void AddAngularImpulse(FPVector3 amount)
    {
      // Like the other Add methods, this does nothing for kinematic bodies.
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic)
        return;

      if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces)
        WakeUpInternal();

      // Added as raw values straight to the accumulator; no inertia is applied here.
      _angularImpulse.RawIntX += (int)amount.X.RawValue;
      _angularImpulse.RawIntY += (int)amount.Y.RawValue;
      _angularImpulse.RawIntZ += (int)amount.Z.RawValue;
    }


    /// <summary>
    /// Clears only the linear force; torque and angular impulse remain until ClearTorque.
    /// </summary>
    public void ClearForce() => _force = default;

    /// <summary>
    /// Add force to the physics body to accelerate gradually over time.
    /// </summary>
    public void AddForce(FPVector3 amount, FPVector3? relativePoint = default)
    {
      // Force is accumulated per axis with no mass applied. Torque from relativePoint uses the
      // same rounded r × amount as AddLinearImpulse.
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic)
        return;

      _force.X.RawValue += amount.X.RawValue;
      _force.Y.RawValue += amount.Y.RawValue;
      _force.Z.RawValue += amount.Z.RawValue;
      if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces)
        WakeUpInternal();

      if (relativePoint.HasValue)
      {
        FPVector3 r = relativePoint.Value;
        _torque.X.RawValue += ((r.Y.RawValue * amount.Z.RawValue + FP._0_50.RawValue) >> 16) - ((r.Z.RawValue * amount.Y.RawValue + FP._0_50.RawValue) >> 16);
        _torque.Y.RawValue += ((r.Z.RawValue * amount.X.RawValue + FP._0_50.RawValue) >> 16) - ((r.X.RawValue * amount.Z.RawValue + FP._0_50.RawValue) >> 16);
        _torque.Z.RawValue += ((r.X.RawValue * amount.Y.RawValue + FP._0_50.RawValue) >> 16) - ((r.Y.RawValue * amount.X.RawValue + FP._0_50.RawValue) >> 16);
      }
    }

    /// <summary>
    /// Add linear force to the physics body to accelerate gradually over time.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddForceAtPosition(FPVector3 force, FPVector3 position, Transform3D transform)
    {
      // Same address-of-parameter pattern as AddLinearImpulseAtPosition.
      AddForceAtPosition(force, position, &transform);
    }

    /// <summary>
    /// Add linear force to the physics body to accelerate gradually over time.
    /// </summary>
    public void AddForceAtPosition(FPVector3 force, FPVector3 position, Transform3D* transform)
    {
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic)
        return;

      // Converts the position to a lever arm from the world center of mass, so AddForce also adds
      // the resulting torque.
      ComputeCenterOfMassOffset(ref position, transform);
      AddForce(force, position);
    }

    /// <summary>
    /// Resets both the torque and the angular impulse accumulators, so it also drops the angular
    /// part of off-center linear impulses.
    /// </summary>
    public void ClearTorque()
    {
      _angularImpulse = default;
      _torque = default;
    }

    /// <summary>
    /// Add torque amount to the physics body to accelerate angle gradually over time.
    /// </summary>
    public void AddTorque(FPVector3 amount)
    {
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic)
        return;

      // Wakes the body before accumulating when IsAwakenedByForces is set; the order does not
      // affect the stored torque.
      if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces)
        WakeUpInternal();

      _torque.X.RawValue += amount.X.RawValue;
      _torque.Y.RawValue += amount.Y.RawValue;
      _torque.Z.RawValue += amount.Z.RawValue;
    }

    /// <summary>
    /// point is in world space. The lever arm subtracts the body position and the rotated center of
    /// mass, and the result is Velocity plus AngularVelocity × r.
    /// </summary>
    public FPVector3 GetPointVelocity(FPVector3 point, Transform3D* bodyTransform)
    {
      FPVector3 r = (point - bodyTransform->Position);
      if (this.CenterOfMass.X != default || this.CenterOfMass.Y != default || this.CenterOfMass.Z != default)
      {
        // PossitionCorrection = Rotation * Anchor
        point = bodyTransform->Rotation * this.CenterOfMass;
        // point is reused here to hold the world-space center-of-mass offset.
        r -= point;
      }

      return this.Velocity + FPVector3.Cross(this.AngularVelocity, r);
    }

    /// <summary>
    /// point is given in the body's local frame; it is made relative to the center of mass and
    /// rotated before the cross product. Example: identity rotation, zero center of mass, angular
    /// velocity (0,0,1) and point (1,0,0) add (0,1,0) to Velocity.
    /// </summary>
    public FPVector3 GetRelativePointVelocity(FPVector3 point, Transform3D* bodyTransform)
    {
      point = bodyTransform->Rotation * (point - this.CenterOfMass);
      return this.Velocity + FPVector3.Cross(this.AngularVelocity, point);
    }

    /// <summary>
    /// Form a matrix from a quaternion
    /// </summary>
    internal void GetWorldInertiaTensorInverse(FPQuaternion q, out FPMatrix3x3 m)
    {
      // Produces R · diag(inverse inertia) · Rᵀ, the inverse inertia in world axes for rotation q;
      // the identity rotation reduces it to the diagonal of _inertiaTensorInverse. xx, yy and zz
      // are doubled components, so each twoAb term is 2ab.
      long xx           = q.X.RawValue << 1;
      long yy           = q.Y.RawValue << 1;
      long zz           = q.Z.RawValue << 1;

      long twoXx        = ( q.X.RawValue * xx + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;
      long twoYy        = ( q.Y.RawValue * yy + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;
      long twoZz        = ( q.Z.RawValue * zz + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;

      long twoXy        = ( q.X.RawValue * yy + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;
      long twoXz        = ( q.X.RawValue * zz + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;
      long twoYz        = ( q.Y.RawValue * zz + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;

      long twoWx        = ( q.W.RawValue * xx + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;
      long twoWy        = ( q.W.RawValue * yy + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;
      long twoWz        = ( q.W.RawValue * zz + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;

      FPMatrix3x3 rot;
      // Mrc is row r, column c; these are the standard rotation matrix entries for a unit
      // quaternion.
      rot.M00.RawValue = FP._1.RawValue - twoYy - twoZz;
      rot.M10.RawValue = twoXy + twoWz;
      rot.M20.RawValue = twoXz - twoWy;

      rot.M01.RawValue = twoXy - twoWz;
      rot.M11.RawValue = FP._1.RawValue - twoXx - twoZz;
      rot.M21.RawValue = twoYz + twoWx;

      rot.M02.RawValue = twoXz + twoWy;
      rot.M12.RawValue = twoYz - twoWx;
      rot.M22.RawValue = FP._1.RawValue - twoXx - twoYy;

      // inertiaTensor * rotTranspose
      FPMatrix3x3 localXR;
      // localXR.Mrc is the inverse inertia on axis c times rot.Mrc, which is diag · Rᵀ stored
      // transposed.
      localXR.M00.RawValue = (_inertiaTensorInverse.RawIntX * rot.M00.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      localXR.M10.RawValue = (_inertiaTensorInverse.RawIntX * rot.M10.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      localXR.M20.RawValue = (_inertiaTensorInverse.RawIntX * rot.M20.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;

      localXR.M01.RawValue = (_inertiaTensorInverse.RawIntY * rot.M01.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      localXR.M11.RawValue = (_inertiaTensorInverse.RawIntY * rot.M11.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      localXR.M21.RawValue = (_inertiaTensorInverse.RawIntY * rot.M21.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;

      localXR.M02.RawValue = (_inertiaTensorInverse.RawIntZ * rot.M02.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      localXR.M12.RawValue = (_inertiaTensorInverse.RawIntZ * rot.M12.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      localXR.M22.RawValue = (_inertiaTensorInverse.RawIntZ * rot.M22.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;

      // rot * inertiaTensor * rotTranspose
      m.M00.RawValue = ((rot.M00.RawValue * localXR.M00.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M01.RawValue * localXR.M01.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M02.RawValue * localXR.M02.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS);
      // Each m entry is the sum over k of rot.Mik × inverse inertia k × rot.Mjk, so the result is
      // symmetric. Each product is rounded to nearest separately.
      m.M01.RawValue = ((rot.M00.RawValue * localXR.M10.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M01.RawValue * localXR.M11.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M02.RawValue * localXR.M12.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS);
      m.M02.RawValue = ((rot.M00.RawValue * localXR.M20.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M01.RawValue * localXR.M21.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M02.RawValue * localXR.M22.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS);

      m.M10.RawValue = ((rot.M10.RawValue * localXR.M00.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M11.RawValue * localXR.M01.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M12.RawValue * localXR.M02.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS);
      m.M11.RawValue = ((rot.M10.RawValue * localXR.M10.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M11.RawValue * localXR.M11.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M12.RawValue * localXR.M12.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS);
      m.M12.RawValue = ((rot.M10.RawValue * localXR.M20.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M11.RawValue * localXR.M21.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M12.RawValue * localXR.M22.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS);

      m.M20.RawValue = ((rot.M20.RawValue * localXR.M00.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M21.RawValue * localXR.M01.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M22.RawValue * localXR.M02.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS);
      m.M21.RawValue = ((rot.M20.RawValue * localXR.M10.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M21.RawValue * localXR.M11.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M22.RawValue * localXR.M12.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS);
      m.M22.RawValue = ((rot.M20.RawValue * localXR.M20.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M21.RawValue * localXR.M21.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) + ((rot.M22.RawValue * localXR.M22.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void WakeUpInternal()
    {
      // Only Asleep bodies change: they become Active and the sleep timer resets. Disabled (None)
      // bodies stay disabled.
      if (Status == PhysicsCommon.PhysicsBodyStatus.Asleep)
      {
        Status = PhysicsCommon.PhysicsBodyStatus.Active;
        _sleepTimeRawInt = 0;
      }
    }

    public void WakeUp()
    {
      // Resets the timer even for a body that is already Active, which WakeUpInternal does not do.
      _sleepTimeRawInt = 0;
      WakeUpInternal();
    }

    public void Sleep()
    {
      // Only an Active body can be put to sleep; disabled bodies stay None.
      if (Status == PhysicsCommon.PhysicsBodyStatus.Active)
        Status = PhysicsCommon.PhysicsBodyStatus.Asleep;
    }

    [Flags]
    public enum ConfigFlags : byte
    {
      /// <summary>
      /// Default = 2 + 8 + 16 + 32 = 58: not kinematic, not woken by kinematics, and no continuous
      /// collision detection.
      /// </summary>
      Default                   = IsAllowedToSleep | ResetInertiaOnAdded | ResetCenterOfMassOnAdded | IsAwakenedByForces,
      IsKinematic               = 1 << 0,
      IsAllowedToSleep          = 1 << 1,
      /// <summary>
      /// Bit 5 is listed out of order; the flag setters above rely on these exact bit values.
      /// </summary>
      IsAwakenedByForces        = 1 << 5,
      IsAwakenedByKinematics    = 1 << 2,

      ResetInertiaOnAdded       = 1 << 3,
      ResetCenterOfMassOnAdded  = 1 << 4,

      UseContinuousCollisionDetection = 1<<6
    }

    #region Hooks

    internal static unsafe void OnAdded(FrameBase f, EntityRef entity, void* component)
    {
      PhysicsBody3D* body = (PhysicsBody3D*)component;

      // The center of mass is reset first because ResetInertia computes the inertia factor around
      // CenterOfMass.
      if ((body->Config & ConfigFlags.ResetCenterOfMassOnAdded) == ConfigFlags.ResetCenterOfMassOnAdded)
        body->ResetCenterOfMass(f, entity);

      if ((body->Config & ConfigFlags.ResetInertiaOnAdded) == ConfigFlags.ResetInertiaOnAdded)
        body->ResetInertia(f, entity);
    }

    internal static unsafe void OnRemoved(FrameBase f, EntityRef entity, void* component)
    {
    }

    #endregion
  }
}
