namespace Quantum.Physics2D {
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// The input of a 2D query; which member is meaningful depends on the query's type. The shape
  /// queries share their leading fields, so <see cref="Shape"/> reads the shape of either.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = SIZE)]
  internal struct QueryParameters2D {
    public const int SIZE = 120;

    [FieldOffset(0)] public Shape2D Shape;
    [FieldOffset(0)] public LinecastParameters2D Linecast;
    [FieldOffset(0)] public ShapeOverlapParameters2D ShapeOverlap;
    [FieldOffset(0)] public ShapeCastParameters2D ShapeCast;

    [StructLayout(LayoutKind.Explicit)]
    public struct LinecastParameters2D {
      [FieldOffset(0)] public FPVector2 Start;
      [FieldOffset(16)] public FPVector2 End;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct ShapeOverlapParameters2D {
      [FieldOffset(0)] public Shape2D Shape;
      [FieldOffset(72)] public FPVector2 Position;
      [FieldOffset(88)] public FP Rotation;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct ShapeCastParameters2D {
      [FieldOffset(0)] public Shape2D Shape;
      [FieldOffset(72)] public FPVector2 Position;
      [FieldOffset(88)] public FP Rotation;
      [FieldOffset(96)] public FPVector2 Translation;
    }
  }
}
