namespace Photon.Deterministic {
  using System;

  /// <summary>
  /// Axis-aligned 2D box given by its centre and half extents.
  /// </summary>
  [Serializable]
  public struct FPBounds2 {
    public FPVector2 Center;
    public FPVector2 Extents;
  }
}
