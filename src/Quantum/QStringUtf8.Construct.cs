using System.Text;

namespace Quantum {
  public static partial class QStringUtf8 {
    /// <summary>
    /// Stores the first charCount chars of str in qstr, encoded as UTF-8. The caller makes sure
    /// they fit in maxByteCount bytes.
    /// </summary>
    public static unsafe void ConstructNoByteCountCheck<T>(string str, int charCount, int maxByteCount, out T qstr) where T : unmanaged, IQStringUtf8 {
      qstr = default;
      fixed (T* qstrPtr = &qstr)
      fixed (char* chars = str) {
        var common = (QStringCommonLayout*)qstrPtr;
        common->byteCount = (ushort)(charCount == 0 ? 0 : Encoding.UTF8.GetBytes(chars, charCount, common->bytes, maxByteCount));
      }
    }
  }
}
