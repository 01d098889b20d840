using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Quantum.Allocator;

namespace Quantum.Collections {
  /// <summary>
  /// Handle of a <see cref="QList{T}"/> in the frame heap, kept in components. Equality compares
  /// only the heap pointer.
  /// </summary>
  public readonly struct QListPtr<T> : IEquatable<QListPtr<T>> where T : unmanaged {
    public readonly Ptr Ptr;

    public QListPtr(Ptr ptr) {
      Ptr = ptr;
    }

    public override bool Equals(object obj) => obj is QListPtr<T> other && Equals(other);
    public bool Equals(QListPtr<T> other) => Ptr == other.Ptr;
    public override int GetHashCode() => Ptr.GetHashCode();
    public static bool operator ==(QListPtr<T> a, QListPtr<T> b) => a.Ptr == b.Ptr;
    public static bool operator !=(QListPtr<T> a, QListPtr<T> b) => a.Ptr != b.Ptr;
  }

  /// <summary>
  /// Heap header of a list: the item count at 0 and the item buffer (capacity, stride, pointer) at
  /// 4, 16 bytes in all.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal unsafe struct QListInternal {
    public const Int32 SIZE = 16;
    const Int32 MIN_GROW_CAPACITY = 4;

    [FieldOffset(0)] public Int32 Count;
    [FieldOffset(4)] public QBuffer Buffer;

    public static QListInternal* Allocate<THeap>(THeap heap, Int32 capacity, Int32 stride) where THeap : IFrameHeap {
      var list = (QListInternal*)heap.AllocateAndClear(SIZE);
      QBuffer.Init(heap, &list->Buffer, capacity, stride);
      return list;
    }

    public static void Free<THeap>(THeap heap, QListInternal* list) where THeap : IFrameHeap {
      if (list->Buffer.Ptr.Offset != 0) {
        heap.Free(list->Buffer.Ptr);
      }
      heap.Free(list);
    }

    /// <summary>
    /// Doubles the capacity (at least 4 slots), keeping the items.
    /// </summary>
    public static void Grow<THeap>(THeap heap, QListInternal* list) where THeap : IFrameHeap {
      var old = list->Buffer;
      QBuffer.Init(heap, &list->Buffer, Math.Max(MIN_GROW_CAPACITY, old.Length * 2), old.Stride);
      if (old.Ptr.Offset != 0) {
        QBuffer.Copy(heap, old, 0, list->Buffer, 0, list->Count);
        heap.Free(old.Ptr);
      }
    }

    /// <summary>
    /// Writes or reads count, capacity and each item; a read allocates the item buffer first.
    /// </summary>
    public static void Serialize(Ptr* ptr, FrameSerializer serializer, Int32 stride, FrameSerializer.Delegate itemSerializer) {
      if (serializer.PointerSerialize(ptr, out var ptrKey)) {
        var list     = (QListInternal*)serializer.PointerResolve(ptrKey, SIZE);
        var heap     = serializer.Frame.Heap;
        var capacity = list->Buffer.Length;
        serializer.Stream.Serialize(ref list->Count);
        serializer.Stream.Serialize(ref capacity);
        if (serializer.Reading) {
          QBuffer.Init(heap, &list->Buffer, capacity, stride);
        }

        var items = (Byte*)heap.Void(list->Buffer.Ptr);
        for (var i = 0; i < list->Count; ++i) {
          itemSerializer(items + i * stride, serializer);
        }
      }
    }

    public static void Print(Ptr ptr, FramePrinter printer, Type type) {
      printer.ScopeBegin();
      var list  = printer.Frame.ResolveList(ptr);
      var items = (Byte*)printer.Frame.Heap.Void(list->Buffer.Ptr);
      for (var i = 0; i < list->Count; ++i) {
        QHashCollection.PrintValue(printer, $"[{i}]", items + i * list->Buffer.Stride, type);
      }
      printer.ScopeEnd();
    }
  }

  /// <summary>
  /// A growable list of unmanaged items kept in the frame heap.
  /// </summary>
  public unsafe struct QList<T> where T : unmanaged {
    FrameHeap      _heap;
    QListInternal* _list;

    internal QList(FrameHeap heap, QListInternal* list) {
      _heap = heap;
      _list = list;
    }

    public readonly Int32 Count => _list->Count;

    public T this[Int32 index] {
      readonly get => *ItemPtr(index);
      set => *ItemPtr(index) = value;
    }

    public void Add(T value) {
      if (_list->Count == _list->Buffer.Length) {
        QListInternal.Grow(_heap, _list);
      }
      ((T*)_heap.Void(_list->Buffer.Ptr))[_list->Count++] = value;
    }

    /// <summary>
    /// Releases the items and the list header. Other copies of this struct still point at them.
    /// </summary>
    public void Free() {
      QListInternal.Free(_heap, _list);
      _heap = null;
      _list = null;
    }

    public static QList<T> Allocate(FrameHeap heap, Int32 capacity) {
      return new QList<T>(heap, QListInternal.Allocate(heap, capacity, sizeof(T)));
    }

    /// <summary>
    /// A default or freed list converts to a default pointer.
    /// </summary>
    public static implicit operator QListPtr<T>(QList<T> list) {
      return list._heap == null || list._list == null ? default : new QListPtr<T>(list._heap.Void(list._list));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    readonly T* ItemPtr(Int32 index) {
      if ((UInt32)index >= (UInt32)_list->Count) {
        throw new IndexOutOfRangeException($"Index {index} is outside the list of {_list->Count} items.");
      }
      return (T*)_heap.Void(_list->Buffer.Ptr) + index;
    }
  }

  public static class QList {
    public static unsafe void Serialize<T>(QListPtr<T>* ptr, FrameSerializer serializer, FrameSerializer.Delegate itemSerializer) where T : unmanaged {
      var vptr = ptr->Ptr;
      QListInternal.Serialize(&vptr, serializer, sizeof(T), itemSerializer);
      *ptr = new QListPtr<T>(vptr);
    }
  }
}
