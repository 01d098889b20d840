/*
 * Tests a circle against a convex polygon in the polygon's local frame. A pass over the faces
 * finds the face of greatest separation and returns early on any face separated by more than the
 * radius. The circle centre then lies inside the polygon, beyond one end vertex of that face, or
 * within the face's span, and each case has its own normal, contact and depth. Results are rotated
 * back with the polygon's sine and cosine.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    public static class CirclePolygon {

      public unsafe static bool Check(FP circleRadius, FPVector2 circlePosition, PolygonPolygon.Polygon* polygon, bool detailed, CollisionResultInfo2D* result) {
        FPVector2 local = default;
        local.X.RawValue = circlePosition.X.RawValue - (*polygon).Position.X.RawValue;
        local.Y.RawValue = circlePosition.Y.RawValue - (*polygon).Position.Y.RawValue;

        FPVector2 localPosition;
        // Inverse rotation by the polygon angle brings the circle centre into polygon space.
        localPosition.X.RawValue = ((local.X.RawValue * (*polygon).RotCos.RawValue + FP._0_50.RawValue) >> 16) + ((local.Y.RawValue * (*polygon).RotSin.RawValue + FP._0_50.RawValue) >> 16);
        localPosition.Y.RawValue = ((local.Y.RawValue * (*polygon).RotCos.RawValue + FP._0_50.RawValue) >> 16) - ((local.X.RawValue * (*polygon).RotSin.RawValue + FP._0_50.RawValue) >> 16);

        // separation starts at the lowest raw value, so the first face always becomes the best
        // one.
        long separation        = FP.MinValue.RawValue;
        int index             = 0;

        FPVector2* _vertices  = (*polygon).Vertices;
        FPVector2* _normals   = (*polygon).Normals;

        // vertexCount counts how many times a strictly larger separation replaced the best so far.
        // After the loop it is at least one when the polygon has vertices, and it decides below
        // how depth is measured.
        int vertexCount       = 0;

        // Holds the dp of the current best face and is used only to break ties.
        long maxSeparationsInNormalDirection = FP.MaxValue.RawValue;

        for (int i = 0; i < (*polygon).VerticesCount; ++i) {

          FPVector2 faceNormal  = _normals[i];
          // The signed distance of the centre from face i, whose line passes through vertex i with
          // normal i; positive means outside.
          long separationsInNormalDirection = ((faceNormal.X.RawValue * (localPosition.X.RawValue - _vertices[i].X.RawValue) + FP._0_50.RawValue) >> 16)
                                            + ((faceNormal.Y.RawValue * (localPosition.Y.RawValue - _vertices[i].Y.RawValue) + FP._0_50.RawValue) >> 16);
          if (separationsInNormalDirection > circleRadius.RawValue) {
            // Early out.
            return false;
          }

          int j = (i + 1) % (*polygon).VerticesCount;

          FPVector2 v       = _vertices[j];
          FPVector2 direction;
          direction.X.RawValue = localPosition.X.RawValue - _vertices[i].X.RawValue;
          direction.Y.RawValue = localPosition.Y.RawValue - _vertices[i].Y.RawValue;
          FPVector2 directionNorm;
          directionNorm.X.RawValue = v.X.RawValue - _vertices[i].X.RawValue;
          directionNorm.Y.RawValue = v.Y.RawValue - _vertices[i].Y.RawValue;

          // dp is the raw, unshifted dot of the centre's offset from vertex i with the face vector
          // to vertex j. It is only compared with other dp values, so the extra scale does not
          // matter.
          long dp = direction.X.RawValue * directionNorm.X.RawValue + direction.Y.RawValue * directionNorm.Y.RawValue;

          // A face tied with the best one replaces it when its positive dp is smaller, once a best
          // face has been recorded.
          if (separationsInNormalDirection == separation && dp > 0 && vertexCount != 0 && dp < maxSeparationsInNormalDirection) {
            maxSeparationsInNormalDirection = dp;
            separation                      = separationsInNormalDirection;
            index                           = i;
          }

          if (separationsInNormalDirection > separation) {
            if (dp > 0) {
              maxSeparationsInNormalDirection = dp;
            }
            vertexCount++;
            separation                      = separationsInNormalDirection;
            index                           = i;
          }
        }

        FPVector2 normalVelocity;

        // A best separation under raw 66 means the centre is inside or on the polygon. The normal
        // is the negated face normal in world space, the contact lies one radius from the centre
        // along it, and depth is the full radius.
        if (separation < 66) {
          if (detailed) {
            normalVelocity                      = _normals[index];
            normalVelocity.X.RawValue           = -normalVelocity.X.RawValue;
            normalVelocity.Y.RawValue           = -normalVelocity.Y.RawValue;
            normalVelocity = FPVector2.Rotate(normalVelocity, (*polygon).RotSin, (*polygon).RotCos);
            (*result).Normal = normalVelocity;
            normalVelocity.X.RawValue =  ((normalVelocity.X.RawValue * circleRadius.RawValue + FP._0_50.RawValue) >> 16) + circlePosition.X.RawValue;
            normalVelocity.Y.RawValue = ((normalVelocity.Y.RawValue * circleRadius.RawValue + FP._0_50.RawValue) >> 16) + circlePosition.Y.RawValue;

            CollisionResultInfo2D.AddContactPoint(result, normalVelocity);
            (*result).Penetration = circleRadius;
          }
          return true;
        }

        // vertex1 and vertex2 bound the best face. dot1 and dot2 tell whether the centre lies
        // beyond either end of that face along its direction.
        FPVector2 vertex1  = _vertices[index];
        FPVector2 vertex2  = _vertices[(index + 1) % (*polygon).VerticesCount];

        long dx1 = localPosition.X.RawValue - vertex1.X.RawValue;
        long dy1 = localPosition.Y.RawValue - vertex1.Y.RawValue;
        long dx2 = vertex2.X.RawValue - vertex1.X.RawValue;
        long dy2 = vertex2.Y.RawValue - vertex1.Y.RawValue;

        long dot1 = (dx1 * dx2 + FP._0_50.RawValue >> 16) + (dy1 * dy2 + FP._0_50.RawValue >> 16);

        long dx3 = localPosition.X.RawValue - vertex2.X.RawValue;
        long dy3 = localPosition.Y.RawValue - vertex2.Y.RawValue;
        long dx4 = vertex1.X.RawValue - vertex2.X.RawValue;
        long dy4 = vertex1.Y.RawValue - vertex2.Y.RawValue;

        long dot2 = (dx3 * dx4 + FP._0_50.RawValue >> 16) + (dy3 * dy4 + FP._0_50.RawValue >> 16);

        // The squared radius at fixed-point scale, for the two vertex tests.
        long radiusSqr = circleRadius.RawValue * circleRadius.RawValue + FP._0_50.RawValue >> 16;

        // Beyond vertex1, the circle must reach the vertex. The normal runs from the centre to the
        // vertex, and the vertex in world space is the contact.
        if (dot1 <= 0) {
          if (FPVector2.DistanceSquared(localPosition, vertex1).RawValue > radiusSqr) {
            return false;
          }
          if (detailed) {

            FPVector2 direction1;
            direction1.X.RawValue = vertex1.X.RawValue - localPosition.X.RawValue;
            direction1.Y.RawValue = vertex1.Y.RawValue - localPosition.Y.RawValue;

            (*result).Normal = FPVector2.Rotate(direction1, (*polygon).RotSin, (*polygon).RotCos);
            (*result).Normal = FPVector2.Normalize((*result).Normal);

            FPVector2 worldPoint1;
            worldPoint1 = FPVector2.Rotate(vertex1, (*polygon).RotSin, (*polygon).RotCos);
            worldPoint1.X.RawValue += (*polygon).Position.X.RawValue;
            worldPoint1.Y.RawValue += (*polygon).Position.Y.RawValue;
            CollisionResultInfo2D.AddContactPoint(result, worldPoint1);

            // With two or more improvements, depth is the radius minus the actual distance to the
            // contact, floored at zero; with one, it is the radius minus the best separation. The
            // other two regions use the same rule.
            if (vertexCount >= 2) {
              long diffX = circlePosition.X.RawValue - worldPoint1.X.RawValue;
              long diffY = circlePosition.Y.RawValue - worldPoint1.Y.RawValue;
              long sqrDist = (diffX * diffX + FP._0_50.RawValue >> 16) + (diffY * diffY + FP._0_50.RawValue >> 16);
              long actDist = FPMath.SqrtRaw(sqrDist);
              (*result).Penetration.RawValue = circleRadius.RawValue - actDist;
              if ((*result).Penetration.RawValue < 0) {
                (*result).Penetration.RawValue = 0;
              }
            } else {
              (*result).Penetration.RawValue = circleRadius.RawValue - separation;
            }
          }
          return true;
        }

        // Beyond vertex2, with the same handling using the face's end vertex.
        if (dot2 <= 0) {
          if (FPVector2.DistanceSquared(localPosition, vertex2).RawValue > radiusSqr) {
            return false;
          }

          if (detailed) {
            FPVector2 worldPoint2 = FPVector2.Rotate(vertex2, (*polygon).RotSin, (*polygon).RotCos);
            worldPoint2.X.RawValue += (*polygon).Position.X.RawValue;
            worldPoint2.Y.RawValue += (*polygon).Position.Y.RawValue;
            CollisionResultInfo2D.AddContactPoint(result, worldPoint2);

            FPVector2 direction2;
            direction2.X.RawValue = vertex2.X.RawValue - localPosition.X.RawValue;
            direction2.Y.RawValue = vertex2.Y.RawValue - localPosition.Y.RawValue;

            (*result).Normal = FPVector2.Rotate(direction2, (*polygon).RotSin, (*polygon).RotCos);
            (*result).Normal = FPVector2.Normalize((*result).Normal);

            if (vertexCount >= 2) {
              long diffX = circlePosition.X.RawValue - worldPoint2.X.RawValue;
              long diffY = circlePosition.Y.RawValue - worldPoint2.Y.RawValue;
              long sqrDist = (diffX * diffX + FP._0_50.RawValue >> 16) + (diffY * diffY + FP._0_50.RawValue >> 16);
              long actDist = FPMath.SqrtRaw(sqrDist);
              (*result).Penetration.RawValue = circleRadius.RawValue - actDist;
              if ((*result).Penetration.RawValue < 0) {
                (*result).Penetration.RawValue = 0;
              }
            } else {
              (*result).Penetration.RawValue = circleRadius.RawValue - separation;
            }
          }
          return true;
        }

        // Within the face's span, the face distance is recomputed for the chosen face and must be
        // at most the radius.
        FPVector2 normal = _normals[index];
        FPVector2 direction3;
        direction3.X.RawValue = localPosition.X.RawValue - vertex1.X.RawValue;
        direction3.Y.RawValue = localPosition.Y.RawValue - vertex1.Y.RawValue;
        long separationsInNormalDirection2 = (direction3.X.RawValue * normal.X.RawValue + FP._0_50.RawValue >> 16) + (direction3.Y.RawValue * normal.Y.RawValue + FP._0_50.RawValue >> 16);

        if (separationsInNormalDirection2 > circleRadius.RawValue) {
          return false;
        }

        if (detailed) {
          (*result).Normal.X.RawValue = -normal.X.RawValue;
          (*result).Normal.Y.RawValue = -normal.Y.RawValue;
          (*result).Normal = FPVector2.Rotate((*result).Normal, (*polygon).RotSin, (*polygon).RotCos);

          FPVector2 normalPoint;
          // The contact is the centre moved by separation along the normal, onto the face.
          // Example: an unrotated polygon at the origin with top face at y 1 and normal (0, 1), a
          // centre at (0, 1.2) and radius 0.5 give separation 0.2, contact (0, 1) and depth 0.3.
          normalPoint.X.RawValue = (((*result).Normal.X.RawValue * separation + FP._0_50.RawValue) >> 16) + circlePosition.X.RawValue;
          normalPoint.Y.RawValue = (((*result).Normal.Y.RawValue * separation + FP._0_50.RawValue) >> 16) + circlePosition.Y.RawValue;

          CollisionResultInfo2D.AddContactPoint(result, normalPoint);

          if (vertexCount >= 2) {
            long diffX = circlePosition.X.RawValue - normalPoint.X.RawValue;
            long diffY = circlePosition.Y.RawValue - normalPoint.Y.RawValue;
            long sqrDist = (diffX * diffX + FP._0_50.RawValue >> 16) + (diffY * diffY + FP._0_50.RawValue >> 16);
            long actDist = FPMath.SqrtRaw(sqrDist);
            (*result).Penetration.RawValue = circleRadius.RawValue - actDist;
            if ((*result).Penetration.RawValue < 0) {
              (*result).Penetration.RawValue = 0;
            }
          } else {
            (*result).Penetration.RawValue = circleRadius.RawValue - separation;
          }
        }
        return true;
      }
    }
  }
}
