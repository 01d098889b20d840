namespace Quantum.Physics3D {
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// A segment from start to end, as the box and triangle clipping code uses it.
  /// </summary>
  internal struct CustomLine {
    public FPVector3 start;
    public FPVector3 end;

    public CustomLine(ref FPVector3 start, ref FPVector3 end) {
      this.start = start;
      this.end = end;
    }
  }

  /// <summary>
  /// A plane through pointOnPlane with the given normal.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 56)]
  internal struct CustomPlane {
    public FPVector3 normal;
    public FPVector3 pointOnPlane;

    public CustomPlane(ref FPVector3 normal, ref FPVector3 pointOnPlane) {
      this.normal = normal;
      this.pointOnPlane = pointOnPlane;
    }
  }

  internal struct CustomVertexTriangle {
    public FPVector3 v_0;
    public FPVector3 v_1;
    public FPVector3 v_2;
  }

  internal struct CustomEdgesTriangle {
    public CustomLine e_0;
    public CustomLine e_1;
    public CustomLine e_2;
  }

  /// <summary>
  /// The 12 edges of a box. Edges 0 to 3 run round the top (+Y) face and 4 to 7 round the bottom
  /// face, so the ends of 0, 2, 4 and 6 touch all 8 corners and the starts of 0 to 3 are one
  /// corner of each opposite pair; 8 to 11 join the two faces.
  /// </summary>
  internal struct CustomEdgesBox {
    public const int SIZE = 12 * 48;
    public CustomLine e_00, e_01, e_02, e_03, e_04, e_05, e_06, e_07, e_08, e_09, e_10, e_11;
  }

  /// <summary>
  /// The 6 face planes of a box, normals pointing out: +X, -X, +Y, -Y, +Z, -Z.
  /// </summary>
  internal struct CustomPlanesBox {
    public const int SIZE = 6 * 56;
    public CustomPlane p_0, p_1, p_2, p_3, p_4, p_5;
  }
}
