namespace Quantum.Physics2D {
  using Photon.Deterministic;

  internal partial class NarrowChecks {
    /// <summary>
    /// The narrow phase of a manifold's two entries: true when their shapes overlap, with the
    /// normal (from A to B), penetration and contact points written when detailed. A pair using CCD
    /// that does not overlap yet is a hit too when the bodies meet within the step, with the time
    /// of impact (in seconds into the step) and the contact at that moment.
    /// </summary>
    public static unsafe bool Check(FrameThreadSafe frame, Scene2D* scene, CollisionManifoldInfo2D* info, bool detailed = true) {
      var m = info->Manifold;
      var result = default(CollisionResultInfo2D);
      if (Overlap(frame, info->EntryA, info->EntryB, detailed, &result)) {
        m->TimeOfImpact = default;
        if (detailed) {
          m->Normal = result.InvertNormal ? -result.Normal : result.Normal;
          m->Penetration = result.Penetration;
          for (var i = 0; i < result.ContactPointsCount; i++) {
            var point = CollisionResultInfo2D.ContactPoints(&result)[i];
            CollisionManifold2D.AddContactPoint(m, ref point);
          }
        }
        return true;
      }
      if (!m->UsesCcd) {
        return false;
      }
      if (Gjk2D.ComputeTimeOfImpact(frame, info->EntryA, info->EntryB, m, scene->DeltaTime, out var toi) != Gjk2D.TimeOfImpactResult.Collision) {
        return false;
      }
      m->TimeOfImpact = toi;
      return true;
    }
  }
}
