/*
 * Tests an edge against a convex polygon in the polygon's local frame. After a bounding-circle
 * rejection, the edge line, extended by twice the polygon radius at each end, is crossed with
 * every polygon face. Crossings on the edge itself become contacts, while crossings on the
 * extensions show that an edge end lies inside the polygon. With one contact, the inner endpoint's
 * depth is measured; with two, the part of the polygon beyond the edge is measured by
 * CalculatePenetrationOnPolygonHalf. The smallest depth and its normal are rotated back to world
 * space.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    public static class PolygonEdge {

      public unsafe static bool Check(FP edgeExtent, NarrowData2D* edgeNarrow, PolygonPolygon.Polygon* polygon, bool detailed, CollisionResultInfo2D* result) {
        FPVector2 middlePoint = default;
        middlePoint.X.RawValue = (*edgeNarrow).Position.X.RawValue - (*polygon).Position.X.RawValue;
        middlePoint.Y.RawValue = (*edgeNarrow).Position.Y.RawValue - (*polygon).Position.Y.RawValue;

        FPVector2 localMiddlePoint;
        // Inverse rotation by the polygon angle puts the edge centre in polygon space.
        localMiddlePoint.X.RawValue = ((middlePoint.X.RawValue * (*polygon).RotCos.RawValue + FP._0_50.RawValue) >> 16) + ((middlePoint.Y.RawValue * (*polygon).RotSin.RawValue + FP._0_50.RawValue) >> 16);
        localMiddlePoint.Y.RawValue = ((middlePoint.Y.RawValue * (*polygon).RotCos.RawValue + FP._0_50.RawValue) >> 16) - ((middlePoint.X.RawValue * (*polygon).RotSin.RawValue + FP._0_50.RawValue) >> 16);

        //Compute edge direction
        FPVector2 edgeDirection;
        // The edge direction rotated into polygon space. normal is perpendicular
        // to it.
        edgeDirection.X.RawValue = ((-(*edgeNarrow).RotCos.RawValue * (*polygon).RotCos.RawValue + FP._0_50.RawValue) >> 16) - (((*edgeNarrow).RotSin.RawValue * (*polygon).RotSin.RawValue + FP._0_50.RawValue) >> 16);
        edgeDirection.Y.RawValue = (((*edgeNarrow).RotCos.RawValue * (*polygon).RotSin.RawValue + FP._0_50.RawValue) >> 16) - (((*edgeNarrow).RotSin.RawValue * (*polygon).RotCos.RawValue + FP._0_50.RawValue) >> 16);

        // localLf and localLt are the edge endpoints. normal is the perpendicular (-dir.Y, dir.X)
        // that is passed to the depth helper.
        FPVector2 localLf = localMiddlePoint + (edgeDirection * edgeExtent);
        FPVector2 localLt = localMiddlePoint - (edgeDirection * edgeExtent);
        FPVector2 normal;
        normal.X = -edgeDirection.Y;
        normal.Y = edgeDirection.X;

        // When both endpoints lie outside the polygon's radius and the segment misses that circle,
        // the shapes cannot touch.
        if (localLf.Magnitude > (*polygon).Radius && localLt.Magnitude > (*polygon).Radius) {
          if (!FPCollision.LineIntersectsCircle(localLf, localLt, FPVector2.Zero, (*polygon).Radius, true)) {
            return false;
          }
        }

        // The extended line runs past the polygon's bounding circle, so it crosses the boundary
        // even when an edge end lies inside.
        FPVector2 lf = localLf + (edgeDirection * 2 * (*polygon).Radius);
        FPVector2 lt = localLt - (edgeDirection * 2 * (*polygon).Radius);

        bool clip0            = false;
        bool clip1            = false;
        FPVector2 t1          = default;
        FPVector2 t2          = default;

        int lowestClippedIndex    = 0;
        int highestClippedIndex   = 0;

        int lowestNonClippedIndex   = 0;
        int highestNonClippedIndex  = 0;

        // Each pass tests the face from vertex i0 to vertex i1, wrapping at the end, so every face
        // is visited once; Normals[i0] belongs to that face.
        for (int i = 1; i <= (*polygon).VerticesCount; i++) {
          int i1 = (i) % (*polygon).VerticesCount;
          int i0 = i1 > 0 ? (i1) - 1 : (*polygon).VerticesCount - 1;

          FPVector2 v0 = (*polygon).Vertices[i1];
          FPVector2 v1 = (*polygon).Vertices[i0];

          FPVector2 t0;
          // Until a contact exists the extended line is used, and afterwards only the edge itself.
          // Because ContactPointsCount is read from result, result is expected to start with no
          // contacts.
          if (result->ContactPointsCount > 0) {
            t0 = localLf;
          } else {
            t0 = lf;
          }

          FPVector2 t0End;
          if (result->ContactPointsCount > 0) {
            t0End = localLt;
          } else {
            t0End = lt;
          }

          if (FPCollision.LineIntersectsLine(v0, v1, t0, t0End, out FPVector2 tmp, out FP tmpAlpha)) {
            // A crossing on the edge itself, or any crossing once a contact exists, becomes a
            // contact. The first records its face and normal; the second records its face and ends
            // the loop.
            if (result->ContactPointsCount > 0 || (tmp - localMiddlePoint).Magnitude <= edgeExtent) {
              if (!detailed) {
                return true;
              }
              FPVector2 worldPoint1 = FPVector2.Rotate(tmp, (*polygon).RotSin, (*polygon).RotCos);
              worldPoint1 += (*polygon).Position;
              CollisionResultInfo2D.AddContactPoint(result, worldPoint1);

              if (result->ContactPointsCount == 1) {
                t1                    = tmp;
                lowestClippedIndex    = i0;
                highestClippedIndex   = i1;
                result->Normal        = (*polygon).Normals[i0];
              } else {
                t2                    = tmp;
                lowestNonClippedIndex = i0;
                highestNonClippedIndex= i1;
                break;
              }
            } else {
              // A crossing on an extension. The first one records its face and normal, and the
              // side it lies on (toward +edgeDirection or the other way) is marked.
              if (!clip0 && !clip1) {
                t1                    = tmp;
                lowestClippedIndex    = i0;
                highestClippedIndex   = i1;
                result->Normal        = (*polygon).Normals[i0];
              }

              FP valI = FPVector2.Dot(edgeDirection, tmp - localMiddlePoint);
              if (valI > 0) {
                clip0                 = true;
              } else {
                clip1                 = true;
              } 

              // Crossings on both extensions mean both edge ends lie inside the polygon, so the
              // endpoints themselves become the two contacts.
              if (clip0 && clip1) {
                t2                      = tmp;
                lowestNonClippedIndex   = i0;
                highestNonClippedIndex  = i1;

                FPVector2 worldPoint1         = FPVector2.Rotate(localLf, (*polygon).RotSin, (*polygon).RotCos);
                worldPoint1              += (*polygon).Position;
                FPVector2 worldPoint2         = FPVector2.Rotate(localLt, (*polygon).RotSin, (*polygon).RotCos);
                worldPoint2              += (*polygon).Position;
                CollisionResultInfo2D.AddContactPoint(result, worldPoint1);
                CollisionResultInfo2D.AddContactPoint(result, worldPoint2);
                break;
              }
            }
          }
        }

        if (result->ContactPointsCount == 0) {
          return false;
        }

        // Compute collision normal
        if (result->ContactPointsCount == 1) {
          // One crossing: t2 becomes the edge end on the inner side of the crossed face, and its
          // depth along that face normal is the first candidate.
          FP d0             = FPVector2.Dot(edgeDirection, (*result).Normal);
          
          if (d0 < 0) {
            t2               = localLf;
          } else {
            t2               = localLt;
          }

          // nextInd is the face before the crossed one. xf picks which neighbouring face and which
          // half of the polygon are tested.
          int nextInd        = lowestClippedIndex > 0 ? (lowestClippedIndex - 1) : (*polygon).VerticesCount - 1;
          FPVector2 vec      = t2 - t1;
          result->Penetration = FPVector2.Dot(-vec, (*result).Normal);

          FPVector2 vec2;
          vec2.X = -result->Normal.Y;
          vec2.Y = result->Normal.X;

          FP xf = FPVector2.Dot(vec, vec2);

          int index0, index1;
          FPVector2 first;
          FPVector2 second;

          if (xf > 0) {
            index0          = highestClippedIndex;
            index1          = nextInd;
            first           = t1;
            second          = t2;
          } else {
            index0          = lowestClippedIndex;
            index1          = highestClippedIndex;
            first           = t2;
            second          = t1;
          }


          // The neighbouring face's depth replaces the current one only when it is smaller and
          // positive; the same rule applies to the half-polygon result.
          FPVector2 edgeNormal = (*polygon).Normals[index1];

          FP penetration        = FPVector2.Dot((*polygon).Vertices[index1] - t2, edgeNormal);

          if (penetration < result->Penetration && penetration.RawValue > 0) {
            result->Penetration = penetration;
            result->Normal      = edgeNormal;
          }


          FP penetration2       = CalculatePenetrationOnPolygonHalf(polygon, index0, index0, ref first, ref second, ref normal, out FPVector2 avgNormal2);
          
          if (penetration2 < result->Penetration && penetration2.RawValue>0) {
            result->Penetration = penetration2;
            result->Normal      = avgNormal2;
          }

          // A negative depth here means there is no real overlap.
          if (result->Penetration.RawValue < 0) {
            return false;
          }

          t2                    = FPVector2.Rotate(t2, (*polygon).RotSin, (*polygon).RotCos);
          t2                    += (*polygon).Position;

          // The inner endpoint t2, in world space, is added as the second contact after the
          // crossing.
          CollisionResultInfo2D.AddContactPoint(result, t2);

          result->Normal        = FPVector2.Rotate(result->Normal, (*polygon).RotSin, (*polygon).RotCos);

          return true;
        }

        // Two crossings on adjacent faces: only their shared vertex lies beyond the edge, so the
        // helper runs over that one vertex.
        if (highestClippedIndex == lowestNonClippedIndex || highestNonClippedIndex == lowestClippedIndex) {
          FPVector2 rf, hf;
          int index;
          if (highestNonClippedIndex == lowestClippedIndex) {
            rf              = t2;
            hf              = t1;
            index           = highestNonClippedIndex;
          }
          else {
            rf              = t1;
            hf              = t2;
            index           = highestClippedIndex;
          }

          result->Penetration = CalculatePenetrationOnPolygonHalf(polygon, index, index, ref rf, ref hf, ref normal, out result->Normal);

          result->Normal       = FPVector2.Rotate(result->Normal, (*polygon).RotSin, (*polygon).RotCos);

          return true;
        }

        // Crossings on faces further apart: both sides of the polygon are candidates. dot compares
        // the direction between the second crossing face's vertices with the averaged normal.
        // Within raw 66 of zero both sides are measured, otherwise only one, and the smaller depth
        // wins.
        FPVector2 avgNormal = ((*result).Normal + (*polygon).Normals[lowestNonClippedIndex]).Normalized;
        FPVector2 v        = ((*polygon).Vertices[highestNonClippedIndex] - (*polygon).Vertices[lowestNonClippedIndex]);

        FP dot            = FPVector2.Dot(v, avgNormal);

        result->Penetration = FP.MaxValue;

        if (dot.RawValue > -66) {
          FP penetration;
          FPVector2 nd;
          int startVertex           = highestNonClippedIndex;
          int endVertex             = lowestClippedIndex;

          if (endVertex < startVertex) {
            endVertex               += (*polygon).VerticesCount;
          }

          penetration               = CalculatePenetrationOnPolygonHalf(polygon, startVertex, endVertex, ref t2, ref t1, ref normal, out nd);
          if (penetration < result->Penetration) {
            result->Penetration     = penetration;
            result->Normal          = nd;
          }
        }

        if (dot.RawValue < 66) {
          int startVertex           = (lowestClippedIndex + 1) % (*polygon).VerticesCount;
          int endVertex             = lowestNonClippedIndex;
          FP penetration            = CalculatePenetrationOnPolygonHalf(polygon, startVertex, endVertex, ref t1, ref t2, ref normal, out FPVector2 nd);
          if (penetration < result->Penetration) {
            result->Penetration     = penetration;
            result->Normal          = nd;
          }
        }

        (*result).Normal = FPVector2.Rotate((*result).Normal, (*polygon).RotSin, (*polygon).RotCos);

        return true;
      }

      /// <summary>
      /// Walks vertices from initVertex to endVertexUnclamped, wrapping with modulo, and returns
      /// the largest distance of any of them from the line through cp1. avgNormal sums face normals
      /// weighted by length, with the face before initVertex weighted by its part from cp1 and the
      /// last face ending at cp2, then normalizes the sum. Example: vertices 0.3 and 0.5 from the
      /// line give 0.5.
      /// </summary>
      private unsafe static FP CalculatePenetrationOnPolygonHalf(PolygonPolygon.Polygon* polygon, int initVertex, int endVertexUnclamped, ref FPVector2 cp1, ref FPVector2 cp2, ref FPVector2 edgeNormal, out FPVector2 avgNormal) {
        FP penetration         = FP._0;

        int i0                 = initVertex > 0 ? (initVertex - 1) : (*polygon).VerticesCount - 1;

        avgNormal              = (*polygon).Normals[i0] * ((*polygon).Vertices[initVertex] - cp1).Magnitude;

        for (int i = initVertex; i <= endVertexUnclamped; i++) {
          int indClamped       = i % (*polygon).VerticesCount;

          FPVector2 vert       = (*polygon).Vertices[indClamped];
          FPVector2 v1         = i == endVertexUnclamped ? cp2 : (*polygon).Vertices[(indClamped + 1) % (*polygon).VerticesCount];
          avgNormal            = avgNormal + ((*polygon).Normals[indClamped] * (vert - v1).Magnitude);

          FP t                  = FPMath.Abs(FPVector2.Dot(vert - cp1, edgeNormal));

          if (t > penetration) {
            penetration         = t;
          }
        }

        avgNormal              = avgNormal.Normalized;

        return penetration;
      }
    }

  }
}
