/*
 * Iterates the entities that have component T0: ComponentFilterState applies the any and without
 * sets and culling, and each component is then located directly in the buffer's blocks.
 */
using System;
using System.Runtime.CompilerServices;
using Quantum.Core;
using static Quantum.Assert;

namespace Quantum {
  public unsafe ref struct ComponentFilter<T0> where T0 : unmanaged, IComponent {
    ComponentFilterState _state;
    readonly ComponentDataBuffer* _t0;

    public Boolean UseCulling {
      // Stored inverted: culling is on while _cullingSuccess is false.
      readonly get => !_state._cullingSuccess;
      set => _state._cullingSuccess = !value;
    }

    internal ComponentFilter(FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without) {
      _t0 = f.GetDataBuffer<T0>();
      var iterator = new ComponentBlockIterator(_t0);
      _state = new ComponentFilterState(f, ComponentTypeId<T0>.Id, any, without, iterator);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean Next(out EntityRef entity, out T0 component0) {
      if (NextUnsafe(out entity, out T0* comp0Ptr)) {
        // Returns a copy; changes to it are not written back, unlike the pointer from NextUnsafe.
        component0 = *comp0Ptr;
        return true;
      }
      component0 = default;
      return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean NextUnsafe(out EntityRef entity, out T0* component0) {
      if (_state.NextUnsafeSingle(out EntityRef readyEntity)) {
        entity = readyEntity;
        var index = _t0->_sparse[readyEntity.Index];
        // Inlined dense lookup using sizeof(T0) as the stride.
        component0 = (T0*)(_t0->_blocksList[index / _t0->_blockCapacity].PackedData + sizeof(T0) * (index % _t0->_blockCapacity));
        return true;
      }
      entity = default;
      component0 = default;
      return false;
    }
  }
}
