/*
 * Allocates, frees, serializes and prints the heap header of a dictionary whose entries live in an
 * embedded QHashCollection. Each entry slot holds the entry header, then the key, then the value.
 * Allocate and Serialize both recompute _valueOffset from the strides, so a read copy places
 * values the same way.
 */
using System;
using Quantum.Allocator;

namespace Quantum.Collections {
  unsafe partial struct QDictionaryInternal {
    public static QDictionaryInternal* Allocate<THeap>(THeap heap, Int32 capacity, Int32 keySize, Int32 valSize) where THeap : IFrameHeap {
      var map = (QDictionaryInternal*)heap.AllocateAndClear(SIZE);
      // CalculateStrides takes keySize and valSize by ref, so the offsets below use the sizes it
      // leaves.
      CalculateStrides(out var entryStride, ref keySize, ref valSize);
      map->_valueOffset = entryStride + keySize;
      // The key sits right after the header; for example, entryStride 16, key 4 and value 8 put
      // the key at 16 and the value at 20, in a 28-byte slot.
      QHashCollection.Init(heap, &map->_collection, QCollectionsUtils.GetNextPrimeGreaterThanOrEqual(capacity), entryStride, entryStride + keySize + valSize);
      return map;
    }

    /// <summary>
    /// Releases the entries, the buckets and the dictionary header.
    /// </summary>
    public static void Free<THeap>(THeap heap, QDictionaryInternal* map) where THeap : IFrameHeap {
      QHashCollection.Free(heap, &map->_collection);
      heap.Free(map);
    }

    public static void Serialize(Ptr* ptr, FrameSerializer serializer, Int32 keySize, Int32 valSize, FrameSerializer.Delegate keySerializer, FrameSerializer.Delegate valSerializer) {
      if (serializer.PointerSerialize(ptr, out var ptrKey)) {
        var map = (QDictionaryInternal*)serializer.PointerResolve(ptrKey, SIZE);
        CalculateStrides(out var entryStride, ref keySize, ref valSize);
        map->_valueOffset = entryStride + keySize;
        QHashCollection.Serialize(&map->_collection, serializer, entryStride, entryStride + keySize + valSize, keySerializer, map->_valueOffset, valSerializer);
      }
    }

    public static void Print(Ptr ptr, FramePrinter printer, Type keyType, Type valueType) {
      if (ptr == Ptr.Null) {
        printer.LineWrite("NULL");
        return;
      }

      printer.ScopeBegin();
      var map  = printer.Frame.ResolveDictionary(ptr);
      var used = 0;
      // Slots below UsedCount include freed ones, so State filters them, and used counts only the
      // live pairs.
      for (var i = 0; i < map->_collection.UsedCount; i++) {
        var entry = QHashCollection.GetEntry(printer.Frame.Heap, &map->_collection, i);
        if (entry->State == QHashCollection.EntryState.Used) {
          QHashCollection.PrintValue(printer, $"[{used} Key]", (Byte*)entry + map->_collection.KeyOffset, keyType);
          QHashCollection.PrintValue(printer, $"[{used} Value]", (Byte*)entry + map->_valueOffset, valueType);
          ++used;
        }
      }
      printer.ScopeEnd();
    }
  }
}
