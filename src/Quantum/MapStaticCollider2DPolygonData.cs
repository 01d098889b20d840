/*
 * Stores a polygon collider's vertices and normals; Loaded builds allocator-backed runtime data
 * and a radius from them, and Disposed frees that data.
 */
namespace Quantum
{
  using System;
  using Photon.Deterministic;

  #pragma warning disable 1591

  [Serializable]
  public class MapStaticCollider2DPolygonData {
    public FPVector2[] Vertices = Array.Empty<FPVector2>();
    public FPVector2[] Normals = Array.Empty<FPVector2>();
    /// <summary>
    /// Radius and RuntimeData are not serialized, so Loaded rebuilds them after each load.
    /// </summary>
    [NonSerialized]
    internal FP Radius;
    [NonSerialized]
    internal PolygonColliderRuntimeData RuntimeData;

    public void Loaded(Native.Allocator allocator) {
      // The IsValid check makes repeated Loaded calls skip rebuilding existing runtime data.
      if (!RuntimeData.IsValid) {
        RuntimeData = PolygonColliderRuntimeData.Create(Vertices, Normals, allocator);
        Radius = FPVector2.CalculatePolygonRadius(Vertices);
      }
    }

    public void Disposed(Native.Allocator allocator) {
      if (RuntimeData.IsValid) {
        RuntimeData = RuntimeData.Free(allocator);
      }
    }
  }

  #pragma warning restore 1591
}
