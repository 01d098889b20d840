namespace Quantum.Allocator {
  /// <summary>
  /// Marks the tracker a frame heap passes along with its allocations and frees.
  /// </summary>
  public interface IHeapAllocationTracker {
  }
}
