using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Deterministic;

namespace Quantum {
  /// <summary>
  /// A class that allows to serialize stuff to a stream.
  /// </summary>
  public class FrameSerializer : IDeterministicFrameSerializer {

    // IDeterministicFrameSerializer interface

    bool IDeterministicFrameSerializer.Writing => Writing;
    bool IDeterministicFrameSerializer.Reading => Reading;
    IBitStream IDeterministicFrameSerializer.Stream => Stream;

    /// <summary>
    /// Records one pointer field awaiting resolution while reading, so its offset can be patched
    /// once the key's target is allocated.
    /// </summary>
    private struct PtrLocation {
      public unsafe readonly Ptr* Target;

      public unsafe PtrLocation(Ptr* p) {
        Target = p;
      }
    }

    /// <summary>
    /// Represents the unique key for a <see cref="Ptr"/> to identify it
    /// after deserialisation with <see cref="FrameSerializer"/>.
    /// </summary>
    public struct PtrKey : IEquatable<PtrKey> {
      /// <summary>
      /// The key identifier.
      /// </summary>
      public readonly int Key;
      /// <summary>
      /// True if the <see cref="Key"/> is the null key.
      /// </summary>
      public bool IsNull => Key == FrameSerializer.NULL_PTR_KEY;
      /// <summary>
      /// True if the <see cref="Key"/> is not 0 - which is illegal.
      /// </summary>
      public bool IsValid => Key != 0;

      /// <summary>
      /// Create a new key.
      /// </summary>
      /// <param name="key"></param>
      public PtrKey(int key) {
        Key = key;
      }

      /// <summary>
      /// Check whether this key is equal to <see cref="other"/>
      /// </summary>
      /// <param name="other">The other key</param>
      /// <returns>True if <see cref="other"/> and this key have the same value.</returns>
      public bool Equals(PtrKey other) {
        return Key == other.Key;
      }

      /// <inheritdoc />
      public override int GetHashCode() {
        return Key;
      }

      /// <inheritdoc />
      public override bool Equals(object obj) {
        if (obj is PtrKey key) {
          return Equals(key);
        }
        return false;
      }

      /// <inheritdoc />
      public override string ToString() {
        return $"[PointerKey:{Key}]";
      }
    }

    /// <summary>
    /// Two-way map between pointers and stream keys. Keys are numbered from 1 in the order pointers
    /// are first written, and -1 is always reserved for the null pointer.
    /// </summary>
    class PtrKeyMapping {
      int _keyCounter;

      // reverse mapping from pointer => key
      private readonly Dictionary<Ptr, PtrKey> _ptrToKey;
      // forward mapping for key => pointer
      private readonly Dictionary<PtrKey, Ptr> _keyToPtr;

      // state of the current position in the stream - resolved or not
      private readonly HashSet<PtrKey> _keysResolved;
      // pending resolve
      private readonly Dictionary<PtrKey, List<PtrLocation>> _keysUnresolved;

      public PtrKeyMapping() {
        _keyToPtr = new Dictionary<PtrKey, Ptr>();
        _ptrToKey = new Dictionary<Ptr, PtrKey>();
        _keysResolved = new HashSet<PtrKey>();
        _keysUnresolved = new Dictionary<PtrKey, List<PtrLocation>>();
        
        Reset();
      }

      /// <summary>
      /// Called after a full read. Any key still pending means a pointer field was read whose
      /// target block never appeared in the stream.
      /// </summary>
      public void VerifyAllKeysResolved() {
        if (_keysUnresolved.Count > 0) {
          throw new Exception($"Unresolved Pointers: {_keysUnresolved.Count} = {string.Join(", ", _keysUnresolved.Select(x => x.Key).ToArray())}");
        }
      }

      /// <summary>
      /// Pre-increment, so after a reset the first key is 1. Key 0 is never issued, which is what
      /// PtrKey.IsValid relies on.
      /// </summary>
      public PtrKey NextKey() {
        return new PtrKey(++_keyCounter);
      }

