/*
 * Runs the 3D physics queries: linecasts, shape casts and shape overlaps. A query can be queued,
 * to be resolved after the step by Task_QueryResolve, or resolved at once on the calling thread.
 * Both routes build a Query3D and an Entry3D whose AABB bounds the query. ResolveQuery then tests
 * that entry against the map's static colliders, the scene mesh triangles and every entity
 * collider, and writes the results into a hit collection. Queued queries reserve their slots in
 * _queries, the entries and the hit collections when they are added. The entry's contents are
 * filled only at resolve time. Shape casts find a first overlap by sampling and then refine it by
 * bisection.
 */
namespace Quantum.Physics3D {
  using System;
  using System.Threading;
  using Photon.Deterministic;
  using Quantum.Core;
  using static PhysicsCommon;

  unsafe partial struct Scene3D {
    #region Adding queries

    /// <summary>
    /// A query resolved at the end of this frame's step; its hits are read with the returned ref.
    /// </summary>
    PhysicsQueryRef AddQuery(FrameBase frame, QueryType type, bool firstHitOnly, int layerMask, QueryOptions options, out Query3D* query, out int index) {
      // The hit collection is reserved first; its ref is stored in the query and is also what the
      // caller receives.
      GetNextHitCollection(frame, out var queryRef);
      query = GetNextQuery(frame.Context.Allocator, out index);
      *query = default;
      query->Type = type;
      query->Options = options;
      query->LayerMask = layerMask;
      query->FirstHitOnly = firstHitOnly;
      query->HitCollectionRef = queryRef;
      // -1 means no entry has been reserved yet; the broadphase adders test this value before
      // reserving one.
      query->EntryIndex = -1;
      return queryRef;
    }

    internal PhysicsQueryRef AddBroadphaseLinecast(FrameBase frame, FPVector3* start, FPVector3* end, bool firstHitOnly, int layerMask, QueryOptions options) {
      var queryRef = AddQuery(frame, QueryType.Linecast, firstHitOnly, layerMask, options, out var query, out _);
      query->Parameters.Linecast.Start = *start;
      query->Parameters.Linecast.End = *end;
      // Reserves only an entry slot; InitQueryEntry fills it when the query is resolved.
      GetNextEntry(frame.Context.Allocator, out query->EntryIndex);
      return queryRef;
    }

    internal PhysicsQueryRef AddBroadphaseShapeCast(FrameBase frame, FPVector3* start, FPQuaternion* rotation, Shape3D* shape, FPVector3* translation, bool firstHitOnly, int layerMask, QueryOptions options) {
      var queryRef = AddQuery(frame, QueryType.ShapeCast, firstHitOnly, layerMask, options, out var query, out var index);
      query->Parameters.ShapeCast.Shape = *shape;
      query->Parameters.ShapeCast.Position = *start;
      query->Parameters.ShapeCast.Rotation = *rotation;
      query->Parameters.ShapeCast.Translation = *translation;
      if (shape->_type == Shape3DType.Compound) {
        // Every part becomes a query of its own sharing the hit collection.
        AddBroadphaseCompoundShapeCast(frame, index, shape);
      }
      // The entry is reserved only when EntryIndex is still -1 after the compound handling.
      if (_queries[index].EntryIndex == -1) {
        GetNextEntry(frame.Context.Allocator, out _queries[index].EntryIndex);
      }
      return queryRef;
    }

    internal PhysicsQueryRef AddBroadphaseShapeOverlap(FrameBase frame, FPVector3* position, FPQuaternion* rotation, Shape3D* shape, int layerMask, QueryOptions options) {
      // Overlaps always pass firstHitOnly as false, so they report every hit.
      var queryRef = AddQuery(frame, QueryType.ShapeOverlap, false, layerMask, options, out var query, out var index);
      query->Parameters.ShapeOverlap.Shape = *shape;
      query->Parameters.ShapeOverlap.Position = *position;
      query->Parameters.ShapeOverlap.Rotation = *rotation;
      if (shape->_type == Shape3DType.Compound) {
        AddBroadphaseCompoundShapeOverlap(frame, index, shape);
      }
      if (_queries[index].EntryIndex == -1) {
        GetNextEntry(frame.Context.Allocator, out _queries[index].EntryIndex);
      }
      return queryRef;
    }

