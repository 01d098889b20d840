using System;
using Photon.Deterministic;


namespace Quantum {
  /// <summary>
  /// The runtime <see cref="TerrainCollider"/> instance.
  /// </summary>
  [Serializable]
  [Quantum.Migration.IgnoreInAssetObjectCheck]
  public class TerrainCollider : AssetObject {
    /// <summary>
    /// Each UInt64 block of HoleMask stores 64 height-map points, so point i lives in block i / 64
    /// at bit i % 64.
    /// </summary>
    private const Int32 HoleMaskBitsPerBlock = 64;

    /// <summary>
    /// A quick cache for static triangles used for collision detection.
    /// </summary>
    [NonSerialized]
    public MeshTriangleVerticesCcw MeshTriangles = new MeshTriangleVerticesCcw();

    /// <summary>
    /// The height information in x-y axis in row-mayor order.
    /// </summary>
    public FP[] HeightMap;

    /// <summary>
    /// An array of a mask defining holes of the terrain. Bit index maps to the height map.
    /// </summary>
    public UInt64[] HoleMask;

    /// <summary>
    /// Positional offset of the terrain.
    /// </summary>
    public FPVector3 Position;

    /// <summary>
    /// Size of a height map point of the terrain.
    /// </summary>
    public FPVector3 Scale;

    /// <summary>
    /// Terrain resolution.
    /// </summary>
    public Int32 Resolution;

    /// <summary>
    /// Select the physics material asset for the terrain.
    /// </summary>
    public AssetRef<PhysicsMaterial> PhysicsMaterial;

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public TerrainCollider Settings { get { return this; } }

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject { get { return this; } }

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public TerrainCollider AssetObjectT { get { return this; } }

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public TerrainCollider GetUnityAsset() { return this; }

    /// <summary>
    /// Create a new asset.
    /// </summary>
    /// <remarks>
    /// The new asset id needs to be set manually to avoid collisions with existing assets.
    /// </remarks>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static TerrainCollider Create() {
      return AssetObject.Create<TerrainCollider>();
    }

