namespace Quantum.Physics2D {
  using Photon.Deterministic;

  internal static unsafe partial class Gjk2D {
    const int MaxDistanceIterations = 20;
    const int MaxPushBackIterations = 8;

    /// <summary>
    /// GJK distance between the cores of a and b (circles and capsules without their radius), both
    /// moved to time t by their velocities; 0 when the cores overlap. ptrs keeps the simplex of the
    /// closest features and closest is the point of A - B nearest the origin (witness A - witness B).
    /// </summary>
    internal static FP Distance(SimplexDataPointers2D* ptrs, Entry2D* a, Entry2D* b, FP t, out FPVector2 closest) {
      var v = (SimplexVertex2D**)ptrs->VertexPointers;
      var dir = b->Narrow.Position - a->Narrow.Position;
      if (dir == FPVector2.Zero) {
        dir = FPVector2.Right;
      }
      GetSimplexVertex(a, b, dir, v[0], 0, t);
      ptrs->Lambdas[0] = FP._1;
      ptrs->UsedCount = 1;
      closest = v[0]->Point;
      for (int i = 0; i < MaxDistanceIterations && ptrs->UsedCount < 3; i++) {
        var cc = FPVector2.Dot(closest, closest);
        if (cc.RawValue <= 4) {
          break;
        }
        var w = v[ptrs->UsedCount];
        GetSimplexVertex(a, b, -closest, w, 0, t);
        // Done once the new support point gets no nearer the origin than the simplex already is.
        if ((cc - FPVector2.Dot(closest, w->Point)).RawValue <= (cc.RawValue >> 12) + 8) {
          break;
        }
        ptrs->UsedCount++;
        closest = Solve(ptrs);
      }
      if (ptrs->UsedCount == 3) {
        closest = default;
      }
      return closest.Magnitude;
    }

    /// <summary>
    /// Reduces the simplex to the feature nearest the origin (Voronoi regions of the segment or
    /// triangle) and returns that nearest point.
    /// </summary>
    static FPVector2 Solve(SimplexDataPointers2D* ptrs) {
      var v = (SimplexVertex2D**)ptrs->VertexPointers;
      FPVector2 w1 = v[0]->Point, w2 = v[1]->Point;
      var e12 = w2 - w1;
      FP d12_1 = FPVector2.Dot(w2, e12), d12_2 = -FPVector2.Dot(w1, e12);
      if (ptrs->UsedCount == 2) {
        if (d12_2.RawValue <= 0) return Keep(ptrs, 0);
        if (d12_1.RawValue <= 0) return Keep(ptrs, 1);
        return KeepEdge(ptrs, 0, 1, d12_1, d12_2);
      }
      var w3 = v[2]->Point;
      FPVector2 e13 = w3 - w1, e23 = w3 - w2;
      FP d13_1 = FPVector2.Dot(w3, e13), d13_2 = -FPVector2.Dot(w1, e13);
      FP d23_1 = FPVector2.Dot(w3, e23), d23_2 = -FPVector2.Dot(w2, e23);
      var n123 = FPVector2.Cross(e12, e13);
      FP d123_1 = n123 * FPVector2.Cross(w2, w3), d123_2 = n123 * FPVector2.Cross(w3, w1), d123_3 = n123 * FPVector2.Cross(w1, w2);
      if (d12_2.RawValue <= 0 && d13_2.RawValue <= 0) return Keep(ptrs, 0);
      if (d12_1.RawValue > 0 && d12_2.RawValue > 0 && d123_3.RawValue <= 0) return KeepEdge(ptrs, 0, 1, d12_1, d12_2);
      if (d13_1.RawValue > 0 && d13_2.RawValue > 0 && d123_2.RawValue <= 0) return KeepEdge(ptrs, 0, 2, d13_1, d13_2);
      if (d12_1.RawValue <= 0 && d23_2.RawValue <= 0) return Keep(ptrs, 1);
      if (d13_1.RawValue <= 0 && d23_1.RawValue <= 0) return Keep(ptrs, 2);
      if (d23_1.RawValue > 0 && d23_2.RawValue > 0 && d123_1.RawValue <= 0) return KeepEdge(ptrs, 1, 2, d23_1, d23_2);
      // The origin is inside the triangle: the cores overlap.
      var sum = d123_1 + d123_2 + d123_3;
      ptrs->Lambdas[0] = d123_1 / sum;
      ptrs->Lambdas[1] = d123_2 / sum;
      ptrs->Lambdas[2] = FP._1 - ptrs->Lambdas[0] - ptrs->Lambdas[1];
      return default;
    }

