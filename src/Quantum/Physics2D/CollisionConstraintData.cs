namespace Quantum.Physics2D {
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// A contact's solver data: the arms from each body's center of mass to the contact point and
  /// the effective masses along the normal and the tangent.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct CollisionConstraintData {
    public const int SIZE = 48;

    [FieldOffset(0)] public FPVector2 Ra;
    [FieldOffset(16)] public FPVector2 Rb;
    [FieldOffset(32)] public FP NormalMass;
    [FieldOffset(40)] public FP TangentMass;
  }
}
