namespace Quantum {
  using System;
  using System.Collections.Generic;
  using Core;
  using Physics3D;
  using Photon.Deterministic;
  using System.Linq;
  using static PhysicsCommon;

  /// <summary>
  /// A dynamic map that can be modified at run time after assets are loaded.
  /// Needs to be serialized using AssetSerializer.SerializeObject to be useable as an asset.
  /// Can only be modified in the verified frame and mutations are not rollback safe.
  /// </summary>
  [Serializable]
  public partial class DynamicMap : Map {
    
    /// <summary>
    /// Mesh collider data serialized as a byte array.
    /// </summary>
    public byte[] DynamicTriangleData;
    /// <summary>
    /// The <see cref="Map"/> this dynamic map was created from.
    /// </summary>
    public AssetRef<Map> SourceMap;

    /// <summary>
    /// Not serialized. It is reused as the write buffer across SerializeRuntimeTriangles calls and
    /// grown only when the estimated size exceeds it.
    /// </summary>
    [NonSerialized]
    private ByteStream _stream;
    /// <summary>
    /// Not serialized. It is shared by the write and read passes and cleared before each, so both
    /// passes start from the same mapper state.
    /// </summary>
    [NonSerialized]
    private TriangleCCW.VertexHashMapper _vertexHashMapper;

    /// <summary>
    /// The list of all free <see cref="MeshUnmanagedTrianglesRef"/> that can be used by newly created mesh colliders.
    /// </summary>
    public List<FreeTriangle> FreeTrianglePool = new List<FreeTriangle>();

    /// <summary>
    /// A callback that is called when the map is fully loaded to set up calculated data.
    /// </summary>
    /// <param name="resourceManager">The <see cref="IResourceManager"/></param>
    /// <param name="allocator">The <see cref="Allocator"/>.</param>
    public override void Loaded(IResourceManager resourceManager, Native.Allocator allocator) {
      base.Loaded(resourceManager, allocator);
    }

    /// <summary>
    /// Edit the triangles of an existing mesh collider.
    /// If existing triangles are edited CPU intensive rebuilding of the internal BVH data might be required when the scope is disposed.
    /// </summary>
    /// <param name="f">The verified <see cref="Quantum.Core.FrameBase"/>.</param>
    /// <param name="meshColliderIndex">The index of the mesh collider to edit.
    /// See <see cref="MapStaticCollider3D.StaticData"/> and <see cref="StaticColliderData.ColliderIndex"/>.
    /// Note that the index is not the index into the static collider array.</param>
    /// <returns><see cref="EditMeshScope"/></returns>
    public EditMeshScope EditMeshTriangles(FrameBase f, int meshColliderIndex) => new EditMeshScope(f, this, meshColliderIndex);

    /// <summary>
    /// Used internally to create the static triangles from the serialized <see cref="DynamicTriangleData"/>.
    /// </summary>
    /// <param name="resourceManager">The resource manager.</param>
    /// <param name="allocator">The <see cref="Allocator"/>.</param>
    protected override void InitializeStaticTriangles(IResourceManager resourceManager, Native.Allocator allocator) {
      // Null or empty data leaves the runtime triangles untouched. ReadRuntimeTriangles ignores
      // its stream argument and reads DynamicTriangleData directly.
      if (DynamicTriangleData != null && DynamicTriangleData.Length > 0) {
        ReadRuntimeTriangles(new ByteStream(DynamicTriangleData), CollidersRuntimeTriangles, allocator, ref AllRuntimeTriangles);
      }
    }

    /// <summary>
    /// Upper bound for the write buffer: a 12-byte header, 16 bytes per mesh entry and 47 bytes per
    /// used triangle. For example, 2 meshes with 10 used triangles give 12 + 32 + 470 = 514 bytes.
    /// </summary>
    private static int GetMaxSerializationSize(SortedDictionary<int, MeshUnmanagedTrianglesRef> dict, UnmanagedTriangleArray source) {
      int headerBytes = 8 + 4;
      int entryBytes = dict.Count * 4 * 4;
      int triBytes = (source?.UsedCountInternal ?? 0) * 47;
      return headerBytes + entryBytes + triBytes;
    }

