using System;

namespace Quantum.Collections {
  /// <summary>
  /// Handle of a <see cref="QHashSet{T}"/> in the frame heap, kept in components. Equality
  /// compares only the heap pointer.
  /// </summary>
  public readonly struct QHashSetPtr<T> : IEquatable<QHashSetPtr<T>> where T : unmanaged {
    public readonly Ptr Ptr;

    public QHashSetPtr(Ptr ptr) {
      Ptr = ptr;
    }

    public override bool Equals(object obj) => obj is QHashSetPtr<T> other && Equals(other);
    public bool Equals(QHashSetPtr<T> other) => Ptr == other.Ptr;
    public override int GetHashCode() => Ptr.GetHashCode();
    public static bool operator ==(QHashSetPtr<T> a, QHashSetPtr<T> b) => a.Ptr == b.Ptr;
    public static bool operator !=(QHashSetPtr<T> a, QHashSetPtr<T> b) => a.Ptr != b.Ptr;
  }

  /// <summary>
  /// Walks the used slots of a hash set in slot order.
  /// </summary>
  public unsafe struct QHashSetIterator<T> where T : unmanaged {
    readonly Quantum.Allocator.FrameHeap _heap;
    readonly QHashCollection*            _collection;
    Int32                                _index;
    QHashCollection.Entry*               _current;

    internal QHashSetIterator(Quantum.Allocator.FrameHeap heap, QHashCollection* collection) {
      _heap       = heap;
      _collection = collection;
      _index      = -1;
      _current    = null;
    }

    public bool MoveNext() {
      while (++_index < _collection->UsedCount) {
        _current = QHashCollection.GetEntry(_heap, _collection, _index);
        if (_current->State == QHashCollection.EntryState.Used) {
          return true;
        }
      }
      _current = null;
      return false;
    }

    public readonly T Current => _current != null ? QHashCollection.GetKey<T>(_collection, _current) : throw new IndexOutOfRangeException();
  }
}
