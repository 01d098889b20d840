/*
 * Builds and refills the 2D physics scene. Allocate reserves every buffer once from the frame
 * context's allocator. UpdateMap reloads the map's static colliders only when the map or its
 * collider count changed, and CreateEntries rebuilds the per-step entries on top of them. Statics
 * come first, at entry indices equal to their collider index, followed by the query entries and
 * then one entry per enabled entity collider and compound part. Static entries point into the
 * scene's own static component array, while dynamic entries point into frame components. Buckets
 * grow when a map needs more of them, and each enabled static gets its end points inserted into
 * them.
 */
namespace Quantum.Physics2D {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;
  using static PhysicsCommon;

  unsafe partial struct Scene2D {
    /// <summary>
    /// The map whose static colliders fill the first entries of the scene.
    /// </summary>
    AssetRef<Map> _staticsMap;

    /// <summary>
    /// A scene with the buffers of the context's physics config (raised to working minimums); the
    /// step's tasks are registered with the context's task system.
    /// </summary>
    public static Scene2D* Allocate(FrameContext context) {
      var allocator = context.Allocator;
      var config = context._physicsConfig;
      var scene = (Scene2D*)allocator.AllocAndClear(sizeof(Scene2D));

      // Each capacity is the config value raised to its minimum; e.g. a configured 16 against a
      // minimum of 64 gives 64. The entries, queries and manifolds values size both the scene's
      // own buffers and every bucket's.
      var entries = Math.Max(config.DefaultEntriesCapacity, MIN_ENTRY_CAPACITY);
      var queries = Math.Max(config.DefaultQueriesCapacity, MIN_QUERY_CAPACITY);
      var manifolds = Math.Max(config.DefaultManifoldsCapacity, MIN_MANIFOLD_CAPACITY);
      var joints = Math.Max(config.DefaultJointsCapacity, MIN_JOINTS_CAPACITY);

      scene->_buckets = new UnsafeBuffer<Bucket>(allocator, Math.Max(config.DefaultBucketsCapacity, MIN_BUCKETS_CAPACITY));
      // Every bucket gets the same capacities and is passed its own index.
      for (var i = 0; i < scene->_buckets.Capacity; i++) {
        AllocateBroadphaseBucket(scene->_buckets.GetBuffer() + i, allocator, i, entries, queries, Math.Max(config.DefaultQueryItemsCapacity, MIN_QUERY_ITEM_CAPACITY), manifolds);
      }

      // Each simulation thread gets its sort buffers and the vertex slots of box polygons.
      scene->_tlsCount = context.TaskContext.ThreadCount;
      scene->_tls = (Tls*)allocator.AllocAndClear(sizeof(Tls) * scene->_tlsCount);
      for (var i = 0; i < scene->_tlsCount; i++) {
        var tls = scene->_tls + i;
        // Four vertex slots and four normal slots, the corner count of one box.
        tls->BoxVertices = (FPVector2*)allocator.AllocAndClear(sizeof(FPVector2) * 4);
        tls->BoxNormals = (FPVector2*)allocator.AllocAndClear(sizeof(FPVector2) * 4);
        // Prefix and count arrays for a radix sort, each sized to Radix.BUCKETS.
        tls->RadixPref = (int*)allocator.AllocAndClear(sizeof(int) * Radix.BUCKETS);
        tls->RadixCount = (int*)allocator.AllocAndClear(sizeof(int) * Radix.BUCKETS);
      }

      scene->_entries = (Entry2D*)allocator.AllocAndClear(sizeof(Entry2D) * entries);
      scene->_entriesCapacity = entries;
      scene->_queries = (Query2D*)allocator.AllocAndClear(sizeof(Query2D) * queries);
      scene->_queriesCapacity = queries;
      // One counter per query in every bucket: e.g. 64 queries and 4 buckets give 256 ints.
      scene->_queriesPerBucketManifoldsCapacity = queries * scene->_buckets.Capacity;
      scene->_queriesPerBucketManifolds = (int*)allocator.AllocAndClear(sizeof(int) * scene->_queriesPerBucketManifoldsCapacity);
      // One persistent hit collection per query slot, so HitCollections shares the queries
      // capacity with _queries.
      scene->HitCollections = (HitCollection*)allocator.AllocAndClear(sizeof(HitCollection) * queries);
      scene->_hitCollectionsCapacity = queries;
      for (var i = 0; i < queries; i++) {
        scene->HitCollections[i] = new HitCollection(config.DefaultHitCollectionItemsCapacity, HitCollection.Modes.Persistent, context);
      }

      // Islands start small; GetNextIsland gives slots grown later their own buffers.
      scene->_islands = new UnsafeBuffer<Island2D>(allocator, Math.Max(config.DefaultIslandsCapacity, MIN_ISLAND_CAPACITY));
      for (var i = 0; i < scene->_islands.Capacity; i++) {
        scene->_islands.GetBuffer()[i].Init(allocator, 4, 4);
      }

      scene->_collisionSolverManifolds = new UnsafePointerBuffer<CollisionManifold2D>(allocator, manifolds);
      // Three constraint slots per manifold of capacity, since Task_CollisionSolverInit writes one
      // constraint for the mean point and, with several points, one per point.
      scene->_collisionSolverData = new UnsafeBuffer<ConstraintData>(allocator, manifolds * 3);
      scene->_jointEntries = new UnsafePointerBuffer<Entry2D>(allocator, joints);
      scene->_jointConstraintData = new UnsafeBuffer<ConstraintData>(allocator, joints);
      scene->_solverEntries = new UnsafePointerBuffer<Entry2D>(allocator, entries);
      scene->_ccdManifolds = new UnsafePointerBuffer<ManifoldData2D>(allocator, manifolds);

      // Task buffers are sized from the same config before the step's callbacks are registered
      // with the context's task system.
      scene->_taskData.Allocate(allocator, config);
      scene->_taskData.RegisterCallbacks(context.TaskContext);
      return scene;
    }