    /// <summary>
    /// Serialize the runtime collider triangles.
    /// </summary>
    /// <param name="stream">The <see cref="ByteStream"/>.</param>
    /// <param name="source">The <see cref="UnmanagedTriangleArray"/> source containing all triangles.</param>
    /// <param name="runtimeTriangles">Generated triangle references. See <see cref="Map.CollidersRuntimeTriangles"/></param>
    [Obsolete("Override `SerializeRuntimeTriangles` method instead.")]
    protected virtual void WriteRuntimeTriangles(ByteStream stream, UnmanagedTriangleArray source, SortedDictionary<int, MeshUnmanagedTrianglesRef> runtimeTriangles) {
      // The stream argument is not used. The result always replaces DynamicTriangleData, including
      // with null when the source is null.
      DynamicTriangleData = SerializeRuntimeTriangles(source, runtimeTriangles);
    }

    /// <summary>
    /// Serialize the runtime collider triangles.
    /// </summary>
    /// <param name="tris">The triangles.</param>
    /// <param name="meshes">Generated triangle references. See <see cref="Map.CollidersRuntimeTriangles"/></param>
    /// <exception cref="IndexOutOfRangeException"></exception>
    protected virtual unsafe byte[] SerializeRuntimeTriangles(UnmanagedTriangleArray tris, SortedDictionary<int, MeshUnmanagedTrianglesRef> meshes) {
      // A null triangle array produces null data, which InitializeStaticTriangles and
      // DeserializeRuntimeTriangles both treat as "no triangles".
      if (tris == null) {
        return null;
      }

      // The used count must lie in 0..Capacity, because the size estimate and the header both
      // depend on it.
      if (tris.UsedCountInternal > tris.Capacity || tris.UsedCountInternal < 0) {
        throw new IndexOutOfRangeException($"Attempted to serialize a triangle array with an out of bounds used count, UsedCount: {tris.UsedCountInternal} Capacity: {tris.Capacity}");
      }

      int size = GetMaxSerializationSize(meshes, tris);
      if (_stream == null) {
        _stream = new ByteStream(size);
      }
      else if (_stream.Data == null || _stream.Data.Length < size) {
        _stream.Data = new byte[size];
        _stream.Position = 0;
      }
      else {
        _stream.Reset();
      }

      // Layout: capacity, used count and mesh count, then per mesh its key, first, capacity and
      // used count, then the triangle bodies. DeserializeRuntimeTriangles reads the same order.
      _stream.WriteInt(tris.Capacity);
      _stream.WriteInt(tris.UsedCountInternal);
      _stream.WriteInt(meshes?.Count ?? 0);

      if (meshes != null) {
        int usedTriangleCount = 0;
        foreach (var kvp in meshes) {
          var m = kvp.Value;
          _stream.WriteInt(kvp.Key);
          _stream.WriteInt(m.First);
          _stream.WriteInt(m.Capacity);
          _stream.WriteInt(m.UsedCount);
          usedTriangleCount += m.UsedCount;
        }

        // The mapper is sized from the first call only. Later calls reuse it after Clear.
        if (_vertexHashMapper == null) {
          _vertexHashMapper = new TriangleCCW.VertexHashMapper(usedTriangleCount);
        }
        _vertexHashMapper.Clear();
        // Triangle bodies follow the entries in ascending key order, as SortedDictionary
        // enumerates. The reader rebuilds a SortedDictionary and walks it in the same order. Only
        // the used part of each range is written, so free tail slots hold no data after loading.
        foreach (var kvp in meshes) {
          var m = kvp.Value;
          var ptr = m.GetTriangles(out var usedCount);
          for (int i = 0; i < usedCount; i++) {
            ptr[i].Serialize(_stream, true, _vertexHashMapper);
          }
        }
      }

      return _stream.ToArray();
    }

