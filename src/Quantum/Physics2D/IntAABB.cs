namespace Quantum.Physics2D {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using static PhysicsCommon;

  /// <summary>
  /// Raw int bounds.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  unsafe struct IntAABB {
    /// <summary>
    /// Four ints of 4 bytes each make 16.
    /// </summary>
    public const int SIZE = 16;

    [FieldOffset(0)]
    public int MinX;
    [FieldOffset(4)]
    public int MaxX;
    [FieldOffset(8)]
    public int MinY;
    [FieldOffset(12)]
    public int MaxY;

    /// <summary>
    /// Returns the minimum corner of the rectangle
    /// </summary>
    public readonly FPVector2 Min {
      // Each int becomes the FP raw value directly with no scaling, so the bounds must already be
      // in FP raw units. A MinX of 65536 becomes an FP whose RawValue is 65536.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => new FPVector2 { X = new FP { RawValue = MinX }, Y = new FP { RawValue = MinY } };
    }

    /// <summary>
    /// Returns the maximum corner of the rectangle
    /// </summary>
    public readonly FPVector2 Max {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => new FPVector2 { X = new FP { RawValue = MaxX }, Y = new FP { RawValue = MaxY } };
    }
  }
}
