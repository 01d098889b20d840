namespace Quantum {
  using System;
  using System.Collections.Generic;
  using Photon.Deterministic;

  /// <summary>
  /// The scene asset of a game: its static 2D and 3D colliders, the physics world and bucketing
  /// settings, the navmeshes it links, and the entities placed in it.
  /// </summary>
  [Serializable]
  public class Map : AssetObject {
    /// <summary>
    /// An optional game-specific asset that belongs to this map.
    /// </summary>
    public AssetRef UserAsset;
    public string Scene;
    public string ScenePath;
    public string SceneGuid;
    /// <summary>
    /// Width of the physics world in units, centred on the origin.
    /// </summary>
    public int WorldSize = 1024;
    public int BucketsCount = 16;
    public int BucketsSubdivisions = 1;
    public PhysicsCommon.BucketAxis BucketingAxis = PhysicsCommon.BucketAxis.Y;
    public PhysicsCommon.SortAxis SortingAxis = PhysicsCommon.SortAxis.X;
    /// <summary>
    /// Cell size of the grid that holds the static mesh triangles.
    /// </summary>
    public int SceneMeshCellSize = 4;
    public int TriangleMeshCellSize;
    public AssetRef<BinaryData> StaticPolygonColliderData;
    /// <summary>
    /// Navigation grid size (cells per axis) and cell size.
    /// </summary>
    public int GridSizeX;
    public int GridSizeY;
    public int GridNodeSize;
    public AssetRef<NavMesh>[] NavMeshLinks = Array.Empty<AssetRef<NavMesh>>();
    /// <summary>
    /// Names of the navmesh regions; a name's index is its region id.
    /// </summary>
    public string[] Regions = Array.Empty<string>();
    public MapStaticCollider2D[] StaticColliders2D = Array.Empty<MapStaticCollider2D>();
    public MapStaticCollider3D[] StaticColliders3D = Array.Empty<MapStaticCollider3D>();
    public int SerializedTriangleDataUncompressedSize;
    /// <summary>
    /// The entities placed in the map; an entity prototype ref's inner id indexes this array.
    /// </summary>
    public ComponentPrototypeSet[] MapEntities = Array.Empty<ComponentPrototypeSet>();

    /// <summary>
    /// The linked navmeshes by name, filled when the map is loaded.
    /// </summary>
    [NonSerialized]
    public Dictionary<string, NavMesh> NavMeshes = new Dictionary<string, NavMesh>();
    /// <summary>
    /// Region ids by name, filled when the map is loaded.
    /// </summary>
    [NonSerialized]
    public Dictionary<string, int> RegionMap = new Dictionary<string, int>();
    /// <summary>
    /// The triangles of all mesh colliders in one buffer.
    /// </summary>
    [NonSerialized]
    public UnmanagedTriangleArray AllRuntimeTriangles;
    /// <summary>
    /// Each mesh collider's range of <see cref="AllRuntimeTriangles"/>, by collider index.
    /// </summary>
    [NonSerialized]
    public SortedDictionary<int, MeshUnmanagedTrianglesRef> CollidersRuntimeTriangles = new SortedDictionary<int, MeshUnmanagedTrianglesRef>();

    public override void Loaded(IResourceManager resourceManager, Native.Allocator allocator) {
      for (int i = 0; i < StaticColliders2D.Length; ++i) {
        if (StaticColliders2D[i].ShapeType == Shape2DType.Polygon) {
          StaticColliders2D[i].PolygonCollider.Loaded(allocator);
        }
      }
      for (int i = 0; i < MapEntities.Length; ++i) {
        MapEntities[i].Initialize();
      }
      NavMeshes = new Dictionary<string, NavMesh>();
      foreach (var link in NavMeshLinks) {
        if (resourceManager.GetAsset(link.Id) is NavMesh navMesh && navMesh.Name != null) {
          NavMeshes[navMesh.Name] = navMesh;
        }
      }
      RegionMap = new Dictionary<string, int>();
      for (int i = 0; i < Regions.Length; ++i) {
        RegionMap[Regions[i]] = i;
      }
      InitializeStaticTriangles(resourceManager, allocator);
    }

    public override void Disposed(IResourceManager resourceManager, Native.Allocator allocator) {
      for (int i = 0; i < StaticColliders2D.Length; ++i) {
        StaticColliders2D[i].PolygonCollider?.Disposed(allocator);
      }
      AllRuntimeTriangles?.Free(allocator);
      CollidersRuntimeTriangles.Clear();
    }

    /// <summary>
    /// Sets up the mesh triangles when the map loads. A static map keeps the triangles it was
    /// given; <see cref="DynamicMap"/> reads its serialized ones.
    /// </summary>
    protected virtual void InitializeStaticTriangles(IResourceManager resourceManager, Native.Allocator allocator) {
      AllRuntimeTriangles ??= new UnmanagedTriangleArray();
    }

    /// <summary>
    /// The linked navmesh with the given name, or null.
    /// </summary>
    public NavMesh GetNavMesh(string name) {
      return name != null && NavMeshes.TryGetValue(name, out var navMesh) ? navMesh : null;
    }
  }
}
