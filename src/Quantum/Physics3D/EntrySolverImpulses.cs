namespace Quantum.Physics3D {
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// An impulse a constraint applies to one entry; the impulses queued on an entry form a list of
  /// raw addresses through NextAdr, and 0 ends it.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct EntrySolverImpulses {
    public const int SIZE = 56;

    [FieldOffset(0)] public FPVector3 Linear;
    [FieldOffset(24)] public FPVector3 Angular;
    [FieldOffset(48)] public long NextAdr;
  }
}