    /// <summary>
    /// Deserialize the runtime triangles from <see cref="DynamicTriangleData"/>.
    /// </summary>
    /// <param name="stream">The <see cref="ByteStream"/>.</param>
    /// <param name="dict">The Collider-Id to triangle bindings. <see cref="Map.CollidersRuntimeTriangles"/></param>
    /// <param name="allocator">The <see cref="Allocator"/>.</param>
    /// <param name="dest">The triangles that are the source of all data, <see cref="Map.AllRuntimeTriangles"/></param>
    [Obsolete("Override `DeserializeRuntimeTriangles` method instead.")]
    protected virtual void ReadRuntimeTriangles(ByteStream stream, SortedDictionary<int, MeshUnmanagedTrianglesRef> dict, Native.Allocator allocator, ref UnmanagedTriangleArray dest) {
      DeserializeRuntimeTriangles(DynamicTriangleData, ref dest, dict, allocator);
    }

    /// <summary>
    /// Deserialize the runtime triangles from <paramref name="data"/>.
    /// </summary>
    /// <param name="data">The data to create <see cref="ByteStream"/> from.</param>
    /// <param name="tris">The triangles that are the source of all data.</param>
    /// <param name="meshes">The Collider-Id to triangle bindings.</param>
    /// <param name="allocator">The <see cref="Allocator"/>.</param>
    protected virtual unsafe void DeserializeRuntimeTriangles(byte[] data, ref UnmanagedTriangleArray tris, SortedDictionary<int, MeshUnmanagedTrianglesRef> meshes, Native.Allocator allocator) {
      // Any previous array is freed and all bindings dropped before reading, so this replaces
      // rather than merges.
      tris?.Free(allocator);
      meshes.Clear();

      if (data == null || data.Length == 0) {
        return;
      }

      var stream = new ByteStream(data);
      int triangleCapacity = stream.ReadInt();
      int triangleCount = stream.ReadInt();
      int meshCount = stream.ReadInt();
      // The array is rebuilt at the stored capacity with the stored used count, so ranges keep
      // their original First offsets.
      tris = new UnmanagedTriangleArray(allocator, triangleCapacity) { UsedCountInternal = triangleCount };

      if (meshCount <= 0) {
        return;
      }

      int totalUsedCount = 0;
      for (int i = 0; i < meshCount; i++) {
        int key = stream.ReadInt();
        int first = stream.ReadInt();
        int capacity = stream.ReadInt();
        int usedCount = stream.ReadInt();
        totalUsedCount += usedCount;

        var m = new MeshUnmanagedTrianglesRef(tris, first, capacity, usedCount);
        // Add throws on a duplicate key, so each collider key may appear only once in the data.
        meshes.Add(key, m);
      }

      if (_vertexHashMapper == null) {
        _vertexHashMapper = new TriangleCCW.VertexHashMapper(totalUsedCount);
      }

      _vertexHashMapper.Clear();
      foreach (var kvp in meshes) {
        var m = kvp.Value;
        var ptr = m.GetTriangles(out var usedCount);
        for (int i = 0; i < usedCount; i++) {
          // The same Serialize call with the flag false fills the triangles in place, mirroring
          // the write loop.
          ptr[i].Serialize(stream, false, _vertexHashMapper);
        }
      }
    }
    
    /// <summary>
    /// From the provided pool, try to get a <see cref="FreeTriangle"/> that can contain more triangles than neely but that's as small as possible.
    /// </summary>
    internal bool TryGetAvailableTriangles(int countNeeded, out FreeTriangle triangle) {
      triangle = default;

      // A free block is accepted only if it is at most 25% larger than needed. Needing 8, a block
      // of 10 (overflow 0.25) is accepted and a block of 11 (0.375) is rejected. countNeeded must
      // be positive; AddMeshCollider rejects zero before calling.
      FP maxNormalizedOverflowAllowed = FP._0_25;
      int bestCount = Int32.MaxValue;
      int bestIndex = -1;
      for (int i = 0; i < FreeTrianglePool.Count; ++i) {
        var candidate = FreeTrianglePool[i].Count;
        if (candidate >= countNeeded) {
          var normalizedOverflow = (candidate - countNeeded) / (FP)countNeeded;
          // The strict < keeps the first of equally small candidates.
          if (normalizedOverflow <= maxNormalizedOverflowAllowed && candidate < bestCount) {
            bestCount = candidate;
            bestIndex = i;
          }
        }
      }

      if (bestIndex != -1) {
        triangle = FreeTrianglePool[bestIndex];
        // The chosen block leaves the pool, so it cannot be handed out twice.
        FreeTrianglePool.RemoveAt(bestIndex);
        return true;
      }

      return false;
    }

