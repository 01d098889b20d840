using System;
using Photon.Deterministic;
using Quantum.Allocator;
using Quantum.Collections;
using Quantum.Profiling;

namespace Quantum.Core {
  public unsafe abstract partial class FrameBase {
    /// <summary>
    /// Streams the number and inputs, then the engine's state: the physics engines' static collider
    /// states, the queued entity destructions and component removals, the entity slots with their
    /// component masks, and each component buffer in dense order (entity, then the component's own
    /// serializer, which carries its heap data through the serializer's pointer keys). Reading
    /// replaces this frame's state: its heap starts empty and is rebuilt from the stream.
    /// </summary>
    public override void Serialize(IDeterministicFrameSerializer serializer) {
      base.Serialize(serializer);
      var s = (FrameSerializer)serializer;
      s.Frame = this;
      var capacity = _capacity;
      s.Stream.Serialize(ref capacity);
      if (s.Reading) {
        ClearForRead(capacity);
      }
      SerializeStaticColliders(&_physicsState2D->MapStaticCollidersState, s);
      SerializeStaticColliders(&_physicsState3D->MapStaticCollidersState, s);
      SerializeQueued<EntityRef>(&FrameMetaData->_entityDestroyList, s);
      SerializeQueued<ComponentReference>(&FrameMetaData->_componentRemovalList, s);

      s.Stream.Serialize(ref _usedCount);
      s.Stream.Serialize(ref _freeCount);
      s.Stream.Serialize(ref _freeHead);
      s.Stream.SerializeBuffer((byte*)_info, _usedCount * sizeof(EntityInfo));
      s.Stream.SerializeBuffer((byte*)_componentMasks, _usedCount * _componentMaskSize);

      for (int i = COMPONENT_START_INDEX; i < _componentBuffersLength; ++i) {
        var buffer = _componentBuffers + i;
        var count = buffer->_count;
        s.Stream.Serialize(ref count);
        for (int index = 1; index < count; ++index) {
          var entity = s.Reading ? default : buffer->GetEntityRefByIndex(index);
          s.Stream.Serialize(ref entity.Raw);
          void* data;
          if (s.Reading) {
            // Entries are added back in dense order; a singleton's pending old entry may precede its new one.
            buffer->_singletonSparse = 0;
            data = buffer->Set(Context.Allocator, entity, null);
          } else {
            data = buffer->GetDataPointerByIndex(index);
          }
          // An entry pending removal has had its OnRemoved run (its heap data may be freed): only its slot goes.
          if (Has(entity, i)) {
            ComponentTypeId.Callbacks[i].Serialize(data, s);
          }
        }
        s.Stream.Serialize(ref buffer->_pendingRemoval);
        s.Stream.Serialize(ref buffer->_version);
        s.Stream.SerializeBuffer((byte*)&buffer->_singletonSparse, sizeof(ushort));
      }

      if (s.Reading) {
        s.VerifyNoUnresolvedPointers();
      }
    }

    /// <summary>
    /// The CRC64 of the frame's serialized state (the context's shared checksum serializer when the
    /// context asks for it).
    /// </summary>
    public ulong CalculateChecksum() {
      using (HostProfiler.Markers.CalculateChecksumInternal.Start()) {
        var s = Context.UseSharedChecksumSerializer
          ? Context.SharedChecksumSerializer
          : new FrameSerializer(DeterministicFrameSerializeMode.Serialize, this, new FrameChecksumerBitStream());
        s.Reset();
        s.Writing = true;
        Serialize(s);
        return ((FrameChecksumerBitStream)s.Stream).Checksum;
      }
    }

    /// <summary>
    /// Empties the heap, the entity slots and the component buffers, leaving the frame as Initialize
    /// left it (with <paramref name="capacity"/> entity slots).
    /// </summary>
    void ClearForRead(int capacity) {
      Context.ReleaseHeap(_frameHeap.HeapUnsafe);
      _frameHeap.HeapUnsafe->Reserved = true;
      if (capacity != _capacity) {
        ChangeCapacity(capacity);
      }
      *_physicsState2D = default;
      *_physicsState3D = default;
      *FrameMetaData = default;
      FrameMetaData->_entityDestroyList.Allocate<EntityRef, FrameHeap>(_frameHeap, _capacity >> 2, 4);
      FrameMetaData->_componentRemovalList.Allocate<ComponentReference, FrameHeap>(_frameHeap, _capacity >> 2, 4);
      Native.Utils.Clear(_info, sizeof(EntityInfo) * _capacity);
      Native.Utils.Clear(_componentMasks, _componentMaskSize * _capacity);
      Native.Utils.Clear(_sparse, _capacity * _componentBuffersLength * sizeof(ushort));
      ClearCulledState();
      for (int i = COMPONENT_START_INDEX; i < _componentBuffersLength; ++i) {
        _componentBuffers[i]._count = 1;
        _componentBuffers[i]._pendingRemoval = 0;
        _componentBuffers[i]._singletonSparse = 0;
        _componentBuffers[i]._blocksListCount = 0;
      }
    }

    /// <summary>
    /// The tracked map, the static collider count and each collider's enabled bit.
    /// </summary>
    void SerializeStaticColliders(PhysicsCommon.StaticCollidersState* state, FrameSerializer s) {
      var map = state->TrackedMap;
      var count = state->StaticCollidersCount;
      s.Stream.Serialize(ref map.Id.Value);
      s.Stream.Serialize(ref count);
      if (s.Reading) {
        state->ResetAndEnsureStaticColliderCapacity(_frameHeap, map, count);
      }
      for (int i = 0; i < count; ++i) {
        var enabled = s.Reading || state->IsStaticColliderEnabled(_frameHeap, i);
        s.Stream.Serialize(ref enabled);
        if (s.Reading) {
          state->SetStaticColliderEnabled(_frameHeap, i, enabled);
        }
      }
    }

    /// <summary>
    /// The count and then each key of a queue of commands the frame commits later; reading queues them again.
    /// </summary>
    void SerializeQueued<T>(FrameMetaData.QHashCollectionList* list, FrameSerializer s) where T : unmanaged, IEquatable<T> {
      list->GetQHashCollections(_frameHeap, out var collections, out var used);
      var count = 0;
      for (int i = 0; i < used; ++i) {
        count += collections[i].UsedCount;
      }
      s.Stream.Serialize(ref count);
      if (s.Writing) {
        for (int i = 0; i < used; ++i) {
          for (int index = 0; index < collections[i].UsedCount; ++index) {
            var key = QHashCollection.GetKey<T>(collections + i, QHashCollection.GetEntry(_frameHeap, collections + i, index));
            s.Stream.SerializeBuffer((byte*)&key, sizeof(T));
          }
        }
      } else {
        for (int index = 0; index < count; ++index) {
          T key;
          s.Stream.SerializeBuffer((byte*)&key, sizeof(T));
          QHashCollection.Add(_frameHeap, list->GetCurrentQHashCollection<T, FrameHeap>(_frameHeap), key, (uint)key.GetHashCode());
        }
      }
    }
  }
}
