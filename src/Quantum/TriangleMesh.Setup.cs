namespace Quantum {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;
  using static Quantum.PhysicsCommon;

  public unsafe partial class TriangleMesh {
    /// <summary>
    /// Empties the grid and sets it up for cells of cellSize: room for cellCapacity cells (and as
    /// many buckets), triangleCapacity triangle slots and one reference per static collider. Slot 0
    /// of cells and triangles stays unused, since index 0 ends the bucket chains and free lists.
    /// </summary>
    void Initialize(FP cellSize, int cellCapacity, int triangleCapacity, int staticColliderCount) {
      Dispose();
      var allocator = _context.Allocator;

      CellSize = cellSize;
      // A cell's half diagonal: half the cell size times the square root of 3.
      CellBroadRadius = FP.FromRaw(cellSize.RawValue >> 1) * FPMath.Sqrt(FP._3);
      CellCapacity = Math.Max(2, cellCapacity);
      Buckets = (int*)allocator.AllocAndClear(sizeof(int) * CellCapacity);
      Cells = (Cell*)allocator.AllocAndClear(sizeof(Cell) * CellCapacity);
      CellCount = 1;
      FreeCellCount = 0;
      FreeCellHead = 0;

      TriangleCapacity = Math.Max(2, triangleCapacity);
      Triangles = (Tri*)allocator.AllocAndClear(sizeof(Tri) * TriangleCapacity);
      TriangleCount = 1;
      FreeTriangleCount = 0;
      FreeTriangleHead = 0;
      ImmutableTriangleCount = 0;

      // Inverted bounds: the first inserted triangle sets them.
      Bounds = new CellBounds { MinX = int.MaxValue, MinY = int.MaxValue, MinZ = int.MaxValue, MaxX = int.MinValue, MaxY = int.MinValue, MaxZ = int.MinValue };

      StaticColliderReferences = new UnsafeBuffer<TriangleReference>(allocator, Math.Max(1, staticColliderCount));
      StaticColliderReferences.Count = StaticColliderReferences.Capacity;
    }

    /// <summary>
    /// Takes a toggleable mesh collider's triangles out of the grid (on verified frames), the
    /// counterpart of <see cref="EnableStaticColliderInternal"/>. Disabling twice does nothing.
    /// </summary>
    internal void DisableStaticColliderInternal(FrameBase f, int index) {
      if (f.Map.StaticColliders3D[index].StaticData.MutableMode == StaticColliderMutableMode.Immutable) {
        throw new InvalidOperationException(string.Format("Can't enable or disable static collider at index {0} as it's marked as immutable", index));
      }

      if (f.IsPredicted) {
        return;
      }

      ref var buffer = ref StaticColliderReferences;
      if (index < buffer.Count) {
        var references = buffer.GetBuffer();
        if (references[index].IsValid) {
          RemoveManyUnchecked(references[index]);
          references[index] = default;
        }
      }
    }

    /// <summary>
    /// The map whose triangles the grid holds (default after a reset).
    /// </summary>
    internal AssetRef<Map> CurrentMap => _map;
  }
}
