namespace Quantum.Allocator {
  using System;

  /// <summary>
  /// The frame heap operations that take the allocation tracker of the caller.
  /// </summary>
  public unsafe interface ITrackableFrameHeap {
    void* AllocateAndClear<T>(Int32 size, T allocTracker) where T : IHeapAllocationTracker;
    Ptr AllocateAndClearPtr<T>(Int32 size, T allocTracker) where T : IHeapAllocationTracker;
    TElement* ExpandArray<TElement, T>(TElement* buffer, Int32 currentSize, Int32 newSize, T allocTracker) where TElement : unmanaged where T : IHeapAllocationTracker;
    void Free<T>(void* ptr, T allocTracker) where T : IHeapAllocationTracker;
    void Free<T>(Ptr ptr, T allocTracker) where T : IHeapAllocationTracker;
  }
}
