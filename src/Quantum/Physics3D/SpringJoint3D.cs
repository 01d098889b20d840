using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics3D {
  [StructLayout(LayoutKind.Explicit)]
  public struct SpringJoint3D {
    /// <summary>
    /// Two 24-byte vectors, an 8-byte entity ref and three 8-byte FP values: 80 bytes, matching the
    /// offsets below.
    /// </summary>
    public const Int32 SIZE = 24 + 24 + 8 + 8 + 8 + 8;
    [FieldOffset(0)]  public FPVector3 Anchor;
    [FieldOffset(24)] public FPVector3 ConnectedAnchor;
    [FieldOffset(48)] public EntityRef ConnectedEntity;
    [FieldOffset(56)] public FP        Spring;
    [FieldOffset(64)] public FP        Damper;
    [FieldOffset(72)] public FP        Distance;

    public SpringJoint3D(FP spring, FP damper, FP distance, EntityRef connectedEntity, FPVector3 anchor, FPVector3 connectedAnchor) {
      this.Anchor           = anchor;
      this.ConnectedAnchor  = connectedAnchor;
      this.ConnectedEntity  = connectedEntity;
      this.Spring           = spring;
      this.Damper           = damper;
      this.Distance         = distance;
    }

    public static unsafe Joint3D CreateJoint(FP spring, FP damper, FP distance, EntityRef connectedEntity = default, FPVector3 anchor = default, FPVector3 connectedAnchor = default) {
      // ReSharper disable once UnassignedReadonlyField
      var joint = new Joint3D {
        _type       = JointType3D.SpringJoint,
        SpringJoint = new SpringJoint3D(spring, damper, distance, connectedEntity, anchor, connectedAnchor)
      };
      return joint;
    }

    public static unsafe Joint3D CreateJoint(FP frequency, FP dampingRatio, FP distance, PhysicsBody3D* jointBody, EntityRef connectedEntity = default, PhysicsBody3D* connectedBody = default, FPVector3 anchor = default, FPVector3 connectedAnchor = default) {
      // ReSharper disable once UnassignedReadonlyField
      var joint = new Joint3D {
        _type       = JointType3D.SpringJoint,
        SpringJoint = new SpringJoint3D(0, 0, distance, connectedEntity, anchor, connectedAnchor),
      };
      // Spring and damper start at zero and are then filled in from frequency, damping ratio and
      // body masses.
      joint.SpringJoint.SetStiffness(frequency, dampingRatio, jointBody, connectedBody);
      return joint;
    }

    /// <summary>
    /// Inverse of ComputeStiffness: recovers frequency and damping ratio from the stored Spring and
    /// Damper using the same summed inverse masses.
    /// </summary>
    public unsafe void GetStiffness(PhysicsBody3D* jointBody, PhysicsBody3D* connectedBody, out FP frequency, out FP dampingRatio) {
      if (jointBody == null) {
        throw new System.NullReferenceException("The joint body must be not null.");
      }
      // Inverse masses are summed as raw 16.16 fixed-point values; a null connected body
      // contributes nothing, as if it had infinite mass.
      Int64 MassInverseSum = jointBody->_massInverseRawInt;
      if (connectedBody != null) {
        MassInverseSum += connectedBody->_massInverseRawInt;
      }
      // frequency = sqrt(k / m) / (2*pi); the constant 41722 is 2^18 / (2*pi), with +0x8000
      // rounding before the shifts.
      frequency.RawValue = FPMath.SqrtRaw(Spring.RawValue * MassInverseSum + 0x8000 >> 16) * 41722L + 0x8000 >> 18;
      // A zero frequency would divide by zero, so the ratio is reported as zero; 411775 is 2*pi in
      // 16.16 fixed point.
      dampingRatio.RawValue = (frequency.RawValue == 0) ? 0 : Damper.RawValue * MassInverseSum / (411775L * frequency.RawValue + 0x8000 >> 15);
    }

    /// <summary>
    /// Computes and sets the joints spring and damper values based on the given joint body's and connected body's mass.
    /// </summary>
    /// <param name="frequency">The frequency specifies the maximum amount of contraction/expansion permitted. The parameter is given in Hertz (1/s) and specifies the maximum times the spring may oscillate per second. E.g. providing 3Hz means the spring may, even with high damping, oscillate forward and backward for a total of 3 times per second.</param>
    /// <param name="dampingRatio">The damping ratio needs to be between 0.0 (undamped) and 1.0 (critical damped) and specifies how quickly and how far the spring may oscillate. A value of 0.0 means the spring oscillates forever, while a value of 1.0 largely removes any oscillations.</param>
    /// <param name="jointBody">The joints body pointer.</param>
    /// <param name="connectedBody">The pointer of the body the joint is connected to. If it has a value of null then dynamic bodies are all presumed to have infinite mass.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void SetStiffness(FP frequency, FP dampingRatio, PhysicsBody3D* jointBody, PhysicsBody3D* connectedBody = default) {
      ComputeStiffness(frequency, dampingRatio, jointBody, connectedBody, out this.Spring, out this.Damper);
    }

    /// <summary>
    /// Computes the joints spring and damper values based on the given joint body's and connected body's mass.
    /// </summary>
    /// <param name="frequency">The frequency specifies the maximum amount of contraction/expansion permitted. The parameter is given in Hertz (1/s) and specifies the maximum times the spring may oscillate per second. E.g. providing 3Hz means the spring may, even with high damping, oscillate forward and backward for a total of 3 times per second.</param>
    /// <param name="dampingRatio">The damping ratio needs to be between 0.0 (undamped) and 1.0 (critical damped) and specifies how quickly and how far the spring may oscillate. A value of 0.0 means the spring oscillates forever, while a value of 1.0 largely removes any oscillations.</param>
    /// <param name="jointBody">The joints body pointer.</param>
    /// <param name="connectedBody">The pointer of the body the joint is connected to. If it has a value of null then dynamic bodies are all presumed to have infinite mass.</param>
    /// <param name="spring">Returns the computed spring value.</param>
    /// <param name="damper">Returns the computed damper value.</param>
    public unsafe static void ComputeStiffness(FP frequency, FP dampingRatio, PhysicsBody3D* jointBody, PhysicsBody3D* connectedBody, out FP spring, out FP damper) {
      if (jointBody == null) {
        throw new System.NullReferenceException("The joint body must be not null.");
      }
      Int64 massInverseSum = jointBody->_massInverseRawInt;
      if (connectedBody != null) {
        massInverseSum += connectedBody->_massInverseRawInt;
      }
      // Zero inverse mass means infinite mass on every side, so no spring force can act; both
      // outputs are zeroed, which also avoids the division below.
      if (massInverseSum == 0) {
        spring = 0;
        damper = 0;
        return;
      }
      // Turns the raw inverse mass into raw effective mass: 2^32 / inv in 16.16 gives m in 16.16;
      // for inv = 0.5 (raw 32768), m = 131072 = 2.0.
      massInverseSum = 4294967296L / massInverseSum;
      // Converts frequency in Hz to angular frequency: omega = 2*pi*f, with 411775 being 2*pi in
      // 16.16 raw units.
      frequency.RawValue = frequency.RawValue * 411775L + 0x8000 >> 16;
      // spring = m * omega^2, each product rounded by +0x8000 and shifted back to 16.16.
      spring.RawValue    = ((massInverseSum * frequency.RawValue + 0x8000 >> 16) * frequency.RawValue + 0x8000) >> 16;
      // damper = 2 * m * zeta * omega; shifting by 15 instead of 16 supplies the factor 2.
      damper.RawValue    = ((massInverseSum * dampingRatio.RawValue + 0x8000 >> 16) * frequency.RawValue + 0x8000) >> 15;
    }

    public readonly override Int32 GetHashCode() {
      unchecked {
        var hashCode = 17;
        hashCode = hashCode * 31 + Anchor.GetHashCode();
        hashCode = hashCode * 31 + ConnectedAnchor.GetHashCode();
        hashCode = hashCode * 31 + ConnectedEntity.GetHashCode();
        hashCode = hashCode * 31 + Spring.GetHashCode();
        hashCode = hashCode * 31 + Damper.GetHashCode();
        hashCode = hashCode * 31 + Distance.GetHashCode();
        return hashCode;
      }
    }
  }
}