    /// <summary>
    /// Create a new asset.
    /// </summary>
    /// <remarks>
    /// The new asset id needs to be set manually to avoid collisions with existing assets.
    /// </remarks>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static TerrainCollider Create(Action<TerrainCollider> initializer) {
      return AssetObject.Create(initializer);
    }

    /// <summary>
    /// Terrains colliders no longer store TriangleCCW[], but arrays of vertices and triangles' vertex-indices, which are computed and cached during Bake.
    /// </summary>
    [Obsolete("Terrains colliders no longer store TriangleCCW[], but arrays of vertices and triangles' vertex-indices, which are computed and cached during Bake.")]
    public MeshTriangleVerticesCcw Triangles { get { return this.MeshTriangles; } }

    /// <summary>
    /// Determine if graph node is marked as a hole. 
    /// </summary>
    public Boolean IsHole(Int32 x, Int32 y) {
      // Index is x * Resolution + y, the same row-major layout as HeightMap. Example: Resolution
      // 4, (2, 3) gives 11, which is block 0, bit 11.
      Int32 index = x * Resolution + y;
      // A missing mask, or any index outside the stored bits, counts as solid ground rather than
      // an error.
      if (HoleMask == null || index < 0 || index >= HoleMask.Length * HoleMaskBitsPerBlock)
        return false;
      return (HoleMask[index / HoleMaskBitsPerBlock] & ((UInt64)1 << (index % HoleMaskBitsPerBlock))) != 0;
    }

    /// <summary>
    /// Marks a graph node as a hole.
    /// </summary>
    public void SetHole(Int32 x, Int32 y) {
      var idx = x * Resolution + y;
      // Unlike IsHole, out-of-range points throw here, and a null HoleMask throws a
      // NullReferenceException when the range check reads HoleMask.Length.
      if (idx < 0 || idx >= HoleMask.Length * HoleMaskBitsPerBlock)
        throw new ArgumentOutOfRangeException($"Index '{x}' and '{y}' are outside of the terrain hole data. Resolution: {Resolution}. " +
                                              $"Hole data length: {HoleMask.Length}");
      HoleMask[idx / HoleMaskBitsPerBlock] |= ((UInt64)1 << (idx % HoleMaskBitsPerBlock));
    }

    /// <summary>
    /// Removes a hole from a graph node
    /// </summary>
    public void ClearHole(Int32 x, Int32 y) {
      var idx = x * Resolution + y;
      if (idx < 0 || idx >= HoleMask.Length * HoleMaskBitsPerBlock)
        throw new ArgumentOutOfRangeException($"Index '{x}' and '{y}' are outside of the terrain hole data. Resolution: {Resolution}. " +
                                              $"Hole data length: {HoleMask.Length}");
      // Clearing an already-clear bit leaves it unchanged, so a repeated call is harmless.
      HoleMask[idx / HoleMaskBitsPerBlock] &= ~((UInt64)1 << (idx % HoleMaskBitsPerBlock));
    }

    /// <summary>
    /// Called by the asset database when freshly loaded.
    /// </summary>
    public override void Loaded(IResourceManager resourceManager, Native.Allocator allocator) {
      // -1 is stored as the mesh collider index when the asset loads on its own, without an owning
      // entity.
      Bake(-1);
    }

    /// <summary>
    /// Creates a navmesh region from a collider.
    /// </summary>
    /// <param name="staticId">The id of the collider's owner entity.</param>
    public void Bake(int staticId) { 
      // Rebuilds all triangles from the current HeightMap and HoleMask, so any change to those
      // takes effect only after Bake.
      MeshTriangles = CreateMeshTriangles();
      MeshTriangles.MeshColliderIndex = staticId;
    }


    /// <summary>
    /// Creates mesh triangles from terrain collider asset heightmap and position.
    /// </summary>
    public MeshTriangleVerticesCcw CreateMeshTriangles() {
      var result = new MeshTriangleVerticesCcw();
      // HeightMap must hold at least Resolution squared entries, or the vertex loop throws.
      int vCount = Resolution * Resolution;

      // Convert terrain heightmap into a list of vertices.
      result.Vertices = new FPVector3[vCount];
      for (int x = 0; x < Resolution; x++) {
        var xValue = x * Scale.X;
        var xRes = Resolution * x;
        for (int y = 0; y < Resolution; y++) {
          var yValue = y * Scale.Z;
          var index = xRes + y;

          // Height-map x maps to world X and y maps to world Z, with Scale.Y left unused. Position
          // is added after scaling, so it is an unscaled offset.
          result.Vertices[index] = new FPVector3(xValue, HeightMap[index], yValue) + Position;
        }
      }

      // Now we have a list of vertices, but we have to create traingles from them.
      // We call the two triangles that make up half of a square, a triangle pair.
      // There are c - 1 triangle pairs created along each axis of the heightmap,
      // which makes for a total count of (c - 1) * (c - 1) * 2 or 2(c - 1)^2 triangles.

      var pairCount = Resolution - 1;
      // Example: Resolution 3 gives 2 * 2 * 2 = 8 triangles. A Resolution of 0 makes the pair
      // count -1, which gives a count of 2 and zero loop iterations.
      var triangleCount = pairCount * pairCount * 2;
      result.Triangles = new TriangleVerticesCcw[triangleCount];

      int triangleIdx = 0;
      for (int x = 0; x < pairCount; x++) {
        for (int y = 0; y < pairCount; y++) {
          // A hole at (x, y) drops both triangles of the cell whose lowest corner is that point.
          if (!IsHole(x, y)) {
            // y increase towards x increase
            int index0;
            int index1;
            int index2;

            index0 = x * Resolution + y;
            index1 = x * Resolution + y + 1;
            index2 = (x + 1) * Resolution + y;

            var a = result.Vertices[index0];
            var b = result.Vertices[index2];
            var c = result.Vertices[index2 + 1];

            var ab = b - a;
            var bc = c - b;
            var ac = a - c;

            // A zero normalized cross product means the three points are collinear, so the
            // triangle has no usable face.
            var dot = FPVector3.Cross(ab, ac).Normalized;

            // Degenerate triangles are skipped with a warning rather than stored, which leaves
            // triangleIdx short of the allocated length.
            if (dot != FPVector3.Zero && ab.SqrMagnitude != 0 && bc.SqrMagnitude != 0 && ac.SqrMagnitude != 0) {
              result.Triangles[triangleIdx++] = new TriangleVerticesCcw(index0, index2, index2 + 1);
            } else {
              InternalLogStreams.LogWarn?.Log($"Degenerate triangle in Terrain Asset: {Identifier}. " +
                                              $"Triangle vertices in world space: \n" +
                                              $"Vertex A: {a} \n" +
                                              $"Vertex B: {b} \n" +
                                              $"Vertex C: {c}.");
            }

            // This is the second half of the cell, sharing the diagonal from index0 to index2 + 1.
            a = result.Vertices[index2 + 1];
            b = result.Vertices[index1];
            c = result.Vertices[index0];

            ab = b - a;
            bc = c - b;
            ac = a - c;

            dot = FPVector3.Cross(ab, ac).Normalized;

            if (dot != FPVector3.Zero && ab.SqrMagnitude != 0 && bc.SqrMagnitude != 0 && ac.SqrMagnitude != 0) {
              result.Triangles[triangleIdx++] = new TriangleVerticesCcw(index2 + 1, index1, index0);
            } else {
              InternalLogStreams.LogWarn?.Log($"Degenerate triangle in Terrain Asset: {Identifier}. " +
                                              $"Triangle vertices in world space: \n" +
                                              $"Vertex A: {a} \n" +
                                              $"Vertex B: {b} \n" +
                                              $"Vertex C: {c}.");
            }
          }
        }
      }

      // shrink in case of holes
      if (triangleIdx < result.Triangles.Length) {
        // The array is trimmed to the triangles actually written, so no default entries remain
        // after holes or degenerate cells.
        Array.Resize(ref result.Triangles, triangleIdx);
      }

      return result;
    }
  }
}
