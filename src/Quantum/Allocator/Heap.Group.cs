namespace Quantum.Allocator {
  using Photon.Deterministic;

  public unsafe partial struct Heap {
    internal partial struct Group {
      /// <summary>
      /// Releases the memory of all heaps of the group and the group itself.
      /// </summary>
      public static void Free(Group* group, Native.Allocator allocator) {
        if (group == null) {
          return;
        }

        allocator.Free(group->_heapsMemory);
        allocator.Free(group);
      }
    }
  }
}
