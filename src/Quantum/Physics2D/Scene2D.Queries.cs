namespace Quantum.Physics2D {
  using System;
  using System.Threading;
  using Photon.Deterministic;
  using static PhysicsCommon;

  unsafe partial struct Scene2D {
    /// <summary>
    /// Registers an overlap query that the next step resolves (<see cref="Task_QueryResolve"/>);
    /// its hits go to the returned hit collection. A compound shape gives one sub query per leaf.
    /// </summary>
    internal PhysicsQueryRef AddBroadphaseShapeOverlap(Core.FrameBase f, FPVector2* position, FP* rotation, Shape2D* shape, Int32 layerMask, QueryOptions options, FP? verticalPosition, FP? height) {
      var allocator = f.Context.Allocator;
      GetNextHitCollection(f, out var queryRef);
      var q = GetNextQuery(allocator, out var index);
      *q = default;
      q->Type = QueryType.ShapeOverlap;
      q->Options = options;
      q->LayerMask = layerMask;
      q->HitCollectionRef = queryRef;
      SetVerticalRange(q, verticalPosition, height);
      q->Parameters.ShapeOverlap.Shape = *shape;
      q->Parameters.ShapeOverlap.Position = *position;
      q->Parameters.ShapeOverlap.Rotation = *rotation;
      if (shape->_type == Shape2DType.Compound) {
        q->EntryIndex = -1;
        AddBroadphaseCompoundShapeOverlap(f, index, shape);
      } else {
        GetNextEntry(allocator, out q->EntryIndex);
      }
      return queryRef;
    }

    /// <summary>
    /// Immediate overlap query: adds to hits every entry of the scene the shape overlaps.
    /// </summary>
    internal static void OverlapShape(FrameThreadSafe f, Scene2D* scene, HitCollection* hits, FPVector2* position, FP* rotation, Shape2D* shape, Int32 layerMask, QueryOptions options, FP? verticalPosition, FP? height) {
      Query2D query = default;
      query.Type = QueryType.ShapeOverlap;
      query.Options = options;
      query.LayerMask = layerMask;
      SetVerticalRange(&query, verticalPosition, height);
      query.Parameters.ShapeOverlap.Shape = *shape;
      query.Parameters.ShapeOverlap.Position = *position;
      query.Parameters.ShapeOverlap.Rotation = *rotation;
      var qEntry = &scene->GetTLS(f.Thread)->Entry;
      *qEntry = default;
      if (shape->_type == Shape2DType.Compound) {
        OverlapCompoundShape(f, scene, &query, qEntry, hits, shape);
      } else {
        InitShapeOverlapEntry(f, scene, &query, &query.Parameters.Shape, qEntry);
        ResolveQuery(f, scene, hits, &query, qEntry);
      }
    }

    /// <summary>
    /// Registers a line cast from start to end that the next step resolves.
    /// </summary>
    internal PhysicsQueryRef AddBroadphaseLinecast(Core.FrameBase f, FPVector2* start, FPVector2* end, Boolean firstHitOnly, Int32 layerMask, QueryOptions options) {
      GetNextHitCollection(f, out var queryRef);
      var q = GetNextQuery(f.Context.Allocator, out _);
      InitLinecast(q, start, end, firstHitOnly, layerMask, options);
      q->HitCollectionRef = queryRef;
      GetNextEntry(f.Context.Allocator, out q->EntryIndex);
      return queryRef;
    }

    /// <summary>
    /// Registers a cast of the shape along translation that the next step resolves; a compound
    /// shape gives one sub query per leaf.
    /// </summary>
    internal PhysicsQueryRef AddBroadphaseShapeCast(Core.FrameBase f, FPVector2* position, FP* rotation, Shape2D* shape, FPVector2* translation, Boolean firstHitOnly, Int32 layerMask, QueryOptions options) {
      GetNextHitCollection(f, out var queryRef);
      var q = GetNextQuery(f.Context.Allocator, out var index);
      InitShapeCast(q, position, rotation, shape, translation, firstHitOnly, layerMask, options);
      q->HitCollectionRef = queryRef;
      if (shape->_type == Shape2DType.Compound) {
        q->EntryIndex = -1;
        AddBroadphaseCompoundShapeCast(f, index, shape);
      } else {
        GetNextEntry(f.Context.Allocator, out q->EntryIndex);
      }
      return queryRef;
    }

    /// <summary>
    /// Immediate line cast: adds to hits every entry the line from start to end meets (only the
    /// nearest with firstHitOnly).
    /// </summary>
    internal static void Linecast(FrameThreadSafe f, Scene2D* scene, HitCollection* hits, FPVector2* start, FPVector2* end, Boolean firstHitOnly, Int32 layerMask, QueryOptions options) {
      Query2D query;
      InitLinecast(&query, start, end, firstHitOnly, layerMask, options);
      var qEntry = &scene->GetTLS(f.Thread)->Entry;
      *qEntry = default;
      InitLinecastEntry(&query, qEntry);
      ResolveQuery(f, scene, hits, &query, qEntry);
    }

    /// <summary>
    /// Immediate shape cast: adds to hits every entry the shape meets moving from position along
    /// translation, with the fraction of the translation at first contact.
    /// </summary>
    internal static void ShapeCast(FrameThreadSafe f, Scene2D* scene, HitCollection* hits, FPVector2* position, FP* rotation, Shape2D* shape, FPVector2* translation, Boolean firstHitOnly, Int32 layerMask, QueryOptions options) {
      Query2D query;
      InitShapeCast(&query, position, rotation, shape, translation, firstHitOnly, layerMask, options);
      var qEntry = &scene->GetTLS(f.Thread)->Entry;
      *qEntry = default;
      if (shape->_type == Shape2DType.Compound) {
        CompoundShapeCast(f, scene, &query, qEntry, hits, shape);
      } else {
        InitShapeCastEntry(f, scene, &query, &query.Parameters.Shape, qEntry);
        ResolveQuery(f, scene, hits, &query, qEntry);
      }
    }

    static void InitLinecast(Query2D* q, FPVector2* start, FPVector2* end, Boolean firstHitOnly, Int32 layerMask, QueryOptions options) {
      *q = default;
      q->Type = QueryType.Linecast;
      q->Options = options;
      q->LayerMask = layerMask;
      q->FirstHitOnly = firstHitOnly;
      SetVerticalRange(q, null, null);
      q->Parameters.Linecast.Start = *start;
      q->Parameters.Linecast.End = *end;
    }

    static void InitShapeCast(Query2D* q, FPVector2* position, FP* rotation, Shape2D* shape, FPVector2* translation, Boolean firstHitOnly, Int32 layerMask, QueryOptions options) {
      *q = default;
      q->Type = QueryType.ShapeCast;
      q->Options = options;
      q->LayerMask = layerMask;
      q->FirstHitOnly = firstHitOnly;
      SetVerticalRange(q, null, null);
      q->Parameters.ShapeCast.Shape = *shape;
      q->Parameters.ShapeCast.Position = *position;
      q->Parameters.ShapeCast.Rotation = *rotation;
      q->Parameters.ShapeCast.Translation = *translation;
    }

    /// <summary>
    /// A line's query entry only bounds the line.
    /// </summary>
    static void InitLinecastEntry(Query2D* query, Entry2D* qEntry) {
      var line = &query->Parameters.Linecast;
      qEntry->AABB.MinX = (Int32)Math.Min(line->Start.X.RawValue, line->End.X.RawValue);
      qEntry->AABB.MaxX = (Int32)Math.Max(line->Start.X.RawValue, line->End.X.RawValue);
      qEntry->AABB.MinY = (Int32)Math.Min(line->Start.Y.RawValue, line->End.Y.RawValue);
      qEntry->AABB.MaxY = (Int32)Math.Max(line->Start.Y.RawValue, line->End.Y.RawValue);
    }

    static void SetVerticalRange(Query2D* q, FP? verticalPosition, FP? height) {
      if (verticalPosition.HasValue && height.HasValue) {
        q->VPositionRaw = verticalPosition.Value.RawValue;
        q->VHeightRaw = height.Value.RawValue;
      } else {
        // Without a vertical range the query spans all heights.
        q->VPositionRaw = Int64.MinValue >> 2;
        q->VHeightRaw = Int64.MaxValue >> 1;
      }
    }

    static void InitShapeOverlapEntry(FrameThreadSafe f, Scene2D* scene, Query2D* query, Shape2D* shape, Entry2D* qEntry) {
      // The entry sits on the thread's transform, placed at the query's position and rotation.
      var tls = scene->GetTLS(f.Thread);
      tls->Transform.Position = query->Parameters.ShapeOverlap.Position;
      tls->Transform.Rotation = query->Parameters.ShapeOverlap.Rotation;
      qEntry->Transform2D = &tls->Transform;
      qEntry->Shape = shape;
      qEntry->StaticColliderIndex = -1;
      qEntry->Body = null;
      qEntry->HasDynamicBody = false;
      if (shape->_type == Shape2DType.Polygon) {
        qEntry->Polygon.Init(f.FindAsset<PolygonCollider>(shape->Polygon.AssetRef.Id));
      }
      qEntry->UpdateNarrowAndAabb();
    }

    /// <summary>
    /// Like an overlap entry at the cast start, with the bounds grown to cover the translation.
    /// </summary>
    static void InitShapeCastEntry(FrameThreadSafe f, Scene2D* scene, Query2D* query, Shape2D* shape, Entry2D* qEntry) {
      InitShapeOverlapEntry(f, scene, query, shape, qEntry);
      var translation = query->Parameters.ShapeCast.Translation;
      var dx = (Int32)translation.X.RawValue;
      var dy = (Int32)translation.Y.RawValue;
      if (dx < 0) qEntry->AABB.MinX += dx; else qEntry->AABB.MaxX += dx;
      if (dy < 0) qEntry->AABB.MinY += dy; else qEntry->AABB.MaxY += dy;
    }

    /// <summary>
    /// Tests the query entry against the map's statics and the dynamic entries (refreshed to their
    /// transforms) that pass the layer mask, the options and the vertical range, adding a hit for
    /// each overlap (or, for a shape cast, each entry the swept shape reaches; for a line cast, each
    /// entry the line meets). With FirstHitOnly only the hit nearest the cast's start is kept.
    /// </summary>
    static void ResolveQuery(FrameThreadSafe f, Scene2D* scene, HitCollection* hits, Query2D* query, Entry2D* qEntry) {
      var detailed = (query->Options & QueryOptions.ComputeDetailedInfo) == QueryOptions.ComputeDetailedInfo;
      var vertical = scene->CachedSettings.UseVerticalTransform;
      var isCast = query->Type == QueryType.ShapeCast;
      // A cast moves the query shape as a body whose velocity covers the translation in unit time.
      PhysicsBody2D castBody = default;
      if (isCast) {
        castBody.Velocity = query->Parameters.ShapeCast.Translation;
        qEntry->Body = &castBody;
        qEntry->HasDynamicBody = true;
      }
      Int32 statics = scene->_staticComponentsCount, count = statics + scene->DynamicEntriesCount;
      var dynamics = scene->DynamicEntries;
      for (Int32 i = 0; i < count; i++) {
        var e = i < statics ? scene->_entries + i : dynamics + (i - statics);
        if (!QueryAccepts(f, query, e, vertical)) {
          continue;
        }
        var target = *e;
        if (target.IsDynamic) {
          target.UpdateNarrowAndAabb();
        }
        if (qEntry->AABB.MinX > target.AABB.MaxX || qEntry->AABB.MaxX < target.AABB.MinX || qEntry->AABB.MinY > target.AABB.MaxY || qEntry->AABB.MaxY < target.AABB.MinY) {
          continue;
        }
        Hit hit = default;
        CollisionResultInfo2D result = default;
        if (query->Type == QueryType.Linecast) {
          if (!NarrowChecks.LinecastBody.Check(f, scene->CurrentMap.Id, &target, ref query->Parameters.Linecast.Start, ref query->Parameters.Linecast.End, detailed, out hit, query->DetectOverlapsAtCastOrigin)) {
            continue;
          }
        } else if (isCast) {
          target.HasDynamicBody = false;
          CollisionManifold2D m = default;
          var toiResult = Gjk2D.ComputeTimeOfImpact(f, qEntry, &target, &m, FP._1, out var toi);
          if (toiResult == Gjk2D.TimeOfImpactResult.Collision) {
            hit.Point = CollisionManifold2D.GetContactPoint(&m, 0);
            hit.Normal = -m.Normal;
          } else if (toiResult != Gjk2D.TimeOfImpactResult.Overlapping || !query->DetectOverlapsAtCastOrigin) {
            continue;
          } else if (detailed && NarrowChecks.Overlap(f, &target, qEntry, true, &result) && result.ContactPointsCount > 0) {
            CollisionResultInfo2D.UpdateHitWithResult(&result, ref hit);
          }
          hit.CastDistanceNormalized = toi;
        } else {
          if (!NarrowChecks.Overlap(f, &target, qEntry, detailed, &result)) {
            continue;
          }
          if (detailed && result.ContactPointsCount > 0) {
            CollisionResultInfo2D.UpdateHitWithResult(&result, ref hit);
          }
        }
        if (e->IsDynamic) {
          hit.SetHitEntity(e->Ref);
        } else {
          hit.SetHitStaticCollider(e->StaticColliderIndex, scene->CurrentMap);
        }
        hit.ShapeUserTag = e->Shape->UserTag;
        hit.IsTrigger = e->Collider->IsTrigger;
        hit.OffsetInCompound = e->OffsetInCompound;
        hits->Add(hit, f.Context);
      }
      qEntry->Body = null;
      qEntry->HasDynamicBody = false;
      if (query->FirstHitOnly && hits->Count > 1) {
        hits->SortCastDistance();
        hits->Count = 1;
      }
    }

    static Boolean QueryAccepts(FrameThreadSafe f, Query2D* query, Entry2D* e, Boolean vertical) {
      var type = e->Shape->_type;
      var collider = e->Collider;
      // A compound root only groups its parts, which are entries of their own.
      if (e->Ignore || type == Shape2DType.None || type == Shape2DType.Compound || !collider->Enabled) {
        return false;
      }
      if ((query->LayerMask & (1 << collider->Layer)) == 0) {
        return false;
      }
      var kind = !e->IsDynamic ? QueryOptions.HitStatics : e->HasDynamicBody ? QueryOptions.HitDynamics : QueryOptions.HitKinematics;
      if ((query->Options & kind) == 0 || (collider->IsTrigger && (query->Options & QueryOptions.HitTriggers) == 0)) {
        return false;
      }
      if (e->IsDynamic && !f.Exists(e->Ref)) {
        return false;
      }
      if (vertical) {
        Int64 vPos = e->Transform2DVertical != null ? e->Transform2DVertical->Position.RawValue : 0;
        Int64 vMax = vPos + (e->Transform2DVertical != null ? e->Transform2DVertical->Height.RawValue : 0);
        return vMax >= query->VPositionRaw && query->VPositionRaw + query->VHeightRaw >= vPos;
      }
      return true;
    }

    /// <summary>
    /// Resolves the queries registered this frame into their hit collections; threads take
    /// queries one at a time, and a compound query is resolved leaf by leaf along its chain.
    /// </summary>
    static void Task_QueryResolve(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      Scene2D* scene = frame.Context.Physics2D._scene;
      Int32 i;
      while ((i = Interlocked.Increment(ref scene->_queriesProcessed) - 1) < scene->_queriesCount) {
        var q = scene->_queries + i;
        if (q->IsPartOfCompound || q->EntryIndex < 0) {
          continue;
        }
        var hits = scene->HitCollections + q->HitCollectionRef.Index;
        while (true) {
          var qEntry = scene->_entries + q->EntryIndex;
          if (q->Type == QueryType.Linecast) {
            InitLinecastEntry(q, qEntry);
          } else if (q->Type == QueryType.ShapeCast) {
            InitShapeCastEntry(frame, scene, q, &q->Parameters.Shape, qEntry);
          } else {
            InitShapeOverlapEntry(frame, scene, q, &q->Parameters.Shape, qEntry);
          }
          ResolveQuery(frame, scene, hits, q, qEntry);
          if (q->NextInCompound == 0) {
            break;
          }
          q = scene->_queries + q->NextInCompound;
        }
      }
    }
  }
}