    #endregion

    #region Immediate queries

    /// <summary>
    /// The entry comes from the calling thread's TLS and is overwritten by each immediate query on
    /// that thread; hits go straight into the caller's collection.
    /// </summary>
    internal static void Linecast(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, FPVector3* start, FPVector3* end, bool firstHitOnly, int layerMask, QueryOptions options) {
      Query3D query = default;
      query.Type = QueryType.Linecast;
      query.Options = options;
      query.LayerMask = layerMask;
      query.FirstHitOnly = firstHitOnly;
      query.Parameters.Linecast.Start = *start;
      query.Parameters.Linecast.End = *end;
      var entry = &scene->GetTLS(frame.Thread)->Entry;
      InitQueryEntry(scene, &query, entry);
      ResolveQuery(frame, scene, hits, &query, entry);
    }

    internal static void ShapeCast(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, FPVector3* start, FPQuaternion* rotation, Shape3D* shape, FPVector3* translation, bool firstHitOnly, int layerMask, QueryOptions options) {
      Query3D query = default;
      query.Type = QueryType.ShapeCast;
      query.Options = options;
      query.LayerMask = layerMask;
      query.FirstHitOnly = firstHitOnly;
      query.Parameters.ShapeCast.Shape = *shape;
      query.Parameters.ShapeCast.Position = *start;
      query.Parameters.ShapeCast.Rotation = *rotation;
      query.Parameters.ShapeCast.Translation = *translation;
      var entry = &scene->GetTLS(frame.Thread)->Entry;
      // Compound shapes go to CompoundShapeCast instead of a single entry.
      if (shape->_type == Shape3DType.Compound) {
        CompoundShapeCast(frame, scene, &query, entry, hits, shape);
      } else {
        InitShapeCastEntry(scene, &query, shape, entry);
        ResolveQuery(frame, scene, hits, &query, entry);
      }
    }

    internal static void OverlapShape(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, FPVector3* position, FPQuaternion* rotation, Shape3D* shape, int layerMask, QueryOptions options) {
      Query3D query = default;
      query.Type = QueryType.ShapeOverlap;
      query.Options = options;
      query.LayerMask = layerMask;
      query.Parameters.ShapeOverlap.Shape = *shape;
      query.Parameters.ShapeOverlap.Position = *position;
      query.Parameters.ShapeOverlap.Rotation = *rotation;
      var entry = &scene->GetTLS(frame.Thread)->Entry;
      if (shape->_type == Shape3DType.Compound) {
        OverlapCompoundShape(frame, scene, &query, entry, hits, shape);
      } else {
        InitShapeOverlapEntry(scene, &query, shape, entry);
        ResolveQuery(frame, scene, hits, &query, entry);
      }
    }

    #endregion

    #region Resolving

