namespace Quantum.Physics3D {
  using Photon.Deterministic;

  internal partial class NarrowChecks {
    /// <summary>
    /// The narrow test of a manifold's entries: entry A against entry B, or against the mesh
    /// triangle Tri. Shape pairs without a case of their own are tested with A and B swapped in the
    /// manifold. With detailed set, a hit fills the manifold: normal from A to B, penetration,
    /// contact points and the combined materials. A manifold of a CCD entry gets its time of impact
    /// within the step (1 when the shapes touch at its end).
    /// </summary>
    public static unsafe bool Check(FrameThreadSafe frame, Scene3D* scene, CollisionManifoldInfo3D* info, bool detailed) {
      var m = info->Manifold;
      CollisionResultInfo3D result = default;
      bool hit;
      if (info->Tri != null) {
        hit = Check(info->EntryA->Shape, &info->EntryA->Narrow, info->Tri, detailed, info->EntryB->UseSmoothSphereMeshCollision, &result);
      } else {
        if (ShouldInvertShapes(info->EntryA->Shape, info->EntryB->Shape)) {
          info->InvertEntries(scene);
        }
        hit = Check(info->EntryA->Shape, info->EntryB->Shape, &info->EntryA->Narrow, &info->EntryB->Narrow, detailed, &result);
      }

      if (m->UsesCcd && scene->CachedSettings.CCD.AllowCCD) {
        // A fast body may pass through in one step: the sweep finds when the shapes first touch.
        if (!hit) {
          if (Gjk3D.ComputeTimeOfImpact(frame, scene, info, out var toi) != Gjk3D.TimeOfImpactResult.Collision) {
            return false;
          }
          m->TimeOfImpact = toi;
          hit = true;
          detailed = false;
        } else {
          m->TimeOfImpact = FP._1;
        }
      }

      if (hit && detailed) {
        m->Normal = result.Normal;
        m->Penetration = result.Penetration;
        var points = CollisionResultInfo3D.ContactPoints(&result);
        for (int i = 0; i < result.ContactPointsCount; i++) {
          CollisionManifold3D.AddContactPoint(m, ref points[i]);
        }
      }

      if (hit) {
        var a = info->EntryA->Material;
        var b = info->EntryB->Material;
        m->CombinedRestitution = PhysicsMaterialData.CombineRestitution(a, b);
        m->CombinedStaticFriction = PhysicsMaterialData.CombineStaticFriction(a, b);
        m->CombinedDynamicFriction = PhysicsMaterialData.CombineDynamicFriction(a, b);
      }
      return hit;
    }
  }
}
