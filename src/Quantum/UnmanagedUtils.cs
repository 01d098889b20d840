namespace Quantum {
  using System;
  using System.Text;

  /// <summary>
  /// Helpers for data kept in unmanaged memory.
  /// </summary>
  public static unsafe class UnmanagedUtils {
    /// <summary>
    /// Copies count items into a new managed array.
    /// </summary>
    public static T[] ToManagedArray<T>(T* items, int count) where T : unmanaged {
      var result = new T[count];
      new ReadOnlySpan<T>(items, count).CopyTo(result);
      return result;
    }

    /// <summary>
    /// Prints bitCount bits, lowest bit of the first byte first, bitsPerLine to a line.
    /// </summary>
    public static void PrintBytesBits(byte* bytes, int bitCount, int bitsPerLine, FramePrinter printer) {
      var line = new StringBuilder(bitsPerLine);
      for (var i = 0; i < bitCount; ++i) {
        line.Append((bytes[i >> 3] & (1 << (i & 7))) != 0 ? '1' : '0');
        if (line.Length == bitsPerLine || i == bitCount - 1) {
          printer.AddLine(line.ToString());
          line.Clear();
        }
      }
    }
  }
}
