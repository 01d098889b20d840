namespace Photon.Deterministic {
  using System.Threading;

  /// <summary>
  /// An int shared between threads, changed only by atomic operations. Lives in unmanaged memory,
  /// so it is used through a pointer or a field, never copied while in use.
  /// </summary>
  public struct AtomicInt {
    int _value;

    /// <summary>
    /// Adds one and returns the new value.
    /// </summary>
    public int IncrementPre() => Interlocked.Increment(ref _value);

    /// <summary>
    /// Adds one and returns the value before.
    /// </summary>
    public int IncrementPost() => Interlocked.Increment(ref _value) - 1;

    /// <summary>
    /// Stores <paramref name="value"/> and returns the value before.
    /// </summary>
    public int Exchange(int value) => Interlocked.Exchange(ref _value, value);
  }
}
