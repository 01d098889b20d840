namespace Quantum {
  using Quantum.Core;

  public partial struct ComponentGetter<T> where T : unmanaged {
    /// <summary>
    /// Fills <paramref name="result"/> with the entity and pointers to its components.
    /// </summary>
    /// <returns>False, leaving result untouched, if the entity does not exist or lacks one of the
    /// struct's components.</returns>
    public unsafe bool TryGet(FrameBase f, EntityRef entity, T* result) {
      if (!f.Exists(entity)) {
        return false;
      }
      foreach (var index in _meta.ComponentIndices) {
        if (!f.Has(entity, index)) {
          return false;
        }
      }
      _meta.Fill(f.GetDataBuffer(0), entity, (byte*)result);
      return true;
    }
  }
}
