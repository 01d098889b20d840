namespace Quantum.Allocator {
  public unsafe partial struct Heap {
    /// <summary>
    /// Unlinks a page from a bin's list. Links are heap offsets, and offset 0 ends the list (a page
    /// header never sits at offset 0).
    /// </summary>
    void BinRemove(Bin* b, Page* p) {
      if (p->Prev.Offset != 0) {
        ((Page*)VoidUnchecked(p->Prev))->Next = p->Next;
      } else {
        b->Head = p->Next;
      }

      if (p->Next.Offset != 0) {
        ((Page*)VoidUnchecked(p->Next))->Prev = p->Prev;
      } else {
        b->Tail = p->Prev;
      }

      p->Next = default;
      p->Prev = default;
      b->PageCount -= 1;
    }
  }
}
