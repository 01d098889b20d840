namespace Quantum {
  /// <summary>
  /// Kind of a <see cref="Shape2D"/>; one byte, as the shape's first field.
  /// </summary>
  public enum Shape2DType : byte {
    None,
    Circle,
    Polygon,
    Edge,
    Box,
    Capsule,
    Compound,
  }
}