      /// <summary>
      /// Dictionary.Add throws on a duplicate pointer or key, so each pointer gets at most one key
      /// and each key at most one pointer.
      /// </summary>
      public void AddMapping(PtrKey key, Ptr ptr) {
        _keyToPtr.Add(key, ptr);
        _ptrToKey.Add(ptr, key);
      }

      public bool TryGetPtr(PtrKey key, out Ptr ptr) {
        return _keyToPtr.TryGetValue(key, out ptr);
      }

      public bool TryGetKey(Ptr ptr, out PtrKey key) {
        return _ptrToKey.TryGetValue(ptr, out key);
      }

      public ICollection<Ptr> GetMappedPtrs() {
        return _ptrToKey.Keys;
      }

      /// <summary>
      /// Linear scan over every pending location, so the cost grows with the number of unresolved
      /// pointer fields.
      /// </summary>
      public unsafe bool TryGetUnresolvedPtrKey(Ptr* p, out PtrKey key) {
        foreach (var pair in _keysUnresolved) {
          foreach (var location in pair.Value) {
            if (location.Target == p) {
              key = pair.Key;
              return true;
            }
          }
        }
        key = default;
        return false;
      }

      /// <summary>
      /// Re-seeds the null mapping on every reset, so a null pointer always serialises as -1 and
      /// reads back as Ptr.Null without any allocation.
      /// </summary>
      public void Reset() {
        _keyCounter = 0;
        _keyToPtr.Clear();
        _ptrToKey.Clear();
        _keysResolved.Clear();
        _keysUnresolved.Clear();
        
        AddMapping(new PtrKey(FrameSerializer.NULL_PTR_KEY), Ptr.Null);
        ResolveKey(new PtrKey(FrameSerializer.NULL_PTR_KEY));
      }

      public void VerifyKeyResolved(PtrKey key) {
        if (!_keysResolved.Contains(key)) {
          throw new InvalidOperationException($"Key {key} is not resolved");
        }
      }

      /// <summary>
      /// A key may be resolved once only, and only if both directions of the mapping agree. Every
      /// field read earlier with this key then gets the target's offset patched in.
      /// </summary>
      public unsafe Ptr ResolveKey(PtrKey key) {
        if (_keysResolved.Contains(key)) {
          throw new InvalidOperationException($"Key {key} was already resolved once");
        }
        if (!_keyToPtr.TryGetValue(key, out var target)) {
          throw new InvalidOperationException($"Key {key} without mapping can't be marked resolved");
        }
        if (!_ptrToKey.ContainsKey(target)) {
          throw new InvalidOperationException($"Key {key} did not have a mapping for {target}");
        }
        if (!_ptrToKey[target].Equals(key)) {
          throw new InvalidOperationException($"Key {key} pointed to {target}, but {target} points to {_ptrToKey[target]}");
        }

        _keysResolved.Add(key);

        if (_keysUnresolved.TryGetValue(key, out var l)) {
          for (int i = 0; i < l.Count; i++) {
            l[i].Target->Offset = target.Offset;
          }
          _keysUnresolved.Remove(key);
        }

        return target;
      }

      public bool IsKeyResolved(PtrKey key) {
        return _keysResolved.Contains(key);
      }

      /// <summary>
      /// Several fields can name the same key before its block is read, so the locations are kept
      /// in a list per key.
      /// </summary>
      public unsafe void AddUnresolved(PtrKey key, Ptr* location) {
        if (!_keysUnresolved.TryGetValue(key, out var l)) {
          _keysUnresolved.Add(key, l = new List<PtrLocation>());
        }
        l.Add(new PtrLocation(location));
      }
    }

    /// <summary>
    /// Both values differ from the keys issued by NextKey (1, 2, 3, ...), so null can never collide
    /// with a real pointer.
    /// </summary>
    private const int NULL_PTR_KEY = -1;
    private const int NULL_PTR_OFFSET = 0;

    /// <summary>
    /// True if the frame should be writen (if writing mode is enabled). This is needed when writing
    /// the input data. The assets are the same but the simulation state differs between fixture and input.
    /// </summary>
    private bool _inputMode;
    private bool _checksum;

