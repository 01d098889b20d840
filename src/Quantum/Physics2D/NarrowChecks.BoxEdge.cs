/*
 * Clips an edge segment against an oriented box in the box's local frame and, when they meet,
 * reports penetration, a normal and two contact points. The edge endpoints are moved into box
 * space, the parameter range that stays inside both slabs is found in fixed point, and the clipped
 * ends become the contacts. The normal first points from the box centre toward the edge line; a
 * box axis replaces it when an edge end lies inside the box and a shorter push exists along that
 * axis.
 */
using Photon.Deterministic;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    public static class BoxEdge {

      public unsafe static bool Check(FPVector2 boxExtents, FP edgeExtent, NarrowData2D* boxNarrow, NarrowData2D* edgeNarrow, bool detailed, CollisionResultInfo2D* result) {
        // The endpoints are the edge centre plus and minus its rotated half-length, then made
        // relative to the box centre.
        FPVector2 Lf = FPVector2.Left * edgeExtent;
        Lf           = FPVector2.Rotate(Lf, (*edgeNarrow).RotSin, (*edgeNarrow).RotCos);
        FPVector2 Lt             = -Lf;
        Lf          += (*edgeNarrow).Position;
        Lt          += (*edgeNarrow).Position;

        Lf          -= (*boxNarrow).Position;
        Lt          -= (*boxNarrow).Position;

        FPVector2 localLf;
        localLf.X.RawValue = ((Lf.X.RawValue * (*boxNarrow).RotCos.RawValue + FP._0_50.RawValue) >> 16) + ((Lf.Y.RawValue * (*boxNarrow).RotSin.RawValue + FP._0_50.RawValue) >> 16);
        localLf.Y.RawValue = ((Lf.Y.RawValue * (*boxNarrow).RotCos.RawValue + FP._0_50.RawValue) >> 16) - ((Lf.X.RawValue * (*boxNarrow).RotSin.RawValue + FP._0_50.RawValue) >> 16);

        FPVector2 localLt;
        localLt.X.RawValue = ((Lt.X.RawValue * (*boxNarrow).RotCos.RawValue + FP._0_50.RawValue) >> 16) + ((Lt.Y.RawValue * (*boxNarrow).RotSin.RawValue + FP._0_50.RawValue) >> 16);
        localLt.Y.RawValue = ((Lt.Y.RawValue * (*boxNarrow).RotCos.RawValue + FP._0_50.RawValue) >> 16) - ((Lt.X.RawValue * (*boxNarrow).RotSin.RawValue + FP._0_50.RawValue) >> 16);

        // lenX, lenY is the edge vector. minX to maxY are the box's slab bounds measured from the
        // first endpoint, so a point Lf + t * len is inside when each of its components lies
        // between them.
        long lenX  = localLt.X.RawValue - localLf.X.RawValue;
        long lenY  = localLt.Y.RawValue - localLf.Y.RawValue;

        long minX  = -boxExtents.X.RawValue - localLf.X.RawValue;
        long minY  = -boxExtents.Y.RawValue - localLf.Y.RawValue;
        long maxX  = boxExtents.X.RawValue - localLf.X.RawValue;
        long maxY  = boxExtents.Y.RawValue - localLf.Y.RawValue;

        long mini  = int.MinValue;
        long maxi  = int.MaxValue;

        // An edge parallel to a slab can hit only if its first endpoint already lies within that
        // slab.
        if (lenX == 0) {
          if (minX > 0 || maxX < 0) {
            return false;
          }
        }

        if (lenY == 0) {
          if (minY > 0 || maxY < 0) {
            return false;
          }
        }

        if (lenX != 0) {

          // A bound shifted left 16 and divided by the length gives the raw fixed-point parameter
          // t where the edge crosses that bound; t runs from 0 at the first endpoint to FP.One at
          // the second. The range is rejected when it is empty or ends below the raw value 66.
          long mini0 = (minX << 16) / lenX;
          long maxi0 = (maxX << 16) / lenX;

          if (mini0 > maxi0) {
            mini        = maxi0;
            maxi        = mini0;
          } else {
            mini        = mini0;
            maxi        = maxi0;
          }

          if (mini > maxi || maxi < 66) {
            return false;
          }
        }

        if (lenY != 0) {
          long mini1;
          long maxi1;
          long mini0 = (minY << 16) / lenY;
          long maxi0 = (maxY << 16) / lenY;

          if (mini0 > maxi0) {
            mini1      = maxi0;
            maxi1      = mini0;
          } else {
            mini1      = mini0;
            maxi1      = maxi0;
          }

          // The Y slab narrows the X range to the part shared by both slabs.
          if (mini1 > mini) {
            mini       = mini1;
          }

          if (maxi1 < maxi) {
            maxi       = maxi1;
          }

          if (mini > maxi || maxi < 66) {
            return false;
          }
        }

        // Entry and exit both beyond FP.One means the box lies past the edge's second endpoint.
        if (maxi > FP.One.RawValue && mini > FP.One.RawValue) {
          return false;
        }

        if (!detailed) {
          return true;
        }

        FPVector2 localContactPoint  = default;
        FPVector2 localContactPoint2 = default;
        bool clipped0                = false;
        bool clipped1                = false;
        // When the first endpoint is already inside (mini below zero), it is the contact itself
        // and clipped0 records that case; clipped1 records the same case for the second endpoint.
        if (mini >= 0) {
          localContactPoint.X.RawValue = localLf.X.RawValue + ((lenX * mini + 32768) >> 16);
          localContactPoint.Y.RawValue = localLf.Y.RawValue + ((lenY * mini + 32768) >> 16);
        } else {
          clipped0                     = true;
          localContactPoint.X.RawValue = localLf.X.RawValue;
          localContactPoint.Y.RawValue = localLf.Y.RawValue;
        }

        if (maxi <= FP.One.RawValue) {
          localContactPoint2.X.RawValue = localLf.X.RawValue + ((lenX * maxi + 32768) >> 16);
          localContactPoint2.Y.RawValue = localLf.Y.RawValue + ((lenY * maxi + 32768) >> 16);
        } else {
          clipped1                      = true;
          localContactPoint2.X.RawValue = localLt.X.RawValue;
          localContactPoint2.Y.RawValue = localLt.Y.RawValue;
        }

        // We've clipped the edge line, now we're calculating the normal in the direction of the closest opposite face of the box

        long    rawSqrt  = FPMath.SqrtRaw(((lenX * lenX + FP._0_50.RawValue) >> 16) + ((lenY * lenY + FP._0_50.RawValue) >> 16));
        // boxFace is the unit edge direction. aLen projects the box centre onto the edge line from
        // the first endpoint, so a becomes the unit direction from the box centre to the nearest
        // point of that line.
        FPVector2 boxFace = default;
        boxFace.X.RawValue = (lenX << 16) / rawSqrt;
        boxFace.Y.RawValue = (lenY << 16) / rawSqrt;
        long aLen         = ((-localLf.X.RawValue * boxFace.X.RawValue + FP._0_50.RawValue) >> 16) + ((-localLf.Y.RawValue * boxFace.Y.RawValue + FP._0_50.RawValue) >> 16);
        FPVector2 a       = (localLf + boxFace * FP.FromRaw(aLen)).Normalized;

        FPVector2 negA    = -a;
        long penetration;
        // Penetration is the box's half-width along a minus the line's distance from the centre.
        // Example: extents (2, 1) and a horizontal edge at local y 0.5 give a = (0, 1). The X term
        // is zero and the Y term gives 1 - 0.5 = 0.5.
        if (negA.X.RawValue > 0) {
          penetration = (-minX * negA.X.RawValue + FP._0_50.RawValue) >> 16;
        } else {
          penetration = (-maxX * negA.X.RawValue + FP._0_50.RawValue) >> 16;
        }
        if (negA.Y.RawValue > 0) {
          penetration -= (minY * negA.Y.RawValue + FP._0_50.RawValue) >> 16;
        } else {
          penetration -= (maxY * negA.Y.RawValue + FP._0_50.RawValue) >> 16;
        }

        // When an endpoint lies inside the box, a push along a box axis may be shorter. Each test
        // is the distance from that endpoint to the face it would be pushed through, and a smaller
        // test replaces both the depth and the normal.
        if (clipped0 || clipped1) {
          if (lenX > 0) {
            if (clipped0) {
              long test = maxX;
              if (test < penetration) {
                penetration = test;
                a                 = FPVector2.Right;
              }
            }
            if (clipped1) {
              long test = lenX - minX;
              if (test < penetration) {
                penetration = test;
                a                 = FPVector2.Left;
              }
            }
          } else {
            if (clipped0) {
              long test = -minX;
              if (test < penetration) {
                penetration = test;
                a = FPVector2.Left;
              }
            }
            if (clipped1) {
              long test = maxX - lenX;
              if (test < penetration) {
                penetration = test;
                a = FPVector2.Right;
              }
            }
          }

          if (lenY > 0) {
            if (clipped0) {
              long test = maxY;
              if (test < penetration) {
                penetration = test;
                a = FPVector2.Up;
              }
            }
            if (clipped1) {
              long test = lenY - minY;
              if (test < penetration) {
                penetration = test;
                a = FPVector2.Down;
              }
            }
          } else {
            if (clipped0) {
              long test = -minY;
              if (test < penetration) {
                penetration = test;
                a = FPVector2.Down;
              }
            }
            if (clipped1) {
              long test = maxY - lenY;
              if (test < penetration) {
                penetration = test;
                a = FPVector2.Up;
              }
            }
          }
        }

        // A negative depth means the edge line stays beyond the box's extent along a.
        if (penetration < 0) {
          return false;
        }

        (*result).Penetration.RawValue = penetration;
        (*result).Normal = FPVector2.Rotate(a, (*boxNarrow).RotSin, (*boxNarrow).RotCos);

        // Both contacts and the normal are turned from box-local space into world space before
        // being added.
        localContactPoint = FPVector2.Rotate(localContactPoint, (*boxNarrow).RotSin, (*boxNarrow).RotCos);
        localContactPoint += (*boxNarrow).Position;

        localContactPoint2 = FPVector2.Rotate(localContactPoint2, (*boxNarrow).RotSin, (*boxNarrow).RotCos);
        localContactPoint2 += (*boxNarrow).Position;

        CollisionResultInfo2D.AddContactPoint(result, localContactPoint);
        CollisionResultInfo2D.AddContactPoint(result, localContactPoint2);

        return true;
      }
    }
  }
}
