namespace Quantum.Physics3D {
  using System;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using Quantum.Core;
  using Native = Photon.Deterministic.Native;
  using System.Runtime.InteropServices;

  /// <summary>
  /// <para>An optimized collection of <see cref="Hit3D"/> results.</para>
  /// </summary>
  /// <seealso cref="Frame.Physics3D" />
  /// <seealso cref="Hit3D" />
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct HitCollection3D {

    // Layout --------------------|
    [FieldOffset(0)]            private Modes _mode;
    /// <summary>
    /// Only the first _count slots hold valid hits. Slots up to _capacity are allocated but not in
    /// use.
    /// </summary>
    [FieldOffset(4)]            private int _count;
    [FieldOffset(8)]            private int _capacity;
    [FieldOffset(12)]           private int _padding;
    /// <summary>
    /// Temp buffers come from the frame's temporary memory and are never freed here. Persistent
    /// buffers come from context.Allocator and must be released with Free.
    /// </summary>
    [FieldOffset(16)]           private Hit3D* _hits3D;

    /// <summary>
    /// Gets the amount of hits in the collection.
    /// </summary>
    public int Count {
      readonly get => _count;
      internal set => _count = value;
    }

    /// <summary>
    /// <para>Returns a reference to the hit at <paramref name="index"/> on the collection.</para>
    /// </summary>
    /// <exception cref="System.IndexOutOfRangeException"/> if <paramref name="index"/> is invalid
    public Hit3D this[int index] {
      get {
        // Bounds are checked against _count, not _capacity, so slots that are allocated but unused
        // cannot be read.
        if (index < 0 || index >= _count) {
          throw new IndexOutOfRangeException();
        }
        return _hits3D[index];
      }
    }

    /// <summary>
    /// <para>Unsafe access to the internal hit collection. Use at your own risk.</para>
    /// </summary>
    public readonly Hit3D* HitsBuffer => _hits3D;

    /// <summary>
    /// <para>Return how hits are allocated.</para>
    /// </summary>
    internal readonly Modes Mode => _mode;

    /// <summary>
    /// <para>HitCollections are initialized at <see cref="Frame.Physics3D"/>.</para>
    /// </summary>
    internal HitCollection3D(int capacity, Modes mode, FrameContext context) {
      _padding = 0;
      _count = 0;
      _mode = mode;
      _capacity = capacity;
      if (_mode == Modes.Temp) {
        _hits3D = (Hit3D*)context.TempAllocateAndClear(_capacity * sizeof(Hit3D), 8);
      } else {
        _hits3D = (Hit3D*)context.Allocator.AllocAndClear(_capacity * sizeof(Hit3D));
      }
    }

    /// <summary>
    /// <para>Returns a managed array copy if hits.</para>
    /// </summary>
    public Hit3D[] ToArray() {
      return UnmanagedUtils.ToManagedArray(_hits3D, _count);
    }

    //---- Public methods

    /// <summary>
    /// <para>Sorts the hits considering the point passed as parameter and the hits positions.</para>
    /// </summary>
    public void Sort(FPVector3 point) {
      if (_count > 1) {
        for (int i = 0; i < _count; i++) {
          var diff = default(FPVector3);
          // The subtraction is done on raw values to skip FP operator overhead, but the result
          // matches FP subtraction.
          diff.X.RawValue = point.X.RawValue - _hits3D[i].Point.X.RawValue;
          diff.Y.RawValue = point.Y.RawValue - _hits3D[i].Point.Y.RawValue;
          diff.Z.RawValue = point.Z.RawValue - _hits3D[i].Point.Z.RawValue;

          // Each squared raw product is rounded back to 16 fractional bits by adding half (32768)
          // and shifting right by 16. For example, a diff of 2.0 (raw 131072) squares to raw
          // 262144, which is 4.0.
          _hits3D[i].sqrDistance = (((diff.X.RawValue * diff.X.RawValue) + 32768L) >> 16) +
                                   (((diff.Y.RawValue * diff.Y.RawValue) + 32768L) >> 16) +
                                   (((diff.Z.RawValue * diff.Z.RawValue) + 32768L) >> 16);
        }

        // The sort is by the squared distance only. Since quicksort is not stable, hits at equal
        // distance can end up in any order.
        QuickSort(_hits3D, 0, _count - 1);
      }
    }

    /// <summary>
    /// <para>Sorts the hits by <see cref="Hit3D.CastDistanceNormalized"/>.</para>
    /// </summary>
    public void SortCastDistance() {
      if (_count > 1) {
        QuickSortCastDistance(_hits3D, 0, _count - 1);
      }
    }

    /// <summary>
    /// <para>Free the hit collection memory when allocated with <see cref="Modes.Persistent"/>.</para>
    /// </summary>
    public void Free(Native.Allocator allocator) {
      if (_mode == Modes.Persistent) {
        if (_hits3D != null) {
          allocator.Free(_hits3D);
          _hits3D = null;
        }
        _capacity = 0;
        _count = 0;
      }
    }

    /// <summary>
    /// <para>Resets the collection hit count to zero.</para>
    /// </summary>
    public void Reset() {
      _count = 0;
    }

    /// <summary>
    /// <para>Adds a hit to the collection.</para>
    /// </summary>
    public void Add(Hit3D hit, FrameContext context) {
      // A capacity of zero would double to zero, and the write below would then go past the end of
      // the buffer. Capacity is expected to be positive.
      if (_count == _capacity) {
        ExpandCapacity(_capacity * 2, context);
      }
      _hits3D[_count++] = hit;
    }

    private void ExpandCapacity(int newCapacity, FrameContext context) {
      Hit3D* hits3D;
      if (_mode == Modes.Temp) {
        hits3D = (Hit3D*)context.TempAllocateAndClear(newCapacity * sizeof(Hit3D), 8);
      } else {
        hits3D = (Hit3D*)context.Allocator.AllocAndClear(newCapacity * sizeof(Hit3D));
      }

      // The whole old capacity is copied. This is equal to _count here, because expansion only
      // happens when the buffer is full.
      Native.Utils.Copy(hits3D, _hits3D, sizeof(Hit3D) * _capacity);
      // Temp memory is reclaimed with the frame, so only persistent buffers are freed
      // individually.
      if (_mode != Modes.Temp) {
        context.Allocator.Free(_hits3D);
      }

      _hits3D = hits3D;
      _capacity = newCapacity;
    }

    //---- Sorting methods--------------
    private void QuickSort(Hit3D* A, int lo, int hi) {
      if (lo < hi) {
        int i, j;
        var p = A[hi].sqrDistance;
        var t = default(Hit3D);

        i = lo;
        for (j = lo; j < hi; j++) {
          if (A[j].sqrDistance < p) {
            t = A[i];
            A[i] = A[j];
            A[j] = t;
            i++;
          }
        }
        t = A[i];
        A[i] = A[hi];
        A[hi] = t;

        j = i;
        QuickSort(A, lo, (j - 1));
        QuickSort(A, (j + 1), hi);
      }
    }

    private void QuickSortCastDistance(Hit3D* A, int lo, int hi) {
      if (lo < hi) {
        int i, j;
        // Raw values are compared directly. This orders the same as FP comparison and avoids
        // operator calls.
        var p = A[hi].CastDistanceNormalized.RawValue;
        var t = default(Hit3D);

        i = lo;
        for (j = lo; j < hi; j++) {
          if (A[j].CastDistanceNormalized.RawValue < p) {
            t = A[i];
            A[i] = A[j];
            A[j] = t;
            i++;
          }
        }
        t = A[i];
        A[i] = A[hi];
        A[hi] = t;

        j = i;
        QuickSortCastDistance(A, lo, (j - 1));
        QuickSortCastDistance(A, (j + 1), hi);
      }
    }

    internal enum Modes {
      None = default,
      Temp = 1,
      Persistent = 2
    }
  }
}
