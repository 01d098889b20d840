/*
 * Builds collections that live inside a frame heap. QBuffer is a strided byte array.
 * QHashCollection is a chained hash table whose entries sit in a QBuffer, each a fixed Entry
 * header with the key stored KeyOffset bytes after it. QDictionary, QEnumDictionary and QHashSet
 * pair a FrameHeap with a raw pointer to that internal state. Heap locations travel as Ptr values
 * and become addresses through heap.Void. Removed entries go onto a free list threaded through
 * Entry.Next and are reused before untouched slots, so the live count is UsedCount minus
 * FreeCount.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum.Allocator;

namespace Quantum.Collections {
  /// <summary>
  /// Explicit layout fixes the fields at offsets 0, 4 and 8, so SIZE = 12 holds only if Ptr takes
  /// the last four bytes.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct QBuffer {

    public const Int32 SIZE = 12;

    /// <summary>
    /// Length counts elements, not bytes; the block's byte size is Length * Stride.
    /// </summary>
    [FieldOffset(0)] public Int32 Length;
    [FieldOffset(4)] public Int32 Stride;
    [FieldOffset(8)] public Ptr Ptr;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static private unsafe void SerializeMeta(QBuffer* buffer, Int32 stride, FrameSerializer serializer) {
      serializer.Stream.Serialize(ref buffer->Length);
      if (serializer.Stream.Reading) {
        buffer->Stride = stride;
      }
    }

    /// <summary>
    /// Mixes all three fields with the 17/31 multiply-add scheme, and unchecked lets the products
    /// wrap. Two buffers with equal Length and Stride but different Ptr normally hash differently.
    /// </summary>
    public override readonly Int32 GetHashCode() {
      unchecked {
        var hashCode = 17;
        hashCode = hashCode * 31 + Length.GetHashCode();
        hashCode = hashCode * 31 + Stride.GetHashCode();
        hashCode = hashCode * 31 + Ptr.GetHashCode();
        return hashCode;
      }
    }

    /// <summary>
    /// Allocates Length * Stride zeroed bytes, for example 17 * 16 = 272, then records both
    /// numbers. Any Ptr already in the buffer is overwritten without being freed here.
    /// </summary>
    public static unsafe void Init<THeap>(THeap heap, QBuffer* buffer, Int32 length, Int32 stride)
      where THeap: IFrameHeap {
      buffer->Ptr = heap.AllocateAndClearPtr(length * stride);
      buffer->Length = length;
      buffer->Stride = stride;
    }

    /// <summary>
    /// Byte offsets on both sides are computed with source.Stride, and the destination's stride is
    /// never read, so both buffers must share one stride. Example: stride 8, sourceIndex 2 and
    /// count 3 copy 24 bytes starting at byte 16. No index is checked against Length.
    /// </summary>
    public static unsafe void Copy<THeap>(THeap heap, QBuffer source, Int32 sourceIndex, QBuffer destination, Int32 destinationIndex, Int32 count)
      where THeap : IFrameHeap {
      var srcArray = (Byte*)heap.Void(source.Ptr);
      var dstArray = (Byte*)heap.Void(destination.Ptr);
      Native.Utils.Copy(dstArray + destinationIndex * source.Stride, srcArray + sourceIndex * source.Stride, count * source.Stride);
    }

    /// <summary>
    /// Works inside one buffer, converting both element indices to byte offsets with its stride.
    /// The source and target ranges may overlap, and Native.Utils.Move is called rather than Copy.
    /// </summary>
    public static unsafe void Move<THeap>(THeap heap, QBuffer source, Int32 fromIndex, Int32 toIndex, Int32 count)
      where THeap : IFrameHeap {
      var srcArray = (Byte*)heap.Void(source.Ptr);
      Native.Utils.Move(srcArray + toIndex * source.Stride, srcArray + fromIndex * source.Stride, count * source.Stride);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void* Element(void* bufferPtr, Int32 index, Int32 stride) {
      return (Byte*)bufferPtr + index * stride;
    }
  }

  public static class QCollectionsUtils {

    /// <summary>
    /// Tests membership in the fixed table, not primality: 11 is prime but returns false, and 1543
    /// returns true.
    /// </summary>
    public static Boolean IsPrimeFromList(UInt32 value) {
      for (var i = 0; i < _primeTableUInt.Length; i++)
        if (_primeTableUInt[i] == value)
          return true;

      return false;
    }

    public static Boolean IsPrimeFromList(Int32 value) {
      for (var i = 0; i < _primeTableInt.Length; i++)
        if (_primeTableInt[i] == value)
          return true;

      return false;
    }

    /// <summary>
    /// Returns the first table entry strictly greater than value, so 17 gives 29 and 20 gives 29.
    /// Any value at or above the last entry throws. The scan relies on the table being in ascending
    /// order.
    /// </summary>
    public static Int32 GetNextPrime(Int32 value) {
      for (var i = 0; i < _primeTableInt.Length; i++) {
        if (_primeTableInt[i] > value) {
          return _primeTableInt[i];
        }
      }

      throw new InvalidOperationException($"HashCollection can't get larger than {_primeTableInt[_primeTableInt.Length - 1]}");
    }

    public static UInt32 GetNextPrime(UInt32 value) {
      for (var i = 0; i < _primeTableUInt.Length; i++) {
        if (_primeTableUInt[i] > value) {
          return _primeTableUInt[i];
        }
      }

      throw new InvalidOperationException($"HashCollection can't get larger than {_primeTableUInt[_primeTableUInt.Length - 1]}");
    }

    /// <summary>
    /// Like GetNextPrime but accepts an exact match, so 17 gives 17 and 18 gives 29.
    /// </summary>
    public static Int32 GetNextPrimeGreaterThanOrEqual(Int32 value) {
      for (var i = 0; i < _primeTableInt.Length; i++) {
        if (_primeTableInt[i] >= value) {
          return _primeTableInt[i];
        }
      }

      throw new InvalidOperationException($"HashCollection can't get larger than {_primeTableInt[_primeTableInt.Length - 1]}");
    }

    public static UInt32 GetNextPrimeGreaterThanOrEqual(UInt32 value) {
      for (var i = 0; i < _primeTableUInt.Length; i++) {
        if (_primeTableUInt[i] >= value) {
          return _primeTableUInt[i];
        }
      }

      throw new InvalidOperationException($"HashCollection can't get larger than {_primeTableUInt[_primeTableUInt.Length - 1]}");
    }

    /// TYPE REGISTRY
    internal static void RegisterTypes(TypeRegistry typeRegistry) {
      // Each registered size must match the struct's explicit layout, as its SIZE constant does.
      typeRegistry.Register(typeof(PhysicsSceneSettings), PhysicsSceneSettings.SIZE);
      typeRegistry.Register(typeof(QListInternal), QListInternal.SIZE);
      typeRegistry.Register(typeof(QBuffer), QBuffer.SIZE);
      typeRegistry.Register(typeof(QDictionaryInternal), QDictionaryInternal.SIZE);
      typeRegistry.Register(typeof(QHashCollection), QHashCollection.SIZE);
      typeRegistry.Register(typeof(QHashCollection.Entry), QHashCollection.Entry.SIZE);
      // The enum has no declared base type, so its underlying type is Int32 and its size is 4, the
      // literal registered here.
      typeRegistry.Register(typeof(QHashCollection.EntryState), 4);
    }

    /// PRINTING 
    public static unsafe void PrintSimple<T>(void* ptr, FramePrinter printer) where T : unmanaged {
      // Reinterprets ptr as a T, copies the value and prints its ToString(). ptr must point at a
      // valid T.
      var typedPtr = (T*)ptr;
      var value = *typedPtr;
      var valueString = value.ToString();
      printer.AddLine(valueString);
    }

    /// PRIME TABLE
    private static readonly Int32[] _primeTableInt = { 
      3, 7, 17, 29, 53, 97, 193, 389, 769, 1543, 3079, 6151, 
      12289, 24593, 49157, 98317, 196613, 393241, 786433, 1572869, 3145739, 
      6291469, 12582917, 25165843, 50331653, 100663319, 201326611, 402653189, 805306457, 1610612741};

    /// <summary>
    /// Mirrors the Int32 table value for value, so both overload families answer alike. Each entry
    /// is roughly double the one before it, and the largest still fits in Int32.
    /// </summary>
    private static readonly UInt32[] _primeTableUInt = { 
      3, 7, 17, 29, 53, 97, 193, 389, 769, 1543, 3079, 6151, 
      12289, 24593, 49157, 98317, 196613, 393241, 786433, 1572869, 3145739,
      6291469, 12582917, 25165843, 50331653, 100663319, 201326611, 402653189, 805306457, 1610612741};
  }

  [StructLayout(LayoutKind.Explicit)]
  unsafe partial struct QDictionaryInternal {
    /// <summary>
    /// 4 bytes of _valueOffset followed by the 32-byte QHashCollection at offset 4 give 36.
    /// </summary>
    public const Int32 SIZE = 36;

    /// <summary>
    /// Byte distance from the start of an entry to its value. It plays the same role for values
    /// that KeyOffset plays for keys, and both GetValue and the iterator add it to an entry
    /// address.
    /// </summary>
    [FieldOffset(0)] public Int32 _valueOffset;
    [FieldOffset(4)] public QHashCollection _collection;

    /// <summary>
    /// One alignment is chosen for the whole entry: the largest of 4 and the array alignments of
    /// key and value. The key stride, the value stride and the Entry header are each rounded up to
    /// it. Example: if the helper reports 8 for an 8-byte key, the 12-byte header grows to 16 and a
    /// 4-byte value to 8.
    /// </summary>
    public static unsafe void CalculateStrides(out Int32 entryStride, ref Int32 keyStride, ref Int32 valStride) {
      entryStride = sizeof(QHashCollection.Entry);
      var entryAlign = Math.Max(4, Math.Max(Native.GetAlignmentForArrayElement(keyStride), Native.GetAlignmentForArrayElement(valStride)));
      keyStride = Native.RoundUpToAlignment(keyStride, entryAlign);
      valStride = Native.RoundUpToAlignment(valStride, entryAlign);
      entryStride = Native.RoundUpToAlignment(sizeof(QHashCollection.Entry), entryAlign);
    }
  }

  /// <summary>
  /// A typed handle that holds nothing but a Ptr. K and V only add type safety, and equality
  /// compares Ptr alone, so two handles are equal exactly when they name the same heap location.
  /// </summary>
  public readonly struct QDictionaryPtr<K, V> : IEquatable<QDictionaryPtr<K, V>>
    where K : unmanaged
    where V : unmanaged {
    public readonly Ptr Ptr;

    public QDictionaryPtr(Ptr ptr) {
      Ptr            = ptr;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override bool Equals(object obj) => obj is QDictionaryPtr<K, V> && Equals((QDictionaryPtr<K, V>) obj);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(QDictionaryPtr<K, V> other) => Ptr == other.Ptr;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator ==(QDictionaryPtr<K, V> a, QDictionaryPtr<K, V> b) => a.Ptr == b.Ptr;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator !=(QDictionaryPtr<K, V> a, QDictionaryPtr<K, V> b) => a.Ptr != b.Ptr;
  }

  /// <summary>
  /// The constructor leaves _index at -1 and _current null, and Current throws
  /// IndexOutOfRangeException in that state.
  /// </summary>
  public unsafe struct QDictionaryIterator<K, V>
    where K : unmanaged
    where V : unmanaged {

    private Int32  _index;
    private FrameHeap _heap;
    private QDictionaryInternal* _map;
    private Byte*  _current;

    internal QDictionaryIterator(FrameHeap heap, QDictionaryInternal* map) {
      _index = -1;
      _heap = heap;
      _map = map;
      _current = null;
    }

    public readonly KeyValuePair<K, V> Current {
      get {
        if (_current != null) {
          return new KeyValuePair<K, V>(*KeyPtrUnsafe, *ValuePtrUnsafe);
        } else {
          throw new IndexOutOfRangeException();
        }
      }
    }

    /// <summary>
    /// Adds the collection's KeyOffset to the current entry address. Unlike Current, it does not
    /// check _current for null.
    /// </summary>
    public readonly K* KeyPtrUnsafe {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (K*)(_current + _map->_collection.KeyOffset);
    }

    public readonly V* ValuePtrUnsafe {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (V*)(_current + _map->_valueOffset);
    }
  }

  public static class QDictionary {
    /// <summary>
    /// QDictionaryPtr is readonly, so its field cannot be passed by address. The Ptr is copied to a
    /// local so the callee can rewrite it, for instance while reading, and then wrapped back into
    /// *ptr.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void Serialize<K,V>(QDictionaryPtr<K, V>* ptr, FrameSerializer serializer, FrameSerializer.Delegate keySerializer, FrameSerializer.Delegate valSerializer)
    where K : unmanaged
    where V : unmanaged {
      var vptr = ptr->Ptr;
      QDictionaryInternal.Serialize(&vptr, serializer, sizeof(K), sizeof(V), keySerializer, valSerializer);
      *ptr = new QDictionaryPtr<K, V>(vptr);
    }
  }

  public unsafe partial struct QDictionary<K, V>
    where K : unmanaged, IEquatable<K>
    where V : unmanaged {

    /// <summary>
    /// Copies of this struct share the same map. Changes through one copy are visible through every
    /// other.
    /// </summary>
    private FrameHeap _heap;
    private QDictionaryInternal* _map;

    internal QDictionary(FrameHeap heap, QDictionaryInternal* map) {
      _heap = heap;
      _map = map;
    }

    public readonly Int32 Capacity => _map->_collection.Entries.Length;
    /// <summary>
    /// UsedCount counts slots ever taken from the entries buffer, and FreeCount counts removed ones
    /// waiting for reuse. Example: 5 adds then 2 removals give 5 - 2 = 3; the next add reuses a
    /// free slot, giving 5 - 1 = 4.
    /// </summary>
    public readonly Int32 Count => _map->_collection.UsedCount - _map->_collection.FreeCount;

    /// <summary>
    /// Releases the map, then clears only this copy's fields. Other copies still hold the old
    /// pointer.
    /// </summary>
    public void Free() {
      QDictionaryInternal.Free(_heap, _map);
      _heap = null;
      _map = null;
    }

    /// <summary>
    /// Throws when TryAdd returns false, which happens when the key is already present.
    /// </summary>
    public void Add(K key, V value) {
      if (!TryAdd(key, value)) {
        throw new ArgumentException("Key already added.");
      }
    }

    public QDictionaryIterator<K, V> GetEnumerator() {
      return new QDictionaryIterator<K, V>(_heap, _map);
    }

    /// <summary>
    /// Passes the byte sizes of K and V so the internal layout can compute strides and the value
    /// offset.
    /// </summary>
    public static QDictionary<K, V> Allocate<THeap>(THeap heap, Int32 capacity)
      where THeap : FrameHeap
    {
      return new QDictionary<K, V>(heap, QDictionaryInternal.Allocate(heap, capacity, sizeof(K), sizeof(V)));
    }

    /// <summary>
    /// Turns the stored Ptr into an address on the given heap without validating it.
    /// </summary>
    public static QDictionary<K, V> Resolve<THeap>(THeap heap, QDictionaryPtr<K,V> ptr)
      where THeap : FrameHeap {
      return new QDictionary<K, V>(heap, (QDictionaryInternal*)heap.Void(ptr.Ptr));
    }
    public static void Print(Ptr ptr, FramePrinter printer) {
      var typedPtr = new QDictionaryPtr<K, V>(ptr);
      QDictionary<K, V>.PrintQDictionaryPtr(typedPtr, printer);
    }
    public static void PrintQDictionaryPtr(QDictionaryPtr<K, V> ptr, FramePrinter printer) {
      QDictionaryInternal.Print(ptr.Ptr, printer, typeof(K), typeof(V));
    }

    public static void Serialize(Ptr* ptr, FrameSerializer serializer, FrameSerializer.Delegate keySerializer, FrameSerializer.Delegate valSerializer) {
      QDictionaryInternal.Serialize(ptr, serializer, sizeof(K), sizeof(V), keySerializer, valSerializer);
    }

    /// <summary>
    /// Adds _valueOffset to the entry address, which reaches the value slot placed after the header
    /// and key.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void* GetValue(QHashCollection.Entry* entry) {
      return (Byte*)entry + _map->_valueOffset;
    }

    /// <summary>
    /// A wrapper with a null heap or map, such as a default or freed one, converts to the default
    /// handle. Otherwise the map address is turned back into a Ptr.
    /// </summary>
    public static implicit operator QDictionaryPtr<K,V>(QDictionary<K, V> dict) {
      if (dict._heap == null || dict._map == null) {
        return default;
      }

      var ptr = dict._heap.Void(dict._map);
      return new QDictionaryPtr<K, V>(ptr);
    }
  }

  public unsafe partial struct QEnumDictionary<K,V>
    where K : unmanaged, Enum
    where V : unmanaged {

    /// <summary>
    /// Same layout and behaviour as QDictionary, but K is restricted to enum types instead of
    /// IEquatable.
    /// </summary>
    private FrameHeap _heap;
    private QDictionaryInternal* _map;

    internal QEnumDictionary(FrameHeap heap, QDictionaryInternal* map) {
      _heap = heap;
      _map = map;
    }

    public readonly Int32 Capacity => _map->_collection.Entries.Length;
    public readonly Int32 Count => _map->_collection.UsedCount - _map->_collection.FreeCount;

    public void Free() {
      QDictionaryInternal.Free(_heap, _map);
      _heap = null;
      _map = null;
    }

    public void Add(K key, V value) {
      if (!TryAdd(key, value)) {
        throw new ArgumentException("Key already added.");
      }
    }

    public QDictionaryIterator<K, V> GetEnumerator() {
      return new QDictionaryIterator<K, V>(_heap, _map);
    }

    public static QEnumDictionary<K, V> Allocate<THeap>(THeap heap, Int32 capacity)
      where THeap : FrameHeap {
      return new QEnumDictionary<K, V>(heap, QDictionaryInternal.Allocate(heap, capacity, sizeof(K), sizeof(V)));
    }

    public static QEnumDictionary<K, V> Resolve<THeap>(THeap heap, QDictionaryPtr<K, V> ptr)
      where THeap : FrameHeap
    {
      return new QEnumDictionary<K, V>(heap, (QDictionaryInternal*)heap.Void(ptr.Ptr));
    }

    public static void Print(Ptr ptr, FramePrinter printer) {
      var typedPtr = new QDictionaryPtr<K, V>(ptr);
      QEnumDictionary<K, V>.PrintQDictionaryPtr(typedPtr, printer);
    }
    public static void PrintQDictionaryPtr(QDictionaryPtr<K, V> ptr, FramePrinter printer) {
      QDictionaryInternal.Print(ptr.Ptr, printer, typeof(K), typeof(V));
    }

    public static void Serialize(Ptr* ptr, FrameSerializer serializer, FrameSerializer.Delegate keySerializer, FrameSerializer.Delegate valSerializer) {
      QDictionaryInternal.Serialize(ptr, serializer, sizeof(K), sizeof(V), keySerializer, valSerializer);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void* GetValue(QHashCollection.Entry* entry) {
      return (Byte*)entry + _map->_valueOffset;
    }

    /// <summary>
    /// Mirrors QDictionary's conversion: a wrapper missing its heap or map becomes the default
    /// handle.
    /// </summary>
    public static implicit operator QDictionaryPtr<K, V>(QEnumDictionary<K,V> dict) {
      if (dict._heap == null || dict._map == null) {
        return default;
      }

      var ptr = dict._heap.Void(dict._map);
      return new QDictionaryPtr<K, V>(ptr);
    }
  }

  [StructLayout(LayoutKind.Explicit)]
  internal unsafe partial struct QHashCollection {

    /// <summary>
    /// None is the zero value that freshly cleared slots start with, Used marks a live entry, and
    /// Free marks one on the free list. Print shows only Used entries.
    /// </summary>
    public enum EntryState {
      None = 0,
      Free = 1,
      Used = 2
    }

    /// <summary>
    /// Five 4-byte header fields take 20 bytes, and the 12-byte Entries buffer at offset 20 brings
    /// the total to 32.
    /// </summary>
    public const Int32 SIZE = 32;

    /// <summary>
    /// Next links an entry either into its bucket chain or into the free list, never both. Hash
    /// caches the key's hash so lookups can skip Equals on a mismatch.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Entry {
      public const Int32 SIZE = 12;
      public const Int32 ALIGNMENT = 4;
      [FieldOffset(0)] public Ptr Next;
      [FieldOffset(4)] public UInt32 Hash;
      [FieldOffset(8)] public EntryState State;
    }

    /// <summary>
    /// Heap array of Ptr chain heads, indexed by hash % Entries.Length.
    /// </summary>
    [FieldOffset(0)] public Ptr Buckets;
    /// <summary>
    /// Head of the chain of removed entries; an Offset of 0 means the list is empty.
    /// </summary>
    [FieldOffset(4)] public Ptr FreeHead;
    [FieldOffset(8)] public Int32 UsedCount;
    [FieldOffset(12)] public Int32 FreeCount;
    [FieldOffset(16)] public Int32 KeyOffset;
    [FieldOffset(20)] public QBuffer Entries;

    private static Ptr* GetBuckets<THeap>(THeap heap, QHashCollection* collection) where THeap : IFrameHeap =>
      (Ptr*)heap.Void(collection->Buckets);

    private static Entry* GetFreeHead<THeap>(THeap heap, QHashCollection* collection) where THeap: IFrameHeap {
      var offset = collection->FreeHead.Offset;
      return offset == 0 ? null : (Entry*)heap.Void(collection->FreeHead);
    }

    /// <summary>
    /// The same alignment rule as the dictionary's, for a set that stores only a key after the
    /// header.
    /// </summary>
    private static void CalculateStrides(ref int keyStride, out int entryStride) {
      entryStride = sizeof(Entry);
      var entryAlign = Math.Max(4, Native.GetAlignmentForArrayElement(keyStride));
      keyStride = Native.RoundUpToAlignment(keyStride, entryAlign);
      entryStride = Native.RoundUpToAlignment(entryStride, entryAlign);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Entry* GetEntry<THeap>(THeap heap, QHashCollection* collection, int index) where THeap : IFrameHeap {
      var entriesPtr = (Byte*)heap.Void(collection->Entries.Ptr);
      return (Entry*)QBuffer.Element(entriesPtr, index, collection->Entries.Stride);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static T GetKey<T>(QHashCollection* collection, Entry* entry) where T : unmanaged {
      return *(T*)((Byte*)entry + collection->KeyOffset);
    }

    /// <summary>
    /// Picks bucket hash % capacity, then walks the chain comparing the cached hash before calling
    /// Equals. Example: capacity 17 and hash 40 give bucket 6. Returns null when the chain ends
    /// without a match.
    /// </summary>
    public static Entry* Find<T, THeap>(THeap heap, QHashCollection* collection, T value, UInt32 valueHash) where T : unmanaged, IEquatable<T> where THeap : IFrameHeap {
      var bucketIndex = GetBuckets(heap, collection) + valueHash % collection->Entries.Length;
      var entryPtr = *bucketIndex;

      while (entryPtr.Offset != 0) {
        var entry = (Entry*)heap.Void(entryPtr);
        if (entry->Hash == valueHash) {
          var v = *(T*)((Byte*)entry + collection->KeyOffset);
          if (value.Equals(v)) {
            return entry;
          }
        }

        entryPtr = entry->Next;
      }

      return null;
    }

    /// <summary>
    /// Generic constraints do not take part in overload resolution. The defaulted Tag parameter
    /// gives this enum overload a different signature from the IEquatable one.
    /// </summary>
    public static Entry* Find<T,THeap>(THeap heap, QHashCollection* collection, T value, UInt32 valueHash, EnumEqualityComparer.Tag _ = default)
      where T : unmanaged, Enum
      where THeap : IFrameHeap
    {
      var bucketIndex = GetBuckets(heap, collection) + valueHash % collection->Entries.Length;
      var entryPtr = *bucketIndex;

      while (entryPtr.Offset != 0) {
        var entry = (Entry*)heap.Void(entryPtr);
        if (entry->Hash == valueHash) {
          var v = *(T*)((Byte*)entry + collection->KeyOffset);
          if (EnumEqualityComparer.Equals(value, v)) {
            return entry;
          }
        }

        entryPtr = entry->Next;
      }

      return null;
    }

    /// <summary>
    /// Inserts only after Find misses, so a duplicate key returns false and leaves the table
    /// unchanged.
    /// </summary>
    public static bool Add<T, THeap>(THeap heap, QHashCollection* collection, T key, UInt32 keyHash) where T : unmanaged, IEquatable<T> where THeap : IFrameHeap {
      var entry = Find(heap, collection, key, keyHash);
      if (entry == null) {
        Insert(heap, collection, key, keyHash);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Does not check for duplicates; callers that need uniqueness run Find first. A free-list slot
    /// is reused first. Otherwise the next untouched slot at UsedCount is taken, expanding when
    /// every slot is in use.
    /// </summary>
    public static Entry* Insert<T, THeap>(THeap heap, QHashCollection* collection, T key, UInt32 keyHash) where T : unmanaged where THeap : IFrameHeap {
      Entry* entry;

      if (GetFreeHead(heap, collection) != null) {
        entry = GetFreeHead(heap, collection);
        collection->FreeHead = entry->Next;
        collection->FreeCount--;
      } else {
        if (collection->UsedCount == collection->Entries.Length) {
          Expand(heap, collection);
        }

        var entriesPtr = (Byte*)heap.Void(collection->Entries.Ptr);
        entry = (Entry*)QBuffer.Element(entriesPtr, collection->UsedCount, collection->Entries.Stride);
        collection->UsedCount++;
      }

      // The bucket is computed after any Expand, so it uses the current capacity.
      var bucket = keyHash % (uint)collection->Entries.Length;

      entry->Hash = keyHash;
      // The new entry is pushed onto the front of its bucket chain.
      entry->Next = GetBuckets(heap, collection)[bucket];
      entry->State = EntryState.Used;
      *(T*) ((Byte*)entry + collection->KeyOffset) = key;
      // Converts the entry address back into a Ptr so the bucket head stores a heap-relative
      // location.
      GetBuckets(heap, collection)[bucket] = heap.Void(entry);

      return entry;
    }

    /// <summary>
    /// Unlinks the match from its chain and pushes it onto the free list marked Free. The key bytes
    /// stay in place and UsedCount does not change; only FreeCount rises.
    /// </summary>
    public static bool Remove<T, THeap>(THeap heap, QHashCollection* collection, T value, UInt32 valueHash) where T : unmanaged, IEquatable<T> where THeap : IFrameHeap {
      var bucketIndex = valueHash % collection->Entries.Length;
      var bucketPtr = GetBuckets(heap, collection)[bucketIndex];
      var entryPtr = bucketPtr;
      Entry* prevEntry = null;

      while (entryPtr.Offset != 0) {
        var entry = (Entry*)heap.Void(entryPtr);
        if (entry->Hash == valueHash) {
          var v = *(T*) ((Byte*)entry + collection->KeyOffset);
          if (value.Equals(v)) {
            // A null prevEntry means the match is the bucket head, so the bucket slot itself must
            // be updated.
            if (prevEntry == null) {
              GetBuckets(heap, collection)[bucketIndex] = entry->Next;
            } else {
              prevEntry->Next = entry->Next;
            }

            entry->Next      = collection->FreeHead;
            entry->State     = EntryState.Free;
            collection->FreeHead = entryPtr;
            collection->FreeCount++;

            return true;
          }
        }

        prevEntry = entry;
        entryPtr = entry->Next;
      }

      return false;
    }

    public static bool Remove<T, THeap>(THeap heap, QHashCollection* collection, T value, UInt32 valueHash, EnumEqualityComparer.Tag _ = default)
      where T : unmanaged, Enum
      where THeap : IFrameHeap
    {
      var bucketIndex = valueHash % collection->Entries.Length;
      var bucketPtr   = GetBuckets(heap, collection)[bucketIndex];
      var entryPtr    = bucketPtr;
      Entry* prevEntry = null;

      while (entryPtr.Offset != 0) {
        var entry = (Entry*)heap.Void(entryPtr);
        if (entry->Hash == valueHash) {
          var key = *(T*)((Byte*)entry + collection->KeyOffset);
          if (EnumEqualityComparer.Equals(value, key)) {
            if (prevEntry == null) {
              GetBuckets(heap, collection)[bucketIndex] = entry->Next;
            } else {
              prevEntry->Next = entry->Next;
            }

            entry->Next          = collection->FreeHead;
            entry->State         = EntryState.Free;
            collection->FreeHead = entryPtr;
            collection->FreeCount++;

            return true;
          }
        }

        prevEntry = entry;
        entryPtr = entry->Next;
      }

      return false;
    }

    public static void Serialize<T>(Ptr* ptr, FrameSerializer serializer, FrameSerializer.Delegate keySerializer) where T : unmanaged {
      // The collection is resolved as a SIZE-byte block and its contents serialized only when
      // PointerSerialize returns true.
      if (serializer.PointerSerialize(ptr, out var ptrKey)) {
        var collection = (QHashCollection*)serializer.PointerResolve(ptrKey, SIZE);
        Serialize<T>(collection, serializer, keySerializer);
      }
    }

    public static QHashCollection* Allocate<T, THeap>(THeap heap, Int32 capacity) where T : unmanaged where THeap : IFrameHeap {
      // The 32-byte header is allocated zeroed before the overload sets it up, so FreeHead starts
      // with offset 0 and counts start at 0.
      var collection = (QHashCollection*)heap.AllocateAndClear(SIZE);
      Allocate<T, THeap>(heap, collection, capacity);
      return collection;
    }

    /// <summary>
    /// Walks slots 0 through UsedCount - 1, skips any that are not Used, and numbers live values
    /// consecutively. Slots Used, Free, Used print as [0 Value] and [1 Value]. A set stores only
    /// the key, so the value is read at KeyOffset.
    /// </summary>
    public static void Print(Ptr ptr, FramePrinter printer, Type valueType) {
      if (ptr == Ptr.Null) {
        printer.LineWrite("NULL");
        return;
      }

      printer.ScopeBegin();
      var resolvedCollection = printer.Frame.ResolveHashSet(ptr);
      // Complex pointer types get no reflected printer and are printed through AddPointer instead.
      var reflectStruct = printer.IsComplexPointerType(valueType) ? null : printer.GetReflectStruct(valueType).Printer;
      int valueOffset = resolvedCollection->KeyOffset;
      int used = 0;
      for (int i = 0; i < resolvedCollection->UsedCount; i++)
      {
        Entry* entry = GetEntry(printer.Frame.Heap, resolvedCollection, i);
        if (entry->State == EntryState.Used)
        {
          void* value = (byte*)entry + valueOffset;
          if (reflectStruct == null) {
            printer.AddPointer($"[{used} Value]", value, valueType);
          } else {
            reflectStruct($"[{used} Value]", value, printer);
          }
          ++used;
        }
      }
      printer.ScopeEnd();
    }
  }

  /// <summary>
  /// Set wrapper over QHashCollection. Copies share the same table.
  /// </summary>
  public unsafe struct QHashSet<T> where T : unmanaged, IEquatable<T> {
    QHashCollection* _hashCollection;
    FrameHeap        _heap;

    public readonly Int32 Count    => _hashCollection->UsedCount - _hashCollection->FreeCount;
    public readonly Int32 Capacity => _hashCollection->Entries.Length;

    /// <summary>
    /// A wrapper missing its heap or collection converts to the default handle.
    /// </summary>
    public static implicit operator QHashSetPtr<T>(QHashSet<T> hashSet) => hashSet._heap != null && hashSet._hashCollection != null ? new QHashSetPtr<T>(hashSet._heap.Void(hashSet._hashCollection)) : default;

    internal QHashSet(FrameHeap heap, QHashCollection* hashCollection) {
      _hashCollection = hashCollection;
      _heap = heap;
    }

    /// <summary>
    /// Frees the collection's internals, then the 32-byte header block itself.
    /// </summary>
    public void Free() {
      QHashCollection.Free(_heap, _hashCollection);
      _heap.Free(_hashCollection);
      _hashCollection = null;
      _heap = null;
    }

    public bool Contains(T value) {
      // The hash is GetHashCode reinterpreted as UInt32, so -1 becomes 4294967295 before the
      // modulo. Add and Remove use the same cast, so all three reach the same bucket.
      return QHashCollection.Find(_heap, _hashCollection, value, (UInt32)value.GetHashCode()) != null;
    }

    public void Clear() {
      QHashCollection.Clear(_heap, _hashCollection);
    }

    /// <summary>
    /// Runs Find before Insert because Insert does not reject duplicates.
    /// </summary>
    public bool Add(T value) {
      var valueHash = (UInt32)value.GetHashCode();
      var entry = QHashCollection.Find(_heap, _hashCollection, value, valueHash);
      if (entry == null) {
        QHashCollection.Insert(_heap, _hashCollection, value, valueHash);
        return true;
      }

      return false;
    }

    public bool Remove(T value) {
      return QHashCollection.Remove(_heap, _hashCollection, value, (UInt32)value.GetHashCode());
    }

    public QHashSetIterator<T> GetEnumerator() {
      return new QHashSetIterator<T>(_heap, _hashCollection);
    }

    /// <summary>
    /// Passes the element type so the collection can size its entries around sizeof(T).
    /// </summary>
    public static QHashSet<T> Allocate<THeap>(THeap heap, Int32 capacity) where THeap : FrameHeap {
      return new QHashSet<T>(heap, QHashCollection.Allocate<T, FrameHeap>(heap, capacity));
    }

    public static QHashSet<T> Resolve<THeap>(THeap heap, QHashSetPtr<T> ptr) where THeap : FrameHeap {
      return new QHashSet<T>(heap, (QHashCollection*)heap.Void(ptr.Ptr));
    }
  }

  public static class QHashSet {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void Serialize<T>(QHashSetPtr<T>* ptr, FrameSerializer serializer, FrameSerializer.Delegate valSerializer) where T : unmanaged {
      var vptr = ptr->Ptr;
      QHashCollection.Serialize<T>(&vptr, serializer, valSerializer);
      *ptr = new QHashSetPtr<T>(vptr);
    } 
  }
}
