using static Photon.Deterministic.Native;

namespace Quantum {
  internal unsafe partial struct ComponentDataBuffer {
    /// <summary>
    /// Frees the entity's entry, which must be pending removal: the last dense entry moves into its
    /// slot, so the dense slots stay packed. A trailing block that becomes empty is released for
    /// reuse. Bumps the version, which stops iterators made before the call.
    /// </summary>
    internal void Remove(EntityRef entityRef) {
      var realIndex = _sparse[entityRef.Index];
      if (realIndex == 0) {
        return;
      }

      var last = _count - 1;
      var lastData = (byte*)GetDataPointerByIndex(last);
      if (realIndex != last) {
        var moved = GetEntityRefByIndex(last);
        Utils.Copy(GetDataPointerByIndex(realIndex), lastData, _stride);
        _blocksList[realIndex / _blockCapacity].PackedHandles[realIndex % _blockCapacity] = moved;
        _sparse[moved.Index] = realIndex;
        if (_singletonSparse == last) {
          _singletonSparse = realIndex;
        }
      }

      Utils.Clear(lastData, _stride);
      _blocksList[last / _blockCapacity].PackedHandles[last % _blockCapacity] = default;
      _sparse[entityRef.Index] = 0;
      _count = last;
      _pendingRemoval--;
      _version++;

      if (_count <= _blockCapacity * (_blocksListCount - 1)) {
        _blocksListCount--;
      }
    }
  }
}
