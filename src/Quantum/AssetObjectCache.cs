/*
 * Caches asset objects under their guid and, when they have one, their path, each in a nested hash
 * table. Lookups in that table take no lock, while additions and removals take a lock. AddToCache
 * and RemoveFromCache keep the two tables in step: the guid table decides whether anything
 * happens, and the path table changes only after it, with asserts that it agrees. Each table keeps
 * its data in one State object that growth replaces whole, so a reader works on one snapshot and
 * retries once when a miss may stem from a concurrent change.
 */
namespace Quantum {
  using System;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;
  using System.Threading;
  using Quantum.Collections;

  class AssetObjectCache {
    readonly AssetDictionary<AssetGuid, AssetObject> _byGuidCache = new AssetDictionary<AssetGuid, AssetObject>();
    readonly AssetDictionary<String, AssetObject>    _byPathCache = new AssetDictionary<String, AssetObject>();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGet(AssetGuid guid, out AssetObject obj) {
      return _byGuidCache.TryGet(guid, out obj);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGet(String path, out AssetObject obj) {
      return _byPathCache.TryGet(path, out obj);
    }

    /// <summary>
    /// A guid already present makes the whole call a no-op, so the path table is not touched. A new
    /// guid whose path is already cached fails the assert.
    /// </summary>
    public void AddToCache(AssetObject asset) {
      if (_byGuidCache.TryAdd(asset.Guid, asset) == false) {
        return;
      }

      if (asset.HasPath == false) {
        return;
      }

      var result = _byPathCache.TryAdd(asset.Path, asset);
      Assert.Always(result, result);
    }

    /// <summary>
    /// Mirrors AddToCache: the guid entry goes first, and the path entry removed after it must be
    /// the very same object.
    /// </summary>
    public void RemoveFromCache(AssetGuid guid) {
      if (_byGuidCache.TryRemove(guid, out var obj) == false) {
        return;
      }

      Assert.Always(AssetObjectUtils.IsNotNull(obj), obj);

      if (obj.HasPath == false) {
        return;
      }

      var result = _byPathCache.TryRemove(obj.Path, out var obj_path);
      Assert.Always(result, result);
      Assert.Always(ReferenceEquals(obj, obj_path), obj, obj_path);
    }

    /// <summary>
    /// Separate chaining over prime-sized arrays. Slot 0 of Entries is never handed out, so 0 marks
    /// both an empty bucket and the end of a chain.
    /// </summary>
    class AssetDictionary<K, V> where K : IEquatable<K> where V : class {
      object _lock;
      object _state;

      public AssetDictionary() : this(32) {
      }

      public AssetDictionary(int capacity) {
        capacity = QCollectionsUtils.GetNextPrime(capacity);
        _lock  = new object();
        // Count starts at 1 to reserve slot 0 as that terminator.
        _state = new State() {
          Count    = 1,
          Capacity = capacity,
          Buckets  = new int[capacity],
          Entries  = new Entry[capacity]
        };
      }

      public Boolean TryGet(K key, out V value) {
        var state = (State)_state;

        // The hash is cast to uint before the modulo so a negative hash code still yields a valid
        // bucket. For example, -1 becomes 4294967295, which with capacity 7 lands in bucket 3.
        var hashCode = (uint)key.GetHashCode();
        var bucket   = (Int64)(hashCode % (UInt64)state.Capacity);
        var index    = state.Buckets[bucket];

        var retried = false;

        while (true) {
          while (index != 0) {
            if (state.Entries[index].Key.Equals(key)) {
              value = state.Entries[index].Value;
              return true;
            }

            // Otherwise increment the index (move to next entry in bucket)
            index = state.Entries[index].Next;
          }

          if (retried) {
            break;
          }

          // If we failed to lookup the dictionary,
          // re-read key state in order to see if we possibly did not lock long enough when
          // Removing item from the collection.
          retried = true;

          // A miss may come from walking onto an entry a remover was recycling, or from a state
          // that Expand replaced. The published state and this bucket's head are read again. The
          // miss stands only if the state is the same and the bucket is still empty (index is 0
          // here); otherwise the walk runs once more from the re-read head.
          object cached   = Volatile.Read(ref _state);
          var    modified = Volatile.Read(ref state.Buckets[bucket]);

          if (ReferenceEquals(cached, state) && index == modified) {
            break;
          }

          state = (State)cached;
          index = modified;
        }

        value = default;
        return false;
      }

      public Boolean TryAdd(K key, V value) {
        return Add(key, value, true);
      }

      /// <summary>
      /// attempt chooses between returning false and throwing on a duplicate key; TryAdd passes
      /// true.
      /// </summary>
      private Boolean Add(K key, V value, bool attempt) {
        lock (_lock) {
          var state = (State)_state;

          if (TryExists(state, key)) {
            if (attempt) {
              return false;
            }

            throw new ArgumentException("Key already exists");
          }

          Int32 index;

          if (state.FreeCount > 0) {
            // Get current free index
            index = state.FreeHead;
            // Replace free head with next item
            state.FreeHead = state.Entries[index].Next;
            // Decrease number of free entries
            state.FreeCount--;
          }
          else {
            // Check if resize is necessary
            if (state.Count == state.Capacity) {
              // Reached only when the free list is empty, so the new State starting with FreeHead
              // and FreeCount at zero loses nothing. state is reloaded because the old object is
              // no longer published.
              Expand(state);

              state = (State)_state;
            }

            index = state.Count++;
          }

          var hashCode = (uint)key.GetHashCode();
          var bucket   = (Int64)(hashCode % (UInt64)state.Capacity);

          state.Entries[index].Hash  = hashCode;
          state.Entries[index].Next  = state.Buckets[bucket];
          state.Entries[index].Key   = key;
          state.Entries[index].Value = value;

          // Ensure item is completely written in memory before adding to the linked list
          Interlocked.MemoryBarrier();

          // Publishing the new head last, after the barrier, lets a lock-free TryGet see either
          // the old chain or a fully written entry at its front.
          Interlocked.Exchange(ref state.Buckets[bucket], index);
        }

        return true;
      }

      public Boolean TryRemove(K key, out V value) {
        lock (_lock) {
          var state = (State)_state;

          var hashCode = (uint)key.GetHashCode();
          var bucket   = (Int64)(hashCode % (UInt64)state.Capacity);
          var index    = state.Buckets[bucket];
          var last     = 0;

          while (index != 0) {
            if (state.Entries[index].Key.Equals(key)) {
              if (last == 0) {
                state.Buckets[bucket] = state.Entries[index].Next;
              } else {
                state.Entries[last].Next = state.Entries[index].Next;
              }

              // Capture the value first, then reset the entry so that a concurrent reader
              // fails the `Key.Equals(key)` comparison on it.
              value = state.Entries[index].Value;

              // The freed slot becomes the head of the free list, threaded through Next like a
              // bucket chain; Add reuses it before growing Count.
              var freeEntry = (Entry)default;
              freeEntry.Next = state.FreeHead;

              state.Entries[index] = freeEntry;

              state.FreeCount++;
              state.FreeHead = index;

              return true;
            }

            last  = index;
            index = state.Entries[index].Next;
          }
        }

        value = default;
        return false;
      }

      Boolean TryExists(State state, K key) {
        var hashCode = (uint)key.GetHashCode();
        var bucket   = (Int64)(hashCode % (UInt64)state.Capacity);
        var index    = Volatile.Read(ref state.Buckets[bucket]);

        while (index != 0) {
          if (state.Entries[index].Key.Equals(key)) {
            return true;
          }

          index = state.Entries[index].Next;
        }

        return false;
      }

      void Expand(State state) {
        var capacity = QCollectionsUtils.GetNextPrime(state.Capacity);

        var buckets = new int[capacity];
        var entries = new Entry[capacity];

        Array.Copy(state.Entries, 0, entries, 0, state.Capacity);

        // Chains are rebuilt from the stored Hash instead of calling GetHashCode again. Every
        // index from 1 to Count-1 is live, since expansion happens only with an empty free list.
        for (Int32 i = 1; i < state.Count; i++) {
          var bucket = (Int64)(entries[i].Hash % (UInt64)capacity);
          entries[i].Next = buckets[bucket];
          buckets[bucket] = i;
        }

        // make sure current state is visible to all threads
        Interlocked.MemoryBarrier();

        // The arrays are fully built before the swap, so readers still holding the old State keep
        // a consistent, if stale, view.
        Interlocked.Exchange(ref _state,
          new State() { Buckets = buckets, Entries = entries, Capacity = capacity, Count = state.Count });
      }

      public IEnumerable<K> Keys {
        get {
          // The lock is taken when enumeration starts and held until it ends or the enumerator is
          // disposed, so writers block while a caller iterates. The order follows buckets, not
          // insertion.
          lock (_lock) {
            var state = (State)_state;

            for (var it = 0; it < state.Buckets.Length; it++) {
              for (var index = state.Buckets[it]; index != 0; index = state.Entries[index].Next) {
                yield return state.Entries[index].Key;
              }
            }
          }
        }
      }

      public IEnumerable<V> Values {
        get {
          lock (_lock) {
            var state = (State)_state;

            for (var it = 0; it < state.Buckets.Length; it++) {
              for (var index = state.Buckets[it]; index != 0; index = state.Entries[index].Next) {
                yield return state.Entries[index].Value;
              }
            }
          }
        }
      }

      class State {
        public int FreeHead;
        public int FreeCount;
        public int Count;
        public int Capacity;
        public int[] Buckets;
        public Entry[] Entries;
      }

      struct Entry {
        public K      Key;
        public V      Value;
        public UInt32 Hash;
        /// <summary>
        /// Index of the next entry in the same bucket chain or free list, 0 at its end.
        /// </summary>
        public Int32  Next;
      }
    }
  }
}
