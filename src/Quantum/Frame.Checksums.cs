namespace Quantum {
  using System;
  using Photon.Deterministic;
  using System.Runtime.CompilerServices;

  /// <summary>
  /// This class is an encoder for writing to the native CRC64 implementation 
  /// using the same serializer interface as third party data structures.
  /// </summary>
  public unsafe class FrameChecksumerBitStream : IBitStream {

    /// <summary>
    /// Running CRC64 state. Every value written is folded into it in call order, so two streams
    /// match only if they receive the same values in the same order with the same start value.
    /// </summary>
    ulong _crc;

    /// <summary>
    /// Write mode does absolutely nothing here.
    /// </summary>
    public bool Writing { get; set; }
    /// <summary>
    /// Read mode does absolutely nothing here.
    /// </summary>
    public bool Reading { get; set; }

    /// <summary>
    /// The current checksum.
    /// </summary>
    public ulong Checksum {
      get { return _crc; }
      set { _crc = value; }
    }

    /// <summary>
    /// The amount of bytes required for the data.
    /// </summary>
    public int BytesRequired {
      // Always 8 because the only output is the 64-bit checksum, as Data shows.
      get { return 8; }
    }

    /// <summary>
    /// Data is not supported and returns the CRC as bytes.
    /// </summary>
    public byte[] Data {
      // Byte order follows BitConverter and so the host's endianness.
      get { return BitConverter.GetBytes(_crc); }
    }

    /// <summary>
    /// Initializes the class with a starting checksum.
    /// </summary>
    public FrameChecksumerBitStream() {
      this._crc = 0;
    }

    /// <summary>
    /// Initializes the class with a given checksum.
    /// </summary>
    public FrameChecksumerBitStream(ulong crc) {
      this._crc = crc;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void CRC<T>(T value) where T : unmanaged {
      // Hashes the raw bytes of the value, sizeof(T) of them. Floats and doubles are therefore
      // hashed by bit pattern, so two values that compare equal but differ in bits give different
      // checksums.
      _crc = CRC64.Calculate(_crc, &value, sizeof(T));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void CRC<T>(T* value) where T : unmanaged {
      _crc = CRC64.Calculate(_crc, value, sizeof(T));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void CRC<T>(T* value, int length) where T : unmanaged {
      // Byte count is element size times length: 3 ints give 12 bytes. No check is made for a
      // negative length or an overflowing product.
      _crc = CRC64.Calculate(_crc, value, sizeof(T) * length);
    }

    /// <summary>
    /// Returns <paramref name="condition"/> but computes a checksum for it.
    /// </summary>
    /// <param name="condition">Returns <paramref name="condition"/></param>
    public bool Condition(bool condition) {
      // Bools are folded in as one byte, 1 or 0, so the result does not depend on how bool is laid
      // out in memory.
      CRC((byte)(condition ? 1 : 0));
      return condition;
    }

    /// <summary>
    /// Resets the checksum.
    /// </summary>
    public void Reset(ulong crc) {
      this._crc = crc;
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <param name="value">Not used.</param>
    public void Serialize(ref string value) {
      // Strings cannot be folded in; any state that serializes a string cannot be checksummed with
      // this stream.
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Accumulates a CRC64 for bool.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref bool value) {
      CRC((byte)(value ? 1 : 0));
    }

    /// <summary>
    /// Accumulates a CRC64 for single.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref float value) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for double.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref double value) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for long.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref long value) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for ulong.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref ulong value) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for FP.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref FP value) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for FPVector2.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref FPVector2 value) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for FPVector3.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref FPVector3 value) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for FPQuaternion.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref FPQuaternion value) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for byte.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref byte value) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for uint.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref uint value) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for uint.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref uint value, int bits) {
      // The bits argument is ignored: the full 32-bit value is hashed, so bits above the requested
      // width still change the checksum.
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for ulong.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref ulong value, int bits) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for int.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref int value) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for int.
    /// </summary>
    /// <param name="value">The data to compute a CRC64 for.</param>
    public void Serialize(ref int value, int bits) {
      CRC(value);
    }

    /// <summary>
    /// Accumulates a CRC64 for byte.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void Serialize(byte* v) {
      // Pointer overloads hash exactly one element of the pointed-to type.
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for sbyte.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void Serialize(sbyte* v) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for short.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void Serialize(short* v) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for ushort.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void Serialize(ushort* v) {
      CRC(v);
    }


    /// <summary>
    /// Accumulates a CRC64 for int.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void Serialize(int* v) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for uint.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void Serialize(uint* v) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for long.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void Serialize(long* v) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for ulong.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void Serialize(ulong* v) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for uint.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void Serialize(uint* v, int bits) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for int.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void Serialize(int* v, int bits) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for byte.
    /// </summary>
    /// <param name="buffer">The data to compute a CRC64 for.</param>
    public void SerializeBuffer(byte* buffer, int length) {
      // length counts elements, not bytes.
      CRC(buffer, length);
    }

    /// <summary>
    /// Accumulates a CRC64 for sbyte.
    /// </summary>
    /// <param name="buffer">The data to compute a CRC64 for.</param>
    public void SerializeBuffer(sbyte* buffer, int length) {
      CRC(buffer, length);
    }

    /// <summary>
    /// Accumulates a CRC64 for short.
    /// </summary>
    /// <param name="buffer">The data to compute a CRC64 for.</param>
    public void SerializeBuffer(short* buffer, int length) {
      CRC(buffer, length);
    }

    /// <summary>
    /// Accumulates a CRC64 for ushort.
    /// </summary>
    /// <param name="buffer">The data to compute a CRC64 for.</param>
    public void SerializeBuffer(ushort* buffer, int length) {
      CRC(buffer, length);
    }

    /// <summary>
    /// Accumulates a CRC64 for int.
    /// </summary>
    /// <param name="buffer">The data to compute a CRC64 for.</param>
    public void SerializeBuffer(int* buffer, int length) {
      CRC(buffer, length);
    }

    /// <summary>
    /// Accumulates a CRC64 for uint.
    /// </summary>
    /// <param name="buffer">The data to compute a CRC64 for.</param>
    public void SerializeBuffer(uint* buffer, int length) {
      CRC(buffer, length);
    }

    /// <summary>
    /// Accumulates a CRC64 for long.
    /// </summary>
    /// <param name="buffer">The data to compute a CRC64 for.</param>
    public void SerializeBuffer(long* buffer, int length) {
      CRC(buffer, length);
    }

    /// <summary>
    /// Accumulates a CRC64 for ulong.
    /// </summary>
    /// <param name="buffer">The data to compute a CRC64 for.</param>
    public void SerializeBuffer(ulong* buffer, int length) {
      CRC(buffer, length);
    }

    /// <summary>
    /// Accumulates a CRC64 for bool.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public bool WriteBool(bool v) {
      // Returns v so it can guard the write that follows, as in SerializeArrayLength.
      CRC((byte)(v ? 1 : 0));
      return v;
    }

    /// <summary>
    /// Accumulates a CRC64 for bool.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public bool WriteBoolean(bool v) {
      CRC((byte)(v ? 1 : 0));
      return v;
    }

    /// <summary>
    /// Accumulates a CRC64 for int.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void WriteInt(int v) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for uint.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void WriteUInt(uint v) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for FP.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void WriteFP(FP v) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for FPVector2.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void WriteFPVector2(FPVector2 v) {
      CRC(v);
    }


    /// <summary>
    /// Accumulates a CRC64 for FPVector3.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void WriteFPVector3(FPVector3 v) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for long.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void WriteLong(long v) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for ulong.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void WriteULong(ulong v) {
      CRC(v);
    }

    /// <summary>
    /// Accumulates a CRC64 for byte.
    /// </summary>
    /// <param name="v">The data to compute a CRC64 for.</param>
    public void WriteByte(byte v) {
      CRC(v);
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <param name="value">Not used.</param>
    public void Serialize(ref int[] value) {
      // Folds the null flag and length into the checksum and then throws anyway, so the checksum
      // is already changed when the exception is raised.
      if (WriteBoolean(value != null)) WriteInt(value.Length);
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <param name="value">Not used.</param>
    public void Serialize(ref byte[] value) {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <param name="array">Not used.</param>
    /// <param name="length">Not used.</param>
    public void Serialize(ref byte[] array, ref int length) {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <param name="value">Not used.</param>
    /// <param name="fixedSize">Not used.</param>
    public void Serialize(ref byte[] value, int fixedSize) {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <param name="array">Not used.</param>
    /// <param name="length">Not used.</param>
    /// <param name="fixedSize">Not used.</param>
    public void Serialize(ref byte[] array, ref int length, int fixedSize) {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Accumulates a CRC64 for whether the array is set and, if so, for its length capped at <paramref name="maxLength"/>.
    /// </summary>
    /// <param name="array">The array whose length is used.</param>
    /// <param name="maxLength">The largest length taken into account.</param>
    /// <returns>The capped length, or 0 for a null array.</returns>
    public int SerializeArrayLength<T>(ref T[] array, int maxLength = int.MaxValue) {
      if (WriteBoolean(array != null)) {
        // The length is capped at maxLength before it is written, so two arrays that differ only
        // past maxLength produce the same checksum. Example: lengths 10 and 12 with maxLength 8
        // both write 8.
        var actualLength = Math.Min(array.Length, maxLength);
        WriteInt(actualLength);
        return actualLength;
      }
      // A null array writes only the false flag and yields 0, which keeps it distinct from an
      // empty array, which writes true followed by 0.
      return 0;
    }

    /// <summary>
    /// Accumulates a CRC64 for the array length and passes each element to <paramref name="serializer"/>.
    /// </summary>
    /// <param name="array">The array to compute a CRC64 for.</param>
    /// <param name="serializer">Called for each element.</param>
    /// <param name="maxLength">The largest number of elements taken into account.</param>
    public void SerializeArray<T>(ref T[] array, BitStream.ArrayElementSerializer<T> serializer, int maxLength = int.MaxValue) {
      // The length is written before any element, so elements hashed in order cannot be confused
      // with a shorter array followed by other data.
      var length = this.SerializeArrayLength(ref array, maxLength);
      for (int i = 0; i < length; i++) {
        // The serializer decides how each element is hashed and may call back into this stream.
        serializer(ref array[i]);
      }
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <returns>Not supported.</returns>
    public long ReadLong() {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <returns>Not supported.</returns>
    public uint ReadUInt() {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <returns>Not supported.</returns>
    public bool ReadBool() {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <returns>Not supported.</returns>
    public bool ReadBoolean() {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <returns>Not supported.</returns>
    public byte ReadByte() {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <returns>Not supported.</returns>
    public ulong ReadULong() {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <returns>Not supported.</returns>
    public int ReadInt() {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <returns>Not supported.</returns>
    public FP ReadFP() {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <returns>Not supported.</returns>
    public FPVector2 ReadFPVector2() {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <returns>Not supported.</returns>
    public FPVector3 ReadFPVector3() {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <param name="data">Not used.</param>
    public void CopyFromArray(byte[] data) {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <param name="data">Not used.</param>
    /// <param name="length">Not used.</param>
    public void CopyFromBuffer(byte* data, int length) {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <returns>Not supported.</returns>
    public byte[] ToArray() {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Sets the crc to zero.
    /// </summary>
    public void Reset() {
      // Same effect as Reset(0), matching the start value used by the parameterless constructor.
      _crc = 0;
    }
  }
}