    static void InitQueryEntry(Scene3D* scene, Query3D* query, Entry3D* entry) {
      switch (query->Type) {
        case QueryType.ShapeCast:
          InitShapeCastEntry(scene, query, &query->Parameters.ShapeCast.Shape, entry);
          break;
        case QueryType.ShapeOverlap:
          InitShapeOverlapEntry(scene, query, &query->Parameters.ShapeOverlap.Shape, entry);
          break;
        // Linecast: the AABB is the per-axis min and max of the raw start and end values. Example:
        // X from 5 to 2 gives MinX 2 and MaxX 5 in raw units.
        default: {
          *entry = default;
          // -1 stops the query entry from being read as a map static collider.
          entry->StaticColliderIndex = -1;
          var a = query->Parameters.Linecast.Start;
          var b = query->Parameters.Linecast.End;
          entry->AABB.MinX = (int)Math.Min(a.X.RawValue, b.X.RawValue);
          entry->AABB.MaxX = (int)Math.Max(a.X.RawValue, b.X.RawValue);
          entry->AABB.MinY = (int)Math.Min(a.Y.RawValue, b.Y.RawValue);
          entry->AABB.MaxY = (int)Math.Max(a.Y.RawValue, b.Y.RawValue);
          entry->AABB.MinZ = (int)Math.Min(a.Z.RawValue, b.Z.RawValue);
          entry->AABB.MaxZ = (int)Math.Max(a.Z.RawValue, b.Z.RawValue);
          break;
        }
      }
    }

    /// <summary>
    /// The query's shape at its start pose; the AABB also covers the end of the sweep.
    /// </summary>
    static void InitShapeCastEntry(Scene3D* scene, Query3D* query, Shape3D* shape, Entry3D* entry) {
      *entry = default;
      entry->StaticColliderIndex = -1;
      entry->Shape = shape;
      var p = &query->Parameters.ShapeCast;
      // Places the shape at its start pose; the lines below stretch its AABB over the sweep.
      Entry3D.UpdateNarrowAndAabb(entry, p->Position, p->Rotation);
      var move = p->Translation;
      // A negative move component lowers only the min and a positive one raises only the max.
      // Example: raw X move of -10 gives MinX -10 and leaves MaxX as it was.
      entry->AABB.MinX += (int)Math.Min(0, move.X.RawValue);
      entry->AABB.MaxX += (int)Math.Max(0, move.X.RawValue);
      entry->AABB.MinY += (int)Math.Min(0, move.Y.RawValue);
      entry->AABB.MaxY += (int)Math.Max(0, move.Y.RawValue);
      entry->AABB.MinZ += (int)Math.Min(0, move.Z.RawValue);
      entry->AABB.MaxZ += (int)Math.Max(0, move.Z.RawValue);
    }

    static void InitShapeOverlapEntry(Scene3D* scene, Query3D* query, Shape3D* shape, Entry3D* entry) {
      *entry = default;
      entry->StaticColliderIndex = -1;
      entry->Shape = shape;
      Entry3D.UpdateNarrowAndAabb(entry, query->Parameters.ShapeOverlap.Position, query->Parameters.ShapeOverlap.Rotation);
    }

