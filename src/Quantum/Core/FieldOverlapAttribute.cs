namespace Quantum.Core {
  using System;

  /// <summary>
  /// Allows a field of an explicit-layout struct to share memory from <see cref="Offset"/> on
  /// with the other fields marked with the same offset.
  /// </summary>
  public class FieldOverlapAttribute : Attribute {
    public FieldOverlapAttribute(int offset) {
      Offset = offset;
    }

    public int Offset { get; }
  }
}
