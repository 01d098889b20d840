/*
 * Stores a fixed-point quaternion as four 32-bit raw values, with a raw-value hash and conversions
 * to and from FPQuaternion. It reads and writes the same four fields through a ByteStream in X, Y,
 * Z, W order.
 */
namespace Quantum.Physics3D {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  // interop version of FPQuaternion that is equatable.
  [StructLayout(LayoutKind.Explicit)]
  unsafe struct FPQuaternionRawInt : IByteStreamSerializable {
    public const int SIZE = 16;

    [FieldOffset(0)] public int RawIntX;
    [FieldOffset(4)] public int RawIntY;
    [FieldOffset(8)] public int RawIntZ;
    [FieldOffset(12)] public int RawIntW;

    public void Serialize(ByteStream stream, bool write) {
      if (write) {
        stream.WriteInt(RawIntX);
        stream.WriteInt(RawIntY);
        stream.WriteInt(RawIntZ);
        stream.WriteInt(RawIntW);
      }
      else {
        RawIntX = stream.ReadInt();
        RawIntY = stream.ReadInt();
        RawIntZ = stream.ReadInt();
        RawIntW = stream.ReadInt();
      }
    }

    /// <summary>
    /// Folds the components in X, Y, Z, W order as hash = hash × 31 + component, starting from 17.
    /// All zeros gives 17 × 31⁴ = 15,699,857, and swapping two different components changes the
    /// result.
    /// </summary>
    public override readonly int GetHashCode() {
      int hashCode = 17;
      hashCode = hashCode * 31 + this.RawIntX;
      hashCode = hashCode * 31 + this.RawIntY;
      hashCode = hashCode * 31 + this.RawIntZ;
      hashCode = hashCode * 31 + this.RawIntW;
      return hashCode;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator FPQuaternion(FPQuaternionRawInt raw) {
      FPQuaternion ret = default;
      ret.X.RawValue = raw.RawIntX;
      ret.Y.RawValue = raw.RawIntY;
      ret.Z.RawValue = raw.RawIntZ;
      ret.W.RawValue = raw.RawIntW;
      return ret;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static explicit operator FPQuaternionRawInt(FPQuaternion fp) {
      FPQuaternionRawInt ret;
      ret.RawIntX = (int)fp.X.RawValue;
      ret.RawIntY = (int)fp.Y.RawValue;
      ret.RawIntZ = (int)fp.Z.RawValue;
      ret.RawIntW = (int)fp.W.RawValue;
      return ret;
    }
  }
}
