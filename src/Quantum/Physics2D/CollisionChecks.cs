/*
 * Wraps the narrow-phase checks so callers pass shapes, positions and transforms and get back an
 * overlap flag plus a filled collision result. Polygon inputs are first built into stack-local
 * polygons from a collider and its transform. Each check writes into a local result through a
 * pointer, which is then copied out. Argument order and normal sign vary per overload, as noted at
 * each call.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {

  public static unsafe class CollisionChecks {

    public static bool Check(Shape2D.CircleShape shapeA, Shape2D.CircleShape shapeB, FPVector2 positionA, FPVector2 positionB, out CollisionResultInfo2D result) {
      // Kept local because taking the address of an out parameter would need pinning.
      var info = default(CollisionResultInfo2D);
      // Shape B and its position go ahead of shape A.
      var c = NarrowChecks.CircleCircle.Check(shapeB.Radius, positionB, shapeA.Radius, positionA, true, &info);
      result = info;
      return c;
    }

    public static bool Check(Shape2D.CircleShape circleShape, ref PolygonCollider polygonAsset, FPVector2 circlePosition, Transform2D* polygonTransform, out CollisionResultInfo2D result) {
      var polygon = new NarrowChecks.PolygonPolygon.Polygon();
      polygon.Set(ref polygonAsset, polygonTransform);
      var info = default(CollisionResultInfo2D);

      var c = NarrowChecks.CirclePolygon.Check(circleShape.Radius, circlePosition, &polygon, true, &info);
      // The check's normal is negated before being copied out.
      info.Normal = -info.Normal;
      result = info;
      return c;
    }

    public static bool Check(FrameThreadSafe frame, Shape2D.BoxShape boxShape, ref PolygonCollider polygonAsset, Transform2D* boxTransform, Transform2D* polygonTransform, out CollisionResultInfo2D result) {
      var boxPolygon = new NarrowChecks.PolygonPolygon.Polygon();
      boxPolygon.Set(frame, boxShape, boxTransform);
      var polygon = new NarrowChecks.PolygonPolygon.Polygon();
      polygon.Set(ref polygonAsset, polygonTransform);
      var info = default(CollisionResultInfo2D);

      var c = NarrowChecks.PolygonPolygon.Check(&boxPolygon, &polygon, true, &info);
      // Negated here as in the circle-polygon overload.
      info.Normal = -info.Normal;
      result = info;
      return c;
    }

    public static bool Check(ref PolygonCollider polygonAssetA, ref PolygonCollider polygonAssetB, Transform2D* polygonTransformA, Transform2D* polygonTransformB, out CollisionResultInfo2D result) {
      var polyA = new NarrowChecks.PolygonPolygon.Polygon();
      polyA.Set(ref polygonAssetA, polygonTransformA);
      var polyB = new NarrowChecks.PolygonPolygon.Polygon();
      polyB.Set(ref polygonAssetB, polygonTransformB);
      var info = default(CollisionResultInfo2D);

      // Like the circle pair, B is passed before A.
      var c = NarrowChecks.PolygonPolygon.Check(&polyB, &polyA, true, &info);
      result = info;
      return c;
    }
  }

}
