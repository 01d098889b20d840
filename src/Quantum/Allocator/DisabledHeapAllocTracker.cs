namespace Quantum.Allocator {
  /// <summary>
  /// The tracker used when heap tracking is disabled: it records nothing.
  /// </summary>
  public sealed class DisabledHeapAllocTracker : IHeapAllocationTracker {
  }

  /// <summary>
  /// Value type form of <see cref="DisabledHeapAllocTracker"/>, used by the heap's own calls so the
  /// generic tracker parameter needs no boxing.
  /// </summary>
  public struct DisabledHeapAllocTrackerStruct : IHeapAllocationTracker {
  }
}