    // The slots are only permuted, so the slot after the used ones always points at a free vertex.
    static void Swap(SimplexVertex2D** v, int i, int j) {
      var tmp = v[i];
      v[i] = v[j];
      v[j] = tmp;
    }

    static FPVector2 Keep(SimplexDataPointers2D* ptrs, int i) {
      var v = (SimplexVertex2D**)ptrs->VertexPointers;
      Swap(v, 0, i);
      ptrs->UsedCount = 1;
      ptrs->Lambdas[0] = FP._1;
      return v[0]->Point;
    }

    /// <summary>
    /// Keeps vertices i &lt; j with weights proportional to wi and wj.
    /// </summary>
    static FPVector2 KeepEdge(SimplexDataPointers2D* ptrs, int i, int j, FP wi, FP wj) {
      var v = (SimplexVertex2D**)ptrs->VertexPointers;
      Swap(v, 0, i);
      Swap(v, 1, j);
      ptrs->UsedCount = 2;
      var l0 = wi / (wi + wj);
      ptrs->Lambdas[0] = l0;
      ptrs->Lambdas[1] = FP._1 - l0;
      return v[0]->Point * l0 + v[1]->Point * ptrs->Lambdas[1];
    }

    static FPVector2 CenterOfMass(Entry2D* e) {
      return e->HasDynamicBody ? e->Transform2D->Position + e->RotatedCenterOfMass : e->Narrow.Position;
    }

    static FP CoreRadius(Entry2D* e) {
      switch (e->Shape->_type) {
        case Shape2DType.Circle: return e->Shape->Circle.Radius;
        case Shape2DType.Capsule: return e->Shape->Capsule.Radius;
        default: return default;
      }
    }

    /// <summary>
    /// Time of impact of a and b moving with their bodies' velocities over dt (conservative
    /// advancement with separating axes and root finding). On Collision, toi is the time of first
    /// contact and m holds the normal (A to B), contact point and TimeOfImpact; Overlapping means
    /// they already touch at time 0; Ignore means they stay apart for the whole dt.
    /// </summary>
    internal static TimeOfImpactResult ComputeTimeOfImpact(FrameThreadSafe f, Entry2D* a, Entry2D* b, CollisionManifold2D* m, FP dt, out FP toi) {
      var ccd = &f.Context.Physics2D._scene->CachedSettings.CCD;
      SimplexData2D data;
      SimplexDataPointers2D ptrs;
      SimplexDataPointers2D.ResetPointers(&ptrs, &data);
      FP tol = ccd->CCDDistanceTolerance, target = CoreRadius(a) + CoreRadius(b);
      SeparationFunction2D fcn = default;
      FP t1 = default;
      toi = default;
      for (int iter = 0; iter < ccd->MaxTimeOfImpactIterations; iter++) {
        var distance = Distance(&ptrs, a, b, t1, out var closest);
        if (distance < target + tol) {
          toi = t1;
          return iter == 0 ? TimeOfImpactResult.Overlapping : Impact(&ptrs, m, a, b, t1, distance - target, closest);
        }
        fcn.Initialize(&ptrs, a, b, t1);
        var t2 = dt;
        for (int push = 0; push < MaxPushBackIterations; push++) {
          var s2 = fcn.GetMinimumSeparation(t2, 0);
          if (s2 > target + tol) {
            toi = dt;
            return TimeOfImpactResult.Ignore;
          }
          if (s2 > target - tol) {
            t1 = t2;
            break;
          }
          var s1 = fcn.GetSeparation(t1, 0);
          if (s1 < target - tol) {
            toi = t1;
            return TimeOfImpactResult.Failed;
          }
          if (s1 <= target + tol) {
            toi = t1;
            return Impact(&ptrs, m, a, b, t1, distance - target, closest);
          }
          // Between t1 (apart) and t2 (too deep): alternate bisection and secant steps.
          FP a1 = t1, a2 = t2;
          for (int r = 0; r < ccd->MaxRootFindingIterations; r++) {
            var t = (r & 1) != 0 ? a1 + (target - s1) * (a2 - a1) / (s2 - s1) : FP.FromRaw((a1.RawValue + a2.RawValue) >> 1);
            var s = fcn.GetSeparation(t, 0);
            if (FPMath.Abs(s - target) < tol) {
              t2 = t;
              break;
            }
            if (s > target) {
              a1 = t;
              s1 = s;
            } else {
              a2 = t;
              s2 = s;
            }
          }
        }
      }
      toi = t1;
      return TimeOfImpactResult.Failed;
    }

