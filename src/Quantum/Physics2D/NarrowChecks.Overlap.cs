/*
 * Runs the narrow-phase overlap test for two entries by choosing the check that matches their pair
 * of shape types. The pair is first ordered by Rank so that the lower-ranked shape comes first,
 * which is the argument order every pair check expects. Polygon entries are wrapped in
 * PolygonPolygon.Polygon values just before a check that needs them. When the pair was swapped,
 * the normal is negated at the end so that it still points from the caller's a to b. Unsupported
 * pairs return false.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    /// <summary>
    /// Shape-pair dispatcher over two entries with up-to-date narrow data. With detailed set, the
    /// result holds the penetration, the contact points and the normal pointing from a to b.
    /// </summary>
    public static unsafe bool Overlap(FrameThreadSafe f, Entry2D* a, Entry2D* b, bool detailed, CollisionResultInfo2D* result) {
      // Each pair is run in the argument order of its check; swapping a and b flips the normal.
      bool swap = Rank(a->Shape->_type) > Rank(b->Shape->_type);
      // Example: if a is a Circle (rank 2) and b is a Capsule (rank 0), the two are swapped, so
      // CapsuleCircle runs with the capsule first.
      if (swap) {
        var tmp = a;
        a = b;
        b = tmp;
      }
      Shape2D* sa = a->Shape, sb = b->Shape;
      NarrowData2D* na = &a->Narrow, nb = &b->Narrow;
      // Both wrappers stay default unless a case calls Set, which fills a wrapper from the frame
      // and the entry.
      PolygonPolygon.Polygon pa = default, pb = default;
      bool hit;
      switch (sa->_type) {
        case Shape2DType.Capsule:
          switch (sb->_type) {
            case Shape2DType.Capsule: hit = CapsuleCapsule.Check(sa->Capsule.Radius, sa->Capsule.Extent, na, sb->Capsule.Radius, sb->Capsule.Extent, nb, detailed, result); break;
            case Shape2DType.Box: hit = CapsuleBox.Check(sa->Capsule.Radius, sa->Capsule.Extent, sb->Box.Extents, na, nb, detailed, result); break;
            case Shape2DType.Circle: hit = CapsuleCircle.Check(sa->Capsule.Radius, sa->Capsule.Extent, na, sb->Circle.Radius, nb->Position, detailed, result); break;
            case Shape2DType.Polygon: pb.Set(f, b); hit = CapsulePolygon.Check(sa->Capsule.Radius, sa->Capsule.Extent, na, &pb, detailed, result); break;
            case Shape2DType.Edge: hit = CapsuleEdge.Check(sa->Capsule.Radius, sa->Capsule.Extent, na, sb->Edge.Extent, nb, detailed, result); break;
            default: return false;
          }
          break;
        case Shape2DType.Box:
          switch (sb->_type) {
            case Shape2DType.Box: hit = BoxBox.Check(sa->Box.Extents, na, sb->Box.Extents, nb, detailed, result); break;
            case Shape2DType.Circle: hit = BoxCircle.Check(sa->Box.Extents, sb->Circle.Radius, na, nb->Position, detailed, result); break;
            // There is no box-polygon check, so the box is wrapped the same way as the polygon and
            // both go through PolygonPolygon.
            case Shape2DType.Polygon: pa.Set(f, a); pb.Set(f, b); hit = PolygonPolygon.Check(&pa, &pb, detailed, result); break;
            case Shape2DType.Edge: hit = BoxEdge.Check(sa->Box.Extents, sb->Edge.Extent, na, nb, detailed, result); break;
            default: return false;
          }
          break;
        case Shape2DType.Circle:
          switch (sb->_type) {
            case Shape2DType.Circle: hit = CircleCircle.Check(sa->Circle.Radius, na->Position, sb->Circle.Radius, nb->Position, detailed, result); break;
            case Shape2DType.Polygon: pb.Set(f, b); hit = CirclePolygon.Check(sa->Circle.Radius, na->Position, &pb, detailed, result); break;
            case Shape2DType.Edge: hit = CircleEdge.Check(sa->Circle.Radius, na->Position, sb->Edge.Extent, nb, detailed, result); break;
            default: return false;
          }
          break;
        case Shape2DType.Polygon:
          pa.Set(f, a);
          switch (sb->_type) {
            case Shape2DType.Polygon: pb.Set(f, b); hit = PolygonPolygon.Check(&pa, &pb, detailed, result); break;
            // PolygonEdge takes the edge's data before the polygon wrapper, which is the reverse
            // of the dispatch order.
            case Shape2DType.Edge: hit = PolygonEdge.Check(sb->Edge.Extent, nb, &pa, detailed, result); break;
            default: return false;
          }
          break;
        case Shape2DType.Edge:
          // Edge is the highest listed rank, so edge-edge is the only pair that can begin with an
          // edge.
          if (sb->_type != Shape2DType.Edge) return false;
          hit = EdgeEdge.Check(sa->Edge.Extent, sb->Edge.Extent, na, nb, detailed, result);
          break;
        // Types that Rank gives 5 end here or in an inner default case; they return false without
        // calling any check.
        default:
          return false;
      }
      // Negating the normal turns it from the checked order back into the a-to-b direction the
      // caller expects.
      if (swap) {
        result->Normal = -result->Normal;
      }
      return hit;
    }

    // Pairs are run with the lower rank first: every (lower, higher) pair has a check in that order.
    static int Rank(Shape2DType type) {
      switch (type) {
        case Shape2DType.Capsule: return 0;
        case Shape2DType.Box: return 1;
        case Shape2DType.Circle: return 2;
        case Shape2DType.Polygon: return 3;
        case Shape2DType.Edge: return 4;
        // Unlisted types sort after every listed shape.
        default: return 5;
      }
    }
  }
}
