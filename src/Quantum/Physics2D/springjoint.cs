using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Photon.Deterministic;

namespace Quantum.Physics2D {
  /// <summary>
  /// Represents a spring joint that keeps a target distance between two bodies.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct SpringJoint {
    /// <summary>
    /// The explicit field offsets below must add up to this byte size; moving or resizing a field
    /// means updating both.
    /// </summary>
    public const Int32 SIZE = 64;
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
    /// The spring stiffness (force per unit distance).  
    /// When possible, set using <see cref="SetStiffness"/> to avoid instability under small mass.
    /// </summary>
    [FieldOffset(40)]
    public FP Spring;
    /// <summary>
    /// The spring damping (force due to velocity).  
    /// When possible, set using <see cref="SetStiffness"/> to avoid instability under small mass.
    /// </summary>
    [FieldOffset(48)]
    public FP Damper;
    /// <summary>
    /// The target distance between the two entities.
    /// </summary>
    [FieldOffset(56)]
    public FP Distance;

    /// <summary>
    /// Initializes a new instance of the <see cref="SpringJoint"/> struct.
    /// </summary>
    /// <param name="spring">The spring stiffness (force per unit distance).</param>
    /// <param name="damper">The spring damping (force due to velocity).</param>
    /// <param name="connectedEntity">The connected entity.</param>
    /// <param name="anchor">The anchor point on this body, relative to center of the body.</param>
    /// <param name="connectedAnchor">The anchor on the connected body to attach to.</param>
    public SpringJoint(FP spring, FP damper, FP distance, EntityRef connectedEntity, FPVector2 anchor, FPVector2 connectedAnchor) {
      Anchor = anchor;
      ConnectedAnchor = connectedAnchor;
      ConnectedEntity = connectedEntity;
      Spring = spring;
      Damper = damper;
      Distance = distance;
    }

    /// <summary>
    /// Creates a new instance of the <see cref="Joint"/> struct representing a spring joint.
    /// </summary>
    /// <param name="spring">The spring stiffness. If the spring carries a heavier body it may bounce violently. Use SpringJoint.ComputeStiffness or SpringJoint.SetStiffness to avoid this.</param>
    /// <param name="damper">The spring damping (velocity damping). If the spring carries a heavier body it may bounce violently. Use SpringJoint.ComputeStiffness or SpringJoint.SetStiffness to avoid this.</param>
    /// <param name="distance">The target distance that the spring will try to maintain between itself and connected entities.</param>
    /// <param name="connectedEntity">The connected entity.</param>
    /// <param name="anchor">The anchor point on this body, relative to center of the body.</param>
    /// <param name="connectedAnchor">The anchor on the connected body to attach to.</param>
    public static Joint CreateJoint(FP spring, FP damper, FP distance, EntityRef connectedEntity = default, FPVector2 anchor = default, FPVector2 connectedAnchor = default) {
      return new Joint() {
        _type = JointType.SpringJoint,
        SpringJoint = new SpringJoint(spring, damper, distance, connectedEntity, anchor, connectedAnchor)
      };
    }

    /// <summary>
    /// Creates a new instance of the <see cref="Joint"/> struct representing a spring joint.
    /// </summary>
    /// <param name="frequency">The spring frequency in Hz. If the spring carries a heavier body it may bounce violently. Use SpringJoint.ComputeStiffness or SpringJoint.SetStiffness to avoid this.</param>
    /// <param name="dampingRatio">The spring damping ratio relative to critical damping. If the spring carries a heavier body it may bounce violently. Use SpringJoint.ComputeStiffness or SpringJoint.SetStiffness to avoid this.</param>
    /// <param name="distance">The target distance that the spring will try to maintain between itself and connected entities.</param>
    /// <param name="jointBody">The body that the joint belongs to.</param>
    /// <param name="connectedEntity">The connected entity.</param>
    /// <param name="connectedBody">The body that the joint's connected entity belongs to.</param>
    /// <param name="anchor">The anchor point on this body, relative to center of the body.</param>
    /// <param name="connectedAnchor">The anchor on the connected body to attach to.</param>
    public unsafe static Joint CreateJoint(FP frequency, FP dampingRatio, FP distance, PhysicsBody2D* jointBody, EntityRef connectedEntity = default, PhysicsBody2D* connectedBody = default, FPVector2 anchor = default, FPVector2 connectedAnchor = default) {
      // Stiffness and damping start at zero here and are then derived from frequency, damping
      // ratio and body masses.
      var joint = CreateJoint(default, default, distance, connectedEntity, anchor, connectedAnchor);
      joint.SpringJoint.SetStiffness(frequency, dampingRatio, jointBody, connectedBody);
      return joint;
    }

