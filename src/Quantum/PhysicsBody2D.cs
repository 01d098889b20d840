/*
 * Defines the 2D rigid-body component: a fixed-layout struct holding its config bits, sleep
 * status, mass, inertia, drag, velocities, and the force and torque accumulators. Mass, inertia
 * and other values are kept as inverses or as narrowed raw integers, and property setters rescale
 * the dependent values when one of them changes. The factory methods and InitBody set the initial
 * state. OnAdded then derives the center of mass and inertia from the entity's PhysicsCollider2D,
 * in that order. Impulse methods change velocities at once, while force and torque methods only
 * add to accumulators. The at-position variants first turn a world point into an offset from the
 * rotated center of mass.
 */
using Photon.Deterministic;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quantum
{
    [StructLayout(LayoutKind.Explicit)]
    public unsafe partial struct PhysicsBody2D : IComponent
    {
        /// <summary>
        /// One bit per option, packed into a byte; all eight bits 0 through 7 are taken, so another
        /// option would need a wider underlying type.
        /// </summary>
        [Flags]
        public enum ConfigFlags : byte
        {
            /// <summary>
            /// The two Reset...OnAdded bits are read only by OnAdded, which recomputes the center
            /// of mass and inertia from the collider when the component is added.
            /// </summary>
            Default = IsAllowedToSleep | IsAwakenedByForces | ResetInertiaOnAdded | ResetCenterOfMassOnAdded,
            IsKinematic = 1 << 0,
            FreezeRotation = 1 << 1,
            IsAllowedToSleep = 1 << 2,
            IsAwakenedByForces = 1 << 6,
            IsAwakenedByKinematics = 1 << 3,
            ResetInertiaOnAdded = 1 << 4,
            ResetCenterOfMassOnAdded = 1 << 5,
            UseContinuousCollisionDetection = 1 << 7,
        }

        /// <summary>
        /// Fixed byte size for the component; any change to the explicit offsets below has to be
        /// checked against it.
        /// </summary>
        public const int SIZE = 120;
        private const int DRAG_PRECISION = 10;

        [FieldOffset(0)]
        internal ConfigFlags Config;

        [FieldOffset(sizeof(ConfigFlags))]
        internal PhysicsCommon.PhysicsBodyStatus Status;

        [FieldOffset(sizeof(ConfigFlags) + sizeof(PhysicsCommon.PhysicsBodyStatus))]
        private short _padding;

        /// <summary>
        /// Drag is kept as a ushort holding the FP raw value shifted right by 6, so it loses the
        /// six lowest raw bits and only covers raw values 0 to 65535 &lt;&lt; 6.
        /// </summary>
        [FieldOffset(sizeof(ConfigFlags) + sizeof(PhysicsCommon.PhysicsBodyStatus) + sizeof(short))]
        private ushort _drag;

        [FieldOffset(sizeof(ConfigFlags) + sizeof(PhysicsCommon.PhysicsBodyStatus) + sizeof(short) + sizeof(ushort))]
        private ushort _angularDrag;

        // FP START
        private const int OFFSET_START_INT   = sizeof(ConfigFlags) + sizeof(PhysicsCommon.PhysicsBodyStatus) + sizeof(short) + sizeof(ushort) + sizeof(ushort);
        /// <summary>
        /// FP fields start after the four 32-bit raw integers, which take 16 bytes.
        /// </summary>
        private const int OFFSET_START_FP = sizeof(int) * 4 + OFFSET_START_INT;

        /// <summary>
        /// These four ints hold FP raw values narrowed to 32 bits, so stored values must fit the
        /// int range; each accessor widens them back with FP.FromRaw.
        /// </summary>
        [FieldOffset(OFFSET_START_INT)]
        internal int _sleepTimeRawInt;
        
        [FieldOffset(OFFSET_START_INT + sizeof(int))]
        internal int _massInverseRawInt;
        
        [FieldOffset(OFFSET_START_INT + sizeof(int) * 2)]
        internal int _gravityScaleRawInt;
        
        [FieldOffset(OFFSET_START_INT + sizeof(int) * 3)]
        internal int _inertiaScaleRawInt;
        
        /// <summary>
        /// Zero is used for kinematic or massless bodies, and then angular impulses add no angular
        /// velocity.
        /// </summary>
        [FieldOffset(OFFSET_START_FP + FP.SIZE * 0)]
        internal FP InertiaInverse;
        
        [FieldOffset(OFFSET_START_FP + FP.SIZE * 1)]
        public FP AngularVelocity;
        
        [FieldOffset(OFFSET_START_FP + FP.SIZE * 2)]
        private FP _torque;
        
        [FieldOffset(OFFSET_START_FP + FP.SIZE * 3)]
        internal FP LastRotation;
        // FP END
        
        // FPVector2 START
        private const int FIRST_FPVECTOR2_OFFSET = OFFSET_START_FP + FP.SIZE * 4;
        
        [FieldOffset(FIRST_FPVECTOR2_OFFSET + FPVector2.SIZE * 0)]
        public FPVector2 Velocity;
        
        [FieldOffset(FIRST_FPVECTOR2_OFFSET + FPVector2.SIZE * 1)]
        private FPVector2 _force;
        
        [FieldOffset(FIRST_FPVECTOR2_OFFSET + FPVector2.SIZE * 2)]
        internal FPVector2 LastPosition;
        
        /// <summary>
        /// Offset of the center of mass in body space; the at-position and point-velocity methods
        /// rotate it by the transform's rotation before using it.
        /// </summary>
        [FieldOffset(FIRST_FPVECTOR2_OFFSET + FPVector2.SIZE * 3)]
        public FPVector2 CenterOfMass;
        // FPVector2 END

        public readonly FPVector2 Force
        {
            // Force and Torque are read-only views of accumulators that, in this struct, change
            // only through the Add and Clear methods and are zeroed when IsKinematic is set to
            // true.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _force;
        }

        public readonly FP Torque
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _torque;
        }

        /// <summary>
        /// Any status other than None counts as enabled, so a sleeping body is still enabled.
        /// </summary>
        public bool Enabled
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => Status != PhysicsCommon.PhysicsBodyStatus.None;
            
            // Setting true forces Active even on a sleeping body, but unlike WakeUp it leaves the
            // sleep timer untouched.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Status = value ? PhysicsCommon.PhysicsBodyStatus.Active : PhysicsCommon.PhysicsBodyStatus.None;
        }
        
        public bool AllowSleeping
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => (Config & ConfigFlags.IsAllowedToSleep) == ConfigFlags.IsAllowedToSleep;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Config = value ? Config | ConfigFlags.IsAllowedToSleep : Config & ~ConfigFlags.IsAllowedToSleep;
        }
        
        public bool IsAwakenedByKinematics
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => (Config & ConfigFlags.IsAwakenedByKinematics) == ConfigFlags.IsAwakenedByKinematics;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Config = value ? Config | ConfigFlags.IsAwakenedByKinematics : Config & ~ConfigFlags.IsAwakenedByKinematics;
        }

        public readonly bool IsSleeping
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => Status == PhysicsCommon.PhysicsBodyStatus.Asleep;
        }

        /// <summary>
        /// Example: drag 0.5 has raw 32768, which is stored as 32768 &gt;&gt; 6 = 512 and read back
        /// as 512 &lt;&lt; 6 = 32768.
        /// </summary>
        public FP Drag
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => FP.FromRaw((long)_drag << 6);

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _drag = (ushort)(value.RawValue >> 6);
        }
        
        public FP AngularDrag
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => FP.FromRaw((long)_angularDrag << 6);
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _angularDrag = (ushort)(value.RawValue >> 6);
        }

        public bool FreezeRotation
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => (Config & ConfigFlags.FreezeRotation) == ConfigFlags.FreezeRotation;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Config = value ? Config | ConfigFlags.FreezeRotation : Config & ~ConfigFlags.FreezeRotation;
        }
        
        public bool UseContinuousCollisionDetection
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => (Config & ConfigFlags.UseContinuousCollisionDetection) == ConfigFlags.UseContinuousCollisionDetection;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Config = value ? Config | ConfigFlags.UseContinuousCollisionDetection : Config & ~ConfigFlags.UseContinuousCollisionDetection;
        }
        
        public FP Mass
        {
            readonly get
            {
                FP result = default;
                // Derived from the stored inverse: with raw values scaled by 65536, (65536 << 16)
                // / 32768 gives raw 131072, so an inverse of 0.5 reads as mass 2. A zero inverse
                // reads as mass 0.
                if (_massInverseRawInt > 0)
                    result.RawValue = (FP._1.RawValue << 16) / _massInverseRawInt;
                return result;
            }
            set
            {
                if (value.RawValue > 0)
                {
                    // Inertia is rescaled in proportion to mass, and this must run before the
                    // inverse is overwritten because it needs the old value. Example: old inverse
                    // 0.5 (mass 2) and new mass 4 give a ratio of 2.0, so InertiaInverse is
                    // halved.
                    if (_massInverseRawInt > 0)
                        InertiaInverse.RawValue = (InertiaInverse.RawValue << 16) / ((_massInverseRawInt * value.RawValue + 32768L) >> 16);
                    _massInverseRawInt = (int)((FP._1.RawValue << 16) / value.RawValue);
                }
                else
                {
                    // A non-positive mass makes the body kinematic; the IsKinematic setter also
                    // wakes it and clears force and torque.
                    _massInverseRawInt = 0;
                    InertiaInverse.RawValue = 0;
                    IsKinematic    = true;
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
                    // Scales InertiaInverse by new inverse over old inverse before storing; e.g.
                    // 32768 down to 16384 halves it.
                    if (_massInverseRawInt > 0)
                        InertiaInverse.RawValue = (InertiaInverse.RawValue * value.RawValue + 32768L) / _massInverseRawInt;
                    _massInverseRawInt = (int)value.RawValue;
                }
                else
                {
                    _massInverseRawInt = 0;
                    InertiaInverse.RawValue = 0;
                    IsKinematic    = true;
                }
            }
        }

        /// <summary>
        /// Stored narrowed to int raw; InitBody defaults it to 1 when no value is given.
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
                // InertiaInverse already includes the old scale, so the base inertia is recovered
                // by multiplying by the old scale and then dividing by the new one. Example:
                // moving the scale from 1 to 2 halves InertiaInverse. If the scale was ever zero,
                // the inverse stays zero here until SetInertia or ResetInertia computes it again.
                var oldScale = this.InertiaScale;  // Need old scale before changing it.
                _inertiaScaleRawInt = (int)value.RawValue;
                if (value.RawValue > 0)
                {
                    var inertia = GetInertiaInverse() * oldScale;
                    InertiaInverse = inertia / value;
                } 
                else
                    InertiaInverse = default;
            }
        }

        /// <summary>
        /// Only the setter has side effects; the getter just tests the flag bit.
        /// </summary>
        public bool IsKinematic
        {
            readonly get => (Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic;
            set
            {
                if (value)
                {
                    // Setting kinematic wakes a sleeping body and drops any accumulated force and
                    // torque.
                    Config |= ConfigFlags.IsKinematic;
                    WakeUpInternal();
                    _force = default;
                    _torque = default;
                }
                else
                {
                    // A body with zero inverse mass cannot leave kinematic mode, so Mass or
                    // MassInverse must be given a positive value first.
                    if (_massInverseRawInt != 0)
                    {
                        // The mask lists every flag except IsKinematic, so this clears that bit
                        // alone.
                        Config &= ConfigFlags.FreezeRotation | ConfigFlags.IsAllowedToSleep | ConfigFlags.IsAwakenedByForces | 
                                  ConfigFlags.IsAwakenedByKinematics | ConfigFlags.ResetInertiaOnAdded | ConfigFlags.ResetCenterOfMassOnAdded | 
                                  ConfigFlags.UseContinuousCollisionDetection;
                    }
                }
            }
        }
        
        /// <summary>
        /// Inverts the stored inverse with the same (1 &lt;&lt; 16) / x pattern as Mass; a zero
        /// inverse reads back as inertia 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly FP GetInertia() => InertiaInverse.RawValue != 0
                                           ? FP.FromRaw((FP._1.RawValue << 16) / InertiaInverse.RawValue)
                                           : default;
        
        public readonly FP GetInertiaInverse() => InertiaInverse;
        
        /// <summary>
        /// The stored inverse is one over inertia times scale. Passing resetInertiaScale replaces
        /// the stored scale directly, without the rescaling that the InertiaScale setter does.
        /// Inertia times scale must be nonzero, because the long division below throws on a zero
        /// divisor.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetInertia(FP inertia, NullableFP resetInertiaScale = new NullableFP())
        {
            if (resetInertiaScale.HasValue)
            {
                inertia *= resetInertiaScale.Value;
                _inertiaScaleRawInt = (int)resetInertiaScale.Value.RawValue;
            }
            else
                inertia *= InertiaScale;

            InertiaInverse.RawValue = (FP._1.RawValue << 16) / inertia.RawValue;
        }

        /// <summary>
        /// Unlike ConfigFlags.Default, this overload never sets IsAwakenedByForces, so forces and
        /// impulses do not wake a sleeping body built with it.
        /// </summary>
        public unsafe static PhysicsBody2D CreateDynamic(FP mass, FP drag, FP angularDrag, bool allowSleeping, bool awakenByKinematics = false, bool freezeRotation = false, FPVector2? centerOfMass = null, NullableFP gravityScale = new NullableFP())
        {
            var config = ConfigFlags.ResetInertiaOnAdded | ConfigFlags.ResetCenterOfMassOnAdded;
            if (allowSleeping)    config |= ConfigFlags.IsAllowedToSleep;
            if (awakenByKinematics) config |= ConfigFlags.IsAwakenedByKinematics;
            if (freezeRotation) config |= ConfigFlags.FreezeRotation;

            var body = new PhysicsBody2D();
            body.InitBody(mass, drag, angularDrag, config, centerOfMass, gravityScale);

            return body;
        }

        /// <summary>
        /// Takes the config as a whole; when omitted it is ConfigFlags.Default, including the flags
        /// that reset inertia and center of mass on add.
        /// </summary>
        public unsafe static PhysicsBody2D CreateDynamic(FP mass,      FP        drag         = default, FP        angularDrag = default,
                                                         ConfigFlags   bodyConfig   = ConfigFlags.Default, FPVector2? centerOfMass = null, 
                                                         NullableFP gravityScale = new NullableFP())
        {
            var body = new PhysicsBody2D();
            body.InitBody(mass, drag, angularDrag, bodyConfig, centerOfMass, gravityScale);

            return body;
        }

        /// <summary>
        /// Passing mass 0 leaves the inverse mass and inertia at zero. Because only IsKinematic is
        /// set, OnAdded recomputes nothing.
        /// </summary>
        public unsafe static PhysicsBody2D CreateKinematic()
        {
            var body = new PhysicsBody2D();
            body.InitBody(default, default, default, ConfigFlags.IsKinematic);

            return body;
        }

        /// <summary>
        /// Fields that are not assigned here, such as Velocity, AngularVelocity, force, torque and
        /// LastPosition, keep their current values, which are zero only on a freshly created
        /// struct.
        /// </summary>
        public void InitBody(FP bodyMass, FP drag, FP angularDrag, ConfigFlags bodyConfig, FPVector2? centerOfMass = null, NullableFP gravityScale = new NullableFP(),
                             NullableFP inertiaScale = new NullableFP(), NullableFP inertia = new NullableFP())
        {
            // Config is replaced first so that the IsKinematic setter below can add its bit to the
            // new flags.
            Config = bodyConfig;

            if (bodyMass.RawValue > 0)
            {
                _massInverseRawInt = (int)((FP._1.RawValue << 16) / bodyMass.RawValue);
            }
            else
            {
                _massInverseRawInt = 0;
                IsKinematic    = true;
            }

            // Status becomes Active unconditionally, so re-initialising a sleeping or disabled
            // body wakes or enables it.
            Status = PhysicsCommon.PhysicsBodyStatus.Active;

            Drag = drag;
            AngularDrag = angularDrag;

            LastRotation = 0;
            _sleepTimeRawInt = 0;
            CenterOfMass = centerOfMass.GetValueOrDefault();
            _gravityScaleRawInt = gravityScale.HasValue ? (int)gravityScale.Value.RawValue : (int)FP._1.RawValue;
            // This goes through the InertiaScale setter; on a fresh struct InertiaInverse is still
            // zero, so the inverse stays zero unless inertia is passed or OnAdded resets it.
            InertiaScale = inertiaScale.HasValue ? inertiaScale.Value : FP._1;
            if (inertia.HasValue)
                SetInertia(inertia.Value);
        }

        /// <summary>
        /// Uses CenterOfMass, so OnAdded resets the center of mass before calling this.
        /// </summary>
        public unsafe void ResetInertia(Quantum.Core.FrameBase frame, EntityRef entity)
        {
            // Massless bodies get zero inverse inertia and never touch the collider.
            if (_massInverseRawInt == 0)
            {
                InertiaInverse.RawValue = 0;
                return;
            }

            // Expects the entity to also have a PhysicsCollider2D component.
            var collider = frame.Unsafe.GetPointer<PhysicsCollider2D>(entity);

            // Inertia is the mass times the shape's inertia factor about the center of mass, times
            // the inertia scale; a non-positive result stores zero instead of dividing.
            FP inertia = this.Mass * collider->Shape.CalculateInertiaFactor(frame, CenterOfMass);
            inertia *= InertiaScale;
            InertiaInverse.RawValue = inertia.RawValue > 0
                                      ? (FP._1.RawValue << 16) / inertia.RawValue
                                      : 0;
        }
        
        public unsafe void ResetCenterOfMass(Quantum.Core.FrameBase f, EntityRef entity)
        {
            var collider = f.Unsafe.GetPointer<PhysicsCollider2D>(entity);
            CenterOfMass = collider->Shape.Centroid;
        }

        /// <summary>
        /// relativePoint is the offset from the center of mass; the at-position variant computes it
        /// from a world point.
        /// </summary>
        public void AddLinearImpulse(FPVector2 amount, FPVector2? relativePoint = null)
        {
            // has no effect for kinematic objects
            if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic)
                return;

            // Velocity change is the impulse times inverse mass, rounded. Example: impulse 2 on
            // mass 2 (inverse 0.5) adds 1.0.
            Velocity.X.RawValue += (amount.X.RawValue * _massInverseRawInt + 32768L) >> 16;
            Velocity.Y.RawValue += (amount.Y.RawValue * _massInverseRawInt + 32768L) >> 16;
            
            // The wake check comes before the rotation check, so even a call without a point wakes
            // the body.
            if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces)
                WakeUpInternal();

            // Frozen rotation still lets the linear part through; only the angular change is
            // skipped.
            if (relativePoint == null || (Config & ConfigFlags.FreezeRotation) == ConfigFlags.FreezeRotation)
                return;

            // Cross product of relative point with linear impulse yields a positive quantity if the impulse
            // is counter-clockwise wrt the relative point on a right-handed coordinate system.
            // Visually, if positive x is right, positive y is up and the origin of model space is at the bottom-left corner of
            // the screen, objects will rotate counter-clockwise if positive angular velocity *visually* looks clockwise when
            // rotating about the origin.
            
            var relative = relativePoint.Value;
            
            // 2D cross product r.x*J.y - r.y*J.x; e.g. r = (1,0) and J = (0,2) give 2, which with
            // inverse inertia 0.5 adds 1.0 angular velocity.
            var angularDelta = ((relative.X.RawValue * amount.Y.RawValue + 32768L) >> 16) 
                               - ((relative.Y.RawValue * amount.X.RawValue + 32768L) >> 16);
            
            AngularVelocity.RawValue += (InertiaInverse.RawValue * angularDelta + 32768L) >> 16;
        }

        /// <summary>
        /// Passes the address of its own parameter copy, so the pointer is valid only for this
        /// call.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void AddLinearImpulseAtPosition(FPVector2 impulse, FPVector2 position, Transform2D transform) => 
            AddLinearImpulseAtPosition(impulse, position, &transform);

        public unsafe void AddLinearImpulseAtPosition(FPVector2 impulse, FPVector2 position, Transform2D* transform)
        {
            // has no effect for kinematic objects
            if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic)
                return;

            // Turns the world point into an offset from the body position, then subtracts the
            // center of mass rotated into world orientation.
            FPVector2 bodyPos = transform->Position;

            position.X.RawValue -= bodyPos.X.RawValue;
            position.Y.RawValue -= bodyPos.Y.RawValue;

            // move position to com relative
            if (CenterOfMass.X.RawValue != 0 || CenterOfMass.Y.RawValue != 0)
            {
                FP bodyRotation = transform->Rotation;
                if (bodyRotation.RawValue != 0)
                {
                    // sin and cos come out as raw fixed-point values, so they go into the same
                    // rounded raw multiply as other FP values. Example: body at (5,5), center of
                    // mass (1,0), rotation 90 degrees: the rotated center is (0,1), and world
                    // point (5,7) becomes offset (0,1).
                    FPMath.SinCosRaw(bodyRotation, out var sin, out var cos);

                    position.X.RawValue -= (((CenterOfMass.X.RawValue * cos + 32768L) >> 16) - ((CenterOfMass.Y.RawValue * sin + 32768L) >> 16));
                    position.Y.RawValue -= (((CenterOfMass.X.RawValue * sin + 32768L) >> 16) + ((CenterOfMass.Y.RawValue * cos + 32768L) >> 16));
                }
                else
                {
                    // At zero rotation the center of mass is already in world orientation, so the
                    // trigonometry is skipped.
                    position.X.RawValue -= CenterOfMass.X.RawValue;
                    position.Y.RawValue -= CenterOfMass.Y.RawValue;
                }
            }

            AddLinearImpulse(impulse, position);
        }

        /// <summary>
        /// Unlike AddLinearImpulse, frozen rotation makes this return before any wake-up.
        /// </summary>
        public void AddAngularImpulse(FP amount)
        {
            // has no effect for kinematic objects and bodies with frozen rotation
            if ((Config & (ConfigFlags.IsKinematic | ConfigFlags.FreezeRotation)) != 0)
                return;
            
            if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces)
                WakeUpInternal();
            
            // The change is the impulse times inverse inertia, so it has no effect while
            // InertiaInverse is zero.
            AngularVelocity.RawValue += (InertiaInverse.RawValue * amount.RawValue + 32768L) >> 16;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ClearForce() => _force.X.RawValue = _force.Y.RawValue = 0;

        /// <summary>
        /// The force is accumulated unscaled by mass; nothing here changes velocity.
        /// </summary>
        public void AddForce(FPVector2 amount, FPVector2? relativePoint = null)
        {
            // has no effect for kinematic objects
            if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic)
                return;

            _force.X.RawValue += amount.X.RawValue;
            _force.Y.RawValue += amount.Y.RawValue;

            if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces)
                WakeUpInternal();

            // Cross product of relative point with linear impulse yields a positive quantity if the impulse
            // is counter-clockwise wrt the relative point on a right-handed coordinate system.
            // Visually, if positive x is right, positive y is up and the origin of model space is at the bottom-left corner of
            // the screen, objects will rotate counter-clockwise if positive angular velocity *visually* looks clockwise when
            // rotating about the origin.
            if (relativePoint == null || (Config & ConfigFlags.FreezeRotation) == ConfigFlags.FreezeRotation)
                return;

            var relative = relativePoint.Value;
            // Adds the same cross product as the impulse version, but to the torque accumulator
            // instead of the angular velocity.
            var torque = ((relative.X.RawValue * amount.Y.RawValue + 32768L) >> 16) 
                         - ((relative.Y.RawValue * amount.X.RawValue + 32768L) >> 16);
            _torque.RawValue += torque;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void AddForceAtPosition(FPVector2 force, FPVector2 position, Transform2D transform) =>
            AddForceAtPosition(force, position, &transform);

        /// <summary>
        /// Same conversion from world point to center-of-mass offset as AddLinearImpulseAtPosition,
        /// followed by AddForce.
        /// </summary>
        public unsafe void AddForceAtPosition(FPVector2 force, FPVector2 position, Transform2D* transform)
        {
            // has no effect for kinematic objects
            if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic)
                return;
            
            FPVector2 bodyPos = transform->Position;

            position.X.RawValue -= bodyPos.X.RawValue;
            position.Y.RawValue -= bodyPos.Y.RawValue;

            // move position to com relative
            if (CenterOfMass.X.RawValue != 0 || CenterOfMass.Y.RawValue != 0)
            {
                FP bodyRotation = transform->Rotation;
                if (bodyRotation.RawValue != 0)
                {
                    FPMath.SinCosRaw(bodyRotation, out var sin, out var cos);

                    position.X.RawValue -= (((CenterOfMass.X.RawValue * cos + 32768L) >> 16) - ((CenterOfMass.Y.RawValue * sin + 32768L) >> 16));
                    position.Y.RawValue -= (((CenterOfMass.X.RawValue * sin + 32768L) >> 16) + ((CenterOfMass.Y.RawValue * cos + 32768L) >> 16));
                }
                else
                {
                    position.X.RawValue -= CenterOfMass.X.RawValue;
                    position.Y.RawValue -= CenterOfMass.Y.RawValue;
                }
            }

            AddForce(force, position);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ClearTorque() => _torque = default;
        
        /// <summary>
        /// Torque accumulates without being scaled by inertia, and it is ignored for kinematic
        /// bodies and bodies with frozen rotation.
        /// </summary>
        public void AddTorque(FP amount)
        {
            // has no effect for kinematic objects and bodies with frozen rotation
            if ((Config & (ConfigFlags.IsKinematic | ConfigFlags.FreezeRotation)) != 0)
                return;
            
            if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces)
                WakeUpInternal();
            
            _torque.RawValue += amount.RawValue;
        }

        /// <summary>
        /// Velocity of a world point is v + omega x r, where r is the point's offset from the world
        /// center of mass. The rotation is always evaluated here, even at angle zero.
        /// </summary>
        public unsafe FPVector2 GetPointVelocity(FPVector2 point, Transform2D* bodyTransform)
        {
            point.X.RawValue -= bodyTransform->Position.X.RawValue;
            point.Y.RawValue -= bodyTransform->Position.Y.RawValue;

            if (CenterOfMass.X.RawValue != 0 || CenterOfMass.Y.RawValue != 0)
            {
                FPMath.SinCosRaw(bodyTransform->Rotation, out var sin, out var cos);

                point.X.RawValue -= (((CenterOfMass.X.RawValue * cos + 32768L) >> 16) - ((CenterOfMass.Y.RawValue * sin + 32768L) >> 16));
                point.Y.RawValue -= (((CenterOfMass.X.RawValue * sin + 32768L) >> 16) + ((CenterOfMass.Y.RawValue * cos + 32768L) >> 16));
            }

            FPVector2 v = default;
            // omega x r in 2D is (-omega*r.y, omega*r.x); e.g. omega 2 and r = (1,0) add (0,2).
            v.X.RawValue = Velocity.X.RawValue + ((-AngularVelocity.RawValue * point.Y.RawValue + 32768L) >> 16);
            v.Y.RawValue = Velocity.Y.RawValue + ((AngularVelocity.RawValue * point.X.RawValue + 32768L) >> 16);

            return v;
        }

        /// <summary>
        /// Takes a point in body space: it subtracts the center of mass before rotating into world
        /// orientation, and the transform's position is never read.
        /// </summary>
        public unsafe FPVector2 GetRelativePointVelocity(FPVector2 point, Transform2D* bodyTransform)
        {
            point.X.RawValue -= CenterOfMass.X.RawValue;
            point.Y.RawValue -= CenterOfMass.Y.RawValue;

            FPVector2 rotatedRelCm = default;

            FPMath.SinCosRaw(bodyTransform->Rotation, out var sin, out var cos);

            rotatedRelCm.X.RawValue = ((point.X.RawValue * cos + 32768L) >> 16) - ((point.Y.RawValue * sin + 32768L) >> 16);
            rotatedRelCm.Y.RawValue = ((point.X.RawValue * sin + 32768L) >> 16) + ((point.Y.RawValue * cos + 32768L) >> 16);

            FPVector2 v = default;

            v.X.RawValue = Velocity.X.RawValue + ((-AngularVelocity.RawValue * rotatedRelCm.Y.RawValue + 32768L) >> 16);
            v.Y.RawValue = Velocity.Y.RawValue + ((AngularVelocity.RawValue * rotatedRelCm.X.RawValue + 32768L) >> 16);

            return v;
        }

        /// <summary>
        /// Only a sleeping body changes state; a body with status None stays disabled and its sleep
        /// timer is untouched.
        /// </summary>
        internal void WakeUpInternal()
        {
            if (Status == PhysicsCommon.PhysicsBodyStatus.Asleep)
            {
                Status = PhysicsCommon.PhysicsBodyStatus.Active;
                _sleepTimeRawInt = 0;
            }
        }

        /// <summary>
        /// The timer is cleared even for an already active body, restarting its countdown to sleep.
        /// </summary>
        public void WakeUp()
        {
            _sleepTimeRawInt = 0;
            WakeUpInternal();
        }

        /// <summary>
        /// Only an Active body is put to sleep; the sleep timer is left as it is.
        /// </summary>
        public void Sleep()
        {
            if (Status == PhysicsCommon.PhysicsBodyStatus.Active)
            {
                Status = PhysicsCommon.PhysicsBodyStatus.Asleep;
            }
        }
        
        /// <summary>
        /// Called with a pointer to the component just added. The center of mass is reset before
        /// the inertia because ResetInertia computes the inertia about CenterOfMass.
        /// </summary>
        internal static void OnAdded(Quantum.Core.FrameBase f, EntityRef entity, void* component)
        {
            var body = (PhysicsBody2D*)component;
            if ((body->Config & ConfigFlags.ResetCenterOfMassOnAdded) == ConfigFlags.ResetCenterOfMassOnAdded)
                body->ResetCenterOfMass(f, entity);
            if ((body->Config & ConfigFlags.ResetInertiaOnAdded) == ConfigFlags.ResetInertiaOnAdded)
                body->ResetInertia(f, entity);
        }
        
        internal static void OnRemoved(Quantum.Core.FrameBase f, EntityRef entity, void* component)
        {
            
        }

    }
}
