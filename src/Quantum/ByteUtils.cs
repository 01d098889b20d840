namespace Quantum {
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Writes numbers into byte buffers (in BitConverter's byte order) and packs lists of byte blocks
  /// into one array: a block count, then each block as its length followed by its bytes.
  /// </summary>
  public static class ByteUtils {
    /// <summary>
    /// Writes value at offset and returns the number of bytes written.
    /// </summary>
    public static int WriteBytes(int value, byte[] buffer, int offset) {
      BitConverter.TryWriteBytes(buffer.AsSpan(offset, sizeof(int)), value);
      return sizeof(int);
    }

    public static int WriteBytes(long value, byte[] buffer, int offset) {
      BitConverter.TryWriteBytes(buffer.AsSpan(offset, sizeof(long)), value);
      return sizeof(long);
    }

    public static byte[] PackByteBlocks(byte[][] blocks) {
      var size = sizeof(int);
      foreach (var block in blocks) {
        size += sizeof(int) + block.Length;
      }
      var result = new byte[size];
      var offset = WriteBytes(blocks.Length, result, 0);
      foreach (var block in blocks) {
        offset += WriteBytes(block.Length, result, offset);
        Buffer.BlockCopy(block, 0, result, offset, block.Length);
        offset += block.Length;
      }
      return result;
    }

    public static List<byte[]> ReadByteBlocks(byte[] packed) {
      var count = BitConverter.ToInt32(packed, 0);
      var offset = sizeof(int);
      var result = new List<byte[]>(count);
      for (int i = 0; i < count; ++i) {
        var length = BitConverter.ToInt32(packed, offset);
        offset += sizeof(int);
        result.Add(packed.AsSpan(offset, length).ToArray());
        offset += length;
      }
      return result;
    }
  }
}
