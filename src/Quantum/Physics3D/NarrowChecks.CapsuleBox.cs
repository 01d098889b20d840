namespace Quantum.Physics3D {
  using Photon.Deterministic;

  internal partial class NarrowChecks {
    public static class CapsuleBox {
      /// <summary>
      /// A capsule as shape A against a box as shape B. The capsule's core segment is taken into
      /// box space; its point nearest the box is found by a ternary search (the distance to a box
      /// is convex along a segment). The normal points from the capsule toward the box, contacts
      /// lie on the capsule's surface; an end of the segment also within reach adds a contact, so a
      /// capsule lying on a face rests on two points.
      /// </summary>
      public static unsafe bool Check(FP radius, FP extent, FPVector3 boxExtents, NarrowData3D* capsuleNarrow, NarrowData3D* boxNarrow, bool detailed, CollisionResultInfo3D* result) {
        var axis = capsuleNarrow->RotatedUp * extent;
        var p0 = ToLocal(boxNarrow, capsuleNarrow->Position - axis);
        var p1 = ToLocal(boxNarrow, capsuleNarrow->Position + axis);

        FP lo = FP._0, hi = FP._1;
        for (int i = 0; i < 24; i++) {
          var third = (hi - lo) / 3;
          if (SqrDistance(p0 + (p1 - p0) * (lo + third), boxExtents) <= SqrDistance(p0 + (p1 - p0) * (hi - third), boxExtents)) {
            hi -= third;
          } else {
            lo += third;
          }
        }
        var q = p0 + (p1 - p0) * ((lo + hi) / 2);
        var sqr = SqrDistance(q, boxExtents);
        if (sqr > radius * radius) {
          return false;
        }
        if (!detailed) {
          return true;
        }

        FPVector3 normal;
        if (sqr.RawValue == 0) {
          // The segment crosses the box: it leaves through the face needing the least travel.
          FP best = FP.UseableMax;
          normal = default;
          for (int k = 0; k < 3; k++) {
            var e = Component(boxExtents, k);
            var lowest = FPMath.Min(Component(p0, k), Component(p1, k));
            var highest = FPMath.Max(Component(p0, k), Component(p1, k));
            if (e - lowest < best) {
              best = e - lowest;
              normal = -Axis(k);
              q = Component(p0, k) <= Component(p1, k) ? p0 : p1;
            }
            if (e + highest < best) {
              best = e + highest;
              normal = Axis(k);
              q = Component(p0, k) >= Component(p1, k) ? p0 : p1;
            }
          }
          result->Penetration = best + radius;
        } else {
          var onBox = Clamp(q, boxExtents);
          normal = FPVector3.Normalize(onBox - q, out var distance);
          result->Penetration = radius - distance;
          // Ends of a segment lying along a face are contacts of their own.
          if (SqrDistance(p0, boxExtents) <= radius * radius && SqrDistance(p1, boxExtents) <= radius * radius) {
            CollisionResultInfo3D.AddContactPoint(result, ToWorld(boxNarrow, p0 + normal * radius));
            CollisionResultInfo3D.AddContactPoint(result, ToWorld(boxNarrow, p1 + normal * radius));
          }
        }

        if (result->ContactPointsCount == 0) {
          CollisionResultInfo3D.AddContactPoint(result, ToWorld(boxNarrow, q + normal * radius));
        }
        result->Normal = boxNarrow->RotatedRight * normal.X + boxNarrow->RotatedUp * normal.Y + boxNarrow->RotatedForward * normal.Z;
        return true;
      }

      static unsafe FPVector3 ToLocal(NarrowData3D* box, FPVector3 point) {
        var d = point - box->Position;
        return new FPVector3(FPVector3.Dot(d, box->RotatedRight), FPVector3.Dot(d, box->RotatedUp), FPVector3.Dot(d, box->RotatedForward));
      }

      static unsafe FPVector3 ToWorld(NarrowData3D* box, FPVector3 local) {
        return box->Position + box->RotatedRight * local.X + box->RotatedUp * local.Y + box->RotatedForward * local.Z;
      }

      static FPVector3 Clamp(FPVector3 p, FPVector3 e) {
        return new FPVector3(FPMath.Clamp(p.X, -e.X, e.X), FPMath.Clamp(p.Y, -e.Y, e.Y), FPMath.Clamp(p.Z, -e.Z, e.Z));
      }

      static FP SqrDistance(FPVector3 p, FPVector3 e) {
        return (Clamp(p, e) - p).SqrMagnitude;
      }

      static FP Component(FPVector3 v, int k) => k == 0 ? v.X : k == 1 ? v.Y : v.Z;

      static FPVector3 Axis(int k) => k == 0 ? FPVector3.Right : k == 1 ? FPVector3.Up : FPVector3.Forward;
    }
  }
}
