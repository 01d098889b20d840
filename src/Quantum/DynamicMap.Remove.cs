namespace Quantum {
  using Core;

  public partial class DynamicMap {
    /// <summary>
    /// Remove a mesh collider at run time; its triangle range goes to <see cref="FreeTrianglePool"/>.
    /// Can only be used on Verified frames.
    /// </summary>
    /// <param name="f">The verified frame.</param>
    /// <param name="colliderId">The collider id, for <see cref="Map.StaticColliders3D"/>.</param>
    /// <param name="resetPhysics">Resets and reinitializes <see cref="Physics3D"/> afterwards.</param>
    /// <returns>True if a mesh collider was removed, otherwise false.</returns>
    public bool RemoveMeshCollider(FrameBase f, int colliderId, bool resetPhysics = true) {
      if (colliderId < 0 || colliderId >= StaticColliders3D.Length || StaticColliders3D[colliderId].ShapeType != Shape3DType.Mesh) {
        return false;
      }
      return RemoveCollider3D(f, colliderId, resetPhysics);
    }

    /// <summary>
    /// Swap-remove step: frees the target's triangle range, then moves the last collider (with its
    /// triangle binding) into the target slot. The caller drops the last slot afterwards.
    /// </summary>
    private unsafe void MoveLastColliderInfo3DToTarget(FrameBase f, int target) {
      if (CollidersRuntimeTriangles.TryGetValue(target, out var removed)) {
        CollidersRuntimeTriangles.Remove(target);
        FreeTrianglePool.Add(new FreeTriangle(removed.First, removed.Capacity));
        AllRuntimeTriangles.UsedCountInternal -= removed.UsedCount;
      }

      int last = StaticColliders3D.Length - 1;
      if (target == last) {
        return;
      }

      StaticColliders3D[target] = StaticColliders3D[last];
      StaticColliders3D[target].StaticData.ColliderIndex = target;
      if (CollidersRuntimeTriangles.TryGetValue(last, out var moved)) {
        CollidersRuntimeTriangles.Remove(last);
        CollidersRuntimeTriangles.Add(target, moved);
        var tris = moved.GetTriangles(out var usedCount);
        for (int i = 0; i < usedCount; i++) {
          tris[i].StaticDataIndex = target;
        }
      }
    }
  }
}