    /// <summary>
    /// Adds the hits of one query (or one part of a compound query) to hits: the enabled static
    /// colliders, the scene mesh triangles along or around the query, and the entities' colliders
    /// at their current transforms, as the query's layer mask and options allow. A first-hit-only
    /// query keeps the nearest hit of the collection.
    /// </summary>
    static void ResolveQuery(FrameThreadSafe f, Scene3D* scene, HitCollection3D* hits, Query3D* query, Entry3D* qEntry) {
      // A compound query shape is not tested directly; its parts are queries of their own.
      if (query->Type != QueryType.Linecast && qEntry->Shape->_type == Shape3DType.Compound) {
        return;
      }
      var detailed = (query->Options & QueryOptions.ComputeDetailedInfo) != 0;
      var mapGuid = scene->CurrentMap.Id;
      // The resolved state tells which static colliders are enabled right now, so statics that
      // were toggled off are skipped.
      var statics = f._physicsStateInternal3D->MapStaticCollidersState.GetResolvedStaticColliderState(((FrameBase)f).Heap);

      if ((query->Options & QueryOptions.HitStatics) != 0) {
        // Static entries occupy indices 0 to _staticComponentsCount - 1, where the entry index
        // equals the collider index. Mesh statics are skipped here because their triangles are
        // reached through the scene mesh.
        for (var i = 0; i < scene->_staticComponentsCount; i++) {
          var entry = scene->_entries + i;
          if (entry->Shape->_type != Shape3DType.Mesh && statics.IsStaticColliderEnabled(i) && Accepts(query, entry->Collider3D, QueryOptions.HitStatics)) {
            TestEntry(f, scene, hits, query, qEntry, entry, mapGuid, detailed);
          }
        }

        // The mesh is walked only when the map has mesh entries; the statics state travels with
        // info so the walk can see which colliders are enabled.
        if (scene->_meshEntriesCount > 0) {
          var info = new QueryContextInfo3D {
            Frame = f,
            Scene = scene,
            SceneMesh = f.Context.Physics3D._sceneMesh,
            HitCollection = hits,
            CurrentTls = scene->GetTLS(f.Thread),
            Query = query,
            ComputeDetailedInfo = detailed,
            QueryEntry = qEntry,
            staticCollidersState = &statics
          };
          // Each query type walks the mesh with its own per-triangle callback.
          switch (query->Type) {
            case QueryType.Linecast: TraverseSceneMeshLinecast(ref info, RaycastTri); break;
            case QueryType.ShapeOverlap: TraverseSceneMeshShapeOverlap(ref info, OverlapTri); break;
            case QueryType.ShapeCast: TraverseSceneMeshShapeCast(ref info, CastTri); break;
          }
        }
      }

      // Entity colliders are read straight from the frame at their current transforms, not from
      // the scene's dynamic entries; the AABB check in TestEntry is the only filter before the
      // narrow test.
      foreach (var pair in f.GetComponentBlockIterator<PhysicsCollider3D>()) {
        var collider = pair.Component;
        if (!collider->Enabled || !f.TryGetPointer<Transform3D>(pair.Entity, out var transform)) {
          continue;
        }
        // An entity counts as dynamic only with an enabled, non-kinematic body; one with a
        // kinematic body, a disabled body or no body counts as kinematic.
        var dynamicBody = f.TryGetPointer<PhysicsBody3D>(pair.Entity, out var body) && body->Enabled && !body->IsKinematic;
        if (!Accepts(query, collider, dynamicBody ? QueryOptions.HitDynamics : QueryOptions.HitKinematics)) {
          continue;
        }
        Entry3D candidate = default;
        candidate.Ref = pair.Entity;
        candidate.Transform3D = transform;
        candidate.Collider3D = collider;
        candidate.StaticColliderIndex = -1;
        // offset numbers the parts of a compound collider; it is 0 for a plain shape.
        var offset = 0;
        TestShape(f, scene, hits, query, qEntry, &candidate, &collider->Shape, ref offset, detailed);
      }

      // Looks for the smallest CastDistanceNormalized over the whole collection, keeping the
      // earliest index on ties, and moves it to slot 0. Example: [0.5, 0.2, 0.2] gives nearest 1,
      // and Count becomes 1.
      if (query->FirstHitOnly && hits->Count > 1) {
        var nearest = 0;
        for (var i = 1; i < hits->Count; i++) {
          if (hits->HitsBuffer[i].CastDistanceNormalized < hits->HitsBuffer[nearest].CastDistanceNormalized) {
            nearest = i;
          }
        }
        hits->HitsBuffer[0] = hits->HitsBuffer[nearest];
        hits->Count = 1;
      }
    }

    /// <summary>
    /// All three checks must pass: the options must include kind, the collider's layer bit must be
    /// in the mask (layer 3 needs bit 8), and a trigger is accepted only with HitTriggers.
    /// </summary>
    static bool Accepts(Query3D* query, PhysicsCollider3D* collider, QueryOptions kind) {
      return (query->Options & kind) != 0 && (query->LayerMask & (1 << collider->Layer)) != 0 &&
             (!collider->IsTrigger || (query->Options & QueryOptions.HitTriggers) != 0);
    }

