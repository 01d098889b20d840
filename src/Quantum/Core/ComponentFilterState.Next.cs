using System;

namespace Quantum.Core {
  internal ref partial struct ComponentFilterState {
    // TSet is the frame's component mask type; its size gives the number of mask blocks per entity.

    unsafe bool NextUnsafeMany256<TSet>(out EntityRef entity) where TSet : unmanaged {
      return NextMatching(out entity, Math.Min(4, sizeof(TSet) / sizeof(ulong)), false);
    }

    unsafe bool NextUnsafeMany512<TSet>(out EntityRef entity) where TSet : unmanaged {
      return NextMatching(out entity, sizeof(TSet) / sizeof(ulong), false);
    }

    /// <summary>
    /// All sets fit in the first 4 blocks, so only those are compared.
    /// </summary>
    unsafe bool NextUnsafeSingle256<TSet>(out EntityRef entity) where TSet : unmanaged {
      return NextMatching(out entity, Math.Min(4, sizeof(TSet) / sizeof(ulong)), true);
    }

    unsafe bool NextUnsafeSingle512<TSet>(out EntityRef entity) where TSet : unmanaged {
      return NextMatching(out entity, sizeof(TSet) / sizeof(ulong), true);
    }

    /// <summary>
    /// Advances to the next entity of the walked buffer that is alive, holds the filter's
    /// components (the single component t0, or every id of the with set), holds one of the any set
    /// (if that is not empty), none of the without set, and is not prediction culled while culling
    /// is on.
    /// </summary>
    unsafe bool NextMatching(out EntityRef entity, int blocks, bool single) {
      var f = _registry;
      while (true) {
        if (_blockIndex >= _blockCount) {
          if (!_blockIterator.NextBlock(out _blockEntityHandles, out _blockComponentData, out _blockCount)) {
            entity = default;
            return false;
          }
          _blockIndex = 0;
        }

        var candidate = _blockEntityHandles[_blockIndex++];
        if ((uint)candidate.Index >= (uint)f._capacity || f._info[candidate.Index].Ref.Version != candidate.Version) {
          continue;
        }

        var mask = f._componentMasks + (candidate.Index << f._componentMaskIndexShift);
        if (single && (mask[_t0BlockIndex] & (1UL << _t0BitIndex)) == 0) {
          continue;
        }

        var matches = true;
        var anyFound = _anySuccess;
        for (int i = 0; i < blocks && matches; ++i) {
          var bits = mask[i];
          matches  = (bits & _with.Set[i]) == _with.Set[i] && (bits & _without.Set[i]) == 0;
          anyFound |= (bits & _any.Set[i]) != 0;
        }

        if (!matches || !anyFound || (!_cullingSuccess && f.IsCulled(candidate))) {
          continue;
        }

        entity = candidate;
        return true;
      }
    }
  }
}
