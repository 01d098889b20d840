/*
 * Stores a fixed-point 3D vector as three 32-bit raw values in 12 bytes, with ByteStream
 * serialization, a raw-value hash and conversions to and from FPVector3. Both conversions are
 * implicit, so FPVector3 values turn into this type without a cast, including the narrowing
 * direction.
 */
namespace Quantum.Physics3D
{
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  // interop version of FPVector3 that is equatable.
  [StructLayout(LayoutKind.Explicit)]
  unsafe struct FPVector3RawInt : IByteStreamSerializable
  {
    public const int SIZE = 12;
    public const int ALIGNMENT = 4;
  
    [FieldOffset(0)] public int RawIntX;
    [FieldOffset(4)] public int RawIntY;
    [FieldOffset(8)] public int RawIntZ;

    public void Serialize(ByteStream stream, bool write) {
      if (write) {
        stream.WriteInt(RawIntX);
        stream.WriteInt(RawIntY);
        stream.WriteInt(RawIntZ);
      }
      else {
        RawIntX = stream.ReadInt();
        RawIntY = stream.ReadInt();
        RawIntZ = stream.ReadInt();
      }
    }

    /// <summary>
    /// The value arrives as a copy and is serialized in place. When reading, the caller must use
    /// the returned value, because the argument itself is not changed.
    /// </summary>
    public static FPVector3RawInt Serialize(ByteStream stream, bool write, FPVector3RawInt value) {
      value.Serialize(stream, write);
      return value;
    }

    /// <summary>
    /// Same scheme as the quaternion hash over three components: all zeros gives 17 × 31³ =
    /// 506,447.
    /// </summary>
    public override readonly int GetHashCode() {
      int hashCode = 17;
      hashCode = hashCode * 31 + this.RawIntX;
      hashCode = hashCode * 31 + this.RawIntY;
      hashCode = hashCode * 31 + this.RawIntZ;
      return hashCode;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator FPVector3(FPVector3RawInt raw) {
      FPVector3 ret = default;
      ret.X.RawValue = raw.RawIntX;
      ret.Y.RawValue = raw.RawIntY;
      ret.Z.RawValue = raw.RawIntZ;
      return ret;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator FPVector3RawInt(FPVector3 fp) {
      FPVector3RawInt ret;
      ret.RawIntX = (int)fp.X.RawValue;
      ret.RawIntY = (int)fp.Y.RawValue;
      ret.RawIntZ = (int)fp.Z.RawValue;
      return ret;
    }
  }
}
