namespace Quantum.Allocator {
  using System;
  using System.Runtime.CompilerServices;

  /// <summary>
  /// A frame's view of its <see cref="Heap"/>. Allocations live inside the heap's memory and are
  /// addressed by <see cref="Ptr"/> offsets, so copying the heap copies everything allocated in it.
  /// Every allocation and free is passed the frame's current allocation tracker.
  /// </summary>
  public unsafe class FrameHeap : IFrameHeap {
    readonly Heap* _heap;

    /// <summary>
    /// Replaced by the frame context when the game starts.
    /// </summary>
    internal IHeapAllocationTracker _tracker;

    public FrameHeap(Heap* heap, IHeapAllocationTracker tracker) {
      _heap    = heap;
      _tracker = tracker;
    }

    /// <summary>
    /// The heap this frame heap allocates from.
    /// </summary>
    public Heap* HeapUnsafe => _heap;

    public static IHeapAllocationTracker GetAllocationTrackerForMode(HeapTrackingMode mode) {
      switch (mode) {
        case HeapTrackingMode.Disabled:
          return new DisabledHeapAllocTracker();
        default:
          throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* AllocateAndClear(Int32 size) => _heap->AllocateAndClear(size, _tracker);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Ptr AllocateAndClearPtr(Int32 size) => _heap->AllocateAndClearPtr(size, _tracker);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T* ExpandArray<T>(T* buffer, Int32 currentSize, Int32 newSize) where T : unmanaged => _heap->ExpandArray(buffer, currentSize, newSize, _tracker);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Free(void* ptr) => _heap->Free(ptr, _tracker);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Free(Ptr ptr) => _heap->Free(ptr, _tracker);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Ptr Void(void* ptr) => _heap->Void(ptr);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* Void(Ptr ptr) => _heap->Void(ptr);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T* Void<T>(Ptr ptr) where T : unmanaged => _heap->Void<T>(ptr);
  }
}