    /// <summary>
    /// Loads the static colliders of the map into the first entries, with their end points in the
    /// buckets. Nothing happens while the scene already holds this map's colliders.
    /// </summary>
    void UpdateMap(FrameBase frame, AssetRef<Map> mapRef) {
      // An invalid reference yields no map and an empty collider array, so a load then clears the
      // statics.
      var map = mapRef.Id.IsValid ? frame.FindAsset<Map>(mapRef.Id) : null;
      var colliders = map?.StaticColliders2D ?? Array.Empty<MapStaticCollider2D>();
      // Reloading is skipped only when the scene's map, the physics data's map and the collider
      // count all match. A changed count under the same reference still forces a reload.
      if (_staticsMap == mapRef && _mapPhysicsData.CurrentMap == mapRef && _staticComponentsCount == colliders.Length) {
        return;
      }

      // LoadStatics works on a scene pointer, so the struct's address is fixed for the call.
      fixed (Scene2D* scene = &this) {
        LoadStatics(frame.Context.Allocator, scene, map, mapRef, colliders);
      }
    }

    static void LoadStatics(Native.Allocator allocator, Scene2D* scene, Map map, AssetRef<Map> mapRef, MapStaticCollider2D[] colliders) {
      // With no map, the physics data falls back to its default value.
      scene->_mapPhysicsData = map != null ? new MapPhysicsData(map) : default;
      scene->_staticsMap = mapRef;

      var bucketCount = scene->_mapPhysicsData.BucketCount;
      // Buckets only grow. Added buckets get minimum capacities rather than config defaults, and
      // existing buckets are kept.
      if (bucketCount > scene->_buckets.Capacity) {
        var old = scene->_buckets.Capacity;
        scene->_buckets.EnsureCapacity(allocator, bucketCount);
        for (var i = old; i < scene->_buckets.Capacity; i++) {
          AllocateBroadphaseBucket(scene->_buckets.GetBuffer() + i, allocator, i, MIN_ENTRY_CAPACITY, MIN_QUERY_CAPACITY, MIN_QUERY_ITEM_CAPACITY, MIN_MANIFOLD_CAPACITY);
        }
      }

      // The entry count restarts at zero so static collider i lands at entry i, which the end
      // point loop below relies on when it reads _entries + i.
      scene->ResetAndEnsureStaticComponentsCapacity(allocator, colliders.Length);
      scene->_entriesCount = 0;
      for (var i = 0; i < colliders.Length; i++) {
        ref var c = ref colliders[i];
        // Component i belongs to collider i and is cleared first, so nothing from an earlier map
        // remains.
        var components = scene->_staticComponents + i;
        *components = default;
        components->Transform.Position = c.Position;
        components->Transform.Rotation = c.Rotation;
        components->TransformVertical.Position = c.VerticalOffset;
        components->TransformVertical.Height = c.Height;

        var collider = &components->Collider;
        // A shape type not listed here, such as None, leaves the cleared default shape, and the
        // Enabled rule below keeps such a collider off.
        switch (c.ShapeType) {
          case Shape2DType.Circle: collider->Shape = Shape2D.CreateCircle(c.CircleRadius); break;
          case Shape2DType.Box: collider->Shape = Shape2D.CreateBox(c.BoxExtents); break;
          case Shape2DType.Polygon: collider->Shape = Shape2D.CreatePolygon(c.PolygonCollider); break;
          case Shape2DType.Edge: collider->Shape = Shape2D.CreateEdge(c.EdgeExtent); break;
          case Shape2DType.Capsule: collider->Shape = Shape2D.CreateCapsule(c.CapsuleRadius, c.CapsuleExtent); break;
        }
        collider->Layer = c.Layer;
        collider->Material = c.PhysicsMaterial;
        collider->IsTrigger = c.StaticData.IsTrigger;
        // A collider that can be switched on at run time starts off when its map says so.
        collider->Enabled = c.StaticData.MutableMode != StaticColliderMutableMode.ToggleableStartOff && c.ShapeType != Shape2DType.None;

        // Static entries point at scene-owned components instead of frame components, and take the
        // fallback material just like dynamic entries.
        var entry = scene->GetNextEntry(allocator, out var index);
        *entry = default;
        entry->Index = index;
        entry->StaticColliderIndex = i;
        entry->Transform2D = &components->Transform;
        entry->Transform2DVertical = &components->TransformVertical;
        entry->Collider = collider;
        entry->Shape = &collider->Shape;
        entry->Material = &scene->_fallbackMaterialData;
        if (c.ShapeType == Shape2DType.Polygon) {
          entry->Polygon.Init(c.PolygonCollider);
        }
        // Disabled statics get no narrow-phase data or AABB, and the loop below gives them no end
        // points.
        if (collider->Enabled) {
          entry->UpdateNarrowAndAabb();
        }
      }
      scene->_staticComponentsCount = colliders.Length;

      var buckets = scene->_buckets.GetBuffer();
      for (var b = 0; b < bucketCount; b++) {
        // Every bucket reserves two end points per collider, with a floor of two: five colliders
        // give ten, and none gives two.
        buckets[b].EndPointData.ResetAndEnsureStaticEndPointsCapacity(allocator, Math.Max(2, colliders.Length * 2));
      }
      for (var i = 0; i < colliders.Length; i++) {
        var entry = scene->_entries + i;
        if (entry->Collider->Enabled) {
          // The entry's index is passed combined with a fixed high bit, and the bucket range the
          // insert covers is written into BucketStart and BucketEnd.
          InsertEndPoints(entry->AABB, i | 0x40000000, ref scene->_mapPhysicsData, buckets, out entry->BucketStart, out entry->BucketEnd);
          entry->BucketIncrement = 1;
        }
      }
    }

