using System;
using Photon.Deterministic;

namespace Quantum.Collections {
  /// <summary>
  /// A hash map of unmanaged keys and values in native memory. Keys and values sit in insertion
  /// order; each bucket holds a chain of entry indexes. The key and value types are given on every
  /// call and must be the same ones the map was allocated with.
  /// </summary>
  public unsafe struct UnsafeHashMap {
    public Int32 Capacity;
    Int32        _count;
    Boolean      _expandable;
    Int32*       _buckets; // entry index + 1 of the chain head, 0 for an empty bucket
    Int32*       _next;    // entry index + 1 of the next entry in the chain, 0 at its end
    Byte*        _keys;
    Byte*        _values;

    /// <summary>
    /// An expandable map doubles its capacity when an add finds it full; any other map throws.
    /// </summary>
    public static UnsafeHashMap* Allocate<K, V>(Native.Allocator allocator, Int32 capacity, Boolean expandable) where K : unmanaged where V : unmanaged {
      var map = allocator.AllocAndClear<UnsafeHashMap>();
      map->_expandable = expandable;
      AllocateStorage<K, V>(allocator, map, Math.Max(capacity, 1));
      return map;
    }

    public static void Free(Native.Allocator allocator, UnsafeHashMap* map) {
      FreeStorage(allocator, map);
      allocator.Free(map);
    }

    public static void Clear(UnsafeHashMap* map) {
      Native.Utils.Clear(map->_buckets, sizeof(Int32) * map->Capacity);
      map->_count = 0;
    }

    /// <summary>
    /// Adds without looking for the key first, so the caller adds each key once.
    /// </summary>
    public static void AddUnchecked<K, V>(Native.Allocator allocator, UnsafeHashMap* map, K key, V value) where K : unmanaged, IEquatable<K> where V : unmanaged {
      if (map->_count == map->Capacity) {
        if (!map->_expandable) {
          throw new InvalidOperationException($"{nameof(UnsafeHashMap)} is full ({map->Capacity} entries).");
        }
        Grow<K, V>(allocator, map);
      }

      var index = map->_count++;
      ((K*)map->_keys)[index]   = key;
      ((V*)map->_values)[index] = value;
      Link<K>(map, index);
    }

    public static Boolean TryGetValue<K, V>(UnsafeHashMap* map, K key, out V value) where K : unmanaged, IEquatable<K> where V : unmanaged {
      for (var i = map->_buckets[Bucket(map, key)]; i != 0; i = map->_next[i - 1]) {
        if (((K*)map->_keys)[i - 1].Equals(key)) {
          value = ((V*)map->_values)[i - 1];
          return true;
        }
      }

      value = default;
      return false;
    }

    static UInt32 Bucket<K>(UnsafeHashMap* map, K key) where K : unmanaged {
      return (UInt32)key.GetHashCode() % (UInt32)map->Capacity;
    }

    static void Link<K>(UnsafeHashMap* map, Int32 index) where K : unmanaged {
      var bucket = Bucket(map, ((K*)map->_keys)[index]);
      map->_next[index]      = map->_buckets[bucket];
      map->_buckets[bucket]  = index + 1;
    }

    static void Grow<K, V>(Native.Allocator allocator, UnsafeHashMap* map) where K : unmanaged where V : unmanaged {
      var old = *map;
      AllocateStorage<K, V>(allocator, map, old.Capacity * 2);
      Native.Utils.Copy(map->_keys, old._keys, sizeof(K) * old._count);
      Native.Utils.Copy(map->_values, old._values, sizeof(V) * old._count);
      FreeStorage(allocator, &old);

      for (var i = 0; i < map->_count; ++i) {
        Link<K>(map, i);
      }
    }

    static void AllocateStorage<K, V>(Native.Allocator allocator, UnsafeHashMap* map, Int32 capacity) where K : unmanaged where V : unmanaged {
      map->Capacity = capacity;
      map->_buckets = (Int32*)allocator.AllocAndClear(sizeof(Int32) * capacity);
      map->_next    = (Int32*)allocator.AllocAndClear(sizeof(Int32) * capacity);
      map->_keys    = (Byte*)allocator.AllocAndClear(sizeof(K) * capacity);
      map->_values  = (Byte*)allocator.AllocAndClear(sizeof(V) * capacity);
    }

    static void FreeStorage(Native.Allocator allocator, UnsafeHashMap* map) {
      allocator.Free(map->_buckets);
      allocator.Free(map->_next);
      allocator.Free(map->_keys);
      allocator.Free(map->_values);
    }
  }
}
