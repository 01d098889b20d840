/*
 * Views an unmanaged array in memory owned elsewhere as a base pointer, a byte stride and a
 * length. It hands out pointers to the elements and feeds each element pointer, in index order, to
 * a frame serializer callback.
 */
namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;

  public static class FixedArray {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void Serialize<T>(FixedArray<T> array, FrameSerializer serializer, FrameSerializer.Delegate itemSerializer) where T : unmanaged {
      for (Int32 i = 0; i < array.Length; ++i) {
        itemSerializer(array.GetPointer(i), serializer);
      }
    }
  }

  public readonly struct FixedArray<T> : IEquatable<FixedArray<T>> where T : unmanaged {
    unsafe public readonly byte* Buffer;
    public readonly Int32 Stride;
    public readonly Int32 Length;

    unsafe public FixedArray(byte* buffer, Int32 stride, Int32 length) {
      this.Buffer = buffer;
      this.Stride = stride;
      this.Length = length;
    }

    unsafe public T* GetPointer(Int32 index) {
      if (this.Buffer == null) {
        throw new NullReferenceException();
      }

      // Casting to UInt32 turns a negative index into a huge value, so one comparison rejects both
      // index -1 and any index >= Length. With Stride 12, index 3 resolves to Buffer + 36.
      if ((UInt32)index >= (UInt32)this.Length) {
        throw new IndexOutOfRangeException();
      } else {
        return (T*)(this.Buffer + this.Stride * index);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    unsafe internal T* GetPointerNoChecks(Int32 index) {
      return (T*) (this.Buffer + this.Stride * index);
    }

    unsafe public override Int32 GetHashCode() {
      return this.Buffer != default ? ((IntPtr)(this.Buffer)).GetHashCode() : 0;
    }

    /// <summary>
    /// Equality and the hash look only at the Buffer pointer, so two views over the same memory
    /// with different Length or Stride count as equal.
    /// </summary>
    unsafe public Boolean Equals(FixedArray<T> other) {
      return this.Buffer == other.Buffer;
    }

    unsafe public override Boolean Equals(System.Object obj) {
      return (obj is FixedArray<T> _obj) ? this.Buffer == _obj.Buffer : false;
    }

    unsafe public static Boolean operator ==(FixedArray<T> a, FixedArray<T> b) {
      return a.Buffer == b.Buffer;
    }

    unsafe public static Boolean operator !=(FixedArray<T> a, FixedArray<T> b) {
      return a.Buffer != b.Buffer;
    }

    unsafe public static void Serialize(FixedArray<T> array, FrameSerializer serializer, FrameSerializer.Delegate itemSerializer) {
      for (Int32 i = 0; i < array.Length; ++i) {
        itemSerializer(array.GetPointer(i), serializer);
      }
    }
  }
}
