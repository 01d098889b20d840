/*
 * Stores all instances of one component type as a sparse set: _sparse maps an entity's index to a
 * dense index, and dense entries live in fixed-size blocks, each holding an entity handle array
 * followed by the component data. Dense index 0 is reserved so that 0 in _sparse means absent,
 * which is why _count starts at 1. GetBufferEntry adds entries and grows the block list by
 * doubling, while RemovalPending only counts removals. _sparse starts null, so
 * ChangeEntityCapacity must supply it before any lookup.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using static Photon.Deterministic.Native;
using Quantum;

namespace Quantum {
  internal unsafe partial struct ComponentDataBuffer {
    const Int32 DEFAULT_BLOCK_CAPACITY = 4;

    internal UInt16 _flags;
    /// <summary>
    /// Dense index of the singleton instance, or 0 when none is registered.
    /// </summary>
    internal UInt16 _singletonSparse;

    internal Int32 _count;
    /// <summary>
    /// Entries marked by RemovalPending but still stored; subtracted in UsedCount.
    /// </summary>
    internal Int32 _pendingRemoval;
    internal Int32 _stride;
    internal Int32 _version;
    internal Int32 _componentTypeID;

    internal Block* _blocksList;
    internal Int32 _blocksListCapacity;
    internal Int32 _blocksListCount;
    internal Int32 _blockCapacity;

    internal Int32 _blockByteSize;
    /// <summary>
    /// Byte offset of the data area within a block, past the handle array and rounded up to 8.
    /// </summary>
    internal Int32 _blockDataOffset;

    internal UInt16* _sparse;
    internal Int32 _sparseCapacity;

    internal struct Block {
      public EntityRef* PackedHandles;
      public Byte* PackedData;
    }

    /// <summary>
    /// Excludes the reserved dense slot 0.
    /// </summary>
    public readonly Int32 Count => _count - 1;
    public readonly Int32 UsedCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => Count - _pendingRemoval;
    }
    public readonly Int32 Version => _version;
    public readonly Int32 Stride => _stride;
    public readonly Int32 BlockListCount => _blocksListCount;
    public readonly Int32 BlockCapacity => _blockCapacity;

    internal readonly EntityRef SingletonRef {
      get {
        if (!IsSingleton) {
          throw new InvalidOperationException($"Not a singleton : {ComponentTypeId.GetComponentType(_componentTypeID)}");
        }
        if (_singletonSparse == 0) {
          return EntityRef.None;
        }
        return GetEntityRefByIndex(_singletonSparse);
      }
    }

    internal readonly Boolean IsSingleton {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & (Byte)ComponentFlags.Singleton) == (Byte)ComponentFlags.Singleton;
    }

    internal static ComponentDataBuffer Create(Native.Allocator allocator, Core.FrameBase.EntitiesConfig config, Type type, Int32 dataStride, ComponentFlags flags) {
      var buffer = new ComponentDataBuffer();

      buffer._count = 1;
      buffer._pendingRemoval = 0;
      buffer._stride = dataStride;
      buffer._flags = (UInt16)flags;

      buffer._singletonSparse = 0;
      buffer._sparseCapacity = 0;
      buffer._sparse = null;

      buffer._componentTypeID = ComponentTypeId.GetComponentIndex(type);
      buffer._blockCapacity = config.GetComponentBlockCapacity(type);
      // Data starts after the handle array, rounded up to a multiple of 8; e.g. a 20-byte handle
      // array gives offset 24, and the block then adds stride × capacity bytes of data.
      buffer._blockDataOffset = Native.RoundUpToAlignment(sizeof(EntityRef) * buffer._blockCapacity, 8);
      buffer._blockByteSize = buffer._blockDataOffset + buffer._stride * buffer._blockCapacity;
      buffer._blocksListCount = 0;
      buffer._blocksListCapacity = DEFAULT_BLOCK_CAPACITY;
      // Blocks themselves are allocated later by UseNextBlock; the list starts with 4 cleared,
      // empty slots.
      buffer._blocksList = (Block*)allocator.AllocAndClear(sizeof(Block) * buffer._blocksListCapacity);
      return buffer;
    }

    internal static void Free(Native.Allocator allocator, ComponentDataBuffer* buffer) {
      // Walks the full capacity, not just _blocksListCount, because blocks past the used count may
      // still be allocated for reuse; freeing PackedHandles releases the whole block since handles
      // start each allocation.
      for (int i = 0; i < buffer->_blocksListCapacity; i++) {
        var block = buffer->_blocksList + i;
        if (block->PackedHandles != null) {
          allocator.Free(block->PackedHandles);
        }
      }
      allocator.Free(buffer->_blocksList);
    }

    internal static void Copy(Native.Allocator allocator, ComponentDataBuffer* to, ComponentDataBuffer* from) {
      if (to->_blocksListCapacity < from->_blocksListCapacity) {
        to->ExpandBlockListCapacity(allocator, from->_blocksListCapacity);
      }

      for (int i = 0; i < from->_blocksListCapacity; i++) {
        var sourceBlock = from->_blocksList + i;
        // Source blocks are allocated in list order, so the first empty one ends the copy.
        if (sourceBlock->PackedData == null) {
          break;
        }

        // allocate block if necessary
        var destBlock = to->_blocksList + i;
        if (destBlock->PackedData == null) {
          *destBlock = to->AllocateBlock(allocator);
        }

        // copy block content
        Utils.Copy(destBlock->PackedHandles, sourceBlock->PackedHandles, to->_blockByteSize);
      }

      to->_flags = from->_flags;
      to->_singletonSparse = from->_singletonSparse;
      to->_count = from->_count;
      to->_pendingRemoval = from->_pendingRemoval;
      to->_version = from->_version;
      to->_blocksListCount = from->_blocksListCount;
    }

    internal void ChangeEntityCapacity(UInt16* oldBuffer, Int32 oldCapacity, UInt16* newBuffer, Int32 newCapacity) {
      // Only oldCapacity entries are copied, so newCapacity must be at least oldCapacity; the old
      // buffer is not freed here.
      Utils.Copy(newBuffer, oldBuffer, oldCapacity * sizeof(UInt16));

      _sparse = newBuffer;
      _sparseCapacity = newCapacity;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Byte* GetBlockData(Int32 block) {
      return _blocksList[block].PackedData;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly EntityRef* GetBlockEntityRefs(Int32 block) {
      return _blocksList[block].PackedHandles;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly EntityRef GetEntityRefByIndex(Int32 index) {
      // Example: with a block capacity of 4, index 9 is block 2, slot 1.
      var block = index / _blockCapacity;
      var blockIndex = index % _blockCapacity;
      return _blocksList[block].PackedHandles[blockIndex];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly void* GetDataPointerByIndex(Int32 index) {
      var block = index / _blockCapacity;
      var blockIndex = index % _blockCapacity;
      return _blocksList[block].PackedData + _stride * blockIndex;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly void* GetDataPointer(EntityRef entityRef) {
      var realIndex = _sparse[entityRef.Index];
      // Zero is the absent marker, so a missing component throws instead of returning slot 0.
      if (realIndex == 0) {
        throw new InvalidOperationException($"{entityRef} does not have this component type : {ComponentTypeId.GetComponentType(_componentTypeID)}");
      }
      return GetDataPointerByIndex(realIndex);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly void* GetDataPointerFastUnsafe(EntityRef entityRef) {
      // Skips the absence check: a missing entity maps to dense index 0, the reserved slot of
      // block 0.
      var realIndex = _sparse[entityRef.Index];
      var block = realIndex / _blockCapacity;
      var blockIndex = realIndex % _blockCapacity;
      return _blocksList[block].PackedData + _stride * blockIndex;
    }

    internal readonly T GetData<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      return *(T*)GetDataPointer(entityRef);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal T* Set<T>(Native.Allocator allocator, EntityRef entityRef, T value) where T : unmanaged, IComponent {
      var pointer = (T*)GetBufferEntry(allocator, entityRef);
      *pointer = value;
      return pointer;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void* Set(Native.Allocator allocator, EntityRef entityRef, void* value) {
      var pointer = GetBufferEntry(allocator, entityRef);
      // A null value zero-fills the entry instead of copying.
      if (value == null) {
        Utils.Clear(pointer, _stride);
      }
      else {
        Utils.Copy(pointer, value, _stride);
      }
      return pointer;
    }

    void* GetBufferEntry(Native.Allocator allocator, EntityRef entityRef) {
      var realIndex = _sparse[entityRef.Index];
      Int32 block;
      Int32 blockIndex;
      if (realIndex == 0) {
        // Blocks are full when the next dense index reaches capacity × used blocks, e.g. _count 4
        // with capacity 4 and one block.
        if (_count >= _blockCapacity * _blocksListCount) {
          UseNextBlock(allocator);
        }
        if (IsSingleton) {
          if (_singletonSparse != 0) {
            throw new InvalidOperationException($"Attempted to create more than one instance of a singleton component : {ComponentTypeId.GetComponentType(_componentTypeID)}");
          }
          // Checked before _count is incremented, so a second singleton throws without taking a
          // dense index.
          _singletonSparse = (UInt16)_count;
        }
        // The UInt16 cast keeps the low 16 bits, bounding dense indices to what _sparse can hold.
        realIndex = (UInt16)_count++;

        block = realIndex / _blockCapacity;
        blockIndex = realIndex % _blockCapacity;

        _blocksList[block].PackedHandles[blockIndex] = entityRef;
        _sparse[entityRef.Index] = realIndex;
      }
      else {
        // An existing entry can lose its singleton mark through RemovalPending; setting it again
        // re-registers it unless another instance has taken the mark since.
        if (IsSingleton && _singletonSparse != realIndex) {
          if (_singletonSparse != 0) {
            throw new InvalidOperationException($"Attempted to create more than one instance of a singleton component : {ComponentTypeId.GetComponentType(_componentTypeID)}");
          }
          _singletonSparse = realIndex;
        }
        block = realIndex / _blockCapacity;
        blockIndex = realIndex % _blockCapacity;
      }
      return _blocksList[block].PackedData + _stride * blockIndex;
    }

    void ExpandBlockListCapacity(Native.Allocator allocator, Int32 newCapacity) {
      // Never shrinks; a smaller or equal capacity is a no-op.
      if (newCapacity <= _blocksListCapacity) {
        return;
      }
      _blocksList = (Block*)allocator.Expand(_blocksList, sizeof(Block) * _blocksListCapacity, sizeof(Block) * newCapacity);
      _blocksListCapacity = newCapacity;
    }

    void UseNextBlock(Native.Allocator allocator) {
      if (_blocksListCount == _blocksListCapacity) {
        ExpandBlockListCapacity(allocator, _blocksListCapacity * 2);
      }
      var blockIndex = _blocksListCount++;
      // A slot past the used count may still hold a block from earlier use; it is cleared in full
      // rather than reallocated.
      if (_blocksList[blockIndex].PackedHandles == null) {
        _blocksList[blockIndex] = AllocateBlock(allocator);
      }
      else {
        Utils.Clear(_blocksList[blockIndex].PackedHandles, _blockByteSize);
      }
    }

    internal Block AllocateBlock(Native.Allocator allocator) {
      // Handles and data share one cleared, 8-byte-aligned allocation.
      var block = (Byte*)allocator.AllocAndClear(_blockByteSize, 8);
      return new Block {
        PackedHandles = (EntityRef*)block,
        PackedData = block + _blockDataOffset
      };
    }

    [Conditional("DEBUG")]
    internal readonly void AssertHandleVersion(EntityRef entityRef) {
      var realIndex = _sparse[entityRef.Index];
      var block = realIndex / _blockCapacity;
      var blockIndex = realIndex % _blockCapacity;
    }

    internal readonly Boolean HandleVersionMatches(EntityRef entityRef) {
      var realIndex = _sparse[entityRef.Index];
      var block = realIndex / _blockCapacity;
      var blockIndex = realIndex % _blockCapacity;
      // Compares the full Raw value, not just the index, so a handle with the same index but
      // different other bits fails.
      return _blocksList[block].PackedHandles[blockIndex].Raw == entityRef.Raw;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal readonly Boolean ContainsEntity(EntityRef entityRef) {
      // Only checks the sparse mapping; entries pending removal still count as present.
      return _sparse[entityRef.Index] != 0;
    }

    internal void RemovalPending(EntityRef entityRef) {
      // The entry stays stored and mapped; only the pending count rises, and a singleton is
      // unmarked so a new instance may be created.
      _pendingRemoval++;
      if (IsSingleton) {
        _singletonSparse = 0;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void DecrementPendingRemoves() {
      _pendingRemoval--;
    }
  }
}
