namespace Quantum.Physics2D {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// Slim struct contaning the shape position and rotation data only
  /// This is kept to calculate when shape data needs an update,
  /// so we can do as little calcualtions as possible.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  unsafe struct NarrowData2D {
    /// <summary>
    /// Size of this struct in bytes
    /// </summary>
    public const int SIZE = 32;

    /// <summary>
    /// The layout totals 32 bytes: a 16 byte position, then sine and cosine as 8 byte FP values.
    /// </summary>
    [FieldOffset(0)]
    public FPVector2 Position;
    [FieldOffset(16)]
    public FP RotSin;
    [FieldOffset(24)]
    public FP RotCos;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Init(FPVector2* pos, FP rot) {
      Position = *pos;
      // Sine and cosine are written straight into the raw values, so the rotation is stored as a
      // pair instead of an angle and can be compared against later transforms.
      FPMath.SinCosRaw(rot, out RotSin.RawValue, out RotCos.RawValue);
    }
  }
}
