/*
 * Adds a key only when QHashCollection.Find returns null for it; otherwise the stored value is
 * left unchanged. Insert then gives a new entry, and the value is written into that entry's value
 * slot. QEnumDictionary does the same but hashes with EnumEqualityComparer instead of the key's
 * own GetHashCode.
 */
using System;

namespace Quantum.Collections {
  public unsafe partial struct QDictionary<K, V> {
    /// <summary>
    /// Adds the pair unless the key is already present; returns whether it was added.
    /// </summary>
    public bool TryAdd(K key, V value) {
      var hash = (UInt32)key.GetHashCode();
      if (QHashCollection.Find(_heap, &_map->_collection, key, hash) != null) {
        return false;
      }

      *(V*)GetValue(QHashCollection.Insert(_heap, &_map->_collection, key, hash)) = value;
      return true;
    }
  }

  public unsafe partial struct QEnumDictionary<K, V> {
    public bool TryAdd(K key, V value) {
      var hash = (UInt32)EnumEqualityComparer.GetHashCode(key);
      if (QHashCollection.Find(_heap, &_map->_collection, key, hash) != null) {
        return false;
      }

      *(V*)GetValue(QHashCollection.Insert(_heap, &_map->_collection, key, hash)) = value;
      return true;
    }
  }
}
