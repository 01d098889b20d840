namespace Quantum.Physics3D {
  using Photon.Deterministic;

  unsafe partial struct Tls {
    /// <summary>
    /// Readies a thread's scratch memory (allocated cleared): the temporary end point buffer of the
    /// broad phase sort for endPointCapacity end points, the two tables of the radix sort and the
    /// triangle mailboxes (one stamp per scene mesh triangle, grown on use).
    /// </summary>
    public static void Init(Tls* tls, Native.Allocator allocator, int endPointCapacity) {
      tls->EnsureTempEndPointsCapacity(allocator, endPointCapacity);
      tls->_trianglesMailboxes = new PhysicsCommon.UnsafeBuffer<ulong>(allocator, 1);
      tls->RadixPref = (int*)allocator.AllocAndClear(sizeof(int) * Radix.BUCKETS);
      tls->RadixCount = (int*)allocator.AllocAndClear(sizeof(int) * Radix.BUCKETS);
    }
  }
}
