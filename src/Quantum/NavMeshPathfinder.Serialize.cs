/*
 * Serializes a pathfinder's state in one fixed field order: its progress counters, the waypoint
 * buffer behind its pointer, its timing and asset ids, the region mask, and both targets.
 */
namespace Quantum {
  using Photon.Deterministic;

  public unsafe partial struct NavMeshPathfinder {
    /// <summary>
    /// The waypoint block follows the capacity that sizes it: points, flags and links.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (NavMeshPathfinder*)ptr;
      var s = serializer.Stream;
      s.Serialize(ref p->_active);
      s.Serialize(ref p->_waypointIndex);
      s.Serialize(ref p->_waypointCount);
      s.Serialize(ref p->_waypointCapacity);
      // Each waypoint slot holds a point, a flag byte and a short link, so a capacity of 4 covers
      // 4 × (sizeof(FPVector3) + 3) bytes.
      Ptr.SerializePtrAndData(&p->_waypoints, serializer, p->_waypointCapacity * (sizeof(FPVector3) + sizeof(byte) + sizeof(short)));
      s.Serialize(ref p->_waypointDetectionDistanceSqr);
      s.Serialize(ref p->_ttl);
      s.Serialize(ref p->_configId.Value);
      s.Serialize(ref p->_navMeshID.Value);
      // The region mask is written as its BLOCK_COUNT ulong blocks, one after another.
      for (int i = 0; i < NavMeshRegionMask.BLOCK_COUNT; ++i) {
        s.Serialize(ref p->RegionMask._regions[i]);
      }
      // The input target is written first, then the internal target, each as X, Y, Z.
      s.Serialize(ref p->_inputTarget.X);
      s.Serialize(ref p->_inputTarget.Y);
      s.Serialize(ref p->_inputTarget.Z);
      s.Serialize(ref p->_internalTarget.X);
      s.Serialize(ref p->_internalTarget.Y);
      s.Serialize(ref p->_internalTarget.Z);
    }
  }
}