    /// <summary>
    /// Tests an entity's shape (each part of a compound, numbered from 1 as compound entries are)
    /// at the entity's transform.
    /// </summary>
    static void TestShape(FrameThreadSafe f, Scene3D* scene, HitCollection3D* hits, Query3D* query, Entry3D* qEntry, Entry3D* candidate, Shape3D* shape, ref int offset, bool detailed) {
      // Nested compounds recurse with the same offset, so every leaf gets its own number. An empty
      // or unresolved compound adds nothing.
      if (shape->_type == Shape3DType.Compound) {
        if (shape->Compound.GetShapes(f, out var shapes, out var count)) {
          for (var i = 0; i < count; i++) {
            TestShape(f, scene, hits, query, qEntry, candidate, shapes + i, ref offset, detailed);
          }
        }
        return;
      }
      // Leaves of a compound collider get Index 1, 2 and so on, with CompoundRootIndex 0. A plain
      // shape keeps the default Index 0.
      if (offset > 0 || candidate->Collider3D->Shape._type == Shape3DType.Compound) {
        candidate->CompoundRootIndex = 0;
        candidate->Index = ++offset;
      }
      candidate->Shape = shape;
      // The narrow data and AABB are rebuilt for each part, at the entity's transform.
      Entry3D.UpdateNarrowAndAabb(candidate, candidate->Transform3D->Position, candidate->Transform3D->Rotation);
      // The map guid is passed as default because an entity hit carries its entity instead.
      TestEntry(f, scene, hits, query, qEntry, candidate, default, detailed);
    }

    static void TestEntry(FrameThreadSafe f, Scene3D* scene, HitCollection3D* hits, Query3D* query, Entry3D* qEntry, Entry3D* entry, AssetGuid mapGuid, bool detailed) {
      // A cheap AABB rejection runs before any narrow test.
      if (!Overlap(ref qEntry->AABB, ref entry->AABB)) {
        return;
      }
      Hit3D hit;
      switch (query->Type) {
        case QueryType.Linecast:
          // The linecast check builds the hit itself, including the origin-overlap rule.
          if (!NarrowChecks.LinecastBody.Check(mapGuid, entry, ref query->Parameters.Linecast.Start, ref query->Parameters.Linecast.End, detailed, out hit, query->DetectOverlapsAtCastOrigin)) {
            return;
          }
          break;
        case QueryType.ShapeOverlap: {
          CollisionResultInfo3D result = default;
          if (!OverlapTarget(qEntry, entry, null, detailed, &result)) {
            return;
          }
          hit = MakeHit(entry, mapGuid);
          // Contact details are copied only when they were requested and at least one contact
          // exists.
          if (detailed && result.ContactPointsCount > 0) {
            CollisionResultInfo3D.UpdateHitWithResult(&result, ref hit);
          }
          break;
        }
        default: {
          CollisionResultInfo3D result = default;
          if (!CastTarget(scene, query, qEntry, entry, null, detailed, &result, out var distance)) {
            return;
          }
          hit = MakeHit(entry, mapGuid);
          if (detailed && result.ContactPointsCount > 0) {
            CollisionResultInfo3D.UpdateHitWithResult(&result, ref hit);
          }
          // The fraction of the sweep that CastTarget reports.
          hit.CastDistanceNormalized = distance;
          break;
        }
      }
      hits->Add(hit, f.Context);
    }

    /// <summary>
    /// A hit on an entry: its entity (or its static collider of the map), shape tag, compound
    /// offset and trigger flag.
    /// </summary>
    static Hit3D MakeHit(Entry3D* entry, AssetGuid mapGuid) {
      var hit = new Hit3D();
      hit._staticColliderIndex = entry->StaticColliderIndex;
      // A negative static index means an entity hit; otherwise the hit names the map, and
      // _staticColliderIndex selects the collider.
      if (entry->StaticColliderIndex < 0) {
        hit._entity = entry->Ref;
      } else {
        hit._mapGuid = mapGuid;
      }
#pragma warning disable 0618
      // 0618 is the compiler's obsolete-member warning, raised by UserTag.
      hit.ShapeUserTag = entry->Shape->UserTag;
#pragma warning restore 0618
      hit.OffsetInCompound = entry->OffsetInCompound;
      hit.IsTrigger = entry->Collider3D->IsTrigger;
      return hit;
    }

