namespace Quantum.Physics3D {
  using Photon.Deterministic;

  unsafe partial struct Entry3D {
    /// <summary>
    /// Places the entry's shape at a pose: its narrow data (the shape's local offset applied) and
    /// its AABB.
    /// </summary>
    internal static void UpdateNarrowAndAabb(Entry3D* entry, FPVector3 position, FPQuaternion rotation) {
      NarrowData3D.InitFromTransform(&entry->Narrow, entry->Shape, position, rotation);
      ComputeEntryAabb(entry->Shape, &entry->Narrow, &entry->AABB);
    }
  }
}