    /// <summary>
    /// The bit stream to use to write or read.
    /// </summary>
    public readonly IBitStream Stream;

    /// <summary>
    /// The frame instance to resolve the pointers with.
    /// </summary>
    private Core.FrameBase _frame;

    /// <summary>
    /// The mapping of keys to pointers and vice versa.
    /// </summary>
    private readonly PtrKeyMapping _mapping;

    /// <summary>
    /// Check if <see cref="Stream"/> is a <see cref="FrameChecksumerBitStream"/>.
    /// </summary>
    public bool IsChecksum => _checksum;

    /// <summary>
    /// The <see cref="Core.FrameBase"/> to use when resolving pointers.
    /// </summary>
    public Core.FrameBase Frame {
      get { return _frame; }
      set { _frame = value; }
    }

    /// <summary>
    /// True if the stream is currently flagged as for writing. Basically a proxy for the underlying stream property.
    /// </summary>
    public bool Writing {
      get { return Stream.Writing; }
      set { Stream.Writing = value; }
    }

    /// <summary>
    /// True if the stream is currently flagged as for reading. Basically a proxy for the underlying stream property.
    /// </summary>
    public bool Reading {
      get { return Stream.Reading; }
      set { Stream.Reading = value; }
    }

    /// <summary>
    /// True if the frame should be written. Useful when just saving predicted frames and the user input.
    /// </summary>
    public bool InputMode {
      get { return _inputMode; }
      set { _inputMode = value; }
    }

    /// <summary>
    /// The mode this serializer was created with.
    /// </summary>
    public readonly DeterministicFrameSerializeMode Mode;

    /// <summary>
    /// A delegate to serialize other data than <see cref="Quantum.Core.FrameBase"/>.
    /// </summary>
    /// <param name="ptr">The unresolved pointer to be resolved with the serializer instance.</param>
    /// <param name="serializer">The serializer that should be used to resolve the pointer.</param>
    public unsafe delegate void Delegate(void* ptr, FrameSerializer serializer);

    /// <summary>
    /// Verify only when deserializing.
    /// </summary>
    public void VerifyNoUnresolvedPointers() {
      _mapping.VerifyAllKeysResolved();
    }

    // internal helpers

    private FrameSerializer() {
      _mapping = new PtrKeyMapping();
      this.Mode = default(DeterministicFrameSerializeMode);
    }

    public FrameSerializer(DeterministicFrameSerializeMode mode, byte[] data)
      : this() {
      this.Mode = mode;
      this.Stream = new BitStream(data);
    }

    public FrameSerializer(DeterministicFrameSerializeMode mode, int size)
      : this() {
      this.Mode = mode;
      this.Stream = new BitStream(size);
    }

    public FrameSerializer(DeterministicFrameSerializeMode mode, Core.FrameBase frame, byte[] data) 
      : this() {
      _frame = frame;
      this.Mode = mode;
      this.Stream = new BitStream(data);
    }

    public FrameSerializer(DeterministicFrameSerializeMode mode, Core.FrameBase frame, int size) 
      : this() {
      _frame = frame;
      this.Mode = mode;
      this.Stream = new BitStream(size);
    }

    public FrameSerializer(DeterministicFrameSerializeMode mode, Core.FrameBase frame, IBitStream stream)
      : this() {
      _frame = frame;
      // Only this constructor detects a checksum stream. The others build a plain BitStream, so
      // IsChecksum stays false for them.
      _checksum = (stream is FrameChecksumerBitStream);
      this.Mode = mode;
      this.Stream = stream;
    }

    public void CopyFromArray(byte[] data) {
      Stream.CopyFromArray(data);
    }

    public unsafe void CopyFromBuffer(byte* data, int length) {
      Stream.CopyFromBuffer(data, length);
    }

    /// <summary>
    /// Copies the internal serialization data to a new memory buffer.
    /// </summary>
    public byte[] ToArray() {
      return Stream.ToArray();
    }

