namespace Quantum {
  /// <summary>
  /// How a body prototype sets its inertia: from the collider's shape when the body is added, from
  /// a parametric shape, or from an explicit value.
  /// </summary>
  public enum PhysicsBodyInertiaMode : byte {
    ShapeDefault,
    ParametricShape,
    Explicit,
  }
}
