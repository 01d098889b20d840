/*
 * Pairs a native vertex buffer with a vertex count so polygon vertices can be read by pointer. The
 * implicit conversions take the buffer from the source's runtime data and the count from its
 * managed Vertices length. A null source gives default, which IsValid reports as false.
 */
namespace Quantum {
  using Photon.Deterministic;

  readonly unsafe struct PolygonVertices {
    public readonly FPVector2* VerticesBuffer;
    public readonly int VertexCount;

    public bool IsValid => VerticesBuffer != null && VertexCount > 0;

    public PolygonVertices(FPVector2* verticesBuffer, int vertexCount) {
      VerticesBuffer = verticesBuffer;
      VertexCount = vertexCount;
    }

    public static implicit operator PolygonVertices(MapStaticCollider2DPolygonData obj) => obj == null ? default : new PolygonVertices(obj.RuntimeData.VerticesBuffer, obj.Vertices.Length);
    public static implicit operator PolygonVertices(PolygonCollider obj) => AssetObjectUtils.IsNull(obj) ? default : new PolygonVertices(obj.RuntimeData.VerticesBuffer, obj.Vertices.Length);
  }
}
