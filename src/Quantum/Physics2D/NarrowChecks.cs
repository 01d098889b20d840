/*
 * Provides LineBoxLocalSpace, the segment-against-rectangle clip that the box and capsule casts
 * share. It clips the segment against the rectangle's four slabs to find the entry fraction, point
 * and face normal.
 */
using System.Runtime.CompilerServices;
using Photon.Deterministic;
namespace Quantum.Physics2D {
  
  internal partial class NarrowChecks {
    
    /// <summary>
    /// Parametric slab clipping against the rectangle from min to max. p holds the ray component
    /// toward each side and q the start's room to that side, so t = q / p is where that side is
    /// crossed. r keeps the latest entry and its face normal, and s the earliest exit. Example: min
    /// (-1, -1), max (1, 1), start (-2, 0), end (2, 0); the left side gives 0.25 and the right
    /// 0.75, so the contact is (-1, 0) with normal (-1, 0).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe bool LineBoxLocalSpace(ref FPVector2 localStart, ref FPVector2 localEnd, ref FPVector2 min, ref FPVector2 max, out FPVector2 contact, out FPVector2 normal, out FP normalizedDist, bool detectOverlapsAtCastOrigin) {
      FPVector2 ray = default;
      contact   = default;
      normal    = default;
      normalizedDist = default;
      
      ray.X.RawValue = localEnd.X.RawValue - localStart.X.RawValue;
      ray.Y.RawValue = localEnd.Y.RawValue - localStart.Y.RawValue;

      FP* p     = stackalloc FP[4];
      FP* q     = stackalloc FP[4];
      p[0]     = -ray.X;
      p[1]     = ray.X;
      p[2]     = -ray.Y;
      p[3]     = ray.Y;
      q[0]     = localStart.X - min.X;
      q[1]     = max.X - localStart.X;
      q[2]     = localStart.Y - min.Y;
      q[3]     = max.Y - localStart.Y;

      FP r     = FP.MinValue;
      FP s     = FP.MaxValue;

      for (int i = 0; i < 4; i++) {
        // A ray parallel to a slab can hit only if the start already lies within that slab.
        if (p[i] == FP._0) {
          if (q[i] < FP._0) {
            // Line is parallel and outside the bounding box
            return false;
          }
        } else {
          FP t = (q[i] / p[i]);
          if (p[i] < FP._0) {
            if (r < t) {
              r = t;
              switch (i) {
              case 0:
                normal.X.RawValue = -FP._1.RawValue;
                normal.Y.RawValue = 0;
                break;
              case 1:
                normal.X.RawValue = FP._1.RawValue;
                normal.Y.RawValue = 0;
                break;
              case 2:
                normal.X.RawValue = 0;
                normal.Y.RawValue = -FP._1.RawValue;
                break;
              case 3:
                normal.X.RawValue = 0;
                normal.Y.RawValue = FP._1.RawValue;
                break;
              }
            }
          } else if (p[i] > FP._0) {
            if (s > t) {
              s = t;
            }
          }
        }
      }

      // An empty range, or an entry before the start or after the end, is a miss. The exception is
      // when origin overlaps are allowed and the start lies inside the rectangle, bounds included;
      // then the contact is the start and normalizedDist takes r as it stands.
      if (r > s || r > FP._1 || r < FP._0) {
        if (detectOverlapsAtCastOrigin && localStart.X <= max.X && localStart.X >= min.X && localStart.Y <= max.Y && localStart.Y >= min.Y) {
          contact.X.RawValue = localStart.X.RawValue;
          contact.Y.RawValue = localStart.Y.RawValue;
          normalizedDist = r;
          return true;
        }
        return false;
      }

      contact.X.RawValue = localStart.X.RawValue + ((r.RawValue * ray.X.RawValue + FP._0_50.RawValue) >> 16);
      contact.Y.RawValue = localStart.Y.RawValue + ((r.RawValue * ray.Y.RawValue + FP._0_50.RawValue) >> 16);
      normalizedDist = r;
      return true;
    }

  }

}
