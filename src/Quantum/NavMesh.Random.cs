namespace Quantum {
  using Photon.Deterministic;

  public partial class NavMesh {
    /// <summary>
    /// Finds a random point on the navmesh within radius of position (on the XZ plane). Up to eight
    /// area-weighted picks among the triangles the circle touches are tried; when all fall outside
    /// the circle, the navmesh point closest to position is taken. False when no triangle is in
    /// reach.
    /// </summary>
    public unsafe bool FindRandomPointOnNavmesh(FPVector3 position, FP radius, RNGSession* rngSession, in NavMeshRegionMask regionMask, out FPVector3 result, MailboxSet8 mailbox = null) {
      var radiusSqr = radius * radius;
      for (int i = 0; i < 8; ++i) {
        if (!FindAnyRandomPointOnNavmesh(position, radius, rngSession, regionMask, out result, mailbox)) {
          return false;
        }
        if ((result.XZ - position.XZ).SqrMagnitude <= radiusSqr) {
          return true;
        }
      }
      return FindClosestTriangle(position, radius, regionMask, out _, out result, mailbox);
    }
  }
}
