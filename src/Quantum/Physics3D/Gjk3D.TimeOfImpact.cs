namespace Quantum.Physics3D {
  using System;
  using Photon.Deterministic;

  internal static partial class Gjk3D {
    /// <summary>
    /// When the entries of a manifold (or entry A and the triangle) that do not touch now first
    /// touch while both move by their velocities over the step. Samples at most a shape thickness
    /// apart (up to MaxTimeOfImpactIterations) find the first overlap; bisection (up to
    /// MaxRootFindingIterations) narrows it to the CCD distance tolerance. A hit fills the
    /// manifold as a speculative contact: normal and contacts where the shapes touch, and the gap
    /// still open at the step's start as negative penetration.
    /// </summary>
    public static unsafe TimeOfImpactResult ComputeTimeOfImpact(FrameThreadSafe frame, Scene3D* scene, CollisionManifoldInfo3D* info, out FP toi) {
      var a = info->EntryA;
      var b = info->EntryB;
      var ccd = &scene->CachedSettings.CCD;
      var dt = scene->DeltaTime;
      var moveA = a->Body3D != null ? a->Body3D->Velocity * dt : default;
      var moveB = info->Tri == null && b->Body3D != null ? b->Body3D->Velocity * dt : default;
      var startA = a->Narrow.Position;
      var startB = b->Narrow.Position;
      var travel = (moveA - moveB).Magnitude;
      toi = FP._0;
      if (travel.RawValue == 0) {
        return TimeOfImpactResult.Ignore;
      }

      var thickness = Thickness(a->Shape);
      if (info->Tri == null) {
        thickness = FPMath.Min(thickness, Thickness(b->Shape));
      }
      var samples = thickness.RawValue > 0 ? (int)Math.Min(Math.Max(1, ccd->MaxTimeOfImpactIterations), travel.RawValue / thickness.RawValue + 1) : 1;
      FP low = FP._0, high = FP._0;
      CollisionResultInfo3D result = default;
      var found = false;
      for (var i = 1; i <= samples && !found; i++) {
        low = high;
        high = FP.FromRaw(FP._1.RawValue * i / samples);
        found = OverlapAt(info, startA, moveA, startB, moveB, high, false, &result);
      }
      if (found) {
        for (var i = 0; i < ccd->MaxRootFindingIterations && (high - low) * travel > ccd->CCDDistanceTolerance; i++) {
          var mid = (low + high) / 2;
          if (OverlapAt(info, startA, moveA, startB, moveB, mid, false, &result)) {
            high = mid;
          } else {
            low = mid;
          }
        }
        found = OverlapAt(info, startA, moveA, startB, moveB, high, true, &result) && result.ContactPointsCount > 0;
      }
      a->Narrow.Position = startA;
      b->Narrow.Position = startB;
      if (!found) {
        return TimeOfImpactResult.Ignore;
      }

      var m = info->Manifold;
      m->Normal = result.Normal;
      m->Penetration = FPVector3.Dot(moveB - moveA, result.Normal) * low;
      var points = CollisionResultInfo3D.ContactPoints(&result);
      for (var i = 0; i < result.ContactPointsCount; i++) {
        CollisionManifold3D.AddContactPoint(m, ref points[i]);
      }
      toi = low;
      return TimeOfImpactResult.Collision;
    }

    static unsafe bool OverlapAt(CollisionManifoldInfo3D* info, FPVector3 startA, FPVector3 moveA, FPVector3 startB, FPVector3 moveB, FP t, bool detailed, CollisionResultInfo3D* result) {
      var a = info->EntryA;
      var b = info->EntryB;
      *result = default;
      a->Narrow.Position = startA + moveA * t;
      if (info->Tri != null) {
        return NarrowChecks.Check(a->Shape, &a->Narrow, info->Tri, detailed, b->UseSmoothSphereMeshCollision, result);
      }
      b->Narrow.Position = startB + moveB * t;
      return NarrowChecks.Check(a->Shape, b->Shape, &a->Narrow, &b->Narrow, detailed, result);
    }

    static unsafe FP Thickness(Shape3D* shape) {
      switch (shape->_type) {
        case Shape3DType.Sphere: return shape->Sphere.Radius;
        case Shape3DType.Capsule: return shape->Capsule.Radius;
        case Shape3DType.Box: return FPMath.Min(shape->Box.Extents.X, FPMath.Min(shape->Box.Extents.Y, shape->Box.Extents.Z));
        default: return shape->BroadRadius;
      }
    }
  }
}
