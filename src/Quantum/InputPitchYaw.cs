using Photon.Deterministic;
using System.Runtime.InteropServices;
using Quantum;

namespace Quantum {
  /// <summary>
  /// Utility struct to pass through commands, which uses short data to encode
  /// two gameplay values, the pitch and yaw for using a look rotation
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct InputPitchYaw {
    /// <summary>
    /// Two 4-byte ints, even though each value is cut down to a short range.
    /// </summary>
    public const int SIZE = 8;

    /// <summary>
    /// The multiplier used for yaw, this gives an accuracy to within 1 decimal place
    /// Higher multipliers will give better accuracy but less range
    /// use int32 if you need a greater range than int16
    /// </summary>
    const int YAW_MULT = 45;

    /// <summary>
    /// The multiplier used for pitch, current accuracy is to 2 decimal places
    /// </summary>
    const int PITCH_MULT = 90;

    [FieldOffset(0)] int _encodedPitch;
    [FieldOffset(4)] int _encodedYaw;

    public FP Pitch {
      readonly get => (FP)_encodedPitch / PITCH_MULT;
      set  {
        // Clamps to -90..90 degrees, and 90 * 90 = 8100 fits in a short.
        var clampedPitch = FPMath.Clamp(value, -90, PITCH_MULT);
        _encodedPitch = (short)(clampedPitch * PITCH_MULT).AsInt;
      }
    }

    public FP Yaw {
      readonly get => (FP)_encodedYaw / YAW_MULT;
      set {
        // The remainder keeps the sign, so yaw stays within -360..360 exclusive, and 360 * 45 =
        // 16200 fits in a short. Precision is 1/45 degree.
        var clampedYaw = value % 360;
        _encodedYaw = (short)(clampedYaw * YAW_MULT).AsInt;
      }
    }

    /// <summary>
    /// Roll is always zero.
    /// </summary>
    public readonly FPQuaternion LookRotation => FPQuaternion.Euler(Pitch, Yaw, 0);

    public override readonly int GetHashCode() => _encodedPitch * 397 ^ _encodedYaw;
  }

}