    /// <summary>
    /// Resets the serializer with an empty stream.
    /// </summary>
    public void Reset() {
      // Clears the key mapping along with the stream. Without this, keys from the previous frame
      // would be seen as already resolved and the next resolve would throw.
      Stream.Reset();
      _mapping.Reset();
    }

    /// <summary>
    /// Resolve an UNRESOLVED pointer with this serializer.
    /// </summary>
    /// <param name="ptr">The pointer to be resolved.</param>
    /// <param name="size">The size of the object behind that pointer.</param>
    /// <returns>A void* pointer that can then be cast into the proper type.</returns>
    /// <exception cref="InvalidOperationException">When trying to resolve a pointer twice.</exception>
    public unsafe void* PointerResolve(Ptr* ptr, int size) {
      // When writing, the key comes from the pointer value. When reading, the field holds a -1
      // offset placeholder, so the key is found by the field's address among the pending
      // locations.
      PtrKey key;
      if (Writing) {
        if (!_mapping.TryGetKey(*ptr, out key)) {
          throw new InvalidOperationException($"Pointer {(IntPtr)ptr} not found");
        }
      } else {
        if (!_mapping.TryGetUnresolvedPtrKey(ptr, out key)) {
          throw new InvalidOperationException($"Unable pointer {(IntPtr)ptr} not found");
        }
      }
      return PointerResolve(key, size);
    }


    /// <summary>
    /// Resolve an UNRESOLVED pointer with this serializer.
    /// </summary>
    /// <param name="ptr">The pointer to be resolved.</param>
    /// <param name="value">The Ptr behind the unresolved pointer.</param>
    /// <returns>A void* pointer that can then be cast into the proper type.</returns>
    /// <exception cref="InvalidOperationException">When trying to resolve a pointer twice.</exception>
    public unsafe void* PointerResolve(Ptr* ptr, Ptr value) {
      PtrKey key;
      if (Writing) {
        if (!_mapping.TryGetKey(*ptr, out key)) {
          throw new InvalidOperationException($"Pointer {(IntPtr)ptr} not found");
        }
      } else {
        if (!_mapping.TryGetUnresolvedPtrKey(ptr, out key)) {
          throw new InvalidOperationException($"Unable pointer {(IntPtr)ptr} not found");
        }
      }
      return PointerResolve(key, value);
    }

    /// <summary>
    /// Resolve an UNRESOLVED pointer with this serializer.
    /// </summary>
    /// <param name="key">The serialized key of the pointer to be resolved.</param>
    /// <param name="size">The size of the object behind that pointer.</param>
    /// <returns>A void* pointer that can then be cast into the proper type.</returns>
    /// <exception cref="InvalidOperationException">When trying to resolve a pointer twice.</exception>
    public unsafe void* PointerResolve(PtrKey key, int size) {
      // Rejects key 0, the null key, and keys already resolved, so each heap block is written or
      // read once only.
      if (!key.IsValid) {
        throw new InvalidOperationException($"{key} is not valid");
      }
      if (key.IsNull) {
        throw new InvalidOperationException($"{key} is null key");
      }
      if (_mapping.IsKeyResolved(key)) {
        throw new InvalidOperationException($"{key} has already been resolved");
      }
      if (Writing) {
        return _frame.Heap.Void(_mapping.ResolveKey(key));
      } else {
        // creates a memory block of SIZE
        Ptr ptr = Frame.Heap.AllocateAndClearPtr(size);
        _mapping.AddMapping(key, ptr);
        return _frame.Heap.Void(_mapping.ResolveKey(key));
      }
    }

