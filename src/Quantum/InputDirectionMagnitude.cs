using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum {

  /// <summary>
  /// Utility struct to pass through commands, which uses byte data to encode the direction vector
  /// It encodes the angle and the magnitude in one byte each
  /// same kind of struct can be used for ShootDirection or RotationDirection for example
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct InputDirectionMagnitude {
    public const int SIZE = 4;
    [FieldOffset(0)] [FieldOverlap(0)] byte _encodedAngle;
    [FieldOffset(1)] [FieldOverlap(1)] byte _encodedMagnitude;
    /// <summary>
    /// Overlaps both bytes so the struct is 4 bytes wide. Angle and magnitude sit in the low two
    /// bytes.
    /// </summary>
    [FieldOffset(0)] [FieldOverlap(0)] int _padding; // padding to align with 4bytes which is the minimum size of positions in commands

    public static implicit operator FPVector2(InputDirectionMagnitude inputDirection) {
      if (inputDirection._encodedAngle != 0) {
        var angle = (inputDirection._encodedAngle - 1) * 2;
        // The magnitude byte 0..255 maps to 0..1, e.g. 128 gives about 0.502.
        var magnitude = (FP)inputDirection._encodedMagnitude / byte.MaxValue;
        return FPVector2.Rotate(FPVector2.Up, angle * FP.Deg2Rad) * magnitude;
      } else {
        return default;
      }
    }

    public static implicit operator InputDirectionMagnitude(FPVector2 direction) {
      InputDirectionMagnitude inputDirection = default;
      if (direction != default) {
        direction = FPVector2.Normalize(direction, out var magnitude);

        // Magnitudes above 1 overflow the byte cast and wrap, so callers should pass vectors of
        // length at most 1.
        inputDirection._encodedMagnitude = ((byte)(magnitude * byte.MaxValue).AsInt);

        var degrees = FPVector2.RadiansSigned(FPVector2.Up, direction) * FP.Rad2Deg;
        // Same angle encoding as InputDirection. The magnitude is stored separately, so a
        // zero-length direction never reaches this point.
        degrees = (degrees + 360) % 360 / 2 + 1; //NOTE: clockwise rotation is >= 1 and counter clockwise is < 1

        inputDirection._encodedAngle = (byte)degrees.AsInt;
      }
      return inputDirection;
    }

    public override readonly int GetHashCode() => _encodedAngle * 397 ^ _encodedMagnitude;
  }

}
