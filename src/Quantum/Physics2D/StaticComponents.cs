namespace Quantum.Physics2D {
  /// <summary>
  /// The components of a map's static collider, built when the map is loaded, so its entry can
  /// point at a transform and a collider the way an entity's entry does.
  /// </summary>
  internal struct StaticComponents {
    public Transform2D Transform;
    public Transform2DVertical TransformVertical;
    public PhysicsCollider2D Collider;
  }
}
