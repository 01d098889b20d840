namespace Photon.Deterministic {
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Unmanaged memory for the engine: the allocator its heaps and buffers live on, and raw memory
  /// helpers.
  /// </summary>
  public static unsafe class Native {
    /// <summary>
    /// Rounds <paramref name="value"/> up to the next multiple of <paramref name="alignment"/>,
    /// e.g. 13 with alignment 8 gives 16.
    /// </summary>
    public static int RoundUpToAlignment(int value, int alignment) {
      return (value + alignment - 1) / alignment * alignment;
    }

    /// <summary>
    /// The alignment an array element of <paramref name="stride"/> bytes keeps in every slot: the
    /// largest power of two dividing the stride, at most 8 (stride 12 gives 4, stride 24 gives 8).
    /// </summary>
    public static int GetAlignmentForArrayElement(int stride) {
      var alignment = 8;
      while (alignment > 1 && stride % alignment != 0) {
        alignment >>= 1;
      }
      return alignment;
    }

    /// <summary>
    /// Copies <paramref name="array"/> into a new block from <paramref name="allocator"/>, which
    /// the caller frees there; null gives null.
    /// </summary>
    public static T* ToNativeBuffer<T>(this T[] array, Allocator allocator) where T : unmanaged {
      if (array == null) {
        return null;
      }
      var buffer = (T*)allocator.Alloc(array.Length * sizeof(T));
      array.AsSpan().CopyTo(new Span<T>(buffer, array.Length));
      return buffer;
    }

    /// <summary>
    /// Allocates aligned blocks from the process heap. Every block still live when the allocator
    /// is disposed is freed then.
    /// </summary>
    public class Allocator : IDisposable {
      public const int DefaultAlignment = 8;

      readonly HashSet<IntPtr> _live = new HashSet<IntPtr>();

      /// <summary>
      /// The block's contents are undefined. <paramref name="alignment"/> must be a power of two.
      /// </summary>
      public void* Alloc(int size, int alignment = DefaultAlignment) {
        if (size < 0) {
          throw new ArgumentOutOfRangeException(nameof(size), size, "Negative allocation size");
        }
        // A zero size still gets a distinct block, so the result is never null.
        var ptr = NativeMemory.AlignedAlloc((nuint)Math.Max(size, 1), (nuint)alignment);
        lock (_live) {
          _live.Add((IntPtr)ptr);
        }
        return ptr;
      }

      public void* AllocAndClear(int size, int alignment = DefaultAlignment) {
        var ptr = Alloc(size, alignment);
        Utils.Clear(ptr, size);
        return ptr;
      }

      public T* AllocAndClear<T>() where T : unmanaged {
        return (T*)AllocAndClear(sizeof(T));
      }

      /// <summary>
      /// Moves a block of <paramref name="oldSize"/> bytes into a new cleared block of
      /// <paramref name="newSize"/> bytes and frees the old one. A null block just allocates.
      /// </summary>
      public void* Expand(void* ptr, int oldSize, int newSize) {
        var result = AllocAndClear(newSize);
        if (ptr != null) {
          Utils.Copy(result, ptr, Math.Min(oldSize, newSize));
          Free(ptr);
        }
        return result;
      }

      /// <summary>
      /// <see cref="Expand"/> counted in elements of <typeparamref name="T"/>.
      /// </summary>
      public T* ExpandArray<T>(T* ptr, int oldCount, int newCount) where T : unmanaged {
        return (T*)Expand(ptr, oldCount * sizeof(T), newCount * sizeof(T));
      }

      /// <summary>
      /// Freeing null does nothing.
      /// </summary>
      public void Free(void* ptr) {
        if (ptr == null) {
          return;
        }
        lock (_live) {
          _live.Remove((IntPtr)ptr);
        }
        NativeMemory.AlignedFree(ptr);
      }

      public void Dispose() {
        lock (_live) {
          foreach (var ptr in _live) {
            NativeMemory.AlignedFree((void*)ptr);
          }
          _live.Clear();
        }
      }
    }

    public static class Utils {
      public static void Clear(void* dst, int size) {
        NativeMemory.Clear(dst, (nuint)size);
      }

      /// <summary>
      /// The blocks must not overlap; use <see cref="Move"/> when they may.
      /// </summary>
      public static void Copy(void* dst, void* src, int size) {
        Buffer.MemoryCopy(src, dst, size, size);
      }

      /// <summary>
      /// Copies correctly even when the blocks overlap.
      /// </summary>
      public static void Move(void* dst, void* src, int size) {
        new ReadOnlySpan<byte>(src, size).CopyTo(new Span<byte>(dst, size));
      }

      /// <summary>
      /// Compares bytewise: negative, zero or positive as the first differing byte of
      /// <paramref name="a"/> is smaller, equal or greater.
      /// </summary>
      public static int Compare(void* a, void* b, int size) {
        return new ReadOnlySpan<byte>(a, size).SequenceCompareTo(new ReadOnlySpan<byte>(b, size));
      }
    }
  }
}
