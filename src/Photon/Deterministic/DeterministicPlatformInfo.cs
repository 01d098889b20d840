namespace Photon.Deterministic {
  /// <summary>
  /// What the platform gives a session: unmanaged memory, worker threads and their number.
  /// </summary>
  public class DeterministicPlatformInfo {
    public Native.Allocator Allocator;
    public IDeterministicPlatformTaskRunner TaskRunner;
    /// <summary>
    /// Threads the simulation may use, the calling one included.
    /// </summary>
    public int CoreCount = 1;
  }
}
