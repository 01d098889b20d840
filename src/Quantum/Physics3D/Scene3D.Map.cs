namespace Quantum.Physics3D {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;
  using static PhysicsCommon;

  unsafe partial struct Scene3D {
    /// <summary>
    /// Keeps the scene on the frame's map. The frame's static collider state always tracks the map
    /// (toggleable colliders that start off are disabled when tracking begins). When the map changed,
    /// or was reset, its static colliders are loaded: the buckets of the map, one static entry per
    /// collider (entry index = collider index, components in _staticComponents), their end points
    /// in the buckets, and the scene mesh with the mesh and terrain colliders' triangles. Query
    /// entries added before the load move behind the new statics.
    /// </summary>
    void UpdateMap(FrameBase frame, AssetRef<Map> mapRef) {
      var map = mapRef.Id.IsValid ? frame.FindAsset<Map>(mapRef.Id) : null;
      if (map != null) {
        TrackStaticColliders(frame, map);
      }

      var mesh = frame.Context.Physics3D._sceneMesh;
      if (_mapPhysicsData.IsValid && mapRef == _mapPhysicsData.CurrentMap && (map == null || mesh.CurrentMap == mapRef)) {
        return;
      }

      var allocator = frame.Context.Allocator;
      _mapPhysicsData = map != null ? new MapPhysicsData(map) : new MapPhysicsData();

      var bucketCount = _mapPhysicsData.BucketCount;
      if (_buckets.Capacity < bucketCount) {
        var old = _buckets.Capacity;
        _buckets.EnsureCapacity(allocator, bucketCount);
        for (var i = old; i < _buckets.Capacity; i++) {
          AllocateBroadphaseBucket(_buckets.GetBuffer() + i, allocator, i, MIN_ENTRY_CAPACITY, MIN_QUERY_CAPACITY, MIN_QUERY_ITEM_CAPACITY, MIN_MANIFOLD_CAPACITY);
        }
      }

      var colliders = map?.StaticColliders3D ?? Array.Empty<MapStaticCollider3D>();
      if (map != null) {
        LoadTerrains(frame, map);
        mesh.InitializeFromMap(frame, map);
      }

      // Query entries sit right after the statics; they keep their place behind the new ones.
      var count = colliders.Length;
      var queryEntries = _entriesCount - _staticComponentsCount;
      var oldStatics = _staticComponentsCount;
      ResetAndEnsureStaticComponentsCapacity(allocator, count);
      if (_entriesCapacity < count + queryEntries) {
        var capacity = Utils.GetNextPowerOfTwo(count + queryEntries);
        _entries = allocator.ExpandArray(_entries, _entriesCapacity, capacity);
        _entriesCapacity = capacity;
      }
      Native.Utils.Move(_entries + count, _entries + oldStatics, sizeof(Entry3D) * queryEntries);
      for (var i = 1; i < _queriesCount; i++) {
        _queries[i].EntryIndex += count - oldStatics;
      }
      for (var i = 0; i < queryEntries; i++) {
        _entries[count + i].Index = count + i;
      }

      var buckets = _buckets.GetBuffer();
      for (var b = 0; b < bucketCount; b++) {
        buckets[b].EndPointData.ResetAndEnsureStaticEndPointsCapacity(allocator, Math.Max(2, count * 2));
      }
      for (var t = 0; t < _tlsCount; t++) {
        _tls[t].Static.ResetAndEnsureCapacity(allocator, Math.Max(1, count));
        _tls[t].StaticTrigger.ResetAndEnsureCapacity(allocator, Math.Max(1, count));
      }

      _meshEntriesCount = 0;
      for (var i = 0; i < count; i++) {
        ref var collider = ref colliders[i];
        var components = _staticComponents + i;
        var rotation = FPQuaternion.IsZero(collider.Rotation) ? FPQuaternion.Identity : collider.Rotation;
        components->Transform = Transform3D.Create(collider.Position, rotation);
        components->Collider = default;
        components->Collider.Layer = collider.Layer;
        components->Collider.IsTrigger = collider.StaticData.IsTrigger;
        components->Collider._material = collider.PhysicsMaterial;
        components->Collider.Shape = StaticShape(ref collider, i);

        var entry = _entries + i;
        *entry = default;
        entry->Index = i;
        entry->StaticColliderIndex = i;
        entry->Transform3D = &components->Transform;
        entry->Collider3D = &components->Collider;
        entry->Shape = &components->Collider.Shape;
        entry->UseSmoothSphereMeshCollision = collider.SmoothSphereMeshCollisions;
        fixed (Scene3D* self = &this) {
          entry->Material = GetMaterial(frame, self, collider.PhysicsMaterial);
        }
        if (entry->Shape->_type == Shape3DType.Mesh) {
          // Mesh triangles are found through the scene mesh grid, not through end points.
          _meshEntriesCount++;
          continue;
        }
        Entry3D.UpdateNarrowAndAabb(entry, components->Transform.Position, rotation);
        InsertEndPoints(entry->AABB, i | 0x40000000, ref _mapPhysicsData, buckets, out entry->BucketStart, out entry->BucketEnd);
        entry->BucketIncrement = 1;
      }

      _staticComponentsCount = count;
      _entriesCount = count + queryEntries;
    }

    /// <summary>
    /// The shape of a map's static collider; mesh and terrain colliders become mesh shapes whose
    /// triangles the scene mesh holds under the collider's index.
    /// </summary>
    static Shape3D StaticShape(ref MapStaticCollider3D collider, int index) {
      switch (collider.ShapeType) {
        case Shape3DType.Sphere: return Shape3D.CreateSphere(collider.SphereRadius);
        case Shape3DType.Box: return Shape3D.CreateBox(collider.BoxExtents);
        case Shape3DType.Capsule: return Shape3D.CreateCapsule(collider.CapsuleRadius, collider.CapsuleExtent);
        case Shape3DType.Mesh:
        case Shape3DType.Terrain: return Shape3D.CreateMesh(index);
        default: throw new ArgumentOutOfRangeException(nameof(collider.ShapeType), collider.ShapeType, null);
      }
    }

    /// <summary>
    /// The compiled data of a collider's material: the given one, else the config's default, else
    /// the scene's fallback.
    /// </summary>
    static PhysicsMaterialData* GetMaterial(FrameBase frame, Scene3D* scene, AssetRef<PhysicsMaterial> material) {
      if (!material.Id.IsValid) {
        material = frame.Context._physicsConfig.DefaultPhysicsMaterial;
      }
      if (material.Id.IsValid && frame.TryFindAsset(material, out var asset) && asset.MaterialData != null) {
        return asset.MaterialData;
      }
      return &scene->_fallbackMaterialData;
    }

    /// <summary>
    /// Makes the frame's static collider state follow the map: a newly tracked map starts with its
    /// ToggleableStartOff colliders disabled; colliders added to it later start enabled.
    /// </summary>
    static void TrackStaticColliders(FrameBase frame, Map map) {
      var state = &frame._physicsStateInternal3D->MapStaticCollidersState;
      var colliders = map.StaticColliders3D;
      if (state->TrackedMap != (AssetRef<Map>)map) {
        state->ResetAndEnsureStaticColliderCapacity(frame.Heap, map, colliders.Length);
        for (var i = 0; i < colliders.Length; i++) {
          if (colliders[i].StaticData.MutableMode == StaticColliderMutableMode.ToggleableStartOff) {
            state->SetStaticColliderEnabled(frame.Heap, i, false);
          }
        }
      } else if (state->StaticCollidersCount != colliders.Length) {
        state->EnsureStaticColliderCapacity(frame.Heap, colliders.Length);
      }
    }

    /// <summary>
    /// Adds the triangles of the map's terrain colliders to its runtime triangles (once per
    /// collider), so the scene mesh holds them like a mesh collider's.
    /// </summary>
    static void LoadTerrains(FrameBase frame, Map map) {
      for (var i = 0; i < map.StaticColliders3D.Length; i++) {
        if (map.StaticColliders3D[i].ShapeType != Shape3DType.Terrain || map.CollidersRuntimeTriangles.ContainsKey(i) ||
            !frame.TryFindAsset(map.StaticColliders3D[i].TerrainCollider, out var terrain)) {
          continue;
        }
        var source = terrain.MeshTriangles;
        var all = map.AllRuntimeTriangles ??= new UnmanagedTriangleArray();
        var first = all.UsedCountInternal;
        all.ReserveCapacity(frame.Context.Allocator, first + source.Triangles.Length);
        var triangles = all.GetTriangles(out _);
        for (var t = 0; t < source.Triangles.Length; t++) {
          var tri = source.GetTriangle(t);
          tri.StaticDataIndex = i;
          tri.TriIndexInStaticData = t;
          tri.ComputeMetadata();
          triangles[first + t] = tri;
        }
        all.UsedCountInternal += source.Triangles.Length;
        map.CollidersRuntimeTriangles.Add(i, new MeshUnmanagedTrianglesRef(all, first, source.Triangles.Length, source.Triangles.Length));
      }
    }
  }
}
