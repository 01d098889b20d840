namespace Photon.Deterministic {
  using System;
  using System.Text;

  /// <summary>
  /// A bit stream: values take exactly their bit width (a bool one bit), least significant bit
  /// first. The same Serialize calls write while <see cref="Writing"/> and read while
  /// <see cref="Reading"/>, so one method describes both directions.
  /// </summary>
  public unsafe class BitStream : IBitStream {
    public delegate void ArrayElementSerializer<T>(ref T element);

    byte[] _data;
    // Both in bits: the read/write position, and the end of the data that can be read.
    int _position;
    int _end;

    public bool Writing { get; set; }

    public bool Reading {
      get => !Writing;
      set => Writing = !value;
    }

    /// <summary>
    /// An empty stream for writing; <paramref name="size"/> is the initial capacity in bytes.
    /// </summary>
    public BitStream(int size) {
      _data = new byte[Math.Max(size, 1)];
      Writing = true;
    }

    /// <summary>
    /// A stream for reading a copy of <paramref name="data"/>.
    /// </summary>
    public BitStream(byte[] data) {
      _data = new byte[1];
      CopyFromArray(data);
    }

    public void Reset() {
      _position = 0;
      _end = 0;
    }

    /// <summary>
    /// The bytes written so far; the last one is padded with zero bits.
    /// </summary>
    public byte[] ToArray() {
      var result = new byte[(_end + 7) >> 3];
      Array.Copy(_data, result, result.Length);
      return result;
    }

    /// <summary>
    /// Replaces the contents with <paramref name="data"/> and rewinds for reading.
    /// </summary>
    public void CopyFromArray(byte[] data) {
      fixed (byte* p = data) {
        CopyFromBuffer(p, data.Length);
      }
    }

    public void CopyFromBuffer(byte* data, int length) {
      if (_data.Length < length) {
        _data = new byte[length];
      }
      new ReadOnlySpan<byte>(data, length).CopyTo(_data);
      _position = 0;
      _end = length << 3;
      Writing = false;
    }

    public void WriteBits(ulong value, int bits) {
      var needed = (_position + bits + 7) >> 3;
      if (needed > _data.Length) {
        Array.Resize(ref _data, Math.Max(needed, _data.Length * 2));
      }
      while (bits > 0) {
        var offset = _position & 7;
        var count = Math.Min(8 - offset, bits);
        var mask = ((1 << count) - 1) << offset;
        ref var b = ref _data[_position >> 3];
        b = (byte)((b & ~mask) | (((int)value << offset) & mask));
        value >>= count;
        _position += count;
        bits -= count;
      }
      _end = Math.Max(_end, _position);
    }

    public ulong ReadBits(int bits) {
      if (_position + bits > _end) {
        throw new InvalidOperationException($"Reading {bits} bits at bit {_position} passes the end of the stream ({_end} bits)");
      }
      ulong value = 0;
      for (var shift = 0; bits > 0;) {
        var offset = _position & 7;
        var count = Math.Min(8 - offset, bits);
        value |= (ulong)((_data[_position >> 3] >> offset) & ((1 << count) - 1)) << shift;
        shift += count;
        _position += count;
        bits -= count;
      }
      return value;
    }

    public bool WriteBool(bool v) {
      WriteBits(v ? 1UL : 0UL, 1);
      return v;
    }

    public bool ReadBool() => ReadBits(1) != 0;
    public bool WriteBoolean(bool v) => WriteBool(v);
    public bool ReadBoolean() => ReadBool();
    public void WriteByte(byte v) => WriteBits(v, 8);
    public byte ReadByte() => (byte)ReadBits(8);
    public void WriteInt(int v) => WriteBits((uint)v, 32);
    public int ReadInt() => (int)ReadBits(32);
    public void WriteUInt(uint v) => WriteBits(v, 32);
    public uint ReadUInt() => (uint)ReadBits(32);
    public void WriteLong(long v) => WriteBits((ulong)v, 64);
    public long ReadLong() => (long)ReadBits(64);
    public void WriteULong(ulong v) => WriteBits(v, 64);
    public ulong ReadULong() => ReadBits(64);

    /// <summary>
    /// A presence bit, then for a non-null string its UTF-8 byte count and bytes.
    /// </summary>
    public void WriteString(string v) {
      WriteByteArrayLengthPrefixed(v == null ? null : Encoding.UTF8.GetBytes(v));
    }

    public string ReadString() {
      var bytes = ReadByteArrayLengthPrefixed();
      return bytes == null ? null : Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// A null array is the single bit false; otherwise true, the length and the bytes.
    /// </summary>
    public void WriteByteArrayLengthPrefixed(byte[] array) {
      if (WriteBool(array != null)) {
        WriteInt(array.Length);
        fixed (byte* p = array) {
          SerializeBuffer(p, array.Length);
        }
      }
    }

    public byte[] ReadByteArrayLengthPrefixed() {
      if (!ReadBool()) {
        return null;
      }
      var array = new byte[ReadInt()];
      fixed (byte* p = array) {
        SerializeBuffer(p, array.Length);
      }
      return array;
    }

    public void Serialize(ref bool value) {
      if (Writing) WriteBool(value); else value = ReadBool();
    }

    public void Serialize(ref byte value) {
      if (Writing) WriteByte(value); else value = ReadByte();
    }

    public void Serialize(ref short value) {
      if (Writing) WriteBits((ushort)value, 16); else value = (short)ReadBits(16);
    }

    public void Serialize(ref ushort value) {
      if (Writing) WriteBits(value, 16); else value = (ushort)ReadBits(16);
    }

    public void Serialize(ref int value) {
      if (Writing) WriteInt(value); else value = ReadInt();
    }

    public void Serialize(ref uint value) {
      if (Writing) WriteUInt(value); else value = ReadUInt();
    }

    public void Serialize(ref long value) {
      if (Writing) WriteLong(value); else value = ReadLong();
    }

    public void Serialize(ref ulong value) {
      if (Writing) WriteULong(value); else value = ReadULong();
    }

    public void Serialize(ref FP value) {
      Serialize(ref value.RawValue);
    }

    public void Serialize(ref string value) {
      if (Writing) WriteString(value); else value = ReadString();
    }

    public void Serialize(ref byte[] value) {
      if (Writing) WriteByteArrayLengthPrefixed(value); else value = ReadByteArrayLengthPrefixed();
    }

    /// <summary>
    /// Streams <paramref name="length"/> raw bytes at <paramref name="buffer"/>.
    /// </summary>
    public void SerializeBuffer(byte* buffer, int length) {
      for (var i = 0; i < length; ++i) {
        Serialize(ref buffer[i]);
      }
    }

    /// <summary>
    /// A presence bit, then the length capped at <paramref name="maxLength"/>. Reading allocates
    /// the array (null when absent); returns the length, 0 for null.
    /// </summary>
    public int SerializeArrayLength<T>(ref T[] array, int maxLength = int.MaxValue) {
      if (Writing) {
        if (WriteBool(array != null)) {
          var length = Math.Min(array.Length, maxLength);
          WriteInt(length);
          return length;
        }
        return 0;
      }
      if (!ReadBool()) {
        array = null;
        return 0;
      }
      var count = ReadInt();
      if (count < 0 || count > maxLength) {
        throw new InvalidOperationException($"Array length {count} read from the stream is outside 0..{maxLength}");
      }
      if (array == null || array.Length != count) {
        array = new T[count];
      }
      return count;
    }

    public void SerializeArray<T>(ref T[] array, ArrayElementSerializer<T> serializer, int maxLength = int.MaxValue) {
      var length = SerializeArrayLength(ref array, maxLength);
      for (var i = 0; i < length; ++i) {
        serializer(ref array[i]);
      }
    }
  }
}
