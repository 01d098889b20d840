namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;
  using System.Threading;

  /// <summary>
  /// An Int32-based enum value that threads read and change atomically.
  /// </summary>
  public struct AtomicEnum<T> where T : unmanaged, Enum {
    private int _value;

    public AtomicEnum(T value) {
      _value = ToInt(value);
    }

    public T Value => FromInt(Volatile.Read(ref _value));

    /// <summary>
    /// Stores the value and returns the previous one.
    /// </summary>
    public T Exchange(T value) => FromInt(Interlocked.Exchange(ref _value, ToInt(value)));

    /// <summary>
    /// Stores the value only if the current one equals comparand; true if it did.
    /// </summary>
    public bool TryCompareExchange(T value, T comparand) {
      var expected = ToInt(comparand);
      return Interlocked.CompareExchange(ref _value, ToInt(value), expected) == expected;
    }

    private static int ToInt(T value) {
      if (Unsafe.SizeOf<T>() != sizeof(int)) {
        throw new NotSupportedException($"{typeof(T)} is not an Int32 enum");
      }
      return Unsafe.As<T, int>(ref value);
    }

    private static T FromInt(int value) => Unsafe.As<int, T>(ref value);
  }
}
