namespace Quantum.Physics2D {
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// The part every 2D joint constraint starts with: the two entries, the joint, the connected
  /// transform (0 when anchored to the world) as raw addresses, and the anchor arms from each
  /// body's center of mass.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = SIZE)]
  internal struct JointConstraint {
    public const int SIZE = 128;

    [FieldOffset(0)] public long EntryAdrA;
    [FieldOffset(8)] public long EntryAdrB;
    [FieldOffset(16)] public long JointAdr;
    [FieldOffset(24)] public long TransformAdrB;
    [FieldOffset(32)] public FPVector2 Ra;
    [FieldOffset(48)] public FPVector2 Rb;
  }

  /// <summary>
  /// A 2D joint constraint kind, laid over <see cref="ConstraintData"/> from its overlap start.
  /// </summary>
  internal interface IJointConstraint {
  }

  internal unsafe interface IJointConstraintSolver<T> where T : unmanaged {
    void SolveVelocityConstraint(ConstraintData* cst, T* constraint);
    void SolvePositionConstraint(ConstraintData* cst, T* constraint);
  }
}
