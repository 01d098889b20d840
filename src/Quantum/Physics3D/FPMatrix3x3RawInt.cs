/*
 * Stores a 3×3 fixed-point matrix as nine 32-bit raw values in a 40-byte explicit layout and moves
 * it to and from FPMatrix3x3 and a ByteStream. The conversions copy each element's raw value, so a
 * matrix survives the round trip only when every raw value fits in an int.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics3D {
  [StructLayout(LayoutKind.Explicit)]
  unsafe struct FPMatrix3x3RawInt : IByteStreamSerializable {
    /// <summary>
    /// The nine ints start at offset 4, so bytes 0–3 are unused: 4 + 9 × 4 = 40.
    /// </summary>
    public const int SIZE = 40;

    [FieldOffset(4)] public int M00;
    [FieldOffset(8)] public int M01;
    [FieldOffset(12)] public int M02;
    [FieldOffset(16)] public int M10;
    [FieldOffset(20)] public int M11;
    [FieldOffset(24)] public int M12;
    [FieldOffset(28)] public int M20;
    [FieldOffset(32)] public int M21;
    [FieldOffset(36)] public int M22;

    public static explicit operator FPMatrix3x3RawInt(FPMatrix3x3 m) {
      FPMatrix3x3RawInt raw;
      // The cast to int narrows the 64-bit raw value; any element outside the int range does not
      // come back unchanged.
      raw.M00 = (int)m.M00.RawValue;
      raw.M01 = (int)m.M01.RawValue;
      raw.M02 = (int)m.M02.RawValue;
      raw.M10 = (int)m.M10.RawValue;
      raw.M11 = (int)m.M11.RawValue;
      raw.M12 = (int)m.M12.RawValue;
      raw.M20 = (int)m.M20.RawValue;
      raw.M21 = (int)m.M21.RawValue;
      raw.M22 = (int)m.M22.RawValue;
      return raw;
    }

    public static explicit operator FPMatrix3x3(FPMatrix3x3RawInt raw) {
      FPMatrix3x3 m = default;
      m.M00.RawValue = raw.M00;
      m.M01.RawValue = raw.M01;
      m.M02.RawValue = raw.M02;
      m.M10.RawValue = raw.M10;
      m.M11.RawValue = raw.M11;
      m.M12.RawValue = raw.M12;
      m.M20.RawValue = raw.M20;
      m.M21.RawValue = raw.M21;
      m.M22.RawValue = raw.M22;
      return m;
    }


    /// <summary>
    /// Writes and reads the elements row by row from M00 to M22, so both branches must keep the
    /// same order. Bytes 0–3 of the layout are not sent.
    /// </summary>
    public void Serialize(ByteStream stream, bool write) {
      if (write) {
        stream.WriteInt(M00);
        stream.WriteInt(M01);
        stream.WriteInt(M02);
        stream.WriteInt(M10);
        stream.WriteInt(M11);
        stream.WriteInt(M12);
        stream.WriteInt(M20);
        stream.WriteInt(M21);
        stream.WriteInt(M22);
      }
      else {
        M00 = stream.ReadInt();
        M01 = stream.ReadInt();
        M02 = stream.ReadInt();
        M10 = stream.ReadInt();
        M11 = stream.ReadInt();
        M12 = stream.ReadInt();
        M20 = stream.ReadInt();
        M21 = stream.ReadInt();
        M22 = stream.ReadInt();
      }
    }
  }
}