    /// <summary>
    /// The narrow test of the query shape against an entry or a triangle. Results carry the normal
    /// from the target toward the query shape (a triangle's result is turned by the caller).
    /// </summary>
    static bool OverlapTarget(Entry3D* qEntry, Entry3D* entry, TriangleCCW* tri, bool detailed, CollisionResultInfo3D* result) {
      *result = default;
      // Against a triangle, the query shape is passed first, so the normal's direction is the
      // reverse of the entry case; TriangleHit negates it.
      if (tri != null) {
        return NarrowChecks.Check(qEntry->Shape, &qEntry->Narrow, tri, detailed, false, result);
      }
      // When the shapes must be swapped, the query shape goes first and InvertNormal is set, so
      // the result still reads as target first.
      if (NarrowChecks.ShouldInvertShapes(entry->Shape, qEntry->Shape)) {
        result->InvertNormal = true;
        return NarrowChecks.Check(qEntry->Shape, entry->Shape, &qEntry->Narrow, &entry->Narrow, detailed, result);
      }
      return NarrowChecks.Check(entry->Shape, qEntry->Shape, &entry->Narrow, &qEntry->Narrow, detailed, result);
    }

    /// <summary>
    /// Sweeps the query shape along its translation against a target: samples at most a thickness
    /// of the shape apart find the first overlap, and bisection narrows it down to the shape cast
    /// tolerance. An overlap at the start counts only with DetectOverlapsAtCastOrigin. distance is
    /// the last free fraction of the sweep; the result is taken at the first overlapping one.
    /// </summary>
    static bool CastTarget(Scene3D* scene, Query3D* query, Entry3D* qEntry, Entry3D* entry, TriangleCCW* tri, bool detailed, CollisionResultInfo3D* result, out FP distance) {
      var p = &query->Parameters.ShapeCast;
      var gjk = &scene->CachedSettings.GJK;
      distance = FP._0;
      // If the shapes already overlap at the start, distance stays 0 and only
      // DetectOverlapsAtCastOrigin decides whether it counts.
      if (CastOverlap(p, qEntry, entry, tri, FP._0, detailed, result)) {
        return query->DetectOverlapsAtCastOrigin;
      }

      var length = p->Translation.Magnitude;
      var thickness = MinHalfSize(qEntry->Shape);
      // Roughly one sample per thickness of sweep, plus one, capped at 256, using raw fixed-point
      // division. Example: length 10 and thickness 0.5 give 21 samples, each step about 0.48 long.
      // A thickness of zero or less gives 256.
      var samples = thickness.RawValue > 0 ? (int)Math.Min(256, length.RawValue / thickness.RawValue + 1) : 256;
      FP low = FP._0, high = FP._0;
      var found = false;
      // Stops at the first overlapping sample; low then holds the last free sample.
      for (var i = 1; i <= samples && !found; i++) {
        low = high;
        // i/samples is computed in raw integer arithmetic, so the last sample is exactly 1.
        high = FP.FromRaw(FP._1.RawValue * i / samples);
        found = CastOverlap(p, qEntry, entry, tri, high, false, result);
      }
      if (!found) {
        return false;
      }
      // Keeps low free and high overlapping, halving the gap until its length falls within the
      // hard tolerance or the iterations run out.
      for (var i = 0; i < gjk->ShapeCastMaxIterations && (high - low) * length > gjk->ShapeCastHardTolerance; i++) {
        var mid = (low + high) / 2;
        if (CastOverlap(p, qEntry, entry, tri, mid, false, result)) {
          high = mid;
        } else {
          low = mid;
        }
      }
      // Runs again at high, with the caller's detail flag, so result holds the contact of the
      // first overlapping pose. This also leaves qEntry's narrow data at that pose.
      CastOverlap(p, qEntry, entry, tri, high, detailed, result);
      distance = low;
      return true;
    }

