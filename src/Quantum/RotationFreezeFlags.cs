namespace Quantum {
  /// <summary>
  /// Axes about which a 3D body may not rotate.
  /// </summary>
  [System.Flags]
  public enum RotationFreezeFlags : byte {
    None = 0,
    FreezeX = 1 << 0,
    FreezeY = 1 << 1,
    FreezeZ = 1 << 2,
    FreezeAll = FreezeX | FreezeY | FreezeZ,
  }
}