    static TimeOfImpactResult Impact(SimplexDataPointers2D* ptrs, CollisionManifold2D* m, Entry2D* a, Entry2D* b, FP t, FP distance, FPVector2 closest) {
      // Points from B to A here; the detailed info flips it to A to B.
      m->Normal = FPVector2.Normalize(closest);
      m->TimeOfImpact = t;
      return ComputeTimeOfImpactDetailedInfo(ptrs, m, a, b, distance);
    }

    partial struct SeparationFunction2D {
      /// <summary>
      /// Sets the axis from the simplex at time t: one vertex gives the axis between the two
      /// closest points (from B to A), two give the normal of the edge on the side whose support
      /// points differ, fixed to that body and stored in its orientation at time 0.
      /// </summary>
      public void Initialize(SimplexDataPointers2D* ptrs, Entry2D* a, Entry2D* b, FP t) {
        var v = (SimplexVertex2D**)ptrs->VertexPointers;
        _entry = a;
        _edgeEntry = b;
        if (ptrs->UsedCount == 1) {
          _closestFeatures = ClosestFeatures.PointPoint;
          _comPoint = CenterOfMass(a);
          _edgeComPoint = CenterOfMass(b);
          _separationAxis = FPVector2.Normalize(v[0]->SupportA - v[0]->SupportB);
          return;
        }
        var edgeOnA = v[0]->SupportA != v[1]->SupportA;
        FPVector2 e0 = edgeOnA ? v[0]->SupportA : v[0]->SupportB;
        FPVector2 e1 = edgeOnA ? v[1]->SupportA : v[1]->SupportB;
        FPVector2 p = edgeOnA ? v[0]->SupportB : v[0]->SupportA;
        if (edgeOnA) {
          _entry = b;
          _edgeEntry = a;
        }
        _closestFeatures = ClosestFeatures.PointEdge;
        _comPoint = CenterOfMass(_entry);
        _edgeComPoint = CenterOfMass(_edgeEntry);
        var edge = e1 - e0;
        var normal = FPVector2.Normalize(new FPVector2(edge.Y, -edge.X));
        var mid = (e0 + e1) * FP._0_50;
        if (FPVector2.Dot(p - mid, normal) < 0) {
          normal = -normal;
        }
        var offset = mid - _edgeComPoint;
        if (_edgeEntry->HasDynamicBody) {
          var body = _edgeEntry->Body;
          var back = -(body->AngularVelocity * t);
          offset = FPVector2.Rotate(offset - body->Velocity * t, back);
          normal = FPVector2.Rotate(normal, back);
        }
        _separationAxis = normal;
        _edgeComOffsetPoint = offset;
      }
    }
  }
}