    /// <summary>
    /// One entry per enabled collider of an entity with a transform (and one per part of a compound
    /// shape, after its root), after the statics and the query entries of this step.
    /// </summary>
    static void CreateEntries(FrameThreadSafe frame, Scene2D* scene) {
      FrameBase f = frame;
      var allocator = f.Context.Allocator;

      // State of an earlier step is dropped here too, as a resimulated tick does not reset the scene.
      scene->CachedSettings = *f.PhysicsSceneSettings;
      scene->_callbacksWereCalled = false;
      scene->_bucketsProcessedBroadPhase = 0;
      scene->_islandsProcessedCorrection = 0;
      scene->_islandsProcessedSleepDetection = 0;
      scene->_islands.Reset();
      scene->_collisionSolverManifolds.Reset();
      scene->_collisionSolverData.Reset();
      scene->_taskData.Reset();
      scene->_entriesCount = scene->_staticComponentsCount + scene->_queriesCount - 1;

      foreach (var pair in frame.GetComponentBlockIterator<PhysicsCollider2D>()) {
        var collider = pair.Component;
        // Disabled colliders, shapeless ones and entities without a Transform2D get no entry. A
        // missing Transform2DVertical only leaves that pointer null.
        if (!collider->Enabled || collider->Shape._type == Shape2DType.None || !frame.TryGetPointer<Transform2D>(pair.Entity, out var transform)) {
          continue;
        }

        var entry = scene->GetNextEntry(allocator, out var index);
        *entry = default;
        entry->Index = index;
        entry->Ref = pair.Entity;
        entry->StaticColliderIndex = -1;
        entry->Transform2D = transform;
        entry->Collider = collider;
        entry->Shape = &collider->Shape;
        entry->Material = &scene->_fallbackMaterialData;
        if (frame.TryGetPointer<Transform2DVertical>(pair.Entity, out var vertical)) {
          entry->Transform2DVertical = vertical;
        }
        // A disabled body is ignored, which leaves Body null. A kinematic body is kept but marked
        // non-dynamic, so the solvers give it no inverse mass.
        if (frame.TryGetPointer<PhysicsBody2D>(pair.Entity, out var body) && body->Enabled) {
          entry->Body = body;
          entry->HasDynamicBody = !body->IsKinematic;
          Entry2D.CalculateRotatedCenterOfMass(entry, transform->Rotation);
          // Joints are attached only to entries with an enabled body, and only when there is at
          // least one joint.
          if (frame.TryGetPointer<PhysicsJoints2D>(pair.Entity, out var joints) && joints->Count > 0) {
            entry->Joints = joints;
          }
        }
        if (frame.TryGetPointer<PhysicsCallbacks2D>(pair.Entity, out var callbacks)) {
          entry->Callbacks = callbacks;
          callbacks->UpdateFrame(f.Number);
          entry->HasStaticTriggerCallbacks = (callbacks->Flags & StaticTriggerCallbacks) != 0;
          entry->HasDynamicTriggerCallbacks = (callbacks->Flags & DynamicTriggerCallbacks) != 0;
        }
        if (collider->Shape._type == Shape2DType.Polygon) {
          entry->Polygon.Init(frame.FindAsset<PolygonCollider>(collider->Shape.Polygon.AssetRef.Id));
        }
        // Every dynamic entry gets its narrow-phase data and AABB. A compound root does so before
        // its parts are appended with the root's index.
        entry->UpdateNarrowAndAabb();
        if (collider->Shape._type == Shape2DType.Compound) {
          CreateCompoundEntries(frame, scene, index, &collider->Shape);
        }
      }

      // Entries stay in place from here on, so compound parts can point at their roots.
      var dynamic = scene->DynamicEntries;
      for (var i = 0; i < scene->DynamicEntriesCount; i++) {
        if (dynamic[i].HasCompoundRoot) {
          // Only entries with a compound root are set up again here, once every entry exists, and
          // their narrow data and AABB are recomputed.
          dynamic[i].Init(scene);
          dynamic[i].UpdateNarrowAndAabb();
        }
      }
    }
  }
}
