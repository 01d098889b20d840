/*
 * Casts the segment from start to end against one physics entry and fills a Hit with the shape's
 * identity and, when asked, the world hit point and normal. Each shape type has its own test:
 * circles by distance and a circle line test, boxes and polygons by clipping the line in the
 * shape's local frame, edges by a line crossing, and capsules by a rectangle plus two end circles.
 * detectOverlapsAtCastOrigin decides whether a start already inside the shape counts.
 * CastDistanceNormalized is the fraction of the segment at the hit.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    public static class LinecastBody {

      public unsafe static bool Check(FrameThreadSafe frame, AssetGuid mapGuid, Entry2D* b, ref FPVector2 start, ref FPVector2 end, bool computeDetailedInfo, out Hit hit, bool detectOverlapsAtCastOrigin) {
        FPVector2 localOrigin, localDirection, contactPoint, v, localMax, lineNormal, localMin;
        // Every path either returns false or sets the identity fields before returning true; shape
        // types not listed fall through to false.
        hit                = new Hit();
        Shape2D* shape     = b->Shape;

        switch (shape->_type) {
          case Shape2DType.Circle: {
              contactPoint  = start;
              // A start inside or on the circle is a hit at the start; CastDistanceNormalized then
              // keeps the value that new Hit() gave it.
              bool intersects = (start - b->Narrow.Position).SqrMagnitude <= shape->Circle.Radius * shape->Circle.Radius;
            if (!intersects) {
              // The last argument tells the circle test to skip origin overlaps when they are not
              // wanted.
              intersects = FPCollision.LineIntersectsCircle(start, end, b->Narrow.Position, shape->Circle.Radius, out contactPoint, out hit.CastDistanceNormalized, !detectOverlapsAtCastOrigin);
            }

              // A hit at fraction zero is dropped unless origin overlaps are allowed.
              if (!intersects || (hit.CastDistanceNormalized == 0 && !detectOverlapsAtCastOrigin)) {
                return false;
              }

              // A non-negative static collider index marks a static collider, identified by the
              // map asset; otherwise the entity reference identifies the body. Every shape case
              // uses this rule.
              hit._staticColliderIndex = b->StaticColliderIndex;
              if (hit._staticColliderIndex < 0) {
                hit._entity = b->Ref;
              }
              else {
                hit._mapGuid = mapGuid;
              }

              hit.ShapeUserTag             = shape->UserTag;
              hit.IsTrigger           = b->Collider->IsTrigger;
              hit.OffsetInCompound = b->OffsetInCompound;

              if (computeDetailedInfo) {
                hit.Point.X.RawValue        = contactPoint.X.RawValue;
                hit.Point.Y.RawValue        = contactPoint.Y.RawValue;

                // The normal runs from the circle centre to the hit point.
                hit.Normal.X.RawValue       = hit.Point.X.RawValue - b->Narrow.Position.X.RawValue;
                hit.Normal.Y.RawValue       = hit.Point.Y.RawValue - b->Narrow.Position.Y.RawValue;
                hit.Normal                  = FPVector2.Normalize(hit.Normal);
              }

              return true;
          }
          case Shape2DType.Box: {
            unsafe {
              // Start and end are moved into box space by subtracting the box position and
              // rotating by minus its angle. localDirection holds the local end point, which
              // LineBoxLocalSpace takes as its end.
              long rotSin                 = b->Narrow.RotSin.RawValue;
              long rotCos                 = b->Narrow.RotCos.RawValue;
              FPVector2 boxPosition          = b->Narrow.Position;
              FPVector2 extent               = shape->Box._extents;
              localMin.X.RawValue         = -extent.X.RawValue;
              localMin.Y.RawValue         = -extent.Y.RawValue;
              v.X.RawValue                  = start.X.RawValue - boxPosition.X.RawValue;
              v.Y.RawValue                  = start.Y.RawValue - boxPosition.Y.RawValue;
              localOrigin.X.RawValue      = ((v.X.RawValue * rotCos + FP._0_50.RawValue) >> 16) + ((v.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16);
              localOrigin.Y.RawValue      = ((v.Y.RawValue * rotCos + FP._0_50.RawValue) >> 16) - ((v.X.RawValue * rotSin + FP._0_50.RawValue) >> 16);
              v.X.RawValue                  = end.X.RawValue - boxPosition.X.RawValue;
              v.Y.RawValue                  = end.Y.RawValue - boxPosition.Y.RawValue;
              localDirection.X.RawValue   = ((v.X.RawValue * rotCos + FP._0_50.RawValue) >> 16) + ((v.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16);
              localDirection.Y.RawValue   = ((v.Y.RawValue * rotCos + FP._0_50.RawValue) >> 16) - ((v.X.RawValue * rotSin + FP._0_50.RawValue) >> 16);


              // The box spans -extent to extent in its local frame.
              if (!LineBoxLocalSpace(ref localOrigin, ref localDirection, ref localMin, ref extent, out FPVector2 localContactPoint, out FPVector2 localNormal, out hit.CastDistanceNormalized, detectOverlapsAtCastOrigin)) {
                return false;
              }

              hit._staticColliderIndex         = b->StaticColliderIndex;
              if (hit._staticColliderIndex < 0) {
                hit._entity = b->Ref;
              }
              else {
                hit._mapGuid = mapGuid;
              }
              
              hit.ShapeUserTag = shape->UserTag;
              hit.IsTrigger             = b->Collider->IsTrigger;
              hit.OffsetInCompound   = b->OffsetInCompound;
              // Unlike the circle case, the hit point is written even without detailed info. Point
              // and normal return to world space by forward rotation.
              hit.Point.X.RawValue      = ((localContactPoint.X.RawValue * rotCos + FP._0_50.RawValue) >> 16) - ((localContactPoint.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16) + b->Narrow.Position.X.RawValue;
              hit.Point.Y.RawValue      = ((localContactPoint.X.RawValue * rotSin + FP._0_50.RawValue) >> 16) + ((localContactPoint.Y.RawValue * rotCos + FP._0_50.RawValue) >> 16) + b->Narrow.Position.Y.RawValue;
              if (computeDetailedInfo) {
                hit.Normal.X.RawValue   = ((localNormal.X.RawValue * rotCos + FP._0_50.RawValue) >> 16) - ((localNormal.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16);
                hit.Normal.Y.RawValue   = ((localNormal.X.RawValue * rotSin + FP._0_50.RawValue) >> 16) + ((localNormal.Y.RawValue * rotCos + FP._0_50.RawValue) >> 16);
              }
              return true;
            }
          }
          case Shape2DType.Polygon: {
            PolygonPolygon.Polygon polygon         = new PolygonPolygon.Polygon();
            // Polygon.Set loads this entry's local vertices and normals, position and rotation.
            polygon.Set(frame, b);

            long rotSin           = b->Narrow.RotSin.RawValue;
            long rotCos           = b->Narrow.RotCos.RawValue;
            FPVector2 polyPos        = b->Narrow.Position;

            //Transform Start & End Points relative to polygon
            v.X.RawValue            = start.X.RawValue - polyPos.X.RawValue;
            v.Y.RawValue            = start.Y.RawValue - polyPos.Y.RawValue;
            localOrigin.X.RawValue  = ((v.X.RawValue * rotCos  + FP._0_50.RawValue) >> 16) + ((v.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16);
            localOrigin.Y.RawValue  = ((v.Y.RawValue * rotCos  + FP._0_50.RawValue) >> 16) - ((v.X.RawValue * rotSin + FP._0_50.RawValue) >> 16);
            v.X.RawValue            = end.X.RawValue - polyPos.X.RawValue;
            v.Y.RawValue            = end.Y.RawValue - polyPos.Y.RawValue;
            localMax.X.RawValue     = ((v.X.RawValue * rotCos  + FP._0_50.RawValue) >> 16) + ((v.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16);
            localMax.Y.RawValue     = ((v.Y.RawValue * rotCos  + FP._0_50.RawValue) >> 16) - ((v.X.RawValue * rotSin + FP._0_50.RawValue) >> 16);
            // localMax is the local end point and localDirection the full local segment, so
            // parameters along it run from 0 at the start to FP.One at the end.
            localDirection.X.RawValue = localMax.X.RawValue - localOrigin.X.RawValue;
            localDirection.Y.RawValue = localMax.Y.RawValue - localOrigin.Y.RawValue;


            // Compute intersection between the polygon and the line

            long tmin = 0;
            // tmin and tmax bound the part of the segment inside every face's half-plane, starting
            // as the whole segment. maxTminIndex records the face that last raised tmin and stays
            // -1 when no face does, which is the case for a start inside the polygon.
            long tmax = FP._1.RawValue;
            int tminEdge = 0;
            long maxTmin = FP.UseableMin.RawValue;
            int maxTminIndex = -1;

            // Example: a square from -1 to 1 and a cast from (-2, 0) to (2, 0). The left face
            // gives normalDotVert -1 and normalDotDir -4, so tmin is 0.25. The right face gives 3
            // and 4, so tmax is 0.75, and the hit is at (-1, 0).
            for (int i = 0; i < polygon.VerticesCount; ++i) {
              // normalDotVert is face i's distance ahead of the start: positive when the start
              // lies behind the face, inside its half-plane.
              long v_x = polygon.Vertices[i].X.RawValue - localOrigin.X.RawValue;
              long v_y = polygon.Vertices[i].Y.RawValue - localOrigin.Y.RawValue;
              FPVector2 normal = polygon.Normals[i];
              long normalDotVert = ((normal.X.RawValue * v_x + FP._0_50.RawValue) >> 16) + ((normal.Y.RawValue * v_y + FP._0_50.RawValue) >> 16);
              long normalDotDir = ((normal.X.RawValue * localDirection.X.RawValue + FP._0_50.RawValue) >> 16) + ((normal.Y.RawValue * localDirection.Y.RawValue + FP._0_50.RawValue) >> 16);

              // tminEdge tracks the face the start is nearest, the one with the smallest
              // normalDotVert; its normal is used for an origin overlap.
              if (i > 0) {
                if (normalDotVert < maxTmin) {
                  maxTmin = normalDotVert;
                  tminEdge = i;
                }
              } else {
                maxTmin = normalDotVert;
              }

              //set min
              if (normalDotDir == 0) {
                // Ray and edge are parallel and ray is outside the edge, no point in continuing
                if (normalDotVert < 0) {
                  return false;
                }
              } else {
                // A segment heading into the face (negative normalDotDir) enters at normalDotVert
                // / normalDotDir. The test compares against tmin * normalDotDir, with the
                // inequality reversed by the negative factor, so the division runs only when the
                // bound tightens. A segment heading out of the face bounds tmax the same way.
                if (normalDotDir < 0 && normalDotVert < (tmin * normalDotDir + FP._0_50.RawValue) >> 16) {
                  tmin = (normalDotVert << 16) / normalDotDir;
                  maxTminIndex = i;
                } else if (normalDotDir > 0 && normalDotVert < (tmax * normalDotDir + FP._0_50.RawValue) >> 16) {
                  tmax = (normalDotVert << 16) / normalDotDir;
                }
              }

              if (tmax < tmin) {
                return false;
              }
            }

            // tmin still at zero means no face raised it, so the start was inside or on the
            // polygon.
            if (tmin == 0 && !detectOverlapsAtCastOrigin) {
              return false;
            }

            if (0 > tmin || tmin > FP.One.RawValue) {
              return false;
            }
            
            hit._staticColliderIndex         = b->StaticColliderIndex;
            if (hit._staticColliderIndex < 0) {
              hit._entity = b->Ref;
            }
            else {
              hit._mapGuid = mapGuid;
            }

            hit.ShapeUserTag = shape->UserTag;
            hit.IsTrigger             = b->Collider->IsTrigger;
            hit.OffsetInCompound   = b->OffsetInCompound;
            hit.CastDistanceNormalized.RawValue = tmin;

            // The hit point is interpolated in world space with tmin, or is the start itself for
            // an origin overlap.
            if (maxTminIndex >= 0) {
              hit.Point.X.RawValue = start.X.RawValue + ((end.X.RawValue - start.X.RawValue) * tmin + FP._0_50.RawValue >> 16);
              hit.Point.Y.RawValue = start.Y.RawValue + ((end.Y.RawValue - start.Y.RawValue) * tmin + FP._0_50.RawValue >> 16);
            } else {
              hit.Point.X.RawValue = start.X.RawValue;
              hit.Point.Y.RawValue = start.Y.RawValue;
            }

            if (computeDetailedInfo) {
              // The chosen face normal, the entering face or else the nearest face, is turned from
              // polygon space to world space.
              if (maxTminIndex >= 0) {
                FPVector2 iPolyNormalsI = polygon.Normals[maxTminIndex];
                hit.Normal.X.RawValue = ((iPolyNormalsI.X.RawValue * rotCos + FP._0_50.RawValue) >> 16) - ((iPolyNormalsI.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16);
                hit.Normal.Y.RawValue = ((iPolyNormalsI.X.RawValue * rotSin + FP._0_50.RawValue) >> 16) + ((iPolyNormalsI.Y.RawValue * rotCos + FP._0_50.RawValue) >> 16);
              } else {
                FPVector2 iPolyNormals = polygon.Normals[tminEdge];
                hit.Normal.X.RawValue = ((iPolyNormals.X.RawValue * rotCos + FP._0_50.RawValue) >> 16) - ((iPolyNormals.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16);
                hit.Normal.Y.RawValue = ((iPolyNormals.X.RawValue * rotSin + FP._0_50.RawValue) >> 16) + ((iPolyNormals.Y.RawValue * rotCos + FP._0_50.RawValue) >> 16);
              }
            }
              

            return true;
          }
          case Shape2DType.Edge: {
              long rotSin        = b->Narrow.RotSin.RawValue;
              long rotCos        = b->Narrow.RotCos.RawValue;
              // lineNormal is the edge's unit direction (cos, sin); the endpoints are the centre
              // minus and plus that direction times the extent.
              lineNormal.X.RawValue  = ((FP._1.RawValue) * rotCos + FP._0_50.RawValue) >> 16;
              lineNormal.Y.RawValue  = ((FP._1.RawValue) * rotSin + FP._0_50.RawValue) >> 16;
              FP edgeExtent;
              edgeExtent.RawValue = ((lineNormal.X.RawValue * shape->Edge.Extent.RawValue + FP._0_50.RawValue) >> 16);
              FP edgeExtent1;
              edgeExtent1.RawValue = ((lineNormal.Y.RawValue * shape->Edge.Extent.RawValue + FP._0_50.RawValue) >> 16);
              FPVector2 edgeA;
              FPVector2 edgeB;
              edgeA.X.RawValue = b->Narrow.Position.X.RawValue - edgeExtent.RawValue;
              edgeA.Y.RawValue = b->Narrow.Position.Y.RawValue - edgeExtent1.RawValue;
              edgeB.X.RawValue = b->Narrow.Position.X.RawValue + edgeExtent.RawValue;
              edgeB.Y.RawValue = b->Narrow.Position.Y.RawValue + edgeExtent1.RawValue;

              FP intersectionAlpha;
              // The world-space line test writes the hit point and the fraction straight into hit.
              if (!FPCollision.LineIntersectsLine(start, end, edgeA, edgeB, out hit.Point, out intersectionAlpha, out hit.CastDistanceNormalized)) {
                return false;
              }

              if (hit.CastDistanceNormalized == 0 && !detectOverlapsAtCastOrigin) {
                return false;
              }

              hit._staticColliderIndex         = b->StaticColliderIndex;
              if (hit._staticColliderIndex < 0) {
                hit._entity = b->Ref;
              }
              else {
                hit._mapGuid = mapGuid;
              }

              hit.ShapeUserTag = shape->UserTag;
              hit.IsTrigger = b->Collider->IsTrigger;
              hit.OffsetInCompound   = b->OffsetInCompound;

              if (computeDetailedInfo) {
                // The normal is the edge perpendicular (-sin, cos), flipped when it points along
                // the cast so that it faces the caster.
                hit.Normal.X.RawValue  = -lineNormal.Y.RawValue;
                hit.Normal.Y.RawValue  = lineNormal.X.RawValue;

                FP dot;
                dot.RawValue = ((end.X.RawValue - start.X.RawValue) * hit.Normal.X.RawValue + FP._0_50.RawValue) >> 16;
                dot.RawValue += ((end.Y.RawValue - start.Y.RawValue) * hit.Normal.Y.RawValue + FP._0_50.RawValue) >> 16;
                if (dot.RawValue > 0) {
                  hit.Normal.X.RawValue = -hit.Normal.X.RawValue;
                  hit.Normal.Y.RawValue = -hit.Normal.Y.RawValue;
                }
              }

              return true;
            }
          case Shape2DType.Capsule: {

            // The capsule is treated as a rectangle of half-size (radius, extent) in its local
            // frame plus a circle of that radius at each end; boxSize is the rectangle's minimum
            // corner.
            FP rotSin = b->Narrow.RotSin;
            FP rotCos = b->Narrow.RotCos;

            var size = new FPVector2(shape->Capsule.Radius, shape->Capsule.Extent);

            FPVector2 extent = FPVector2.Up * shape->Capsule.Extent;
            extent = -FPVector2.Rotate(extent, rotSin, rotCos);

            FPVector2 pos = b->Narrow.Position;

            FPVector2 top = pos + extent;
            FPVector2 bottom = pos - extent;

            FPVector2 boxSize = -size;

            FPVector2 test = start - b->Narrow.Position;
            FPVector2 localStart = new FPVector2(test.X * rotCos + test.Y * rotSin, test.Y * rotCos - test.X * rotSin);
            test = end - b->Narrow.Position;
            FPVector2 localEnd = new FPVector2(test.X * rotCos + test.Y * rotSin, test.Y * rotCos - test.X * rotSin);

            FPVector2 pointCapsule = default;
            FPVector2 normalCapsule = default;
            FP hitT = FP._0;
            bool success = false;

            // distance holds the squared distance from start to the best hit so far, starting at
            // the full segment length squared.
            var distance = (end - start).SqrMagnitude;

            // A start strictly inside the rectangle is an origin overlap. It is rejected unless
            // origin overlaps are allowed, and is reported at the start with the capsule's local X
            // axis on the start's side as normal.
            if (localStart.X < size.X && localStart.X > -size.X && localStart.Y < size.Y && localStart.Y > -size.Y) {
              success = true;
              if (detectOverlapsAtCastOrigin) {
                if (computeDetailedInfo) {
                  pointCapsule          = start;
                  FPVector2 direction   = FPVector2.Right;
                  if (localStart.X < 0) {
                    direction           = FPVector2.Left;
                  }

                  normalCapsule         = FPVector2.Rotate(direction, rotSin, rotCos);
                } else {
                  return true;
                }
              } else {
                return false;
              }
            }

            var totalRadSqr = shape->Capsule.Radius * shape->Capsule.Radius;

            if (!success) {
              // A start within one radius of either end point is the same kind of overlap, with
              // the normal running from that end point to the start.
              if ((start - top).SqrMagnitude <= totalRadSqr) {
                success = true;
                if (detectOverlapsAtCastOrigin) {
                  if (computeDetailedInfo) {
                    pointCapsule        = start;
                    normalCapsule       = (start - top).Normalized;
                  } else {
                    return true;
                  }
                } else {
                  return false;
                }
              }
            }

            if (!success) {
              if ((start - bottom).SqrMagnitude <= totalRadSqr) {
                success = true;
                if (detectOverlapsAtCastOrigin) {
                  if (computeDetailedInfo) {
                    pointCapsule        = start;
                    normalCapsule       = (start - bottom).Normalized;
                  } else {
                    return true;
                  }
                } else {
                  return false;
                }
              }
            }

            // Otherwise the rectangle and both end circles are each tried; without detailed info
            // the first hit returns at once.
            if (!success) {

              FPVector2 lineCollisionLocal;
              FP lineAlpha;

              // The rectangle hit is turned back to world space, and its squared distance from
              // start becomes the bar the cap hits must meet.
              if (LineBoxLocalSpace(ref localStart, ref localEnd, ref boxSize, ref size, out lineCollisionLocal, out lineNormal, out lineAlpha, detectOverlapsAtCastOrigin)) {

                hitT              = lineAlpha;
                success           = true;

                if (computeDetailedInfo) {
                  pointCapsule    = FPVector2.Rotate(lineCollisionLocal, rotSin, rotCos) + b->Narrow.Position;
                  distance        = (pointCapsule - start).SqrMagnitude;
                  normalCapsule   = FPVector2.Rotate(lineNormal, rotSin, rotCos);
                } else {
                  return true;
                }
              }

              // A later cap hit replaces hitT and the held point only when its point is no farther
              // than the one already held.
              if (FPCollision.LineIntersectsCircle(start, end, top, shape->Capsule.Radius, out FPVector2 hitCircle, out FP circleT, !detectOverlapsAtCastOrigin)) {
                success = true;

                if (computeDetailedInfo) {
                  var newDist = (hitCircle - start).SqrMagnitude;

                  if (newDist <= distance) {
                    hitT    = circleT;
                    distance = newDist;
                    pointCapsule = hitCircle;
                    normalCapsule = pointCapsule - top;
                    normalCapsule = FPVector2.Normalize(normalCapsule);
                  }
                } else {
                  return true;
                }
              }

              if (FPCollision.LineIntersectsCircle(start, end, bottom, shape->Capsule.Radius, out FPVector2 hitLine, out FP lineT, !detectOverlapsAtCastOrigin)) {
                success = true;

                if (computeDetailedInfo) {
                  var newDist = (hitLine - start).SqrMagnitude;

                  if (newDist <= distance) {
                    hitT = lineT;
                    distance = newDist;
                    pointCapsule = hitLine;
                    normalCapsule = pointCapsule - bottom;
                    normalCapsule = FPVector2.Normalize(normalCapsule);
                  }
                } else {
                  return true;
                }
              }
            }

            if (!success) {
              return false;
            }

            hit._staticColliderIndex = b->StaticColliderIndex;
            if (hit._staticColliderIndex < 0) {
              hit._entity = b->Ref;
            } else {
              hit._mapGuid = mapGuid;
            }

            // hitT stays zero for an origin overlap.
            hit.CastDistanceNormalized = hitT;

            hit.ShapeUserTag = shape->UserTag;
            hit.OffsetInCompound = b->OffsetInCompound;
            hit.IsTrigger = b->Collider->IsTrigger;

            if (computeDetailedInfo) {
              hit.Point = pointCapsule;
              hit.Normal = normalCapsule;
            }

            return true;
          }
        }

        return false;
      }
    }
  }
}
