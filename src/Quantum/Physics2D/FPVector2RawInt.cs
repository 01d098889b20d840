/*
 * Holds a 2D vector as two 32-bit raw fixed-point values, converts it to an FPVector2 on demand,
 * and reads or writes it through a ByteStream.
 */
namespace Quantum.Physics2D {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// Raw int representation of a <see cref="FPVector2"/> .
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  struct FPVector2RawInt : IByteStreamSerializable {
    public const int SIZE = 8;

    [FieldOffset(0)]
    public int XRawInt;
    [FieldOffset(4)]
    public int YRawInt;

    /// <summary>
    /// Each int is widened to become the raw value of an FP, so no scaling occurs.
    /// </summary>
    public static implicit operator FPVector2(FPVector2RawInt rawIntVector) {
      return new FPVector2 {
        X = new FP{ RawValue = rawIntVector.XRawInt },
        Y = new FP{ RawValue = rawIntVector.YRawInt },
      };
    }

    /// <summary>
    /// Writing and reading use the same X-then-Y order, so one method serves both directions.
    /// </summary>
    public void Serialize(ByteStream stream, bool write) {
      if (write) {
        stream.WriteInt(XRawInt);
        stream.WriteInt(YRawInt);
      } else {
        XRawInt = stream.ReadInt();
        YRawInt = stream.ReadInt();
      }
    }
  }
}
