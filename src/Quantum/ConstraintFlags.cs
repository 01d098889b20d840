namespace Quantum {
  /// <summary>
  /// State bits of a physics solver constraint.
  /// </summary>
  [System.Flags]
  internal enum ConstraintFlags {
    IgnoreVelocitySolver = 1 << 0,
    IgnorePositionSolver = 1 << 1,
    WasSolved = 1 << 2,
    HasDynamicBodyA = 1 << 3,
    HasDynamicBodyB = 1 << 4,
  }
}
