namespace Quantum {
  using System;

  /// <summary>
  /// Per-collider data of a map's static 2D or 3D collider.
  /// </summary>
  [Serializable]
  public struct StaticColliderData {
    /// <summary>
    /// The collider's slot in its map array (for meshes also the key of
    /// <see cref="Map.CollidersRuntimeTriangles"/>).
    /// </summary>
    public Int32 ColliderIndex;
    /// <summary>
    /// Whether the collider only reports triggers instead of colliding.
    /// </summary>
    public Boolean IsTrigger;
    /// <summary>
    /// Whether the collider can be toggled at run time, and whether it starts on.
    /// </summary>
    public PhysicsCommon.StaticColliderMutableMode MutableMode;
  }
}
