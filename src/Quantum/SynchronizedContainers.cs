/*
 * Wraps a HashSet and a Queue so that each operation runs under a lock, letting several threads
 * add, remove and dequeue.
 */
namespace Quantum {
  using System;
  using global::System.Collections.Generic;
  using global::System.Linq;
  
  /// <summary>
  /// Thread-safe set supporting value types.
  /// </summary>
  [Obsolete]
  [LastSupportedVersion("3.0")]
  internal class SynchonizedSet<T> {
    /// <summary>
    /// Also serves as the lock object. Values returns an array copied under that lock, so callers
    /// can iterate it while other threads change the set.
    /// </summary>
    private readonly HashSet<T> _values = new HashSet<T>();

    public void Add(T value) {
      lock (_values) {
        _values.Add(value);
      }
    }

    public void Remove(T value) {
      lock (_values) {
        _values.Remove(value);
      }
    }

    public T[] Values {
      get {
        lock (_values) {
          return _values.ToArray();
        }
      }
    }
  }
  
  /// <summary>
  /// Thread-safe queue supporting value types.
  /// </summary>
  internal class SynchronizedQueue<T> {
    private object _lock = new object();
    private Queue<T> _r = new Queue<T>();
    public void Enqueue(T value) {
      lock (_lock) {
        _r.Enqueue(value);
      }
    }
    /// <summary>
    /// Returns false and default(T) when the queue is empty instead of throwing.
    /// </summary>
    public bool TryDequeue(out T value) {
      lock (_lock) {
        if (_r.Count > 0) {
          value = _r.Dequeue();
          return true;
        }

        value = default(T);
        return false;
      }
    }
  }
}