   /// <summary>
    /// Reserve space for more mesh colliders.
    /// Can only be used on Verified frames.
    /// </summary>
    /// <param name="f">The verified frame.</param>
    /// <param name="count">How many collider to create reservation for.</param>
    /// <param name="capacity">The maximum number of triangles each should have.</param>
    /// <param name="staticData">Additional static data for each collider, e.g. <see cref="PhysicalMaterial"/> and <see cref="PhysicsCommon.StaticColliderFlags"/>, defaults to null</param>
    /// <param name="resetPhysics">Resets and reinitializes <see cref="Physics3D"/> afterwards.</param>
    /// <returns>True if the reservation was successful, otherwise false.</returns>
    public unsafe bool ReserveMeshColliders(FrameBase f, int count, int capacity, in StaticColliderData? staticData = null, bool resetPhysics = true) {
      // This also returns false for a null frame.
      if (f?.IsVerified != true) {
        return false;
      }
      
      // The new colliders go into the frame's physics, so this map must be the frame's map.
      if (AssetObjectUtils.AreNotSame(f.Map, this)) {
        InternalLogStreams.LogError?.Log("Cannot reserve colliders for a map that is not set to the current frame map.");
        return false;
      }

      if (count <= 0 || capacity <= 0) {
        return false;
      }

      int runtimeTriangleCount = AllRuntimeTriangles?.Capacity ?? 0;
      // New ranges start after the current capacity, not the used count. With capacity 100, count
      // 3 and capacity 20, ranges start at 100, 120 and 140, and the total is 160.
      int spaceNeeded = count * capacity;
      int totalCount = runtimeTriangleCount + spaceNeeded;

      if (AllRuntimeTriangles == null) {
        AllRuntimeTriangles = new UnmanagedTriangleArray();
      }
      AllRuntimeTriangles.ReserveCapacity(f.Context.Allocator, totalCount);

      int staticColliderCount = StaticColliders3D?.Length ?? 0;
      int totalColliderCount = staticColliderCount + count;
      // Physics references are sized before the collider array grows, so physics can hold every
      // new slot.
      f.Physics3D.SceneMesh.StaticColliderReferences.EnsureCapacity(f.Context.Allocator, totalColliderCount);
      Array.Resize(ref StaticColliders3D, totalColliderCount);
      
      int runtimeIdx = runtimeTriangleCount;
      for (int i = staticColliderCount; i < totalColliderCount; i++) {
        // Each collider gets its own copy of the static data. MutableMode and ColliderIndex are
        // always overwritten, so caller values for these are ignored.
        var sd = staticData.GetValueOrDefault();
        sd.MutableMode = StaticColliderMutableMode.ToggleableStartOn;
        // The collider index equals its array slot and its key in CollidersRuntimeTriangles.
        sd.ColliderIndex = i;
        StaticColliders3D[i] = new MapStaticCollider3D {
          ShapeType = Shape3DType.Mesh,
          StaticData = sd
        };

        // Each reserved range starts empty (used count 0) with the full requested capacity.
        var rArr = new MeshUnmanagedTrianglesRef(AllRuntimeTriangles, runtimeIdx, capacity, 0);
        CollidersRuntimeTriangles.Add(i, rArr);
        runtimeIdx += capacity;
      }

      if (resetPhysics) {
        f.Physics3D.ResetMap();
        f.Physics3D.Init();
      } else {
        // Without a full reset, only the scene mesh is rebuilt from the map.
        f.Physics3D.SceneMesh.InitializeFromMap(f, this);
      }

      return true;
    }

