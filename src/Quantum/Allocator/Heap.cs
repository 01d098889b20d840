/*
 * Implements a fixed-size, page-based block allocator whose bookkeeping lives inside the heap's
 * own memory and whose links are Int32 offsets from the heap start, so a heap image can be copied
 * wholesale between heaps with the same config. The first pages hold a Data record, two sets of 49
 * bin lists (pages with free blocks and full pages), a small-size lookup table and one Page record
 * per page; the remaining pages are handed to bins on demand and cut into equal blocks. Allocate
 * maps a size to a bin and takes a block from the bin's head page, otherwise AllocateSlow expands,
 * scans, takes a free page or tries larger bins before throwing. Free pushes a block back onto its
 * page's free list and returns the page to the free-page list once it holds no allocations. Group
 * lays several heaps out in one page-aligned allocation and hands them out through Reserve and
 * Release, while AllocationTracker keeps a growable in-heap list of allocations to free together.
 */
#region Assets/Photon/DeterministicGame/Runtime/Heap.cs
namespace Quantum.Allocator
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using static Photon.Deterministic.Native;
  
  #pragma warning disable CS0162, CS1612
  public unsafe partial struct Heap : ITrackableFrameHeap, IFrameHeap
  {
    /// <summary>
    /// Alignment unit for the metadata sections laid out by CalculateMetaOffsets, and the size of
    /// each field in the explicit-layout records below.
    /// </summary>
    internal const Int32 FIELD_SIZE           = 4;
    internal const Int32 LOB_TABLE_DEFAULT_CAPACITY = 16;
    /// <summary>
    /// Allocation granularity: sizes are rounded up to whole 8-byte words, so a 13-byte request
    /// needs (13 + 7) / 8 = 2 words.
    /// </summary>
    internal const Int32 WORD_SIZE            = 8;
    /// <summary>
    /// Matches the 49 entries in Bins.Default; bin indices run from 0 to 48, and bin 48 holds
    /// 8192-word (65536-byte) blocks.
    /// </summary>
    internal const Int32 PAGE_BIN_COUNT       = 49;
    internal const Int32 PAGE_BIN_MIN         = 0;
    /// <summary>
    /// Bin value of a page on the free-page list or of a metadata page; GetStats uses it to skip
    /// free pages.
    /// </summary>
    internal const Int32 PAGE_BIN_INVALID     = -1;
    /// <summary>
    /// Largest request Allocate accepts, equal to the block size of the last bin; a smaller page
    /// size lowers the limit further.
    /// </summary>
    internal const Int32 PAGE_BIN_MAX_ALLOC   = 65536;
    internal const Int32 ALLOC_BIN_EXPANSION  = 4;

    Config  _config;
    /// <summary>
    /// Computed once by Initialize; PageForceFree reads MetaDataPages to skip the metadata pages.
    /// </summary>
    Offsets _offsets;
    /// <summary>
    /// Set to 1 while a Group has handed this heap out through Reserve; Initialize resets it to 0.
    /// </summary>
    Byte    _reserved;

    // Don't move any of these fields, order changes data layout or offsets.
    Byte*    _memory;
    /// <summary>
    /// Derived from _memory and the offsets at Initialize, these point into the heap's own first
    /// pages, so the whole bookkeeping travels with the memory image.
    /// </summary>
    Data*    _data;
    Bin*     _bins;
    Bin*     _binsFull;
    Int32*   _binsSmall;
    Page*    _pages;

    /// <summary>
    /// Tracker passed by the overloads that take no tracker argument.
    /// </summary>
    DisabledHeapAllocTrackerStruct _disabledTracker;

    const Int32  PTR_CHECK_MIN              = 0;
    const Int32  PTR_CHECK_MAX              = 0;
    const String ENCODE_WRONG_POINTER       = "Trying to convert a native pointer that lies outside of the heap.";
    const String DECODE_WRONG_POINTER       = "Trying to resolve a Ptr that lies outside of the valid range";
    const String DECODE_WRONG_POINTER_SMALL = "Trying to resolve a Ptr that lies outside of the valid range, offset is smaller than valid.";
    const String DECODE_WRONG_POINTER_LARGE = "Trying to resolve a Ptr that lies outside of the valid range, offset is larger than valid.";

    // IFrameHeap, and ITrackableFrameHeap interfaces

    public Ptr AllocatePtr<T>(Int32 size, T allocTracker) where T : IHeapAllocationTracker {
      // Allocate yields null only for a size of zero or less and throws when memory runs out, so
      // Ptr.Null here means an empty request.
      var n = Allocate(size, allocTracker);
      if (n != null) {
        return VoidUnchecked(n);
      }
      return Ptr.Null;
    }

    public Ptr AllocateAndClearPtr<T>(Int32 size, T allocTracker) where T : IHeapAllocationTracker {
      var n = AllocateAndClear(size, allocTracker);
      if (n != null) {
        return VoidUnchecked(n);
      }
      return Ptr.Null;
    }

    public void* AllocateAndClear<T>(Int32 size, T allocTracker) where T : IHeapAllocationTracker {
      var n = Allocate(size, allocTracker);
      if (n != null) {
        // Only the requested bytes are zeroed; the rest of a larger block keeps whatever it held.
        Utils.Clear(n, size);
      }
      return n;
    }

    public T* ExpandArray<T, TTracker>(T* buffer, Int32 currentSize, Int32 newSize, TTracker allocTracker) where T : unmanaged where TTracker : IHeapAllocationTracker {
      var originalBuffer = (Byte*)buffer;
      // newSize is expected to be at least currentSize, because currentSize elements are copied
      // into the new block; elements past currentSize start zeroed. The old buffer must belong to
      // this heap, since Free finds its page from its address.
      var newBuffer      = (T*) (AllocateAndClear(sizeof(T) * newSize, allocTracker));
      Utils.Copy(newBuffer, originalBuffer, sizeof(T) * currentSize);
      // The old block is released only after the copy, because freeing writes the free-list link
      // into its first four bytes.
      Free(originalBuffer, allocTracker);
      return newBuffer;
    }

    /// <summary>
    /// Byte-sized counterpart of ExpandArray: allocate cleared, copy currentSize bytes, free the
    /// old block and return the new address, which differs from buffer since both blocks are live
    /// at once.
    /// </summary>
    public void* Expand<T>(void* buffer, Int32 currentSize, Int32 newSize, T allocTracker) where T : IHeapAllocationTracker {
      var originalBuffer = (Byte*)buffer;
      var newBuffer      = (Byte*)(AllocateAndClear(newSize, allocTracker));
      Utils.Copy(newBuffer, originalBuffer, currentSize);
      Free(originalBuffer, allocTracker);
      return newBuffer;
    }

    public void* Allocate<T>(Int32 size, T allocTracker) where T : IHeapAllocationTracker {
      // Non-positive sizes are treated as empty requests and yield null instead of throwing.
      if (size <= 0) return null;

      // With the default 8 KB page the effective limit is 8192 bytes, because a block never spans
      // pages.
      if (size > PAGE_BIN_MAX_ALLOC || size > _config.PAGE_SIZE) {
        var maxSize = Math.Min(PAGE_BIN_MAX_ALLOC, _config.PAGE_SIZE);
        throw new ArgumentException($"Allocation too large: {size} bytes (max: {maxSize} bytes)", nameof(size));
      }
      
      Int32 bin ;
      // Sizes up to SMALL_BIN_SIZE (512 bytes for any page shift of 9 or more) use the precomputed
      // table indexed by word count, avoiding the bit scan; both routes give the same bin, e.g. 80
      // bytes is 10 words, which maps to bin 9 with 80-byte blocks.
      if (size <= _config.SMALL_BIN_SIZE) {
        var words = CalculateWordSize(size);
        bin = _binsSmall[words];
      } else {
        bin = CalculateBin(size);
      }

      // Fast path checks only the bin's head page: pages that gain free blocks are inserted at the
      // head and pages with no room move to the full list, so the head is normally the one to use.
      var b    = _bins + bin;
      Page* p = null;

      if (b->Head.Offset != 0) {
        p = (Page*)VoidUnchecked(b->Head);
        if (p->BlockFree.Offset != 0) {
          return PageNextBlock(p, size, false);
        }
      }

      // p is passed on when the head page exists but has no free block, so AllocateSlow can first
      // try to commit more of it.
      return AllocateSlow(b, p, size, bin, 0);
    }

    /// <summary>
    /// Slow path, in order: grow or retire the given head page, scan the bin's available pages,
    /// scan its full pages for blocks returned by Free, take a new page, then retry in the next
    /// larger bin. A call with tries 3 returns null, so bins bin, bin+1 and bin+2 are tried, and
    /// the deepest level still getting null throws OutOfMemoryException; Allocate therefore never
    /// returns null for a positive size.
    /// </summary>
    void* AllocateSlow(Bin* b, Page* p, Int32 size, Int32 bin, Int32 tries) {
      if (tries == 3) {
        return null;
      }

      if (p != null) {
        // Committed below Reserved means the page still has blocks that were never threaded onto
        // its free list.
        if (p->Committed < p->Reserved) {
          PageExpand(p);
          return PageNextBlockMustSucceed(p, size, false);
        } else {
          // The page is fully committed with no free block, so it leaves the available list and is
          // appended to the full list.
          PageMoveToFullBin(p, bin);
          p = null;
        }
      }

      var t = b->Head;
      while (t.Offset != 0) {
        p = (Page*)VoidUnchecked(t);
        // Next is read before the page may be moved, because PageMoveToFullBin relinks it and
        // changes its Next.
        t = p->Next;
        if (p->BlockFree.Offset != 0) {
          return PageNextBlockMustSucceed(p, size, false);
        } else if (p->Committed < p->Reserved) {
          PageExpand(p);
          return PageNextBlockMustSucceed(p, size, false);
        } else {
          PageMoveToFullBin(p, bin);
        }
      }

      // Free never moves pages out of the full list, so blocks released on full pages are only
      // found by this scan.
      var fb = _binsFull + bin;
      t = fb->Head;
      while (t.Offset != 0) {
        p = (Page*)VoidUnchecked(t);
        t = p->Next;
        if (p->BlockFree.Offset != 0) {
          var r = PageNextBlockMustSucceed(p, size, true);
          // If free blocks remain after this allocation the page returns to the head of the
          // available list, where the fast path finds it next time.
          if (p->BlockFree.Offset != 0) {
            PageMoveToAvailableBin(p, bin);
          }
          return r;
        }
      }

      // Reached only when every page of the bin is full; PageAllocate commits the new page's first
      // blocks.
      p = PageAllocate(bin);
      if (p != null) {
        return PageNextBlockMustSucceed(p, size, false);
      }

      void* result = null;
      if (tries < 4) {
        // A larger block fits any request of this bin, so an 80-byte request can take a 96-byte
        // block from bin 10; Free later returns it to whichever page holds it.
        var nbin = bin + 1;
        if (nbin < PAGE_BIN_COUNT) {
          result = AllocateSlow(_bins + nbin, null, size, nbin, tries + 1);
        }
      }

      if (result == null) {
        // Statistics are gathered before throwing so the message shows how the pages were used.
        Heap.Stats stats;
        // GetStats takes a Heap pointer, so this instance is pinned to obtain one.
        fixed (Heap* heap = &this) {
          stats= Heap.GetStats(heap);
        }
        throw new OutOfMemoryException($"Heap failed to allocate memory. Size: {size}, Bin: {bin}, Heap Stats {stats}.");
      }

      return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* Allocate(Int32 size) => Allocate(size, _disabledTracker);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Ptr AllocatePtr(Int32 size) => AllocatePtr(size, _disabledTracker);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* AllocateAndClear(Int32 size) => AllocateAndClear(size, _disabledTracker);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Ptr AllocateAndClearPtr(Int32 size) => AllocateAndClearPtr(size, _disabledTracker);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T* ExpandArray<T>(T* buffer, Int32 currentSize, Int32 newSize) where T : unmanaged => ExpandArray(buffer, currentSize, newSize, _disabledTracker);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* Expand(void* buffer, Int32 currentSize, Int32 newSize) => Expand(buffer, currentSize, newSize, _disabledTracker);

    /// <summary>
    /// This function resets the internal Heap bins to their
    /// default values. This should be called after all Heaps
    /// have been disposed, or additional Heaps will not
    /// get created with default bin sizes.
    /// </summary>
    public static void Reset() {
      // Only the static template is dropped; initialized heaps keep their own bin copies inside
      // their memory, and the next Bins.Default call rebuilds the array.
      Bins._bins = null;
    }

    /// <summary>
    /// Pushes a page at the front of a bin's doubly linked list. Offset 0 marks an empty list or
    /// list end; that offset holds the Data record in the first metadata page, so no page record
    /// can sit there.
    /// </summary>
    void BinInsertFirst(Bin* b, Page* p) {
      var pv = VoidUnchecked(p);

      p->Next = b->Head;
      p->Prev = default;

      // A non-empty list needs the old head's back link updated; an empty list also needs its tail
      // set.
      if (b->Head.Offset != 0) {
        var hp = (Page*)VoidUnchecked(b->Head);
        hp->Prev = pv;
        b->Head  = pv;
      } else {
        b->Head = pv;
        b->Tail = pv;
      }

      b->PageCount += 1;
    }

    /// <summary>
    /// Appends a page at the tail, mirroring BinInsertFirst; PageMoveToFullBin uses it so newly
    /// filled pages go to the end of the full list.
    /// </summary>
    void BinInsertLast(Bin* b, Page* p) {
      var pv = VoidUnchecked(p);

      p->Next = default;
      p->Prev = b->Tail;

      if (b->Tail.Offset != 0) {
        var tp = (Page*)VoidUnchecked(b->Tail);
        tp->Next = pv;
        b->Tail  = pv;
      } else {
        b->Head = pv;
        b->Tail = pv;
      }

      b->PageCount += 1;
    }

    public Boolean Reserved {
      get => _reserved == 1;
      set => _reserved = (Byte)(value ? 1 : 0);
    }

    public Byte* Memory                 => _memory;
    /// <summary>
    /// Total bytes including the metadata pages: PAGE_SIZE times PAGE_COUNT.
    /// </summary>
    public Int32 Size                   => _config.HEAP_SIZE;

    /// <summary>
    /// Packs the whole heap image, metadata included, as a single byte block; because links are
    /// offsets, the image stays valid when loaded at another address.
    /// </summary>
    [Obsolete()]
    public static Byte[] Blit(Heap* heap) {
      var byteBlocks = new List<Byte[]>(1);
      var a          = new Byte[heap->Size];

      fixed (Byte* a0 = a) {
        Utils.Copy(a0, heap->Memory, a.Length);
      }

      byteBlocks.Add(a);
      return ByteUtils.PackByteBlocks(byteBlocks.ToArray());
    }

    /// <summary>
    /// Restores an image written by the other Blit overload by copying its first block over the
    /// heap's memory; the block must hold at least Size bytes, since Size bytes are copied.
    /// </summary>
    [Obsolete()]
    public static void Blit(Heap* heap, Byte[] byteBlocks, Allocator allocator) {
      var blob = ByteUtils.ReadByteBlocks(byteBlocks).ToArray();

      var a = blob[0];
      fixed (Byte* a0 = a) {
        Utils.Copy(heap->Memory, a0, heap->Size);
      }

      blob = blob.Skip(1).ToArray();
    }

    /// <summary>
    /// Folds into crc every page holding at least one live allocation, hashing the full page so
    /// freed and uncommitted bytes count too; metadata pages are included because Initialize gives
    /// them Allocated 1.
    /// </summary>
    [Obsolete()]
    public static UInt64 CRC(UInt64 crc, Heap* heap) {
      for (Int32 i = 0; i < heap->_config.PAGE_COUNT; ++i) {
        if (heap->_pages[i].Allocated > 0) {
          crc = CRC64.Calculate(crc, heap->PageMemoryStart(i), heap->_config.PAGE_SIZE);
        }
      }

      return crc;
    }

    /// <summary>
    /// Sums page records into a Stats snapshot. Pages with a bin or the Meta flag count; each
    /// metadata page reports one page-sized block that is reserved, committed and allocated, so it
    /// appears as full and adds a page to each byte total.
    /// </summary>
    public static Stats GetStats(Heap* heap) {
      var stats = new Stats();
      stats.TotalMemory = heap->_config.HEAP_SIZE;
      stats.TotalPages  = heap->_config.PAGE_COUNT;
      stats.PagesFree   = heap->_data->PagesFreeCount;
      // PagesUsed includes the metadata pages, since PagesFreeCount starts at PAGE_COUNT minus
      // them.
      stats.PagesUsed   = heap->_config.PAGE_COUNT - heap->_data->PagesFreeCount;

      for (Int32 i = 0; i < heap->_config.PAGE_COUNT; ++i) {
        var page = heap->_pages + i;
        if (page->Bin != -1 || (page->Flags & PageFlags.Meta) == PageFlags.Meta) {
          if (page->Allocated == page->Reserved) {
            stats.PagesFull += 1;
          }

          // Byte totals are block size times block count; an 80-byte-bin page on an 8 KB page has
          // Reserved 102, i.e. 8160 bytes.
          stats.BytesAllocated += page->BlockSize * page->Allocated;
          stats.BytesCommited  += page->BlockSize * page->Committed;
          stats.BytesReserved  += page->BlockSize * page->Reserved;
        }
      }

      return stats;
    }

    /// <summary>
    /// Copies one heap's contents into another with an equal Config. Pages with Reserved above zero
    /// are copied, metadata pages included, so the destination takes over the source's bin lists,
    /// page table and free list; pages free in the source keep their old bytes, which PageAllocate
    /// clears when it takes them.
    /// </summary>
    public static void Copy(Allocator allocator, Heap* to, Heap* from) {
      if (from->_config != to->_config) {
        throw new InvalidOperationException();
      }

      for (Int32 i = 0; i < from->_config.PAGE_COUNT; i++) {
        if (from->_pages[i].Reserved > 0) {
          Utils.Copy(to->PageMemoryStart(i), from->PageMemoryStart(i), from->_config.PAGE_SIZE);
        }
      }
    }

    /// <summary>
    /// Registers the heap's in-memory record types with their byte sizes;
    /// LOB_TABLE_DEFAULT_CAPACITY is 16, the same as Bin.SIZE.
    /// </summary>
    internal static void RegisterInternalTypes(TypeRegistry typeRegistry) {
      typeRegistry.Register(typeof(Bin), LOB_TABLE_DEFAULT_CAPACITY);
      typeRegistry.Register(typeof(Data), Data.SIZE);
      typeRegistry.Register(typeof(Page), Page.SIZE);
      typeRegistry.Register(typeof(Block), Block.SIZE);
      
      typeRegistry.Register(typeof(Heap.AllocationTracker), Heap.AllocationTracker.SIZE);
      typeRegistry.Register(typeof(FrameMetaData), FrameMetaData.SIZE);
      typeRegistry.Register(typeof(FrameMetaData.QHashCollectionList), LOB_TABLE_DEFAULT_CAPACITY);
    }

    /// <summary>
    /// Creates a standalone heap: the Heap struct and its memory come from separate allocator
    /// blocks, the memory requested with PAGE_SIZE as the second argument, and Dispose frees both.
    /// </summary>
    public static Heap* Allocate(Allocator allocator, Config config) {
      var r = allocator.AllocAndClear<Heap>();
      var m = (Byte*)allocator.AllocAndClear(config.HEAP_SIZE, config.PAGE_SIZE);
      *r = Initialize(m, config, Bins.Default());
      return r;
    }

    public static void Dispose(Allocator allocator, Heap* heap) {
      allocator.Free(heap->_memory);
      allocator.Free(heap);
    }

    /// <summary>
    /// Lays out an empty heap over memory of at least HEAP_SIZE bytes. Clearing first makes every
    /// offset-0 link read as an empty list, and the returned struct only carries pointers into that
    /// memory, so all its copies refer to the same heap.
    /// </summary>
    internal static Heap Initialize(Byte* memory, Config config, Bin[] bins) {
      // With the default config and the SIZE constants as record sizes, sections start at 0, 8,
      // 792, 1576 and 1836, and the page table ends at 12076 bytes, rounding up to 2 metadata
      // pages out of 256.
      var offsets = config.CalculateMetaOffsets();

      Utils.Clear(memory, config.HEAP_SIZE);

      var heap = new Heap();

      heap._reserved = 0;
      heap._config   = config;
      heap._offsets  = offsets;
      heap._memory   = memory;
      heap._data     = (Data*)  (heap._memory + offsets.DataOffset);
      heap._pages    = (Page*)  (heap._memory + offsets.PagesOffset);
      heap._bins     = (Bin*)   (heap._memory + offsets.BinsOffset);
      heap._binsFull = (Bin*)   (heap._memory + offsets.BinsFullOffset);
      heap._binsSmall= (Int32*) (heap._memory + offsets.BinsSmallOffset);

      // Non-metadata pages start free: 254 with the default config.
      heap._data->PagesFreeCount = config.PAGE_COUNT - offsets.MetaDataPages;

      heap._disabledTracker = new DisabledHeapAllocTrackerStruct();

      // Walking from the last page down and pushing each one leaves the free-page list in
      // ascending order, so the first page after the metadata is handed out first.
      for (Int32 i = config.PAGE_COUNT - 1; i >= 0; --i) {
        heap._pages[i].Index      = i;
        heap._pages[i].Next       = heap._data->PagesFree;
        heap._pages[i].Bin        = PAGE_BIN_INVALID;

        if (i >= offsets.MetaDataPages) {
          heap._data->PagesFree = heap.VoidUnchecked(&heap._pages[i]);
        } else {
          // Metadata pages are marked as full one-block pages with Bin still -1, so GetStats
          // counts them, CRC and Copy include them, and PageForceFree starts after them.
          heap._pages[i].Flags     = PageFlags.Full | PageFlags.Meta;
          heap._pages[i].Reserved  = 1;
          heap._pages[i].Committed = 1;
          heap._pages[i].Allocated = 1;
          heap._pages[i].BlockSize = heap._config.PAGE_SIZE;
        }
      }

      // Both lists of each bin start from the same template; only BlockSize matters, as the
      // template's Head, Tail and PageCount are zero.
      for (Int32 i = 0; i < PAGE_BIN_COUNT; ++i) {
        heap._binsFull[i] = bins[i];
        heap._bins[i]     = bins[i];
      }

      // Entry i holds the bin for i words; entry 0 is never read because Allocate rejects
      // non-positive sizes. Entry 9 (72 bytes), for example, maps to bin 9, whose blocks are 80
      // bytes.
      for (Int32 i = 0; i < config.SMALL_BIN_COUNT + 1; ++i) {
        if (i > 0) {
          heap._binsSmall[i] = heap.CalculateBin(i * 8);
        } else {
          heap._binsSmall[i] = 0;
        }
      }

      return heap;
    }

    // IFrameHeap, and ITrackableFrameHeap interfaces
    public void Free<T>(Ptr ptr, T allocTracker) where T : IHeapAllocationTracker => Free(VoidUnchecked(ptr), allocTracker);

    /// <summary>
    /// Returns a block to its page. The page index is the byte offset shifted by PAGE_SHIFT: with 8
    /// KB pages, offset 20000 gives 20000 &gt;&gt; 13 = 2. The block's first four bytes become the
    /// free-list link, so ptr must be a live block of this heap; freeing it twice would link it
    /// twice.
    /// </summary>
    public void Free<T>(void* ptr, T allocTracker) where T : IHeapAllocationTracker {
      var  d = (Byte*)ptr - _memory;
      var  i = d >> _config.PAGE_SHIFT;
      var  p = _pages + i;
      var  b = (Block*)ptr;

      // The freed block goes to the front, so the next allocation from this page reuses it first.
      b->Next = p->BlockFree;
      p->BlockFree = VoidUnchecked(b);
      p->Allocated = p->Allocated - 1;

      // An empty page leaves its bin entirely, even when it sat on the full list, and its commit
      // state is reset.
      if (p->Allocated == 0) {
        PageFree(p);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Free(void* ptr) => Free(ptr, _disabledTracker);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Free(Ptr ptr) => Free(ptr, _disabledTracker);

    /// <summary>
    /// Pops the head of the page's free list and counts it as allocated; null when the list is
    /// empty.
    /// </summary>
    Block* PageNextBlock(Page* p, Int32 size, Boolean allowFull) {
      if (p->BlockFree.Offset != 0) {
        var r = (Block*)VoidUnchecked(p->BlockFree);
        p->BlockFree = r->Next;
        p->Allocated = p->Allocated + 1;
        return r;
      }

      return null;
    }

    Block* PageNextBlockMustSucceed(Page* p, Int32 size, Boolean allowFull) {
      var result = PageNextBlock(p, size, allowFull);
      return result;
    }

    /// <summary>
    /// Called only when the free-page list is empty; every non-metadata page is then linked in some
    /// bin, and those with no live allocation are returned.
    /// </summary>
    void PageForceFree() {
      for (Int32 i = _offsets.MetaDataPages; i < _config.PAGE_COUNT; ++i) {
        if (_pages[i].Allocated == 0) {
          PageFree(_pages + i);
        }
      }
    }

    /// <summary>
    /// Takes the head of the free-page list for bin; with the list empty it first reclaims empty
    /// pages and returns null only when none exist.
    /// </summary>
    Page* PageAllocate(Int32 bin) {
      if (_data->PagesFree.Offset == 0) {
        PageForceFree();

        if (_data->PagesFree.Offset == 0) {
          return null;
        }
      }

      var page = (Page*)VoidUnchecked(_data->PagesFree);
      var b    = _bins + bin;

      page->Bin        = bin;
      page->BlockSize  = b->BlockSize;
      // Reserved is how many whole blocks fit: 8192 / 96 = 85 blocks, leaving 32 bytes unused at
      // the page end.
      page->Reserved   = _config.PAGE_SIZE / page->BlockSize;

      _data->PagesFree = page->Next;
      _data->PagesFreeCount -= 1;

      // The page is zeroed here because freed pages keep their old bytes.
      Utils.Clear(PageMemoryStart(page->Index), _config.PAGE_SIZE);
      // Inserted at the head so the fast path in Allocate sees it immediately, then its first
      // blocks are committed.
      BinInsertFirst(b, page);
      PageExpand(page);

      return page;
    }

    Byte* PageMemoryStart(Int32 index) {
      return _memory + (index * _config.PAGE_SIZE);
    }

    /// <summary>
    /// Threads the next batch of uncommitted blocks onto the free list, about 4096 bytes at a time:
    /// 80-byte blocks give 4096 / 80 = 51 per step, so a 102-block page fills in two steps. Blocks
    /// over 4096 bytes make step 0, which the floor below raises to 1.
    /// </summary>
    void PageExpand(Page* p) {
      Int32 step = 4096 / p->BlockSize;

      var rb = p->Reserved - p->Committed;
      if (rb > step) rb = step;
      if (rb <= 0) rb = 1;

      var pm = PageMemoryStart(p->Index);

      // Blocks are pushed in ascending address order, so the highest one of the batch ends up at
      // the head of the free list.
      for (var b = 0; b < rb; ++b) {
        var c = p->Committed + b;
        var r = (Block*)(pm + (c * p->BlockSize));
        r->Next = p->BlockFree;
        p->BlockFree = VoidUnchecked(r);
      }

      p->Committed += rb;
    }

    /// <summary>
    /// The Full flag tells PageFree which of the two lists holds the page.
    /// </summary>
    void PageMoveToFullBin(Page* p, Int32 bin) {
      p->Flags |= PageFlags.Full;

      BinRemove(_bins + bin, p);
      BinInsertLast(_binsFull + bin, p);
    }

    void PageMoveToAvailableBin(Page* p, Int32 bin) {
      p->Flags &= ~PageFlags.Full;

      BinRemove(_binsFull + bin, p);
      BinInsertFirst(_bins + bin, p);
    }

    /// <summary>
    /// Unlinks the page from the list its Full flag names, resets its counts and pushes it on the
    /// free-page list; the Meta flag is kept and the page bytes stay until PageAllocate clears
    /// them.
    /// </summary>
    void PageFree(Page* p) {
      if ((p->Flags & PageFlags.Full) == PageFlags.Full) {
        BinRemove(_binsFull + p->Bin, p);
      } else {
        BinRemove(_bins + p->Bin, p);
      }

      p->Next       = _data->PagesFree;
      p->Bin        = PAGE_BIN_INVALID;
      p->Reserved   = 0;
      p->Committed  = 0;
      p->Allocated  = 0;
      p->BlockSize  = 0;
      p->BlockFree  = default;
      p->Prev       = default;
      p->Flags     &= ~PageFlags.Full;

      _data->PagesFree = VoidUnchecked(p);
      _data->PagesFreeCount += 1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Ptr Void(void* ptr) {
      Ptr n;
      n.Offset = (Int32)(((Byte*)ptr - _memory) / 1);
      return n;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* Void(Ptr p) {
      return _memory + p.Offset;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T* Void<T>(Ptr p) where T : unmanaged {
      return (T*)(_memory + p.Offset);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void* VoidUnchecked(Ptr p) {
      return (_memory + p.Offset);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal Ptr VoidUnchecked(void* ptr) {
      Ptr n;
      n.Offset = (Int32)(((Byte*)ptr - _memory) / 1);
      return n;
    }

    /// <summary>
    /// Maps a size to its bin. Up to 8 words the bin equals the word count; beyond that each
    /// doubling is split into four steps: with log2 the highest set bit of n = words − 1, the bin
    /// is 4·log2 plus the two bits below it, minus 3. For 88 bytes: 11 words, n = 10, log2 = 3, (10
    /// &gt;&gt; 1) &amp; 3 = 1, bin = 12 + 1 − 3 = 10, with 96-byte blocks. 65536 bytes lands in
    /// bin 48.
    /// </summary>
    private Int32 CalculateBin(Int32 size) {
      var n = CalculateWordSize(size);
      if (n <= 8) return n;
      n -= 1;
      var log2 = Maths.BitScanReverse((UInt32)n);
      var bin  = (log2 << 2) + ((n >> (log2 - 2)) & 0x3) - 3;
      return bin;
    }

    /// <summary>
    /// Rounds up, so 1 to 8 bytes are one word and 9 bytes are two.
    /// </summary>
    private static Int32 CalculateWordSize(Int32 size) {
      return (size + (WORD_SIZE - 1)) / WORD_SIZE;
    }
    /// <summary>
    /// Fixed 12-byte record listing heap allocations to free together. The list is a Ptr array
    /// allocated in the frame's heap, starting at 8 entries and doubling when full; _trackAllocPtr
    /// holds its offset, 0 while none exists.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct AllocationTracker {
      public const Int32 SIZE = 12;
      const int DefaultCapacity = 8;

      [FieldOffset(0)]  ushort _trackAllocCount;
      [FieldOffset(2)]  ushort _trackAllocCapacity;
      [FieldOffset(4)]  [FramePrinter.PrintIf(nameof(_printOnFramePrinter), 1, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] [FramePrinter.PtrBuffer(typeof(Ptr), nameof(_trackAllocCount))] Ptr  _trackAllocPtr;
      /// <summary>
      /// Read by the frame printer attributes above: the buffer is printed only when this is 1.
      /// </summary>
      [FieldOffset(8)]  Int32 _printOnFramePrinter;

      public void TrackAllocation(Quantum.Core.FrameBase f, Ptr ptr) {
        var trackAllocPtr = EnsureBufferCapacity(f);
        
        // Capacity is ensured first, so the write at the current count lands inside the buffer;
        // the count is then advanced.
        trackAllocPtr[_trackAllocCount++] = ptr;
      }

      /// <summary>
      /// Frees every non-null entry and clears it, then resets the count; the buffer and its
      /// capacity are kept for reuse.
      /// </summary>
      public void FreeAllTracked(Quantum.Core.FrameBase f) {
        if (_trackAllocCount == 0) {
          return;
        }
        var trackAllocPtr = (Ptr*)f.Heap.Void(_trackAllocPtr);

        for (int i = 0; i < _trackAllocCount; ++i) {
          if (trackAllocPtr[i] != Ptr.Null) {
            f.Heap.Free(trackAllocPtr[i]);
            trackAllocPtr[i] = Ptr.Null;
          }
        }

        _trackAllocCount = 0;
      }

      /// <summary>
      /// Grows the buffer once count reaches capacity. ExpandArray moves the entries to a new block
      /// and frees the old one, so the stored Ptr is updated and callers must use the returned
      /// address, not an earlier one.
      /// </summary>
      Ptr* EnsureBufferCapacity(Quantum.Core.FrameBase f) {
        if (_trackAllocCount == _trackAllocCapacity) {
          if (_trackAllocPtr.Offset == 0) {
            _trackAllocCapacity = DefaultCapacity;
            _trackAllocPtr = f.Heap.AllocateAndClearPtr(sizeof(Ptr) * DefaultCapacity);
          } else {
            var trackAllocPtrArray = (Ptr*)f.Heap.Void(_trackAllocPtr);
            trackAllocPtrArray = f.Heap.ExpandArray(trackAllocPtrArray, _trackAllocCapacity, _trackAllocCapacity * 2);
            _trackAllocCapacity *= 2;
            _trackAllocPtr = f.Heap.Void(trackAllocPtrArray);
          }
        }

        return (Ptr*)f.Heap.Void(_trackAllocPtr);
      }

      public override Int32 GetHashCode() {
        unchecked {
          var hashCode = 151;
            hashCode = (hashCode * 31) + _trackAllocCount;
            hashCode = (hashCode * 31) + _trackAllocCapacity;
            hashCode = (hashCode * 31) + _trackAllocPtr.GetHashCode();
            hashCode = (hashCode * 31) + _printOnFramePrinter;
          return hashCode;
        }
      }
      
      /// <summary>
      /// Frees only the buffer, not the allocations it lists; call FreeAllTracked first if those
      /// should be released too.
      /// </summary>
      public void Dispose(Quantum.Core.FrameBase f) {
        if (_trackAllocPtr != Ptr.Null) {
          f.Heap.Free(_trackAllocPtr);
        }

        _trackAllocCount       = 0;
        _trackAllocCapacity    = 0;
        _trackAllocPtr         = default;
      }
    }
    /// <summary>
    /// Shared template of the 49 bin sizes in words, built lazily on first use: 0 to 8 words one by
    /// one, then four steps per doubling (10, 12, 14, 16, 20, ...) up to 8192 words. Initialize
    /// copies it into each heap's memory.
    /// </summary>
    internal static class Bins {
      internal static Heap.Bin[] _bins = null;

      public static Heap.Bin[] Default() {
        if (_bins == null) {
          _bins = new[] {
            new Heap.Bin(0),
            new Heap.Bin(1),
            new Heap.Bin(2),
            new Heap.Bin(3),
            new Heap.Bin(4),
            new Heap.Bin(5),
            new Heap.Bin(6),
            new Heap.Bin(7),
            new Heap.Bin(8),
            new Heap.Bin(10),
            new Heap.Bin(12),
            new Heap.Bin(14),
            new Heap.Bin(16),
            new Heap.Bin(20),
            new Heap.Bin(24),
            new Heap.Bin(28),
            new Heap.Bin(32),
            new Heap.Bin(40),
            new Heap.Bin(48),
            new Heap.Bin(56),
            new Heap.Bin(64),
            new Heap.Bin(80),
            new Heap.Bin(96),
            new Heap.Bin(112),
            new Heap.Bin(128),
            new Heap.Bin(160),
            new Heap.Bin(192),
            new Heap.Bin(224),
            new Heap.Bin(256),
            new Heap.Bin(320),
            new Heap.Bin(384),
            new Heap.Bin(448),
            new Heap.Bin(512),
            new Heap.Bin(640),
            new Heap.Bin(768),
            new Heap.Bin(896),
            new Heap.Bin(1024),
            new Heap.Bin(1280),
            new Heap.Bin(1536),
            new Heap.Bin(1792),
            new Heap.Bin(2048),
            new Heap.Bin(2560),
            new Heap.Bin(3072),
            new Heap.Bin(3584),
            new Heap.Bin(4096),
            new Heap.Bin(5120),
            new Heap.Bin(6144),
            new Heap.Bin(7168),
            new Heap.Bin(8192)
          };
        }

        return _bins;
      }
    }

    internal partial struct Group {
      /// <summary>
      /// HEAP_COUNT Heap structs placed right after the Group record in the same allocation.
      /// </summary>
      Heap* _heaps;
      Int32 _heapsCount;
      Config _config;
      /// <summary>
      /// _heapsMemory is the block as allocated; _heapsStart is the page-aligned address inside it
      /// where heap 0 begins.
      /// </summary>
      void* _heapsMemory;
      byte* _heapsStart;

      public Config GetConfig() {
        return _config;
      }

      public Heap* GetHeap(Int32 index) {
        // The unsigned cast makes negative indices fail the same single check.
        if ((UInt32)index >= (UInt32)_heapsCount) {
          throw new IndexOutOfRangeException();
        }

        return _heaps + index;
      }

      /// <summary>
      /// Returns a heap to the pool by re-initializing it over its own memory: all its allocations
      /// are discarded and Initialize clears the reserved flag.
      /// </summary>
      public void Release(Heap* heap) {
        *heap = Heap.Initialize(heap->_memory, _config, Bins.Default());
      }

      /// <summary>
      /// Hands out the first heap not yet reserved, scanning from index 0, and throws once every
      /// heap is taken; Release makes one available again.
      /// </summary>
      public Heap* Reserve() {
        for (Int32 i = 0; i < _config.HEAP_COUNT; ++i) {
          var heap = GetHeap(i);

          if (heap->_reserved == 0) {
            heap->_reserved = 1;
            return heap;
          }
        }

        throw new InvalidOperationException($"All {_config.HEAP_COUNT} heaps are already reserved");
      }

      public static Group* Allocate(Heap.Config config, Allocator allocator) {
        // The Group header and the Heap array share one 8-aligned block, the array starting at the
        // header size rounded up to 8.
        var heapsOffset  = RoundUpToAlignment(sizeof(Heap.Group), 8);
        var heapsSize    = RoundUpToAlignment(sizeof(Heap) * config.HEAP_COUNT, 8);
        var totalSize    = heapsOffset + heapsSize;

        var memory       = (byte*)allocator.AllocAndClear(totalSize, 8);
        var group        = (Group*)memory;

        group->_heaps      = (Heap*)(memory + heapsOffset);
        group->_heapsCount = config.HEAP_COUNT;
        group->_config     = config;

        InitHeaps(group, allocator);

        return group;
      }

      private static void InitHeaps(Group* group, Allocator allocator) {
        // One heap size more than needed is requested so the start can move up to a page boundary
        // and still leave HEAP_COUNT full heaps; with the default 2 MiB heaps and 4 heaps this is
        // 10 MiB.
        Int64 heapTotalSize = (group->_heapsCount * (Int64)group->_config.HEAP_SIZE) + group->_config.HEAP_SIZE;

        if (heapTotalSize > UInt32.MaxValue) {
          throw new ArgumentOutOfRangeException("totalSize", heapTotalSize, $"Total frame heap memory size in bytes must be smaller than or equal to uint.MaxValue ({UInt32.MaxValue}).");
        }

        var bins = Bins.Default();
        byte* memory           = (byte*)allocator.AllocAndClear((Int32)heapTotalSize, 8);
        group->_heapsMemory    = memory;
        var ptrValue           = (Int64) group->_heapsMemory;
        // The start moves forward to the next multiple of PAGE_SIZE: an address 4352 past a
        // boundary moves by 8192 − 4352 = 3840 bytes, and an already aligned address moves by a
        // whole page.
        var diffBetweenAlignment = ptrValue % group->_config.PAGE_SIZE;
        var heapStart            = memory + (group->_config.PAGE_SIZE - diffBetweenAlignment);
        group->_heapsStart       = heapStart;

        for (Int32 i = 0; i < group->_heapsCount; ++i) {
          // Heaps are laid end to end, HEAP_SIZE bytes each, all from the same bin template.
          byte* heapMemory = heapStart + (i * (Int64)group->_config.HEAP_SIZE);
          group->_heaps[i] = Heap.Initialize(heapMemory, group->_config, bins);
        }
      }
    }

    /// <summary>
    /// Immutable size parameters derived from a page shift, a page count and a heap count.
    /// </summary>
    public struct Config {
      internal const Int32 PAGE_SHIFT_SIZE_2KB  = 11;
      internal const Int32 PAGE_SHIFT_SIZE_4KB  = 12;
      internal const Int32 PAGE_SHIFT_SIZE_8KB  = 13;
      internal const Int32 PAGE_SHIFT_SIZE_16KB = 14;
      internal const Int32 PAGE_SHIFT_SIZE_32KB = 15;
      internal const Int32 PAGE_SHIFT_SIZE_64KB = 16;

      public readonly Int32 PAGE_SHIFT;
      public readonly Int32 PAGE_COUNT;
      public readonly Int32 PAGE_SIZE;
      public readonly Int32 HEAP_SIZE;
      public readonly Int32 HEAP_COUNT;
      public readonly Int32 SMALL_BIN_SIZE;
      public readonly Int32 SMALL_BIN_COUNT;
      public readonly Int32 SMALL_BIN_ARRAY_SIZE;


      public Config(Int32 pageShift, Int32 pageCount, Int32 heapCount) {
        PAGE_SHIFT            = pageShift;
        PAGE_COUNT            = pageCount;
        PAGE_SIZE             = 1 << PAGE_SHIFT;
        HEAP_SIZE             = PAGE_SIZE * PAGE_COUNT;
        HEAP_COUNT            = heapCount;
        // Works out to 512 for any page shift of 9 or more, since PAGE_SIZE / 2^(shift − 9) = 2^9;
        // SMALL_BIN_COUNT is then 64 words and the table needs 65 entries, index 0 included.
        SMALL_BIN_SIZE        = PAGE_SIZE / (1 << (PAGE_SHIFT - 9));
        SMALL_BIN_COUNT       = SMALL_BIN_SIZE / WORD_SIZE;
        SMALL_BIN_ARRAY_SIZE  = SMALL_BIN_COUNT + 1;
      }

      public static Config Default(Int32 heapCount) {
        // 8 KB pages times 256 gives 2 MiB per heap.
        return new Config(PAGE_SHIFT_SIZE_8KB, 256, heapCount);
      }

      /// <summary>
      /// Lays the metadata sections out back to back, each rounded to 4 bytes, and counts the whole
      /// pages they cover by ceiling division.
      /// </summary>
      internal readonly Offsets CalculateMetaOffsets() {
        var dataSize       = RoundUpToAlignment(sizeof(Data), FIELD_SIZE);
        var binsSize       = RoundUpToAlignment(sizeof(Bin)  * PAGE_BIN_COUNT, FIELD_SIZE);
        var fullSize       = RoundUpToAlignment(sizeof(Bin)  * PAGE_BIN_COUNT, FIELD_SIZE);
        var smallSize      = RoundUpToAlignment(sizeof(Int32) * SMALL_BIN_ARRAY_SIZE, FIELD_SIZE);
        var pagesSize      = RoundUpToAlignment(sizeof(Page) * PAGE_COUNT, FIELD_SIZE);

        Offsets o;
        o.DataOffset       = 0;
        o.BinsOffset       = o.DataOffset        + dataSize;
        o.BinsFullOffset   = o.BinsOffset        + binsSize;
        o.BinsSmallOffset  = o.BinsFullOffset    + fullSize;
        o.PagesOffset      = o.BinsSmallOffset   + smallSize;
        o.MetaDataPages    = (o.PagesOffset + pagesSize + (PAGE_SIZE - 1)) / PAGE_SIZE;

        return o;
      }

      /// <summary>
      /// HEAP_COUNT is not compared, so configs differing only in heap count are equal; Heap.Copy
      /// relies on this comparison.
      /// </summary>
      public readonly Boolean Equals(Heap.Config other) {
        return PAGE_SHIFT == other.PAGE_SHIFT &&
               PAGE_COUNT == other.PAGE_COUNT &&
               PAGE_SIZE == other.PAGE_SIZE &&
               HEAP_SIZE == other.HEAP_SIZE &&
               SMALL_BIN_SIZE == other.SMALL_BIN_SIZE &&
               SMALL_BIN_COUNT == other.SMALL_BIN_COUNT &&
               SMALL_BIN_ARRAY_SIZE == other.SMALL_BIN_ARRAY_SIZE;
      }

      public override readonly Boolean Equals(Object obj) {
        return obj is Heap.Config && Equals((Heap.Config) obj);
      }

      public override readonly Int32 GetHashCode() {
        unchecked {
          var hashCode = PAGE_SHIFT;
          hashCode = (hashCode * 397) ^ PAGE_COUNT;
          hashCode = (hashCode * 397) ^ PAGE_SIZE;
          hashCode = (hashCode * 397) ^ HEAP_SIZE;
          hashCode = (hashCode * 397) ^ SMALL_BIN_SIZE;
          hashCode = (hashCode * 397) ^ SMALL_BIN_COUNT;
          hashCode = (hashCode * 397) ^ SMALL_BIN_ARRAY_SIZE;
          return hashCode;
        }
      }

      public static Boolean operator ==(Config a, Config b) {
        return a.Equals(b);
      }

      public static Boolean operator !=(Config a, Config b) {
        return !a.Equals(b);
      }

      public override readonly String ToString() {
        return String.Format(
          "[{0}: {1}, {2}: {3}, {4}: {5}, {6}: {7}, {8}: {9}, {10}: {11}, {12}: {13}]",
          nameof(PAGE_SHIFT), PAGE_SHIFT, nameof(PAGE_COUNT), PAGE_COUNT, nameof(PAGE_SIZE), PAGE_SIZE, nameof(HEAP_SIZE), HEAP_SIZE, nameof(SMALL_BIN_SIZE), SMALL_BIN_SIZE, nameof(SMALL_BIN_COUNT), SMALL_BIN_COUNT, nameof(SMALL_BIN_ARRAY_SIZE), SMALL_BIN_ARRAY_SIZE);
      }
    }

    /// <summary>
    /// Byte offsets of the metadata sections from the heap start, and the number of pages they
    /// occupy.
    /// </summary>
    internal struct Offsets {
      public Int32 DataOffset;
      public Int32 BinsOffset;
      public Int32 BinsFullOffset;
      public Int32 BinsSmallOffset;
      public Int32 PagesOffset;
      public Int32 MetaDataPages;

      public override readonly String ToString() {
        return String.Format("[{0}: {1}, {2}: {3}, {4}: {5}, {6}: {7}, {8}: {9}, {10}: {11}]", nameof(DataOffset), DataOffset, nameof(BinsOffset), BinsOffset, nameof(BinsFullOffset), BinsFullOffset, nameof(BinsSmallOffset), BinsSmallOffset, nameof(PagesOffset), PagesOffset, nameof(MetaDataPages), MetaDataPages);
      }
    }
    
    /// <summary>
    /// Snapshot filled by GetStats; the byte fields include the metadata pages.
    /// </summary>
    public struct Stats {
      public Int32 TotalMemory;
      public Int32 TotalPages;
      public Int32 PagesFree;
      public Int32 PagesFull;
      public Int32 PagesUsed;
      public Int32 BytesAllocated;
      public Int32 BytesReserved;
      public Int32 BytesCommited;

      public override readonly String ToString() {
        return "[" + $"{nameof(TotalMemory)}: {TotalMemory}, " + $"{nameof(TotalPages)}: {TotalPages}, " + $"{nameof(PagesFree)}: {PagesFree}, " + $"{nameof(PagesFull)}: {PagesFull}, " + $"{nameof(PagesUsed)}: {PagesUsed}, " + $"{nameof(BytesAllocated)}: {BytesAllocated}, " + $"{nameof(BytesReserved)}: {BytesReserved}, " + $"{nameof(BytesCommited)}: {BytesCommited}, " + "]";
      }
    }

    /// <summary>
    /// Heap-wide record at offset 0: head of the free-page list and its length.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Data {
      public const Int32 FIELDS = 2;
      public const Int32 SIZE   = 2 * FIELD_SIZE;
      [FieldOffset(0)] public Ptr   PagesFree;
      [FieldOffset(4)] public Int32 PagesFreeCount;

      public override readonly String ToString() {
        return String.Format("[{0}: {1}, {2}: {3}]", nameof(PagesFree), PagesFree, nameof(PagesFreeCount), PagesFreeCount);
      }
    }

    /// <summary>
    /// Doubly linked list of pages sharing one block size; Head and Tail are offsets, 0 when empty.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Bin {
      public const Int32 FIELDS = 4;
      public const Int32 SIZE   = FIELDS * FIELD_SIZE;
      [FieldOffset(0)] public Ptr   Head;
      [FieldOffset(4)] public Ptr   Tail;
      [FieldOffset(8)] public Int32 BlockSize;
      [FieldOffset(12)] public Int32 PageCount;

      /// <summary>
      /// Takes the block size in words; Bins.Default passes 0 for bin 0, which Allocate never
      /// selects.
      /// </summary>
      public Bin(Int32 words) {
        Head      = default;
        Tail      = default;
        PageCount = 0;
        BlockSize = words * WORD_SIZE;
      }

      public override readonly String ToString() {
        return String.Format("[{0}: {1}, {2}: {3}, {4}: {5}, {6}: {7}]", nameof(Head), Head, nameof(Tail), Tail, nameof(BlockSize), BlockSize, nameof(PageCount), PageCount);
      }
    }

    /// <summary>
    /// Full means the page sits on the full list rather than the available one; Meta marks a page
    /// holding heap metadata.
    /// </summary>
    [Flags]
    internal enum PageFlags {
      Full = 1 << 0,
      Meta = 1 << 1
    }

    /// <summary>
    /// Page-table record: Reserved counts the blocks that fit, Committed those threaded onto the
    /// free list, Allocated those handed out, so Allocated ≤ Committed ≤ Reserved; Prev and Next
    /// link the page in a bin, and Next alone links it in the free-page list.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Page {
      public const Int32 FIELDS = 10;
      public const Int32 SIZE   = FIELDS * FIELD_SIZE;
      [FieldOffset(0)] public Int32 Bin;
      [FieldOffset(4)] public Int32 Index;
      [FieldOffset(8)] public PageFlags Flags;
      [FieldOffset(12)] public Int32 Reserved;
      [FieldOffset(16)] public Int32 Committed;
      [FieldOffset(20)] public Int32 Allocated;
      [FieldOffset(24)] public Int32 BlockSize;
      [FieldOffset(28)] public Ptr BlockFree;
      [FieldOffset(32)] public Ptr Prev;
      [FieldOffset(36)] public Ptr Next;

      public override readonly String ToString() {
        return String.Format(
          "[{0}: ({1}), {2}: {3}, {4}: {5}, {6}: {7}, {8}: {9}, {10}: {11}, {12}: {13}, {14}: {15}, {16}: {17}, {18}: {19}]",
          nameof(Flags), Flags, nameof(Index), Index, nameof(Bin), Bin, nameof(Reserved), Reserved, nameof(Committed), Committed, nameof(Allocated), Allocated, nameof(BlockSize), BlockSize, nameof(BlockFree), BlockFree, nameof(Prev), Prev, nameof(Next), Next);
      }
    }

    /// <summary>
    /// A free block's first four bytes hold the offset of the next free block, which is why blocks
    /// are at least one word and why freeing overwrites the start of the data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Block {
      public const Int32 FIELDS = 1;
      public const Int32 SIZE   = FIELDS * FIELD_SIZE;
      [FieldOffset(0)] public Ptr Next;
    }
  }
  #pragma warning restore CS0162, CS1612
}
#endregion
