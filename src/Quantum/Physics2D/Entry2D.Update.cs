namespace Quantum.Physics2D {
  using Photon.Deterministic;

  unsafe partial struct Entry2D {
    /// <summary>
    /// Places the entry's shape in the world from its transform: the narrow data (the shape's own
    /// offset, a polygon's centroid included, turned by the transform's rotation) and the bounds.
    /// </summary>
    internal void UpdateNarrowAndAabb() {
      fixed (Entry2D* e = &this) {
        Place(e);
      }
    }

    static void Place(Entry2D* e) {
      var t = e->Transform2D;
      var shape = e->Shape;
      FPVector2 offset = default;
      FP rotation = t->Rotation;
      if (shape->_type != Shape2DType.Compound) {
        offset = shape->LocalTransform.Position;
        rotation += shape->LocalTransform.Rotation;
        if (shape->_type == Shape2DType.Polygon) {
          offset += shape->Polygon._centroid;
        }
      }
      FPMath.SinCosRaw(t->Rotation, out var sin, out var cos);
      var position = t->Position;
      position.X.RawValue += ((offset.X.RawValue * cos + 32768) >> 16) - ((offset.Y.RawValue * sin + 32768) >> 16);
      position.Y.RawValue += ((offset.X.RawValue * sin + 32768) >> 16) + ((offset.Y.RawValue * cos + 32768) >> 16);
      e->Narrow.Init(&position, rotation);
      ComputeEntryAabb(shape, &e->Narrow, &e->AABB, new PolygonVertices(e->Polygon.Vertices, e->Polygon.VerticesCount), shape->_type == Shape2DType.Polygon);
    }
  }
}