    /// <summary>
    /// Add a new mesh collider at run time.
    /// Can only be used on Verified frames.
    /// If a collider with the same amount of triangles was removed the collider might get added in place (removing data fragmentation) and a worst case BVH update is not required.
    /// </summary>
    /// <param name="f">The verified frame.</param>
    /// <param name="vertices">A collection of vertices, can be 3 * TriangleCount or closed polyline of half TriangleCount where triangles are made of previous and next vertex in vertices.</param>
    /// <param name="indices">Optional, when collisions should be enabled for false (<see cref="StaticColliderData"/>), null can be passed. Collection of indices combining <paramref name="vertices"/> to triangles.</param>
    /// <param name="additionalCapacity">Additional triangle capacity.</param>
    /// <param name="staticData">Additional static data for collider, e.g. <see cref="PhysicalMaterial"/> and <see cref="PhysicsCommon.StaticColliderFlags"/>, defaults to null.</param>
    /// <param name="resetPhysics">Resets and reinitializes <see cref="Physics3D"/> afterwards.</param>
    /// <param name="position">Optional collider offset, defaults to Zero.</param>
    /// <param name="rotation">Optional collider offset, defaults to Identity.</param>
    /// <param name="material">Optional physics material, defaults to null.</param>
    /// <param name="smoothSphereCollisions">See <see cref="MapStaticCollider3D.SmoothSphereMeshCollisions"/> default to null.</param>
    /// <returns>The created mesh collider index, for <see cref="StaticData"/> and <see cref="StaticColliderData.ColliderIndex"/>>.</returns>
    public unsafe int AddMeshCollider(FrameBase f, IList<FPVector3> vertices, IList<int> indices = null, int additionalCapacity = 0, in StaticColliderData? staticData = null, bool resetPhysics = true, FPVector3? position = null, FPQuaternion? rotation = null, AssetRef<PhysicsMaterial>? material = null, bool smoothSphereCollisions = false) {
      if (!f.IsVerified) {
        return -1;
      }

      // This is the array's capacity. A new range appended at the end starts here.
      int usedTriangleCount = AllRuntimeTriangles?.Capacity ?? 0;
      // Triangle count comes from indices when given, otherwise from vertices taken three at a
      // time.
      int verticesTriangleCount = indices == null ? vertices.Count / 3 : indices.Count / 3;
      int totalTriangleCount = verticesTriangleCount + additionalCapacity;
      if (totalTriangleCount == 0) {
        InternalLogStreams.LogError?.Log("Cannot add a mesh collider with 0 triangles.");
        return -1;
      }

      var allTriangles = AllRuntimeTriangles ?? new UnmanagedTriangleArray();

      // try to reuse recycled triangle memory
      MeshUnmanagedTrianglesRef triRef;
      if (TryGetAvailableTriangles(totalTriangleCount, out var freeTriangle)) {
        // A recycled block keeps its own size as capacity, which can exceed the request by up to
        // 25%.
        triRef = new MeshUnmanagedTrianglesRef(allTriangles, freeTriangle.Start, freeTriangle.Count, verticesTriangleCount);
      } else {
        // reserve more space for the triangles
        int capacity = usedTriangleCount + totalTriangleCount;
        allTriangles.ReserveCapacity(f.Context.Allocator, capacity);
        triRef = new MeshUnmanagedTrianglesRef(allTriangles, usedTriangleCount, totalTriangleCount, verticesTriangleCount);
      }
      // The shared used count grows by the written triangles only, not by the extra capacity.
      allTriangles.UsedCountInternal += verticesTriangleCount;

      // The new collider's index is the current array length. It serves as the dictionary key and
      // as StaticDataIndex on every triangle.
      int triCount = StaticColliders3D.Length;
      f.Physics3D.SceneMesh.StaticColliderReferences.EnsureCapacity(f.Context.Allocator, triCount + 1);

      // write tris
      var colTris = triRef.GetTriangles(out _);
      bool hasIndices = indices != null;
      int triNodeCount = verticesTriangleCount * 3;
      var transform = Transform3D.Create(position ?? FPVector3.Zero, rotation ?? FPQuaternion.Identity);
      // Vertices are transformed only when a position or rotation is given; otherwise they are
      // stored as passed.
      bool transformIsDirty = position != null || rotation != null;
      for (int i = 0; i < triNodeCount; i += 3) {
        int j = i / 3;
        FPVector3 a, b, c;
        if (hasIndices) {
          a = vertices[indices[i]];
          b = vertices[indices[i + 1]];
          c = vertices[indices[i + 2]];
        } else {
          a = vertices[i + 0];
          b = vertices[i + 1];
          c = vertices[i + 2];
        }

        if (transformIsDirty) {
          a = transform.TransformPoint(a);
          b = transform.TransformPoint(b);
          c = transform.TransformPoint(c);
        }

        var tri = new TriangleCCW {
          A = a,
          B = b,
          C = c,
          TriIndexInStaticData = j,
          StaticDataIndex = triCount,
        };
        // Metadata is computed after the final vertex positions are set.
        tri.ComputeMetadata();
        colTris[j] = tri;
      }

      CollidersRuntimeTriangles.Add(triCount, triRef);
      // This stores the array that may have just been created above.
      AllRuntimeTriangles = allTriangles;
      
      var staticCollider = new MapStaticCollider3D {
        ShapeType = Shape3DType.Mesh,
      };

      if (staticData != null) {
        staticCollider.StaticData = staticData.Value;
      }

      if (material != null) {
        staticCollider.PhysicsMaterial = material.Value;
      }

      staticCollider.SmoothSphereMeshCollisions = smoothSphereCollisions;
      // These are set after copying staticData, so they override the caller's MutableMode and
      // ColliderIndex.
      staticCollider.StaticData.MutableMode = StaticColliderMutableMode.ToggleableStartOn;
      staticCollider.StaticData.ColliderIndex = triCount;

      ArrayUtils.Add(ref StaticColliders3D, staticCollider);

      // The collider and its triangle binding must be in the map before the scene mesh is rebuilt
      // from it and the range is inserted.
      f.Physics3D.SceneMesh.InitializeFromMap(f, this);
      f.Physics3D.SceneMesh.InsertMeshColliderUnchecked(triRef);
      // Physics is reset only when this map is the frame's map.
      if (resetPhysics && AssetObjectUtils.AreSame(f.Map, this)) {
        f.Physics3D.ResetMap();
        f.Physics3D.Init();
      }
      return triCount;
    }

