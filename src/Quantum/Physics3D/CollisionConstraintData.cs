namespace Quantum.Physics3D {
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// A contact's solver data: the arms from each body's center of mass to the contact point and
  /// the effective masses along the normal and the tangent.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = SIZE)]
  internal struct CollisionConstraintData {
    public const int SIZE = 72;

    [FieldOffset(0)] public FPVector3 Ra;
    [FieldOffset(24)] public FPVector3 Rb;
    [FieldOffset(48)] public FP NormalMass;
    [FieldOffset(56)] public FP TangentMass;
  }
}
