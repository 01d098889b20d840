/*
 * Per-frame bookkeeping for entity destruction and component removal, kept in a fixed explicit
 * layout so its size and offsets are stable. Each of the two lists is a growable array of
 * QHashCollection blocks on the frame heap. The first block is created by Allocate. Further blocks
 * are appended only when the last used one is full, and blocks left over after Reset are kept for
 * reuse and later freed by age. An allocation tracker, reached through two inlined wrappers,
 * records heap pointers so they can be freed in one call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using static Photon.Deterministic.Native;
using Quantum.Allocator;
using static Quantum.Allocator.Heap;
using Quantum.Collections;
using Quantum.Core;

namespace Quantum {
  [StructLayout(LayoutKind.Explicit)]
  public struct FrameMetaData {
    /// <summary>
    /// Two 16-byte lists plus 12 bytes for the tracker at offset 32 gives 16 + 16 + 12 = 44.
    /// </summary>
    public const int SIZE = QHashCollectionList.SIZE + QHashCollectionList.SIZE + 12;

    // ---QHashCollectionList---
    [FieldOffset(0)]
    internal QHashCollectionList _entityDestroyList;
    [FieldOffset(QHashCollectionList.SIZE)]
    internal QHashCollectionList _componentRemovalList;
    // ---QHashCollectionList---

    [FieldOffset(32)]
    AllocationTracker _trackedInternal;

    /// <summary>
    /// Passes the frame and pointer to the tracker, which holds them until FreeAllTrackedInternal
    /// releases them.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void TrackAllocationInternal(FrameBase f, Ptr ptr) {
      _trackedInternal.TrackAllocation(f, ptr);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void FreeAllTrackedInternal(FrameBase f) {
      _trackedInternal.FreeAllTracked(f);
    }

    /// <summary>
    /// Mixes both lists and the tracker with a 151 seed and a multiplier of 31. It is unchecked, so
    /// overflow wraps instead of throwing.
    /// </summary>
    public override readonly int GetHashCode() {
      unchecked {
        var hashCode = 151;
        hashCode = (hashCode * 31) + _entityDestroyList.GetHashCode();
        hashCode = (hashCode * 31) + _componentRemovalList.GetHashCode();
        hashCode = (hashCode * 31) + _trackedInternal.GetHashCode();
        return hashCode;
      }
    }

    /// <summary>
    /// Holds a used count, capacity, allocated count and block age, followed by a heap pointer to
    /// an array of QHashCollection structs.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    internal struct QHashCollectionList {
      public const int SIZE = 4 + 2 + 2 + 4 + 4; // 16
      const int DEFAULT_LIST_CAPACITY = 4;
      const int DEFAULT_ENTRY_CAPACITY = 128;
      /// <summary>
      /// The number of Reset calls with spare blocks after which one spare block is freed.
      /// </summary>
      const int DISPOSE_BLOCK_AGE = 30;

      [FieldOffset(0)]
      ushort _qHashListUsedCount;
      [FieldOffset(0 + 2)]
      ushort _qHashListCapacity;
      [FieldOffset(0 + 2 + 2)]
      Int32 _qHashListAllocatedCount;
      [FieldOffset(0 + 2 + 2 + 4)]
      Int32 _qHashListLastBlockAge;
      [FieldOffset(0 + 2 + 2 + 4 + 4)]
      [FramePrinter.PtrBuffer(typeof(QHashCollection), nameof(_qHashListUsedCount))]
      Ptr _qHashListPtr;

      /// <summary>
      /// Leaves exactly one block in use, with entry storage for the given capacity, in an array
      /// that has room for qHashListCapacity blocks.
      /// </summary>
      internal unsafe void Allocate<T, THeap>(THeap heap, Int32 qHashEntryCapacity = DEFAULT_ENTRY_CAPACITY, Int32 qHashListCapacity = DEFAULT_LIST_CAPACITY)
        where T : unmanaged
        where THeap : IFrameHeap {

        // Releases any earlier array so that calling this again does not leak the previous blocks.
        Dispose(heap);

        var ptr = (QHashCollection*)heap.AllocateAndClear(sizeof(QHashCollection) * qHashListCapacity);
        // If the heap returns null, the fields stay cleared by the Dispose call above.
        if (ptr == null) {
          return;
        }
        _qHashListPtr = heap.Void(ptr);
        _qHashListCapacity = (ushort)qHashListCapacity;
        _qHashListUsedCount = 1;
        _qHashListAllocatedCount = 1;
        QHashCollection.Allocate<T, THeap>(heap, ptr, qHashEntryCapacity);
      }
      /// <summary>
      /// Frees the blocks up to the allocated count and not just those in use, because spare blocks
      /// kept by Reset also own entry storage.
      /// </summary>
      internal unsafe void Dispose<THeap>(THeap heap) where THeap : IFrameHeap {
        if (_qHashListPtr.Offset != 0) {
          var curList = heap.Void<QHashCollection>(_qHashListPtr);
          for (Int32 i = 0; i < _qHashListAllocatedCount; ++i) {
            var p = curList + i;
            QHashCollection.Free(heap, p);
          }
          heap.Free(_qHashListPtr);
        }
        // The block age is not cleared here and carries over to the next Allocate.
        _qHashListPtr = default;
        _qHashListCapacity = 0;
        _qHashListUsedCount = 0;
        _qHashListAllocatedCount = 0;
      }
      /// <summary>
      /// Marks only the first block as in use while keeping the rest allocated. For example, with 3
      /// allocated blocks each such Reset raises the age by one, and the 31st frees block 2,
      /// leaving 2 allocated.
      /// </summary>
      internal unsafe void Reset<THeap>(THeap heap) where THeap : IFrameHeap {
        // Compares against the used count from before this reset, since the count is only set back
        // to 1 below.
        if (_qHashListUsedCount < _qHashListAllocatedCount) {
          _qHashListLastBlockAge++;
          // dispose qHash blocks
          if (_qHashListLastBlockAge > DISPOSE_BLOCK_AGE) {
            var p = heap.Void<QHashCollection>(_qHashListPtr) + (_qHashListAllocatedCount - 1);
            _qHashListAllocatedCount--;
            QHashCollection.Free(heap, p);
            _qHashListLastBlockAge = 0;
          }
        }
        _qHashListUsedCount = 1;
      }
      /// <summary>
      /// Searches the used blocks in order and returns the first matching entry, or null if none
      /// matches.
      /// </summary>
      internal unsafe QHashCollection.Entry* Find<T, THeap>(THeap heap, T value, uint valueHash)
        where T : unmanaged, IEquatable<T>
        where THeap : IFrameHeap {
        QHashCollection.Entry* result = default;
        var curList = heap.Void<QHashCollection>(_qHashListPtr);
        for (Int32 i = 0; i < _qHashListUsedCount; i++) {
          result = QHashCollection.Find(heap, curList, value, valueHash);
          if (result != null) {
            break;
          }
          curList++;
        }
        return result;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal unsafe void GetQHashCollections<THeap>(THeap heap, out QHashCollection* qHash, out Int32 count)
        where THeap : IFrameHeap {
        qHash = heap.Void<QHashCollection>(_qHashListPtr);
        count = _qHashListUsedCount;
      }
      /// <summary>
      /// Needs at least one block in use, which Allocate and Reset provide.
      /// </summary>
      internal unsafe QHashCollection* GetCurrentQHashCollection<T, THeap>(THeap heap)
        where T : unmanaged
        where THeap : IFrameHeap {
        var qHashList = heap.Void<QHashCollection>(_qHashListPtr);
        var qHashLast = qHashList + (_qHashListUsedCount - 1);
        // The live entries are the used entries minus the freed ones. A block counts as full only
        // when that number reaches its entry capacity.
        if ((qHashLast->UsedCount - qHashLast->FreeCount) < qHashLast->Entries.Length) {
          return qHashLast;
        }
        return GetNextQHashCollection<T, THeap>(heap, qHashLast->Entries.Length);
      }
      /// <summary>
      /// New blocks take the entry capacity of the full block before them.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      unsafe QHashCollection* GetNextQHashCollection<T, THeap>(THeap heap, int entriesCapacity)
        where T : unmanaged
        where THeap : IFrameHeap {

        var qHashList = heap.Void<QHashCollection>(_qHashListPtr);
        // Doubling the array when it is full, for example from 4 to 8, keeps growth amortized. The
        // old block structs are copied and their entry storage is moved over rather than
        // reallocated.
        if (_qHashListUsedCount == _qHashListCapacity) {
          // copy to larger buffer
          var listOld = qHashList;
          var listNewCapacity = _qHashListCapacity * 2;
          qHashList = (QHashCollection*)heap.AllocateAndClear(sizeof(QHashCollection) * listNewCapacity);
          _qHashListPtr = heap.Void(qHashList);
          Utils.Copy(qHashList, listOld, sizeof(QHashCollection) * _qHashListCapacity);
          _qHashListCapacity = (ushort)listNewCapacity;
          heap.Free(listOld);
        }
        // Takes the next slot and advances the used count.
        var ptr = &qHashList[_qHashListUsedCount++];
        // A slot past the allocated count has no storage yet, so it gets new entry storage. A
        // lower slot reuses a block that Reset kept.
        if (_qHashListUsedCount > _qHashListAllocatedCount) {
          _qHashListAllocatedCount++;
          QHashCollection.Allocate<T, THeap>(heap, ptr, entriesCapacity);
        }
        return ptr;
      }

      /// <summary>
      /// Includes the raw pointer, so two lists with the same counts still hash differently if
      /// their arrays differ.
      /// </summary>
      public override readonly int GetHashCode() {
        unchecked {
          var hashCode = 151;
          hashCode = (hashCode * 31) + _qHashListUsedCount;
          hashCode = (hashCode * 31) + _qHashListCapacity;
          hashCode = (hashCode * 31) + _qHashListAllocatedCount;
          hashCode = (hashCode * 31) + _qHashListLastBlockAge;
          hashCode = (hashCode * 31) + _qHashListPtr.GetHashCode();
          return hashCode;
        }
      }
    }
  }
}