    /// <summary>
    /// Gets the spring frequency and damping coefficient from stiffness and damping.
    /// </summary>
    /// <param name="jointBody">The body that this joint belongs to.</param>
    /// <param name="connectedBody">The body that this joint's connected entity belongs to.</param>
    /// <param name="frequency">The spring frequency in Hz. This is the frequency that the spring will oscillate at if there are no other forces acting on it.</param>
    /// <param name="dampingRatio">A value representing how fast oscillations decay in the spring.
    ///    <para><i>Values range from 0 (Oscillates forever) to 1 (No oscillations, smooth return to rest).</i></para>
    /// </param>
    public unsafe void GetStiffness(PhysicsBody2D* jointBody, PhysicsBody2D* connectedBody, out FP frequency, out FP dampingRatio) {
      // The joint body supplies the mass term; without it no frequency can be derived.
      if (jointBody == null) {
        throw new NullReferenceException($"The joint body must be not null.");
      }

      // Inverse masses are summed as 16.16 fixed-point integers; a missing connected body adds
      // nothing, as if it were immovable.
      long massInverseSum = jointBody->_massInverseRawInt;
      if (connectedBody != null) {
        massInverseSum += connectedBody->_massInverseRawInt;
      }

      // Computes sqrt(k * invMassSum) as angular frequency and then scales it by a constant for
      // conversion to Hz; the extra 1 << 15 rounds the 16.16 product before the shift. Zero
      // stiffness or zero total inverse mass yields zero frequency.
      frequency.RawValue = FPMath.SqrtRaw((Spring.RawValue * massInverseSum + (1L << 15)) >> 16) * 41722L >> 18;
      // Zero frequency would make the divisor zero, so the ratio is reported as zero in that case.
      dampingRatio.RawValue = frequency.RawValue == default ? default : Damper.RawValue * massInverseSum / (((411775L) * frequency.RawValue) >> 15);
    }

    /// <summary>
    /// Sets the spring stiffness and damping from a frequency and damping ratio.
    /// </summary>
    /// <param name="jointBody">The body that this joint belongs to.</param>
    /// <param name="connectedBody">The body that this joint's connected entity belongs to.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void SetStiffness(FP frequency, FP dampingRatio, PhysicsBody2D* jointBody, PhysicsBody2D* connectedBody = default) {
      ComputeStiffness(frequency, dampingRatio, jointBody, connectedBody, out Spring, out Damper);
    }

    public unsafe static void ComputeStiffness(FP frequency, FP dampingRatio, PhysicsBody2D* jointBody, PhysicsBody2D* connectedBody, out FP spring, out FP damper) {
      // The joint body supplies the mass term; without it stiffness cannot be derived.
      if (jointBody == null) {
        throw new NullReferenceException($"The joint body must be not null.");
      }

      long massInverseSum = jointBody->_massInverseRawInt;
      if (connectedBody != null) {
        massInverseSum += connectedBody->_massInverseRawInt;
      }

      // Zero total inverse mass means both bodies are immovable, so there is nothing to tune and
      // the spring and damper are set to zero.
      if (massInverseSum == default) {
        spring = default;
        damper = default;
        return;
      }

      // Dividing 1 << 32 by a 16.16 inverse mass leaves the mass itself in 16.16, e.g. an inverse
      // mass of 0.5 (32768) gives 131072, which is 2.0.
      massInverseSum = (1L << 32) / massInverseSum;  // Now it becomes mass
      // Converts Hz to angular frequency in fixed point, with 1 << 15 rounding before the shift.
      frequency.RawValue = ((frequency.RawValue * 411775L) + (1L << 15)) >> 16;
      // Stiffness is mass times angular frequency squared, multiplied in two rounded 16.16 steps
      // to stay within 64 bits.
      spring.RawValue = (((((massInverseSum * frequency.RawValue) + (1 << 15)) >> 16) * frequency.RawValue) + (1 << 15)) >> 16;
      // Damping is mass times ratio times angular frequency times two; shifting by 15 instead of
      // 16 supplies the factor of two.
      damper.RawValue = (((((massInverseSum * dampingRatio.RawValue) + (1L << 15)) >> 16) * frequency.RawValue) >> 15);
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
    /// </returns>
    public readonly override int GetHashCode() {
      unchecked { 
        Int32 hash = 17;
        hash = hash * 31 + Anchor.GetHashCode();
        hash = hash * 31 + ConnectedAnchor.GetHashCode();
        hash = hash * 31 + ConnectedEntity.GetHashCode();
        hash = hash * 31 + Spring.GetHashCode();
        hash = hash * 31 + Damper.GetHashCode();
        hash = hash * 31 + Distance.GetHashCode();
        return hash;
      }
    }
  }
}