    static bool CastOverlap(QueryParameters3D.ShapeCastParameters3D* p, Entry3D* qEntry, Entry3D* entry, TriangleCCW* tri, FP t, bool detailed, CollisionResultInfo3D* result) {
      // Overwrites the query entry's narrow data with the pose at fraction t of the translation.
      NarrowData3D.InitFromTransform(&qEntry->Narrow, qEntry->Shape, p->Position + p->Translation * t, p->Rotation);
      return OverlapTarget(qEntry, entry, tri, detailed, result);
    }

    /// <summary>
    /// The smallest half-size of the shape. Shapes other than sphere, capsule and box fall back to
    /// BroadRadius, which sets the sampling step.
    /// </summary>
    static FP MinHalfSize(Shape3D* shape) {
      switch (shape->_type) {
        case Shape3DType.Sphere: return shape->Sphere.Radius;
        case Shape3DType.Capsule: return shape->Capsule.Radius;
        case Shape3DType.Box: return FPMath.Min(shape->Box.Extents.X, FPMath.Min(shape->Box.Extents.Y, shape->Box.Extents.Z));
        default: return shape->BroadRadius;
      }
    }

    /// <summary>
    /// Builds a hit on the mesh entry with the current triangle's index; the normal is negated
    /// because triangle tests put the query shape first.
    /// </summary>
    static Hit3D TriangleHit(ref QueryContextInfo3D info, CollisionResultInfo3D* result) {
      var hit = MakeHit(info.MeshEntry, info.Scene->CurrentMap.Id);
      hit.TriangleIndex = info.TriIndex;
      if (info.ComputeDetailedInfo && result->ContactPointsCount > 0) {
        CollisionResultInfo3D.UpdateHitWithResult(result, ref hit);
        hit.Normal = -hit.Normal;
      }
      return hit;
    }

    static void OverlapTri(ref QueryContextInfo3D info) {
      CollisionResultInfo3D result = default;
      if (OverlapTarget(info.QueryEntry, null, info.Tri, info.ComputeDetailedInfo, &result)) {
        info.HitCollection->Add(TriangleHit(ref info, &result), info.Frame.Context);
      }
    }

    static void CastTri(ref QueryContextInfo3D info) {
      CollisionResultInfo3D result = default;
      if (CastTarget(info.Scene, info.Query, info.QueryEntry, null, info.Tri, info.ComputeDetailedInfo, &result, out var distance)) {
        var hit = TriangleHit(ref info, &result);
        hit.CastDistanceNormalized = distance;
        info.HitCollection->Add(hit, info.Frame.Context);
      }
    }

    /// <summary>
    /// Resolves the frame's queries into their hit collections, after the step has moved the
    /// bodies.
    /// </summary>
    private static void Task_QueryResolve(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      while (true) {
        // Interlocked.Increment hands each index to exactly one worker, so the workers share the
        // queries without locks; each worker stops once the counter passes _queriesCount.
        var i = Interlocked.Increment(ref scene->_queriesProcessed) - 1;
        if (i >= scene->_queriesCount) {
          break;
        }
        var query = scene->_queries + i;
        // The entry reserved when the query was added is filled now, so its AABB matches the
        // query's parameters.
        var entry = scene->_entries + query->EntryIndex;
        InitQueryEntry(scene, query, entry);
        // The query's hits go to the hit collection at its ref's index.
        ResolveQuery(frame, scene, scene->HitCollections + query->HitCollectionRef.Index, query, entry);
      }
    }

    #endregion
  }
}
