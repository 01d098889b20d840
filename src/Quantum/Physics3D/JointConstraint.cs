namespace Quantum.Physics3D {
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// The part every 3D joint constraint starts with: the two entries, the joint and the connected
  /// transform (0 when anchored to the world) as raw addresses, the anchor arms from each body's
  /// center of mass, and the anchors and body positions they were taken from.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct JointConstraint {
    public const int SIZE = 176;

    [FieldOffset(0)] public long EntryAdrA;
    [FieldOffset(8)] public long EntryAdrB;
    [FieldOffset(16)] public long JointAdr;
    [FieldOffset(24)] public long TransformAdrB;
    [FieldOffset(32)] public FPVector3 Ra;
    [FieldOffset(56)] public FPVector3 Rb;
    [FieldOffset(80)] public FPVector3 AnchorA;
    [FieldOffset(104)] public FPVector3 AnchorB;
    [FieldOffset(128)] public FPVector3 PositionA;
    [FieldOffset(152)] public FPVector3 PositionB;
  }

  /// <summary>
  /// A 3D joint constraint kind, laid over <see cref="ConstraintData"/> from its overlap start.
  /// </summary>
  internal interface IJointConstraint3D {
  }

  internal unsafe interface IJointConstraintSolver3D<T> where T : unmanaged {
    void SolveVelocityConstraint(ConstraintData* cst, T* constraint);
  }
}
