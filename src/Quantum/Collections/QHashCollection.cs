using System;
using Photon.Deterministic;
using Quantum.Allocator;

namespace Quantum.Collections {
  internal unsafe partial struct QHashCollection {
    /// <summary>
    /// Sets up a collection for keys of type T in place. The entry count, which is also the bucket
    /// count, is the first table prime at or above capacity.
    /// </summary>
    public static void Allocate<T, THeap>(THeap heap, QHashCollection* collection, Int32 capacity) where T : unmanaged where THeap : IFrameHeap {
      var keyStride = sizeof(T);
      CalculateStrides(ref keyStride, out var entryStride);
      Init(heap, collection, QCollectionsUtils.GetNextPrimeGreaterThanOrEqual(capacity), entryStride, entryStride + keyStride);
    }

    /// <summary>
    /// Starts an empty collection of exactly length entries and buckets; each entry slot is stride
    /// bytes with the key at keyOffset.
    /// </summary>
    internal static void Init<THeap>(THeap heap, QHashCollection* collection, Int32 length, Int32 keyOffset, Int32 stride) where THeap : IFrameHeap {
      *collection = default;
      collection->KeyOffset = keyOffset;
      QBuffer.Init(heap, &collection->Entries, length, stride);
      collection->Buckets = heap.AllocateAndClearPtr(sizeof(Ptr) * length);
    }

    /// <summary>
    /// Releases the buckets and entries; the header itself stays with its owner.
    /// </summary>
    public static void Free<THeap>(THeap heap, QHashCollection* collection) where THeap : IFrameHeap {
      if (collection->Buckets.Offset != 0) {
        heap.Free(collection->Buckets);
      }
      if (collection->Entries.Ptr.Offset != 0) {
        heap.Free(collection->Entries.Ptr);
      }
      *collection = default;
    }

    /// <summary>
    /// Empties the collection and keeps its capacity. Slots past UsedCount are always zero, so only
    /// the used ones are cleared.
    /// </summary>
    public static void Clear<THeap>(THeap heap, QHashCollection* collection) where THeap : IFrameHeap {
      Native.Utils.Clear(heap.Void(collection->Buckets), sizeof(Ptr) * collection->Entries.Length);
      Native.Utils.Clear(heap.Void(collection->Entries.Ptr), collection->Entries.Stride * collection->UsedCount);
      collection->UsedCount = 0;
      collection->FreeCount = 0;
      collection->FreeHead  = default;
    }

    /// <summary>
    /// Grows to the next table prime. Insert only expands when no slot is free, so every copied
    /// entry is in use and is linked again into the bucket of its hash.
    /// </summary>
    static void Expand<THeap>(THeap heap, QHashCollection* collection) where THeap : IFrameHeap {
      var oldEntries = collection->Entries;
      var length     = QCollectionsUtils.GetNextPrime(oldEntries.Length);

      QBuffer.Init(heap, &collection->Entries, length, oldEntries.Stride);
      QBuffer.Copy(heap, oldEntries, 0, collection->Entries, 0, collection->UsedCount);
      heap.Free(oldEntries.Ptr);
      heap.Free(collection->Buckets);
      collection->Buckets = heap.AllocateAndClearPtr(sizeof(Ptr) * length);

      var buckets = GetBuckets(heap, collection);
      for (var i = 0; i < collection->UsedCount; ++i) {
        var entry   = GetEntry(heap, collection, i);
        var bucket  = entry->Hash % (UInt32)length;
        entry->Next = buckets[bucket];
        buckets[bucket] = heap.Void(entry);
      }
    }

    public static void Serialize<T>(QHashCollection* collection, FrameSerializer serializer, FrameSerializer.Delegate keySerializer) where T : unmanaged {
      var keyStride = sizeof(T);
      CalculateStrides(ref keyStride, out var entryStride);
      Serialize(collection, serializer, entryStride, entryStride + keyStride, keySerializer, 0, null);
    }

    /// <summary>
    /// Writes or reads the whole collection, slot by slot, so a read copy has the same slots, chains
    /// and free list as the original and goes on to behave the same. Links are stored as entry
    /// indexes, since heap offsets differ between heaps. A read allocates the buffers first.
    /// </summary>
    internal static void Serialize(QHashCollection* collection, FrameSerializer serializer, Int32 keyOffset, Int32 stride, FrameSerializer.Delegate keySerializer, Int32 valueOffset, FrameSerializer.Delegate valSerializer) {
      var heap   = serializer.Frame.Heap;
      var stream = serializer.Stream;

      var length = collection->Entries.Length;
      stream.Serialize(ref length);
      if (serializer.Reading) {
        Init(heap, collection, length, keyOffset, stride);
      }
      stream.Serialize(ref collection->UsedCount);
      stream.Serialize(ref collection->FreeCount);

      var entries = (Byte*)heap.Void(collection->Entries.Ptr);
      SerializeLink(heap, entries, stride, &collection->FreeHead, serializer);

      var buckets = GetBuckets(heap, collection);
      for (var i = 0; i < length; ++i) {
        SerializeLink(heap, entries, stride, buckets + i, serializer);
      }

      for (var i = 0; i < collection->UsedCount; ++i) {
        var entry = (Entry*)(entries + i * stride);
        SerializeLink(heap, entries, stride, &entry->Next, serializer);
        stream.Serialize(ref entry->Hash);
        var state = (Int32)entry->State;
        stream.Serialize(ref state);
        entry->State = (EntryState)state;
        keySerializer((Byte*)entry + keyOffset, serializer);
        if (valSerializer != null) {
          valSerializer((Byte*)entry + valueOffset, serializer);
        }
      }
    }

    static void SerializeLink(FrameHeap heap, Byte* entries, Int32 stride, Ptr* link, FrameSerializer serializer) {
      var index = link->Offset == 0 ? -1 : (Int32)(((Byte*)heap.Void(*link) - entries) / stride);
      serializer.Stream.Serialize(ref index);
      if (serializer.Reading) {
        *link = index < 0 ? default : heap.Void(entries + index * stride);
      }
    }

    /// <summary>
    /// Prints one slot's value: complex types field by field, others with their own printer.
    /// </summary>
    internal static void PrintValue(FramePrinter printer, String label, void* value, Type type) {
      if (printer.IsComplexPointerType(type)) {
        printer.AddPointer(label, value, type);
      } else {
        printer.GetReflectStruct(type).Printer(label, value, printer);
      }
    }
  }
}