    /// <summary>
    /// Add a new 2D collider at run time.
    /// Can only be used on Verified frames.
    /// </summary>
    /// <param name="f">The verified frame.</param>
    /// <param name="collider"><see cref="MapStaticCollider2D"/></param>
    /// <param name="resetPhysics">Resets and reinitializes <see cref="Physics2D"/> afterwards.</param>
    /// <returns>The created mesh collider index, for <see cref="StaticColliders2D"/> and <see cref="StaticData"/>.</returns>
    public int AddCollider2D(FrameBase f, MapStaticCollider2D collider, bool resetPhysics = true) {
      if (!f.IsVerified) {
        return -1;
      }
      if (collider.ShapeType == Shape2DType.None) {
        InternalLogStreams.LogError?.Log("Cannot add a 2D collider with ShapeType.None.");
        return -1;
      }
      if (collider.ShapeType == Shape2DType.Polygon) {
        // Polygon runtime data must exist before the collider is stored. The call does nothing if
        // the data is already valid.
        collider.PolygonCollider.Loaded(f.Context.Allocator);
      }
      int idx = StaticColliders2D.Length;
      // The index is set on this copy before Add, so the stored struct carries its own slot index.
      collider.StaticData.ColliderIndex = idx;
      ArrayUtils.Add(ref StaticColliders2D, collider);
      if (resetPhysics && AssetObjectUtils.AreSame(f.Map, this)) {
        f.Physics2D.ResetMap();
        f.Physics2D.Init();
      }
      return idx;
    }

