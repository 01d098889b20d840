namespace Quantum.Allocator {
  /// <summary>
  /// Selects the allocation tracker a frame context gives to its frame heaps.
  /// </summary>
  public enum HeapTrackingMode {
    Disabled
  }
}
