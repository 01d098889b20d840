using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Physics3D {
  [StructLayout(LayoutKind.Explicit)]
  public struct HingeJoint3D {
    /// <summary>
    /// Total byte size of the explicit layout; the last field is a 16-byte raw quaternion at offset
    /// 120, ending at 136.
    /// </summary>
    public const Int32 SIZE = 136;

    [FieldOffset(0)]  public FPVector3 Anchor;
    [FieldOffset(24)] public FPVector3 ConnectedAnchor;
    [FieldOffset(48)] public EntityRef ConnectedEntity;
    /// <summary>
    /// Stored as Int32 rather than bool to keep a fixed 4-byte field in the explicit layout; 1
    /// means enabled, anything else reads as false.
    /// </summary>
    [FieldOffset(56)] internal Int32   _useAngleLimits;
    [FieldOffset(60)] internal Int32   _useMotor;
    [FieldOffset(64)] public FP LowerLimitRad;
    [FieldOffset(72)] public FP UpperLimitRad;
    [FieldOffset(80)] public FP MotorSpeed;
    [FieldOffset(88)] public FP MaxMotorTorque;
    /// <summary>
    /// Axes are kept as 32-bit raw FP components, 12 bytes each, so only the low 32 bits of each
    /// raw value survive; unit-length components fit.
    /// </summary>
    [FieldOffset(96)]  internal FPVector3RawInt _jointAxisLocalRawInt;
    [FieldOffset(108)] internal FPVector3RawInt _connectedAxisRawInt;
    /// <summary>
    /// Holds the inverse of the reference rotation, so the getter inverts again and the setter
    /// normalizes and inverts before storing.
    /// </summary>
    [FieldOffset(120)] internal FPQuaternionRawInt _relRotRefInv;

    public bool UseAngleLimits { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _useAngleLimits == 1; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _useAngleLimits = value ? 1 : 0; }
    public bool UseMotor       { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _useMotor == 1;       [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _useMotor = value ? 1 : 0; }
    /// <summary>
    /// Returns the axis in the joint entity's local space, as normalized by SetAxis.
    /// </summary>
    public readonly FPVector3 Axis { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { FPVector3 axis = default; axis.X.RawValue = _jointAxisLocalRawInt.RawIntX; axis.Y.RawValue = _jointAxisLocalRawInt.RawIntY; axis.Z.RawValue = _jointAxisLocalRawInt.RawIntZ; return axis; } }
    public FPQuaternion            RelativeRotationReference { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get { FPQuaternion inv = default; inv.X.RawValue = _relRotRefInv.RawIntX; inv.Y.RawValue = _relRotRefInv.RawIntY; inv.Z.RawValue = _relRotRefInv.RawIntZ; inv.W.RawValue = _relRotRefInv.RawIntW; return FPQuaternion.Inverse(inv); }
                                                               set { var inv = FPQuaternion.Normalize(value).Inverted; _relRotRefInv.RawIntX = (Int32)inv.X.RawValue; _relRotRefInv.RawIntY = (Int32)inv.Y.RawValue; _relRotRefInv.RawIntZ = (Int32)inv.Z.RawValue; _relRotRefInv.RawIntW = (Int32)inv.W.RawValue; } }

    /// <summary>
    /// Create a hinge joint.
    /// </summary>
    /// <param name="f">The frame object.</param>
    /// <param name="jointEntity">The EntityRef of the entity the joint is operating on. It is used to calculate an axis relative to the joint-entity's rotation. E.g. (0,1,0) would be the joint-entity's local up. If no axis is necessary you can also pass in null and instead use FPVector3 axis and FPQuaternion relativeRotationReference as parameters.</param>
    /// <param name="axis">The axis the joint is rotating around. If no joint entity is provided (jointEntity) then it is expected to be relative already and not a local axis of the joint-entity.</param>
    /// <param name="lowerLimitRad">The lowest radians that the entities axis can reach around the joint axis. Be sure to also set UseAngleLimits to true.</param>
    /// <param name="upperLimitRad">The highest radians that the entities axis can reach around the joint axis. Be sure to also set UseAngleLimits to true.</param>
    /// <param name="motorSpeed">The speed to target when the joint is used as an motor, otherwise unused. Provide null if unused.</param>
    /// <param name="maxMotorTorque">The maximum torque applied to reach the targeted motor speed, otherwise unused. Provide null if unused.</param>
    /// <param name="connectedEntity">The second entity to be constrained with the hinge joint. If an EntityRef of 0 is passed in then no connected entity / default values are used.</param>
    /// <param name="anchor">The point to be used as the origin of the joint. This position corresponds to the Transform3D of the joint-entity and is given in only world space.</param>
    /// <param name="connectedAnchor">The point referenced as origin by the connected entity. This position is given in only world space.</param>
    public unsafe static Joint3D CreateJoint(FrameBase f, EntityRef jointEntity, FPVector3 axis, NullableFP lowerLimitRad, NullableFP upperLimitRad, NullableFP motorSpeed, NullableFP maxMotorTorque, EntityRef connectedEntity = default, FPVector3 anchor = default, FPVector3 connectedAnchor = default) {
      // ReSharper disable once UnassignedReadonlyField
      var joint = new Joint3D {
        _type = JointType3D.HingeJoint,
        HingeJoint = new HingeJoint3D(f, jointEntity, axis, lowerLimitRad, upperLimitRad, motorSpeed, maxMotorTorque, connectedEntity, anchor, connectedAnchor)
      };
      return joint;
    }

    /// <summary>
    /// Create a hinge joint.
    /// </summary>
    /// <param name="f">The frame object.</param>
    /// <param name="jointEntity">The EntityRef of the entity the joint is operating on. It is used to calculate an axis relative to the joint-entity's rotation. E.g. (0,1,0) would be the joint-entity's local up. If no axis is necessary you can also pass in null and instead use FPVector3 axis and FPQuaternion relativeRotationReference as parameters.</param>
    /// <param name="axis">The axis the joint is rotating around. If no joint entity is provided (jointEntity) then it is expected to be relative already and not a local axis of the joint-entity.</param>
    /// <param name="lowerLimitRad">The lowest radians that the entities axis can reach around the joint axis. Be sure to also set UseAngleLimits to true.</param>
    /// <param name="upperLimitRad">The highest radians that the entities axis can reach around the joint axis. Be sure to also set UseAngleLimits to true.</param>
    /// <param name="motorSpeed">The speed to target when the joint is used as an motor, otherwise unused. Provide null if unused.</param>
    /// <param name="maxMotorTorque">The maximum torque applied to reach the targeted motor speed, otherwise unused. Provide null if unused.</param>
    /// <param name="connectedEntity">The second entity to be constrained with the hinge joint. If an EntityRef of 0 is passed in then no connected entity / default values are used.</param>
    /// <param name="anchor">The point to be used as the origin of the joint. This position corresponds to the Transform3D of the joint-entity and is given in only world space.</param>
    /// <param name="connectedAnchor">The point referenced as origin by the connected entity. This position is given in only world space.</param>
    public unsafe HingeJoint3D(FrameBase f, EntityRef jointEntity, FPVector3 axis, NullableFP lowerLimitRad, NullableFP upperLimitRad, NullableFP motorSpeed, NullableFP maxMotorTorque, EntityRef connectedEntity, FPVector3 anchor, FPVector3 connectedAnchor) {
      this.Anchor          = anchor;
      this.ConnectedAnchor = connectedAnchor;
      this.ConnectedEntity = connectedEntity;
      // Supplying either limit enables limits; the missing side defaults to the widest usable FP
      // value, so it is effectively unbounded.
      if (lowerLimitRad.HasValue || upperLimitRad.HasValue) {
        _useAngleLimits = 1;
        LowerLimitRad = lowerLimitRad.ValueOrDefault(FP.UseableMin);
        UpperLimitRad = upperLimitRad.ValueOrDefault(FP.UseableMax);
      } else {
        _useAngleLimits = 0;
        LowerLimitRad   = default;
        UpperLimitRad   = default;
      }
      // Supplying either motor value enables the motor; a missing speed defaults to zero and a
      // missing torque to the largest usable FP.
      if (motorSpeed.HasValue || maxMotorTorque.HasValue) {
        _useMotor = 1;
        MotorSpeed = motorSpeed.ValueOrDefault(FP._0);
        MaxMotorTorque = maxMotorTorque.ValueOrDefault(FP.UseableMax);
      } else {
        _useMotor = 0;
        MotorSpeed = default;
        MaxMotorTorque = default;
      }
      // Struct constructors must assign every field before calling an instance method such as
      // SetAxis.
      this._jointAxisLocalRawInt = default;
      this._connectedAxisRawInt = default;
      this._relRotRefInv = default;
      // Passing true also captures the current relative rotation as the reference for angle
      // measurement.
      SetAxis(f, jointEntity, axis, true);
    }

    /// <summary>
    /// Stores the axis twice: normalized in the joint entity's local space, and re-expressed in the
    /// connected entity's local space (or world space when there is no connected transform).
    /// </summary>
    public unsafe void SetAxis(FrameBase f, EntityRef jointEntity, FPVector3 axis, bool resetRelRotRef = false) {
      axis = FPVector3.Normalize(axis, out var mag);
      // A zero-length axis cannot be normalized, so it falls back to the right vector.
      if (mag.RawValue == 0) {
        axis = FPVector3.Right;
      }
      _jointAxisLocalRawInt.RawIntX = (Int32)axis.X.RawValue;
      _jointAxisLocalRawInt.RawIntY = (Int32)axis.Y.RawValue;
      _jointAxisLocalRawInt.RawIntZ = (Int32)axis.Z.RawValue;
      // Without a Transform3D on the joint entity, the axis is stored unchanged for the connected
      // side and the relative rotation reference is left as it was.
      if (f.Unsafe.TryGetPointer<Transform3D>(jointEntity, out var jointT)) {
        var relRot = jointT->Rotation.Inverted;
        axis = jointT->TransformDirection(axis);
        if (f.Unsafe.TryGetPointer<Transform3D>(ConnectedEntity, out var connectedT)) {
          axis = connectedT->InverseTransformDirection(axis);

          // With a connected transform, the reference becomes connected rotation times inverse
          // joint rotation; normalizing limits fixed-point drift.
          relRot = (connectedT->Rotation * relRot).Normalized;
        }
        if (resetRelRotRef) {
          RelativeRotationReference = relRot;
        }
      }
      // Renormalized because the transform round trip can leave the length slightly off one.
      axis = axis.Normalized;
      _connectedAxisRawInt.RawIntX = (Int32)axis.X.RawValue;
      _connectedAxisRawInt.RawIntY = (Int32)axis.Y.RawValue;
      _connectedAxisRawInt.RawIntZ = (Int32)axis.Z.RawValue;
    }



    public readonly override Int32 GetHashCode() {
      unchecked {
        var hashCode = 17;
        hashCode = hashCode * 31 + Anchor.GetHashCode();
        hashCode = hashCode * 31 + ConnectedAnchor.GetHashCode();
        hashCode = hashCode * 31 + ConnectedEntity.GetHashCode();
        hashCode = hashCode * 31 + _useAngleLimits.GetHashCode();
        hashCode = hashCode * 31 + _useMotor.GetHashCode();
        hashCode = hashCode * 31 + LowerLimitRad.GetHashCode();
        hashCode = hashCode * 31 + UpperLimitRad.GetHashCode();
        hashCode = hashCode * 31 + MotorSpeed.GetHashCode();
        hashCode = hashCode * 31 + MaxMotorTorque.GetHashCode();
        hashCode = hashCode * 31 + _jointAxisLocalRawInt.GetHashCode();
        hashCode = hashCode * 31 + _connectedAxisRawInt.GetHashCode();
        hashCode = hashCode * 31 + _relRotRefInv.GetHashCode();
        return hashCode;
      }
    }
  }
}
