namespace Quantum {
  /// <summary>
  /// Marks a fixed-size UTF-16 string struct: a ushort byte count at offset 0, then the chars'
  /// bytes (see <see cref="QString"/>).
  /// </summary>
  public interface IQString {
  }
}
