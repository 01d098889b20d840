/*
 * Holds an agent's max speed, acceleration and velocity. Speed and acceleration are nullable
 * non-negative values, so SetConfig without overwrite fills only those never assigned, and the
 * getters fall back through ValueOrDefault.
 */
namespace Quantum {
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using Int32 = System.Int32;
  
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe partial struct NavMeshSteeringAgent : Quantum.IComponent {
    public const Int32 SIZE = 40;
    [System.Runtime.InteropServices.FieldOffset(0)]
    internal NullableNonNegativeFP _maxSpeed;
    [System.Runtime.InteropServices.FieldOffset(8)]
    internal NullableNonNegativeFP _acceleration;
    [System.Runtime.InteropServices.FieldOffset(24)]
    internal FPVector2 _velocity;
    public FP Acceleration {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get {
        return _acceleration.ValueOrDefault();
      }
      set {
        // Assigned through a cast to the nullable type, whose HasValue SetConfig checks before
        // replacing it.
        _acceleration = (NullableNonNegativeFP)value;
      }
    }
    /// <summary>
    /// Computed on raw fixed-point values as the square root of the squared magnitude, so a
    /// velocity of (3, 4) gives 5.
    /// </summary>
    public FP CurrentSpeed {
      get {
        return FP.FromRaw(FPMath.SqrtRaw(_velocity.SqrMagnitude.RawValue));
      }
    }
    public FP MaxSpeed {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get {
        return _maxSpeed.ValueOrDefault();
      }
      set {
        _maxSpeed = (NullableNonNegativeFP)value;
      }
    }
    public FPVector2 Velocity {
      readonly get {
        return _velocity;
      }
      set {
        _velocity = value;
      }
    }
  }
}
