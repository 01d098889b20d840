namespace Quantum {
  using System;

  /// <summary>
  /// CRC-64 with the ECMA-182 polynomial, bit-reflected (the CRC-64/XZ variant). Calls chain: the
  /// result for a block followed by another equals two calls, the second passed the first's result.
  /// </summary>
  public static unsafe class CRC64 {
    const UInt64 POLYNOMIAL = 0xC96C5795D7870F42UL;

    static readonly UInt64[] _table = CreateTable();

    public static UInt64 Calculate(UInt64 crc, void* data, Int32 size) {
      var bytes = (Byte*)data;
      crc = ~crc;
      for (var i = 0; i < size; ++i) {
        crc = _table[(Byte)crc ^ bytes[i]] ^ (crc >> 8);
      }
      return ~crc;
    }

    static UInt64[] CreateTable() {
      var table = new UInt64[256];
      for (var i = 0; i < 256; ++i) {
        var value = (UInt64)i;
        for (var bit = 0; bit < 8; ++bit) {
          value = (value & 1) != 0 ? (value >> 1) ^ POLYNOMIAL : value >> 1;
        }
        table[i] = value;
      }
      return table;
    }
  }
}
