namespace Quantum.Allocator {
  using System;

  /// <summary>
  /// Allocation and address translation of a frame heap. Memory is addressed by <see cref="Ptr"/>
  /// offsets from the heap start, so a heap's content stays valid when copied to another heap.
  /// </summary>
  public unsafe interface IFrameHeap {
    void* AllocateAndClear(Int32 size);
    Ptr AllocateAndClearPtr(Int32 size);
    void Free(void* ptr);
    void Free(Ptr ptr);
    Ptr Void(void* ptr);
    void* Void(Ptr ptr);
    T* Void<T>(Ptr ptr) where T : unmanaged;
  }
}
