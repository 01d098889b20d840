using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Photon.Deterministic;

namespace Quantum.Physics2D {
  /// <summary>
  /// Represents a joint with rotational motion and limits.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HingeJoint {
    /// <summary>
    /// The explicit field offsets below must add up to this byte size; moving or resizing a field
    /// means updating both.
    /// </summary>
    public const Int32 SIZE = 80;
    /// <summary>
    /// The local anchor point relative to the body's origin.
    /// </summary>
    [FieldOffset(0)]
    public FPVector2 Anchor;
    /// <summary>
    /// The local anchor point relative to the connected entity's origin.
    /// </summary>
    [FieldOffset(16)]
    public FPVector2 ConnectedAnchor;
    /// <summary>
    /// The connected entity.
    /// </summary>
    [FieldOffset(32)]
    public EntityRef ConnectedEntity;
    /// <summary>
    /// Stored as Int32 rather than bool so the explicit layout has a fixed width; the property
    /// treats only 1 as true.
    /// </summary>
    [FieldOffset(40)]
    internal Int32 _useAngleLimits;
    /// <summary>
    /// Same encoding as the angle-limit flag: 1 enables the motor, any other value reads as false.
    /// </summary>
    [FieldOffset(44)]
    internal Int32 _useMotor;
    /// <summary>
    /// The lower limit of the hinge's rotation.
    /// </summary>
    [FieldOffset(48)]
    public FP LowerLimitRad;
    /// <summary>
    /// The upper limit of the hinge's rotation.
    /// </summary>
    [FieldOffset(56)]
    public FP UpperLimitRad;
    /// <summary>
    /// The motor speed.
    /// </summary>
    [FieldOffset(64)]
    public FP MotorSpeed;
    /// <summary>
    /// The maximum torque the motor can apply.
    /// </summary>
    [FieldOffset(72)]
    public FP MaxMotorTorque;
    /// <summary>
    /// Gets or sets a value indicating whether to use angle limits.
    /// </summary>
    public Boolean UseAngleLimits { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _useAngleLimits == 1; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _useAngleLimits = value ? 1 : 0; }

    /// <summary>
    /// Gets or sets a value indicating whether to use the motor.
    /// </summary>
    public Boolean UseMotor { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _useMotor == 1; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _useMotor = value ? 1 : 0; }

    /// <summary>
    /// Initializes a new instance of the <see cref="HingeJoint"/> struct.
    /// Joint angle_limits are only enabled if either are non-null, joint motor is enabled if either are non-null.
    /// </summary>
    /// <param name="lowerLimitRad">The lower angle limit in radians. To disable, set to <see cref="null"/>.</param>
    /// <param name="upperLimitRad">The upper angle limit in radians. To disable, set to <see cref="null"/>.</param>
    /// <param name="motorSpeed">The motor speed. To disable, set to <see cref="null"/>.</param>
    /// <param name="maxMotorTorque">The max motor torque. To disable, set to <see cref="null"/>.</param>
    /// <param name="connectedEntity">The connected entity.</param>
    /// <param name="anchor">The anchor point on this body, relative to center of the body.</param>
    /// <param name="connectedAnchor">The anchor on the connected body to attach to.</param>
    public HingeJoint(NullableFP lowerLimitRad, NullableFP upperLimitRad, NullableFP motorSpeed, NullableFP maxMotorTorque, EntityRef connectedEntity, FPVector2 anchor, FPVector2 connectedAnchor)
    {
      Anchor = anchor;
      ConnectedAnchor = connectedAnchor;
      ConnectedEntity = connectedEntity;

      // Supplying either limit enables limits; the missing side falls back to the widest usable
      // bound, so giving only a lower limit leaves rotation unbounded above.
      if (lowerLimitRad.HasValue || upperLimitRad.HasValue)
      {
        _useAngleLimits = 1;
        LowerLimitRad = lowerLimitRad.ValueOrDefault(FP.UseableMin);
        UpperLimitRad = upperLimitRad.ValueOrDefault(FP.UseableMax);
      }
      else
      {
        // With limits off the limit fields are zeroed so two disabled joints hash alike regardless
        // of what was passed.
        _useAngleLimits = 0;
        LowerLimitRad = default;
        UpperLimitRad = default;
      }

      // Supplying either motor value enables the motor; a missing speed means zero speed and a
      // missing torque means the largest usable torque, so the motor then holds the hinge still.
      if (motorSpeed.HasValue || maxMotorTorque.HasValue)
      {
        _useMotor = 1;
        MotorSpeed = motorSpeed.ValueOrDefault(default(FP));
        MaxMotorTorque = maxMotorTorque.ValueOrDefault(FP.UseableMax);
      }
      else
      {
        // Zeroed for the same hashing reason as the disabled limits.
        _useMotor = 0;
        MotorSpeed = default;
        MaxMotorTorque = default;
      }
    }

    /// <summary>
    /// Creates a new instance of the <see cref="Joint"/> struct representing a hinge joint.
    /// Joint angle_limits are only enabled if either are non-null, joint motor is enabled if either are non-null.
    /// </summary>
    /// <param name="lowerLimitRad">The lower angle limit in radians. To disable, set to <see cref="null"/>.</param>
    /// <param name="upperLimitRad">The upper angle limit in radians. To disable, set to <see cref="null"/>.</param>
    /// <param name="motorSpeed">The motor speed. To disable, set to <see cref="null"/>.</param>
    /// <param name="maxMotorTorque">The max motor torque. To disable, set to <see cref="null"/>.</param>
    /// <param name="connectedEntity">The connected entity.</param>
    /// <param name="anchor">The anchor point on this body, relative to center of the body.</param>
    /// <param name="connectedAnchor">The anchor on the connected body to attach to.</param>
    public static Joint CreateJoint(NullableFP lowerLimitRad, NullableFP upperLimitRad, NullableFP motorSpeed, NullableFP maxMotorTorque, EntityRef connectedEntity = default, FPVector2 anchor = default, FPVector2 connectedAnchor = default) {
      return new Joint() {
        _type = JointType.HingeJoint,
        HingeJoint = new HingeJoint(lowerLimitRad, upperLimitRad, motorSpeed, maxMotorTorque, connectedEntity, anchor, connectedAnchor)
      };
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
    /// </returns>
    public readonly override int GetHashCode() {
      // Overflow in the multiply-add chain is expected and must wrap instead of throwing.
      unchecked { 
        Int32 hash = 17;
        hash = hash * 31 + Anchor.GetHashCode();
        hash = hash * 31 + ConnectedAnchor.GetHashCode();
        hash = hash * 31 + ConnectedEntity.GetHashCode();
        // Hashes the raw flags, so a flag holding anything other than 0 or 1 changes the hash even
        // though the property still reads false.
        hash = hash * 31 + _useAngleLimits.GetHashCode();
        hash = hash * 31 + _useMotor.GetHashCode();
        hash = hash * 31 + LowerLimitRad.GetHashCode();
        hash = hash * 31 + UpperLimitRad.GetHashCode();
        hash = hash * 31 + MotorSpeed.GetHashCode();
        hash = hash * 31 + MaxMotorTorque.GetHashCode();
        return hash;
      }
    }
  }
}
