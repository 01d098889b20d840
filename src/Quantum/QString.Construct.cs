using System;

namespace Quantum {
  public static partial class QString {
    /// <summary>
    /// Stores the first charCount chars of str in qstr. The caller makes sure they fit in
    /// maxByteCount bytes.
    /// </summary>
    public static unsafe void ConstructNoByteCountCheck<T>(string str, int charCount, int maxByteCount, out T qstr) where T : unmanaged, IQString {
      qstr = default;
      fixed (T* qstrPtr = &qstr)
      fixed (char* chars = str) {
        var common = (QStringCommonLayout*)qstrPtr;
        common->byteCount = (ushort)(charCount * sizeof(char));
        Buffer.MemoryCopy(chars, common->bytes, maxByteCount, charCount * sizeof(char));
      }
    }
  }
}
