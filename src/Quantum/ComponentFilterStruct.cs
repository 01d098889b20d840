namespace Quantum {
  using Quantum.Core;

  public unsafe ref partial struct ComponentFilterStruct<T> where T : unmanaged {
    /// <summary>
    /// Walks the smallest buffer among the struct's components. An offset or count limits the
    /// walk to that range of the buffer's entries.
    /// </summary>
    internal ComponentFilterStruct(FrameBase f, ComponentFilterStructMeta meta, ComponentSet without, ComponentSet any, int? offset, int? count) {
      _meta    = meta;
      _buffers = f.GetDataBuffer(0);
      var smallest = f.GetDataBuffer(meta.ComponentIndices[0]);
      foreach (var index in meta.ComponentIndices) {
        if (f.GetDataBuffer(index)->Count < smallest->Count) {
          smallest = f.GetDataBuffer(index);
        }
      }
      _state = new ComponentFilterState(f, meta.Set, any, without, new ComponentBlockIterator(smallest));
      if (offset.HasValue || count.HasValue) {
        _state.Reset(offset ?? 0, count ?? int.MaxValue);
      }
    }

    /// <summary>
    /// Fills <paramref name="filter"/> with the next matching entity and pointers to its components.
    /// </summary>
    /// <returns>False when no entity is left.</returns>
    public bool Next(T* filter) {
      if (!_state.NextUnsafe(out var entity)) {
        return false;
      }
      _meta.Fill(_buffers, entity, (byte*)filter);
      return true;
    }
  }
}
