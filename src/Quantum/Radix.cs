namespace Quantum {
  using System;
  using Photon.Deterministic;

  /// <summary>
  /// Radix sort of sweep-and-prune end points, and the list of intervals open during the sweep.
  /// </summary>
  public static unsafe class Radix {
    /// <summary>
    /// Buckets per pass: one byte of the value is sorted on at a time.
    /// </summary>
    public const Int32 BUCKETS = 256;

    /// <summary>
    /// One end of an interval: its coordinate and the index of its owner (callers mark minimums
    /// with the sign bit).
    /// </summary>
    public struct EndPoint {
      public Int32 Value;
      public Int32 Index;
    }

    /// <summary>
    /// An open interval of the sweep and the index of its owner.
    /// </summary>
    public struct ActiveEndPoint {
      public Int32 Min;
      public Int32 Max;
      public Int32 Index;
    }

    /// <summary>
    /// Intervals open during a sweep, in native memory. Adds never grow the buffer, so copies of
    /// this struct share its items; the capacity is set up front by ResetAndEnsureCapacity.
    /// </summary>
    public struct ActiveEndPointList {
      public ActiveEndPoint* Items;
      public Int32           Count;
      public Int32           Capacity;

      /// <summary>
      /// Empties the list and makes room for at least capacity intervals.
      /// </summary>
      public void ResetAndEnsureCapacity(Native.Allocator allocator, Int32 capacity) {
        Count = 0;
        if (Items == null || Capacity < capacity) {
          allocator.Free(Items);
          Capacity = Math.Max(capacity, 1);
          Items    = (ActiveEndPoint*)allocator.AllocAndClear(sizeof(ActiveEndPoint) * Capacity);
        }
      }

      public void Add(ActiveEndPoint endPoint) {
        if (Count == Capacity) {
          throw new InvalidOperationException($"{nameof(ActiveEndPointList)} is full ({Capacity} entries).");
        }
        Items[Count++] = endPoint;
      }

      /// <summary>
      /// Removes the interval of the given owner; the last interval takes its slot.
      /// </summary>
      public void Remove(Int32 index) {
        for (var i = 0; i < Count; ++i) {
          if (Items[i].Index == index) {
            Items[i] = Items[--Count];
            return;
          }
        }
      }

      public void Free(Native.Allocator allocator) {
        allocator.Free(Items);
        Items    = null;
        Count    = 0;
        Capacity = 0;
      }
    }

    /// <summary>
    /// Stable sort of count end points by Value, one byte per pass from the lowest. Passes alternate
    /// between endPoints and temp (which holds at least count items); with four passes the sorted
    /// result ends in endPoints. pref and counts each hold <see cref="BUCKETS"/> ints.
    /// </summary>
    public static void SortEndPoints(EndPoint* endPoints, EndPoint* temp, Int32 count, Int32* pref, Int32* counts) {
      var src = endPoints;
      var dst = temp;

      for (var shift = 0; shift < 32; shift += 8) {
        Native.Utils.Clear(counts, sizeof(Int32) * BUCKETS);
        for (var i = 0; i < count; ++i) {
          counts[Digit(src[i].Value, shift)]++;
        }

        pref[0] = 0;
        for (var b = 1; b < BUCKETS; ++b) {
          pref[b] = pref[b - 1] + counts[b - 1];
        }

        for (var i = 0; i < count; ++i) {
          dst[pref[Digit(src[i].Value, shift)]++] = src[i];
        }

        var swap = src;
        src = dst;
        dst = swap;
      }
    }

    /// <summary>
    /// Flipping the sign bit orders negative values before positive ones.
    /// </summary>
    static Int32 Digit(Int32 value, Int32 shift) {
      return (Int32)(((UInt32)value ^ 0x80000000u) >> shift) & (BUCKETS - 1);
    }
  }
}
