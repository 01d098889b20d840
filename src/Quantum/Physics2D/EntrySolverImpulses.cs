namespace Quantum.Physics2D {
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// An impulse a constraint applies to one entry; the impulses queued on an entry form a list of
  /// raw addresses through NextAdr, and 0 ends it.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct EntrySolverImpulses {
    public const int SIZE = 32;

    [FieldOffset(0)] public FPVector2 Linear;
    [FieldOffset(16)] public FP Angular;
    [FieldOffset(24)] public long NextAdr;
  }
}