    /// <summary>
    /// Add a new 3D collider at run time.
    /// Can only be used on Verified frames.
    /// </summary>
    /// <param name="f">The verified frame.</param>
    /// <param name="collider"><see cref="MapStaticCollider3D"/></param>
    /// <param name="resetPhysics">Resets and reinitializes <see cref="Physics3D"/> afterwards.</param>
    /// <returns>The created mesh collider index, for <see cref="StaticData"/> and <see cref="StaticColliders3D"/>.</returns>
    public int AddCollider3D(FrameBase f, MapStaticCollider3D collider, bool resetPhysics = true) {
      if (!f.IsVerified) {
        return -1;
      }

      switch (collider.ShapeType) {
        case Shape3DType.None:
          InternalLogStreams.LogError?.Log("Cannot add a 3D collider with ShapeType.None.");
          return -1;
        case Shape3DType.Mesh:
          // Mesh colliders need triangle ranges, which only AddMeshCollider sets up.
          InternalLogStreams.LogWarn?.Log("Use AddMeshCollider instead of AddCollider3D for mesh colliders.");
          return -1;
      }

      // A zero quaternion is replaced with identity, so the stored rotation is always usable.
      if (FPQuaternion.IsZero(collider.Rotation)) {
        collider.Rotation = FPQuaternion.Identity;
      }

      int idx = StaticColliders3D.Length;
      collider.StaticData.MutableMode = StaticColliderMutableMode.ToggleableStartOn;
      collider.StaticData.ColliderIndex = idx;
      ArrayUtils.Add(ref StaticColliders3D, collider);
      if (resetPhysics && AssetObjectUtils.AreSame(f.Map, this)) {
        f.Physics3D.ResetMap();
        f.Physics3D.Init();
      }
      return idx;
    }

    /// <summary>
    /// Remove a 3D collider at run time.
    /// Can only be used on Verified frames.
    /// </summary>
    /// <param name="f">The verified frame.</param>
    /// <param name="colliderId">The collider id, for <see cref="StaticData"/> and <see cref="StaticColliders3D"/>.</param>
    /// <param name="resetPhysics">Resets and reinitializes <see cref="Physics3D"/> afterwards.</param>
    /// <returns>True if a collider was removed, otherwise false.</returns>
    public bool RemoveCollider3D(FrameBase f, int colliderId, bool resetPhysics = true) {
      if (!f.IsVerified) {
        return false;
      }

      if (colliderId < 0 || colliderId >= StaticColliders3D.Length) {
        return false;
      }

      // Runs before the resize, which drops the last slot.
      MoveLastColliderInfo3DToTarget(f, colliderId);
      Array.Resize(ref StaticColliders3D, StaticColliders3D.Length - 1);
      if (resetPhysics && AssetObjectUtils.AreSame(f.Map, this)) {
        f.Physics3D.ResetMap();
        f.Physics3D.Init();
      }

      return true;
    }

    /// <summary>
    /// Remove all 3D colliders at run time.
    /// Can only be used on Verified frames.
    /// </summary>
    /// <param name="f">The verified frame.</param>
    public void RemoveAllColliders3D(FrameBase f) {
      if (!f.IsVerified) {
        return;
      }

      // Walks from the highest index down. Only mesh colliders go through RemoveMeshCollider, with
      // physics reset left to the single reset below.
      for (int i = StaticColliders3D.Length - 1; i >= 0; --i) {
        if (StaticColliders3D[i].ShapeType == Shape3DType.Mesh) {
          RemoveMeshCollider(f, i, false);
        }
      }

      StaticColliders3D = Array.Empty<MapStaticCollider3D>();
      // Unlike the single-remove methods, this always resets physics when the map matches.
      if (AssetObjectUtils.AreSame(f.Map, this)) {
        f.Physics3D.ResetMap();
        f.Physics3D.Init();
      }
    }

    /// <summary>
    /// Remove all 2D colliders at run time.
    /// Can only be used on Verified frames.
    /// </summary>
    /// <param name="f">The verified frame.</param>
    public void RemoveAllColliders2D(FrameBase f) {
      if (!f.IsVerified) {
        return;
      }

      StaticColliders2D = Array.Empty<MapStaticCollider2D>();
      if (AssetObjectUtils.AreSame(f.Map, this)) {
        f.Physics2D.ResetMap();
        f.Physics2D.Init();
      }
    }

