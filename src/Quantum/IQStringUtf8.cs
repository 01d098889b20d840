namespace Quantum {
  /// <summary>
  /// Marks a fixed-size UTF-8 string struct: a ushort byte count at offset 0, then the encoded
  /// bytes (see <see cref="QStringUtf8"/>).
  /// </summary>
  public interface IQStringUtf8 {
  }
}
