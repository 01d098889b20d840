namespace Quantum.Physics3D {
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// The input of a 3D query; which member is meaningful depends on the query's type. The shape
  /// queries share their leading fields, so <see cref="Shape"/> reads the shape of either.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = SIZE)]
  internal struct QueryParameters3D {
    public const int SIZE = 192;

    [FieldOffset(0)] public Shape3D Shape;
    [FieldOffset(0)] public LinecastParameters3D Linecast;
    [FieldOffset(0)] public ShapeOverlapParameters3D ShapeOverlap;
    [FieldOffset(0)] public ShapeCastParameters3D ShapeCast;

    [StructLayout(LayoutKind.Explicit)]
    public struct LinecastParameters3D {
      [FieldOffset(0)] public FPVector3 Start;
      [FieldOffset(24)] public FPVector3 End;
    }

    [StructLayout(LayoutKind.Explicit, Size = 168)]
    public struct ShapeOverlapParameters3D {
      [FieldOffset(0)] public Shape3D Shape;
      [FieldOffset(104)] public FPVector3 Position;
      [FieldOffset(128)] public FPQuaternion Rotation;
    }

    [StructLayout(LayoutKind.Explicit, Size = 192)]
    public struct ShapeCastParameters3D {
      [FieldOffset(0)] public Shape3D Shape;
      [FieldOffset(104)] public FPVector3 Position;
      [FieldOffset(128)] public FPQuaternion Rotation;
      [FieldOffset(160)] public FPVector3 Translation;
    }
  }
}