    /// <summary>
    /// Remove a 2D collider at run time.
    /// Can only be used on Verified frames.
    /// </summary>
    /// <param name="f">The verified frame.</param>
    /// <param name="colliderId">The collider id, for <see cref="StaticColliders2D"/> and <see cref="StaticData"/>.</param>
    /// <param name="resetPhysics">Resets and reinitializes <see cref="Physics2D"/> afterwards.</param>
    /// <returns>True if a collider was removed, otherwise false.</returns>
    public bool RemoveCollider2D(FrameBase f, int colliderId, bool resetPhysics = true) {
      if (!f.IsVerified) {
        return false;
      }

      if (colliderId < 0 || colliderId >= StaticColliders2D.Length) {
        return false;
      }

      // Swap-remove: the last collider takes the freed slot and gets its new index. Removing 1
      // from 5 moves collider 4 to slot 1, so any stored index of the last collider becomes stale.
      int lastIdx = StaticColliders2D.Length - 1;
      if (colliderId != lastIdx) {
        StaticColliders2D[colliderId] = StaticColliders2D[lastIdx];
        StaticColliders2D[colliderId].StaticData.ColliderIndex = colliderId;
      }

      Array.Resize(ref StaticColliders2D, lastIdx);
      if (resetPhysics && AssetObjectUtils.AreSame(f.Map, this)) {
        f.Physics2D.ResetMap();
        f.Physics2D.Init();
      }

      return true;
    }

    /// <summary>
    /// Construct a <see cref="DynamicMap"/> from a <see cref="Map"/> asset.
    /// </summary>
    /// <param name="map">A map asset.</param>
    /// <returns>A Dynamic version of the map.</returns>
    [Obsolete("Use generic FromStaticMap()")]
    public static DynamicMap FromStaticMap(Map map) {
      return FromStaticMap<DynamicMap>(map);
    }

    /// <summary>
    /// Construct a <typeparamref name="T"/> map from a <see cref="Map"/> asset.
    /// </summary>
    /// <typeparam name="T">A type derived from <see cref="DynamicMap"/>.</typeparam>
    /// <param name="map">A map asset.</param>
    /// <returns>A Dynamic version of the map.</returns>
    public static T FromStaticMap<T>(Map map) where T : DynamicMap {
      var newMap = AssetObject.Create<T>();
      newMap.UserAsset = map.UserAsset;
      newMap.Scene = map.Scene;
      newMap.ScenePath = map.ScenePath;
      newMap.SceneGuid = map.SceneGuid;
      newMap.WorldSize = map.WorldSize;
      newMap.BucketsCount = map.BucketsCount;
      newMap.BucketsSubdivisions = map.BucketsSubdivisions;
      newMap.BucketingAxis = map.BucketingAxis;
      newMap.SortingAxis = map.SortingAxis;
      newMap.SceneMeshCellSize = map.SceneMeshCellSize;
      newMap.TriangleMeshCellSize = map.TriangleMeshCellSize;
      newMap.StaticPolygonColliderData = map.StaticPolygonColliderData;
      newMap.GridSizeX = map.GridSizeX;
      newMap.GridSizeY = map.GridSizeY;
      newMap.GridNodeSize = map.GridNodeSize;
      newMap.NavMeshLinks = map.NavMeshLinks;
      newMap.Regions = map.Regions;
      // The collider arrays are copied, so edits here never change the source map's arrays.
      newMap.StaticColliders2D = map.StaticColliders2D.ToArray();
      newMap.StaticColliders3D = map.StaticColliders3D.ToArray();
      newMap.SerializedTriangleDataUncompressedSize = map.SerializedTriangleDataUncompressedSize;
      newMap.NavMeshes = map.NavMeshes;
      newMap.RegionMap = map.RegionMap;

      // fix static collider mutable mode
      for (int i = 0; i < newMap.StaticColliders3D.Length; i++) {
        var collider = newMap.StaticColliders3D[i];
        // Mesh colliders marked Disabled become ToggleableStartOn. The struct copy must be written
        // back to take effect.
        if (collider.ShapeType == Shape3DType.Mesh && collider.StaticData.MutableMode == StaticColliderMutableMode.Immutable) {
          collider.StaticData.MutableMode = StaticColliderMutableMode.ToggleableStartOn;
          newMap.StaticColliders3D[i] = collider;
        }
      }

      // The cast lets the private stream be reached through DynamicMap.
      var dynamicMap = (DynamicMap) newMap;
      if (dynamicMap._stream == null) {
        dynamicMap._stream = new ByteStream();
      }

      // Packs the source map's runtime triangles into DynamicTriangleData for later loading.
      newMap.WriteRuntimeTriangles(dynamicMap._stream, map.AllRuntimeTriangles, map.CollidersRuntimeTriangles);
      newMap.SourceMap = map;

      return newMap;
    }
  }
}
