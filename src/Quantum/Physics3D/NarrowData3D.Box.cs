namespace Quantum.Physics3D {
  using Photon.Deterministic;

  unsafe partial struct NarrowData3D {
    /// <summary>
    /// Places a shape's narrow data at a transform: the shape's local offset is applied (a
    /// compound has none), and box shapes get their edges and planes.
    /// </summary>
    public static void InitFromTransform(NarrowData3D* narrow, Shape3D* shape, FPVector3 position, FPQuaternion rotation) {
      if (shape->_type != Shape3DType.Compound) {
        position += rotation * shape->LocalTransform.Position;
        rotation = rotation * shape->LocalTransform.Rotation;
      }
      InitRotation(narrow, position, rotation);
      if (shape->_type == Shape3DType.Box) {
        InitBox(narrow, &shape->Box);
      }
    }

    /// <summary>
    /// Builds the box's edges and face planes, both in its local frame and turned by the rotation
    /// (about the centre, not moved), so InitRotation must run first.
    /// </summary>
    public static void InitBox(NarrowData3D* narrow, Shape3D.BoxShape* shape) {
      var e = shape->Extents;
      InitBoxGeometry(ref narrow->BoxEdges, ref narrow->BoxPlanes, new FPVector3(e.X, 0, 0), new FPVector3(0, e.Y, 0), new FPVector3(0, 0, e.Z));
      InitBoxGeometry(ref narrow->BoxEdgesRotated, ref narrow->BoxPlanesRotated,
        narrow->RotatedRight * e.X, narrow->RotatedUp * e.Y, narrow->RotatedForward * e.Z);
    }

    /// <summary>
    /// x, y and z are the box's half axes. Corners are named by the sign of each axis.
    /// </summary>
    static void InitBoxGeometry(ref CustomEdgesBox edges, ref CustomPlanesBox planes, FPVector3 x, FPVector3 y, FPVector3 z) {
      var t0 = -x + y - z;
      var t1 = x + y - z;
      var t2 = x + y + z;
      var t3 = -x + y + z;
      var b0 = -x - y - z;
      var b1 = x - y - z;
      var b2 = x - y + z;
      var b3 = -x - y + z;

      edges.e_00 = new CustomLine(ref t0, ref t1);
      edges.e_01 = new CustomLine(ref t1, ref t2);
      edges.e_02 = new CustomLine(ref t2, ref t3);
      edges.e_03 = new CustomLine(ref t3, ref t0);
      edges.e_04 = new CustomLine(ref b0, ref b1);
      edges.e_05 = new CustomLine(ref b1, ref b2);
      edges.e_06 = new CustomLine(ref b2, ref b3);
      edges.e_07 = new CustomLine(ref b3, ref b0);
      edges.e_08 = new CustomLine(ref t0, ref b0);
      edges.e_09 = new CustomLine(ref t1, ref b1);
      edges.e_10 = new CustomLine(ref t2, ref b2);
      edges.e_11 = new CustomLine(ref t3, ref b3);

      planes.p_0 = Plane(x);
      planes.p_1 = Plane(-x);
      planes.p_2 = Plane(y);
      planes.p_3 = Plane(-y);
      planes.p_4 = Plane(z);
      planes.p_5 = Plane(-z);
    }

    /// <summary>
    /// The face plane at the end of a half axis: its normal is the axis direction, and the axis
    /// end lies on it. A zero half axis gives a zero normal, which the clipping rejects.
    /// </summary>
    static CustomPlane Plane(FPVector3 halfAxis) {
      var normal = halfAxis.SqrMagnitude.RawValue == 0 ? halfAxis : halfAxis.Normalized;
      return new CustomPlane(ref normal, ref halfAxis);
    }
  }
}
