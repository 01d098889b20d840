namespace Photon.Deterministic {
  using System;
  using System.Collections.Generic;
  using System.Text;

  /// <summary>
  /// A byte-aligned little-endian stream over a byte array, used for asset data (navmesh, runtime
  /// triangles). The array grows when a write passes its end.
  /// </summary>
  public class ByteStream : IDisposable {
    public byte[] Data;
    public int Position;

    public ByteStream() {
    }

    public ByteStream(int size) {
      Data = new byte[size];
    }

    /// <summary>
    /// Reads from (or overwrites) <paramref name="data"/> itself, from position 0.
    /// </summary>
    public ByteStream(byte[] data) {
      Data = data;
    }

    public void Reset() {
      Position = 0;
    }

    /// <summary>
    /// The bytes before <see cref="Position"/>.
    /// </summary>
    public byte[] ToArray() {
      var result = new byte[Position];
      Array.Copy(Data ?? Array.Empty<byte>(), result, Position);
      return result;
    }

    public void WriteByte(byte value) {
      Reserve(1);
      Data[Position++] = value;
    }

    public byte ReadByte() {
      Require(1);
      return Data[Position++];
    }

    public void WriteInt(int value) {
      Reserve(4);
      BitConverter.TryWriteBytes(new Span<byte>(Data, Position, 4), value);
      Position += 4;
    }

    public int ReadInt() {
      Require(4);
      var value = BitConverter.ToInt32(Data, Position);
      Position += 4;
      return value;
    }

    public void WriteLong(long value) {
      Reserve(8);
      BitConverter.TryWriteBytes(new Span<byte>(Data, Position, 8), value);
      Position += 8;
    }

    public long ReadLong() {
      Require(8);
      var value = BitConverter.ToInt64(Data, Position);
      Position += 8;
      return value;
    }

    /// <summary>
    /// Zig-zag varint: small magnitudes of either sign take one byte.
    /// </summary>
    public void WriteIntCompressed(int value) {
      var v = (uint)((value << 1) ^ (value >> 31));
      while (v >= 0x80) {
        WriteByte((byte)(v | 0x80));
        v >>= 7;
      }
      WriteByte((byte)v);
    }

    public int ReadIntCompressed() {
      uint v = 0;
      for (var shift = 0; ; shift += 7) {
        var b = ReadByte();
        v |= (uint)(b & 0x7F) << shift;
        if (b < 0x80) {
          break;
        }
      }
      return (int)(v >> 1) ^ -(int)(v & 1);
    }

    public void WriteBytes(byte[] bytes) {
      Reserve(bytes.Length);
      Array.Copy(bytes, 0, Data, Position, bytes.Length);
      Position += bytes.Length;
    }

    public byte[] ReadBytes(int count) {
      Require(count);
      var result = new byte[count];
      Array.Copy(Data, Position, result, 0, count);
      Position += count;
      return result;
    }

    public void Dispose() {
      Data = null;
      Position = 0;
    }

    void Reserve(int count) {
      var needed = Position + count;
      if (Data == null || Data.Length < needed) {
        Array.Resize(ref Data, Math.Max(needed, (Data?.Length ?? 0) * 2));
      }
    }

    void Require(int count) {
      if (Data == null || Position + count > Data.Length) {
        throw new InvalidOperationException($"Reading {count} bytes at {Position} passes the end of the stream");
      }
    }
  }

  /// <summary>
  /// A value that writes itself to a <see cref="ByteStream"/> and reads itself back through the
  /// same call.
  /// </summary>
  public interface IByteStreamSerializable {
    void Serialize(ByteStream stream, bool write);
  }

  /// <summary>
  /// Serializers that write when <c>write</c> is true and otherwise read, returning the value read
  /// (or the value written). <c>compressed</c> stores integers as zig-zag varints.
  /// </summary>
  public static class ByteStreamExtension {
    public static void Serialize(this ByteStream stream, bool write, ref byte value) {
      if (write) {
        stream.WriteByte(value);
      } else {
        value = stream.ReadByte();
      }
    }

    public static int Serialize(this ByteStream stream, bool write, int value, bool compressed = false) {
      if (write) {
        if (compressed) {
          stream.WriteIntCompressed(value);
        } else {
          stream.WriteInt(value);
        }
        return value;
      }
      return compressed ? stream.ReadIntCompressed() : stream.ReadInt();
    }

    public static void Serialize<T>(this ByteStream stream, bool write, ref T value) where T : IByteStreamSerializable {
      value.Serialize(stream, write);
    }

    /// <summary>
    /// Only the raw value of the FP goes through the stream, as 8 bytes.
    /// </summary>
    public static FP SerializeRaw(this ByteStream stream, bool write, FP value) {
      if (write) {
        stream.WriteLong(value.RawValue);
      } else {
        value.RawValue = stream.ReadLong();
      }
      return value;
    }

    /// <summary>
    /// The length goes first, -1 for null; a read returns an array of that length (elements
    /// default) for the caller to fill, or null.
    /// </summary>
    public static T[] SerializeArrayLength<T>(this ByteStream stream, bool write, T[] array, bool compressed = false) {
      var length = Serialize(stream, write, array?.Length ?? -1, compressed);
      if (write) {
        return array;
      }
      return length < 0 ? null : new T[length];
    }

    public static int[] SerializeIntArray(this ByteStream stream, bool write, int[] array, bool compressed = false) {
      array = SerializeArrayLength(stream, write, array, compressed);
      for (var i = 0; array != null && i < array.Length; ++i) {
        array[i] = Serialize(stream, write, array[i], compressed);
      }
      return array;
    }

    /// <summary>
    /// UTF-8 bytes after their count, -1 for null.
    /// </summary>
    public static string SerializeString(this ByteStream stream, bool write, string value) {
      if (write) {
        if (value == null) {
          stream.WriteInt(-1);
        } else {
          var bytes = Encoding.UTF8.GetBytes(value);
          stream.WriteInt(bytes.Length);
          stream.WriteBytes(bytes);
        }
        return value;
      }
      var length = stream.ReadInt();
      return length < 0 ? null : Encoding.UTF8.GetString(stream.ReadBytes(length));
    }
  }

  /// <summary>
  /// Writes each distinct value once: a repeat is written as the index of its first occurrence.
  /// Writer and reader must pass the same values in the same order and clear together.
  /// </summary>
  public class ByteSerializerHashMapper<T> where T : struct, IByteStreamSerializable {
    readonly Dictionary<T, int> _indices;
    readonly List<T> _values;

    public ByteSerializerHashMapper(int capacity) {
      _indices = new Dictionary<T, int>(capacity);
      _values = new List<T>(capacity);
    }

    public void Clear() {
      _indices.Clear();
      _values.Clear();
    }

    /// <summary>
    /// One flag byte (1 for a repeat), then either the 4-byte index or the value itself.
    /// </summary>
    public void Serialize(ByteStream stream, ref T value, bool write) {
      if (write) {
        if (_indices.TryGetValue(value, out var index)) {
          stream.WriteByte(1);
          stream.WriteInt(index);
          return;
        }
        stream.WriteByte(0);
        value.Serialize(stream, true);
      } else {
        if (stream.ReadByte() == 1) {
          value = _values[stream.ReadInt()];
          return;
        }
        value.Serialize(stream, false);
      }
      _indices[value] = _values.Count;
      _values.Add(value);
    }
  }
}
