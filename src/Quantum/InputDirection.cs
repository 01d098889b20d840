using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum {

  /// <summary>
  /// Utility struct to pass through commands, which uses byte data to encode the direction vector
  /// It encodes the angle, it doesn't preserve magntiude
  /// si different input magnitude will produce the same result
  /// same kind of struct can be used for ShootDirection or RotationDirection for example
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct InputDirection {
    public const int SIZE = 4;
    [FieldOffset(0)] [FieldOverlap(0)] byte _encodedAngle;
    /// <summary>
    /// This overlaps the angle byte so the struct is 4 bytes wide, and only the low byte carries
    /// data.
    /// </summary>
    [FieldOffset(0)] [FieldOverlap(0)] int _padding; // padding to align with 4bytes which is the minimum size of positions in commands


    public static implicit operator FPVector2(InputDirection inputDirection) {
      if (inputDirection._encodedAngle != 0) {
        // Codes 1..180 map back to 0..358 degrees in 2-degree steps. Code 0 is reserved for "no
        // direction".
        var angle = (inputDirection._encodedAngle - 1) * 2;
        return FPVector2.Rotate(FPVector2.Up, angle * FP.Deg2Rad);
      } else {
        return default;
      }
    }

    public static implicit operator InputDirection(FPVector2 direction) {
      InputDirection inputDirection = default;
      if (direction != default) {
        var degrees = FPVector2.RadiansSigned(FPVector2.Up, direction.Normalized) * FP.Rad2Deg;
        // Maps the signed angle onto 0..360, halves it and adds 1 so zero stays free, e.g. -90
        // degrees becomes 270 and then code 136. Truncation by AsInt loses up to 2 degrees.
        degrees = (degrees + 360) % 360 / 2 + 1; //NOTE: clockwise rotation is >= 1 and counter clockwise is < 1

        inputDirection._encodedAngle = (byte)degrees.AsInt;
      }
      return inputDirection;
    }

    public override readonly int GetHashCode() => _encodedAngle * 397;
  }

}
