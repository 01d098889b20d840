namespace Quantum.Physics3D {
  /// <summary>
  /// The components of a map's static collider, built when the map is loaded, so its entry can
  /// point at a transform and a collider the way an entity's entry does.
  /// </summary>
  internal struct StaticComponents3D {
    public Transform3D Transform;
    public PhysicsCollider3D Collider;
  }
}
