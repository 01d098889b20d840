namespace Quantum {
  /// <summary>
  /// Kind of a <see cref="Shape3D"/>; one byte, as the shape's first field. The narrow phase packs
  /// two kinds into one key, and flips pairs whose first kind has bit 4 set (mesh, terrain,
  /// compound), so the primitives stay below 4.
  /// </summary>
  public enum Shape3DType : byte {
    None,
    Sphere,
    Box,
    Capsule,
    Mesh,
    Terrain,
    Compound,
  }
}
