namespace Quantum {
  using System;
  using System.Collections.Generic;
  using System.Collections.Immutable;

  /// <summary>
  /// An immutable map: every change returns a new map and leaves this one as it is, so a reader can
  /// keep a snapshot while writers publish new ones. Keys are kept sorted (strings ordinally), so
  /// enumeration order is the same on every machine.
  /// </summary>
  internal sealed class PersistentMap<TKey, TValue> {
    private static readonly IComparer<TKey> KeyComparer =
      typeof(TKey) == typeof(string) ? (IComparer<TKey>)(object)StringComparer.Ordinal : Comparer<TKey>.Default;

    private readonly ImmutableSortedDictionary<TKey, TValue> _items;

    public PersistentMap() : this(ImmutableSortedDictionary.Create<TKey, TValue>(KeyComparer)) {
    }

    private PersistentMap(ImmutableSortedDictionary<TKey, TValue> items) {
      _items = items;
    }

    public int Count => _items.Count;

    public bool TryFind(TKey key, out TValue value) => _items.TryGetValue(key, out value);

    /// <summary>
    /// Throws ArgumentException when the key is already present.
    /// </summary>
    public PersistentMap<TKey, TValue> Add(TKey key, TValue value) => new PersistentMap<TKey, TValue>(_items.Add(key, value));

    /// <summary>
    /// Adds or replaces; previous gets the replaced value or default.
    /// </summary>
    public PersistentMap<TKey, TValue> Set(TKey key, TValue value, out TValue previous) {
      _items.TryGetValue(key, out previous);
      return new PersistentMap<TKey, TValue>(_items.SetItem(key, value));
    }

    /// <summary>
    /// Returns null when the key is absent.
    /// </summary>
    public PersistentMap<TKey, TValue> TryRemove(TKey key, out TValue removed) {
      if (!_items.TryGetValue(key, out removed)) {
        return null;
      }
      return new PersistentMap<TKey, TValue>(_items.Remove(key));
    }

    public void Visit(Action<TKey, TValue> visitor) {
      foreach (var kvp in _items) {
        visitor(kvp.Key, kvp.Value);
      }
    }

    public void Visit<TArg>(Action<TKey, TValue, TArg> visitor, TArg arg) {
      foreach (var kvp in _items) {
        visitor(kvp.Key, kvp.Value, arg);
      }
    }

    public Enumerator GetEnumerator() => new Enumerator(_items.GetEnumerator());

    public struct Enumerator : IEnumerator<KeyValuePair<TKey, TValue>> {
      private ImmutableSortedDictionary<TKey, TValue>.Enumerator _inner;

      internal Enumerator(ImmutableSortedDictionary<TKey, TValue>.Enumerator inner) {
        _inner = inner;
      }

      public KeyValuePair<TKey, TValue> Current => _inner.Current;
      object System.Collections.IEnumerator.Current => Current;
      public bool MoveNext() => _inner.MoveNext();
      public void Reset() => _inner.Reset();
      public void Dispose() => _inner.Dispose();
    }
  }
}