    /// <summary>
    /// Resolve an UNRESOLVED pointer with this serializer.
    /// </summary>
    /// <param name="key">The serialized key of the pointer to be resolved.</param>
    /// <param name="ptr">The pointer to be mapped to the key.</param>
    /// <returns>A void* pointer that can then be cast into the proper type.</returns>
    /// <exception cref="InvalidOperationException">When trying to resolve a pointer twice.</exception>
    public unsafe void* PointerResolve(PtrKey key, Ptr ptr) {
      if (!key.IsValid) {
        throw new InvalidOperationException($"{key} is not valid");
      }
      if (key.IsNull) {
        throw new InvalidOperationException($"{key} is null key");
      }
      if (_mapping.IsKeyResolved(key)) {
        throw new InvalidOperationException($"{key} has already been resolved");
      }
      if (Writing) {
        _mapping.ResolveKey(key);
        return _frame.Heap.Void(ptr);
      } else {
        // On read, the block already exists at the given pointer; only the key is bound to it, and
        // pending fields are patched.
        _mapping.AddMapping(key, ptr);
        return _frame.Heap.Void(_mapping.ResolveKey(key));
      }
    }

    /// <summary>
    /// Serialize or deserialize a pointer.
    /// </summary>
    /// <param name="p"></param>
    /// <param name="key"></param>
    /// <returns>True if the key was serialized, false if it was resolvable immediatly.</returns>
    /// <exception cref="InvalidOperationException">When trying to serialize unmapped <see cref="Ptr"/>.</exception>
    public unsafe bool PointerSerialize(Ptr* p, out PtrKey key) {
      // The writer and reader must make the same sequence of calls. Each pointer costs exactly one
      // int in the stream, whether it was seen before or not.
      if (Writing) {
        // mark p
        if (!_mapping.TryGetKey(*p, out key)) {
          _mapping.AddMapping(key = _mapping.NextKey(), *p);
        }
        // write key
        Stream.WriteInt(key.Key);
      } else {
        // read key
        key = new PtrKey(Stream.ReadInt());
        // check if the key was already resolved
        if (_mapping.TryGetPtr(key, out var found)) {
          _mapping.VerifyKeyResolved(key);
          *p = found;
        } else {
          (*p).Offset = -1;
          _mapping.AddUnresolved(key, p);
        }
      }
      // True means the caller must now write or read the pointed-to block. It is false for null
      // and for blocks already handled, which stops a shared block from being serialised twice.
      return !_mapping.IsKeyResolved(key);
    }

    /// <summary>
    /// Serialize or deserialize a pointer.
    /// </summary>
    /// <param name="p"></param>
    /// <returns>The key with which the pointer can be resolved later.</returns>
    /// <exception cref="InvalidOperationException">When trying to serialize unmapped <see cref="Ptr"/>.</exception>
    public unsafe PtrKey PointerSerialize(Ptr* p) {
      PointerSerialize(p, out var key);
      return key;
    }

    /// <summary>
    /// Serialize or deserialize a pointer.
    /// </summary>
    /// <param name="p"></param>
    /// <returns>The key with which the pointer can be resolved later.</returns>
    /// <exception cref="InvalidOperationException">When trying to serialize unmapped <see cref="Ptr"/>.</exception>
    public unsafe PtrKey PointerSerialize(Ptr p) {
      PointerSerialize(&p, out var key);
      return key;
    }

    /// <summary>
    /// Serialize or deserialize a pointer.
    /// </summary>
    /// <param name="ptr"></param>
    /// <returns>True if the key was serialized, false if it was resolvable immediatly.</returns>
    /// <exception cref="InvalidOperationException">When trying to serialize unmapped <see cref="Ptr"/>.</exception>
    public unsafe bool PointerSerializeVoid(void* ptr) {
      // Wraps a raw heap address as a Ptr and resolves it at the same address on read, so the
      // block is kept where it is instead of being allocated again.
      Ptr p = _frame.Heap.Void(ptr);
      if (PointerSerialize(&p, out var key)) {
        PointerResolve(key, _frame.Heap.Void(ptr));
        return true;
      } else {
        return false;
      }
    }

    /// <summary>
    /// Returns the list of all mapped pointers.
    /// </summary>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException">When trying to serialize unmapped <see cref="Ptr"/>.</exception>
    public ICollection<Ptr> GetSerializedPtrs() {
      return _mapping.GetMappedPtrs();
    }
  }
}
