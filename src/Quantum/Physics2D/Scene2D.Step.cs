namespace Quantum.Physics2D {
  using System;
  using System.Threading;
  using Photon.Deterministic;
  using Quantum.Core;
  using static PhysicsCommon;

  /// <summary>
  /// The step's tasks before and after the solvers: forces, broadphase, CCD, the refresh after the
  /// callbacks, islands, integration and sleep. Each walks its arrays in a fixed order, so the step
  /// comes out the same on every machine.
  /// </summary>
  unsafe partial struct Scene2D {
    const int QUERY_END_POINT = 0x20000000;
    const int END_POINT_INDEX = 0x1FFFFFFF;

    static Entry2D* Root(Entry2D* e) => e->HasCompoundRoot ? e->CompoundRoot : e;

    static bool IsAwake(Entry2D* e) => e->HasDynamicBody && !e->Body->IsSleeping;

    /// <summary>
    /// Gravity (scaled per body) and the forces and torque gathered since the last step change the
    /// velocities of the awake dynamic bodies; the forces are used up.
    /// </summary>
    static void Task_IntegrateForcesFirstHalf(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var dt = scene->_deltaTime.RawValue;
      var gravity = scene->CachedSettings.Gravity;
      var angular = scene->CachedSettings.UseAngularVelocity;
      var e = scene->DynamicEntries;
      for (var i = 0; i < scene->DynamicEntriesCount; i++, e++) {
        if (!IsAwake(e) || e->HasCompoundRoot) {
          continue;
        }
        var body = e->Body;
        var ax = ((gravity.X.RawValue * body->_gravityScaleRawInt + 32768) >> 16) + ((body->Force.X.RawValue * body->_massInverseRawInt + 32768) >> 16);
        var ay = ((gravity.Y.RawValue * body->_gravityScaleRawInt + 32768) >> 16) + ((body->Force.Y.RawValue * body->_massInverseRawInt + 32768) >> 16);
        body->Velocity.X.RawValue += (ax * dt + 32768) >> 16;
        body->Velocity.Y.RawValue += (ay * dt + 32768) >> 16;
        if (angular && !body->FreezeRotation) {
          body->AngularVelocity.RawValue += (((body->Torque.RawValue * body->InertiaInverse.RawValue + 32768) >> 16) * dt + 32768) >> 16;
        }
        body->ClearForce();
        body->ClearTorque();
      }
    }

    /// <summary>
    /// Puts the end points of every entity's shape into the buckets it spans. A body fast enough for
    /// CCD has its bounds stretched over its motion in this step.
    /// </summary>
    static void Task_BroadPhaseEntryPreStep(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var buckets = scene->_buckets.GetBuffer();
      var ccd = scene->CachedSettings.CCD;
      var dt = scene->_deltaTime.RawValue;
      var e = scene->DynamicEntries;
      for (var i = 0; i < scene->DynamicEntriesCount; i++, e++) {
        var body = e->Body;
        e->UseCCD = ccd.AllowCCD && e->HasDynamicBody && body->UseContinuousCollisionDetection &&
          (body->Velocity.SqrMagnitude >= ccd._linearVelocityThresholdSqr || body->AngularVelocity * body->AngularVelocity >= ccd._angularVelocityThresholdSqr);
        e->FirstTimeOfImpact = scene->_deltaTime;
        if (e->Shape->_type == Shape2DType.Compound) {
          continue;
        }
        var aabb = e->AABB;
        if (e->UsesCcd) {
          var dx = (int)((body->Velocity.X.RawValue * dt + 32768) >> 16);
          var dy = (int)((body->Velocity.Y.RawValue * dt + 32768) >> 16);
          if (dx > 0) aabb.MaxX += dx; else aabb.MinX += dx;
          if (dy > 0) aabb.MaxY += dy; else aabb.MinY += dy;
        }
        InsertEndPoints(aabb, e->Index, ref scene->_mapPhysicsData, buckets, out e->BucketStart, out e->BucketEnd);
        e->BucketIncrement = 1;
      }
    }

    /// <summary>
    /// Puts the end points of the queries of this step into the buckets, marked as queries.
    /// </summary>
    static void Task_BroadPhaseQueryPreStep(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var buckets = scene->_buckets.GetBuffer();
      for (var q = 1; q < scene->_queriesCount; q++) {
        var query = scene->_queries + q;
        if (query->EntryIndex < 0) {
          continue;
        }
        var e = scene->_entries + query->EntryIndex;
        InsertEndPoints(e->AABB, q | QUERY_END_POINT, ref scene->_mapPhysicsData, buckets, out e->BucketStart, out e->BucketEnd);
        e->BucketIncrement = 1;
      }
    }

    static ActiveEntry ToActive(Int32 index, Entry2D* e, bool sortOnX) => new ActiveEntry {
      Index = index,
      Min = sortOnX ? e->AABB.MinY : e->AABB.MinX,
      Max = sortOnX ? e->AABB.MaxY : e->AABB.MaxX,
    };

    /// <summary>
    /// Sweep and prune, one bucket at a time: the bucket's end points (dynamic and static) are sorted
    /// along the sorting axis, and every shape opening while others are open is tested on the other
    /// axis. A pair is kept in the first bucket both share, so it is found once. Queries collect the
    /// entries their bounds meet per bucket.
    /// </summary>
    static void Task_BroadPhase(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var allocator = frame.Context.Allocator;
      var tls = scene->GetTLS(frame.Thread);
      var buckets = scene->_buckets.GetBuffer();
      var matrix = frame.Layers.DefaultLayerMatrix;
      var sortOnX = (bool)scene->_mapPhysicsData.SortOnX;
      var vertical = scene->CachedSettings.UseVerticalTransform;
      int b;
      while ((b = Interlocked.Increment(ref scene->_bucketsProcessedBroadPhase) - 1) < scene->_mapPhysicsData.BucketCount) {
        var bucket = buckets + b;
        var points = bucket->EndPointData.GetEndPoints(out var pointCount);
        var statics = bucket->EndPointData.GetStaticEndPoints(out var staticCount);
        Native.Utils.Copy(points + pointCount, statics, sizeof(Radix.EndPoint) * staticCount);
        pointCount += staticCount;
        Radix.SortEndPoints(points, tls->EndPointsSortTemp, pointCount, tls->RadixPref, tls->RadixCount);

        var queryHeads = scene->_queriesPerBucketManifolds + b * scene->_queriesCount;
        Native.Utils.Clear(queryHeads, sizeof(int) * scene->_queriesCount);
        var active = &tls->Dynamic;
        var activeQueries = &tls->QueryAll;
        active->ResetCount();
        activeQueries->ResetCount();

        for (var i = 0; i < pointCount; i++) {
          var index = points[i].Index & END_POINT_INDEX;
          var opens = points[i].Index < 0;
          if ((points[i].Index & QUERY_END_POINT) != 0) {
            if (opens) {
              scene->QueryCheckEntryList(allocator, active, buckets, b, index, vertical, queryHeads + index);
              activeQueries->Add(ToActive(index, scene->_entries + scene->_queries[index].EntryIndex, sortOnX));
            } else {
              activeQueries->Remove(index);
            }
            continue;
          }
          if (!opens) {
            active->Remove(index);
            continue;
          }
          var opening = ToActive(index, scene->_entries + index, sortOnX);
          var open = active->Entries;
          for (var j = 0; j < active->Count; j++) {
            if (opening.Min <= open[j].Max && opening.Max >= open[j].Min) {
              AddPair(frame, scene, bucket, b, index, open[j].Index, matrix);
            }
          }
          scene->EntryCheckQueryList(allocator, activeQueries, buckets, b, index, vertical, queryHeads);
          active->Add(opening);
        }
      }
    }

    /// <summary>
    /// A collision manifold for two solid colliders when at least one is an awake dynamic body; a
    /// trigger manifold for a trigger and a solid when the entity involved asked for trigger
    /// callbacks of that kind (static or dynamic). The layer matrix decides which layers meet.
    /// </summary>
    static void AddPair(FrameThreadSafe frame, Scene2D* scene, Bucket* bucket, Int32 b, Int32 indexA, Int32 indexB, int[] matrix) {
      var a = scene->_entries + indexA;
      var c = scene->_entries + indexB;
      if (Math.Max(a->BucketStart, c->BucketStart) != b || a->Ref == c->Ref || !a->Collider->Enabled || !c->Collider->Enabled) {
        return;
      }
      var layer = a->Collider->Layer;
      if (matrix != null && layer < matrix.Length && (matrix[layer] & (1 << c->Collider->Layer)) == 0) {
        return;
      }
      var triggerA = a->Collider->IsTrigger;
      var triggerC = c->Collider->IsTrigger;
      if (triggerA && triggerC) {
        return;
      }
      var allocator = frame.Context.Allocator;
      if (triggerA || triggerC) {
        var wanted = a->Ref.Raw == 0 ? c->HasStaticTriggerCallbacks
          : c->Ref.Raw == 0 ? a->HasStaticTriggerCallbacks
          : a->HasDynamicTriggerCallbacks || c->HasDynamicTriggerCallbacks;
        if (wanted) {
          bucket->GetNextTriggerManifold(allocator)->SetEntries(scene, indexA, indexB);
        }
        return;
      }
      if (IsAwake(a) || IsAwake(c)) {
        bucket->GetNextCollisionManifold(allocator)->SetEntries(scene, indexA, indexB);
      }
    }

    /// <summary>
    /// Sorts manifolds by time of impact, earliest first.
    /// </summary>
    static void QuickSortManifoldsByTimeOfImpact(ManifoldData2D** manifolds, Int32 lo, Int32 hi) {
      while (lo < hi) {
        var pivot = manifolds[hi]->TimeOfImpact.RawValue;
        var index = lo;
        for (var j = lo; j < hi; j++) {
          if (manifolds[j]->TimeOfImpact.RawValue < pivot) {
            var swap = manifolds[index];
            manifolds[index++] = manifolds[j];
            manifolds[j] = swap;
          }
        }
        var last = manifolds[index];
        manifolds[index] = manifolds[hi];
        manifolds[hi] = last;
        QuickSortManifoldsByTimeOfImpact(manifolds, lo, index - 1);
        lo = index + 1;
      }
    }

    /// <summary>
    /// The callbacks of the CCD manifolds, earliest impact first; a solid contact that is kept gives
    /// its entries their first time of impact. Speculative contacts are reported only when the
    /// settings ask for it.
    /// </summary>
    static void Task_CcdCallbacks(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      FrameBase f = frame;
      var callbacks = frame.Context.Physics2D._callbacks;
      var map = frame.FindAsset<Map>(scene->CurrentMap.Id);
      var callbacksIndex = ComponentTypeId<PhysicsCallbacks2D>.Id;
      var manifolds = scene->_ccdManifolds.GetBuffer(out var manifoldCount);
      for (var i = 0; i < manifoldCount; i++) {
        var m = manifolds[i];
        var a = m->GetEntryA(scene);
        var b = m->GetEntryB(scene);
        if (m->Ignore) {
          continue;
        }
        if (scene->CachedSettings.CCD.InvokeSpeculativeCallbacks || !m->IsSpeculativeCcdCollision(a, b)) {
          if (m->IsTrigger) {
            if (scene->_callbacksWereCalled && CheckIgnoreTriggerManifold(frame, f, scene->_minComponentSet, callbacksIndex, m, a, b)) {
              continue;
            }
            if (m->IsDynamic) {
              HandleDynamicTrigger(f, callbacks, m, a, b, ref scene->_callbacksWereCalled);
            } else {
              HandleStaticTrigger(f, callbacks, map, m, a, b, ref scene->_callbacksWereCalled);
            }
            continue;
          }
          if (scene->_callbacksWereCalled && CheckIgnoreCollisionManifold(frame, f, scene->_minComponentSet, callbacksIndex, m, a, b)) {
            continue;
          }
          if (m->IsDynamic) {
            HandleDynamicCollision(f, callbacks, (CollisionManifold2D*)m, a, b, ref scene->_callbacksWereCalled);
          } else {
            HandleStaticCollision(f, callbacks, map, (CollisionManifold2D*)m, a, b, ref scene->_callbacksWereCalled);
          }
        }
        if (!m->Ignore && !m->IsTrigger) {
          NoteImpact(a, m->TimeOfImpact);
          NoteImpact(b, m->TimeOfImpact);
        }
      }
    }

    static void NoteImpact(Entry2D* e, FP timeOfImpact) {
      if (e->UsesCcd) {
        var root = Root(e);
        if (timeOfImpact < root->FirstTimeOfImpact) {
          root->FirstTimeOfImpact = timeOfImpact;
        }
      }
    }

    /// <summary>
    /// After callbacks the game may have destroyed entities, removed components or disabled
    /// colliders: such entries are ignored from here on and the others take their components again.
    /// </summary>
    static void Task_PostCallbacksUpdateEntries(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      if (!scene->_callbacksWereCalled) {
        return;
      }
      FrameBase f = frame;
      var e = scene->DynamicEntries;
      for (var i = 0; i < scene->DynamicEntriesCount; i++, e++) {
        if (!frame.Exists(e->Ref) || !f.IsSupersetOf(e->Ref, scene->_minComponentSet)) {
          e->Ignore = true;
          continue;
        }
        e->Transform2D = frame.GetPointer<Transform2D>(e->Ref);
        e->Collider = frame.GetPointer<PhysicsCollider2D>(e->Ref);
        if (!e->HasCompoundRoot) {
          e->Shape = &e->Collider->Shape;
        }
        if (!e->Collider->Enabled) {
          e->Ignore = true;
          continue;
        }
        frame.TryGetPointer<PhysicsBody2D>(e->Ref, out var body);
        e->Body = body != null && body->Enabled ? body : null;
        e->HasDynamicBody = e->Body != null && !body->IsKinematic;
        frame.TryGetPointer<PhysicsJoints2D>(e->Ref, out var joints);
        e->Joints = e->Joints != null && e->Body != null ? joints : null;
        frame.TryGetPointer<PhysicsCallbacks2D>(e->Ref, out var callbacks);
        e->Callbacks = callbacks;
      }
    }

    static Int32 FindIsland(Int32* parent, Int32 i) {
      while (parent[i] != i) {
        i = parent[i] = parent[parent[i]];
      }
      return i;
    }

    static void JoinIslands(Int32* parent, Entry2D* a, Entry2D* b) {
      if (a != null && b != null && a->HasDynamicBody && b->HasDynamicBody) {
        var ra = FindIsland(parent, Root(a)->Index);
        var rb = FindIsland(parent, Root(b)->Index);
        parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
      }
    }

    /// <summary>
    /// Dynamic bodies touching each other or joined by a joint form an island; every dynamic body is
    /// in one (alone if nothing connects it) and is listed for the solvers. Each solver manifold
    /// goes to the island of its dynamic side.
    /// </summary>
    static void Task_BuildIslands(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var allocator = frame.Context.Allocator;
      var entriesCount = scene->_entriesCount;
      var parent = (Int32*)frame.Context.TempAllocate(sizeof(Int32) * 2 * Math.Max(1, entriesCount));
      var islandOf = parent + entriesCount;
      for (var i = 0; i < entriesCount; i++) {
        parent[i] = i;
        islandOf[i] = -1;
      }

      var manifolds = scene->_collisionSolverManifolds.GetBuffer(out var manifoldCount);
      for (var i = 0; i < manifoldCount; i++) {
        JoinIslands(parent, manifolds[i]->GetEntryA(scene), manifolds[i]->GetEntryB(scene));
      }
      var joints = scene->_jointConstraintData.GetBuffer(out var jointCount);
      for (var i = 0; i < jointCount; i++) {
        if (!joints[i].IgnoreVelocitySolver) {
          JoinIslands(parent, (Entry2D*)joints[i].JointCst.EntryAdrA, (Entry2D*)joints[i].JointCst.EntryAdrB);
        }
      }

      scene->_solverEntries.Reset();
      var e = scene->DynamicEntries;
      for (var i = 0; i < scene->DynamicEntriesCount; i++, e++) {
        if (!e->HasDynamicBody || e->HasCompoundRoot || e->Ignore) {
          continue;
        }
        scene->_solverEntries.AddUnchecked(e);
        var root = FindIsland(parent, e->Index);
        if (islandOf[root] < 0) {
          islandOf[root] = scene->_islands.Count;
          GetNextIsland(allocator, &scene->_islands);
        }
      }

      // Islands stay in place once all are made.
      var islands = scene->_islands.GetBuffer();
      var solverEntries = scene->_solverEntries.GetBuffer(out var solverCount);
      for (var i = 0; i < solverCount; i++) {
        var entry = solverEntries[i];
        entry->Island = islands + islandOf[FindIsland(parent, entry->Index)];
        entry->Island->Entries.Add(allocator, entry);
      }
      for (var i = 0; i < manifoldCount; i++) {
        var a = Root(manifolds[i]->GetEntryA(scene));
        var owner = a->HasDynamicBody ? a : Root(manifolds[i]->GetEntryB(scene));
        owner->Island->CollisionManifolds.Add(allocator, manifolds[i]);
      }
    }

    /// <summary>
    /// Each joint joins the island of its dynamic entry.
    /// </summary>
    static void Task_BuildJointIslands(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var joints = scene->_jointConstraintData.GetBuffer(out var jointCount);
      for (var i = 0; i < jointCount; i++) {
        var cst = joints + i;
        if (cst->IgnoreVelocitySolver && cst->IgnorePositionSolver) {
          continue;
        }
        var a = (Entry2D*)cst->JointCst.EntryAdrA;
        var b = (Entry2D*)cst->JointCst.EntryAdrB;
        var owner = a->HasDynamicBody ? a : b;
        if (owner != null && owner->HasDynamicBody) {
          owner->Island->AddJointConstraint(cst);
        }
      }
    }

    /// <summary>
    /// A CCD body that hits something during this step is first moved to the moment of its first
    /// impact; the velocity integration later covers the rest of the step.
    /// </summary>
    static void Task_IntegrateFirstTOI(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var rotate = scene->CachedSettings.UseAngularVelocity;
      var entries = scene->_solverEntries.GetBuffer(out var entryCount);
      for (var i = 0; i < entryCount; i++) {
        var e = entries[i];
        var toi = e->FirstTimeOfImpact;
        if (!e->UsesCcd || toi.RawValue <= 0 || toi >= scene->_deltaTime || e->Body->IsSleeping) {
          continue;
        }
        var dt = toi;
        e->Transform2D->Position += e->Body->Velocity * dt;
        if (rotate && !e->Body->FreezeRotation) {
          e->Transform2D->Rotation += e->Body->AngularVelocity * dt;
        }
        e->UpdateNarrowAndAabb();
      }
    }

    /// <summary>
    /// Pushes apart what still overlaps beyond the allowed penetration: a share of the excess
    /// (PenetrationCorrection) along each contact normal, split by inverse mass.
    /// </summary>
    static void Task_PenetrationCorrection(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var allowance = scene->CachedSettings.PenetrationAllowance;
      var share = scene->CachedSettings.PenetrationCorrection;
      var manifolds = scene->_collisionSolverManifolds.GetBuffer(out var manifoldCount);
      for (var i = 0; i < manifoldCount; i++) {
        var m = manifolds[i];
        if (m->Ignore || m->Penetration <= allowance) {
          continue;
        }
        var a = Root(m->GetEntryA(scene));
        var b = Root(m->GetEntryB(scene));
        long wa = a->HasDynamicBody ? a->Body->_massInverseRawInt : 0;
        long wb = b->HasDynamicBody ? b->Body->_massInverseRawInt : 0;
        if (wa + wb == 0) {
          continue;
        }
        var move = m->Normal * ((m->Penetration - allowance) * share);
        a->AccumulatedCorrection.X.RawValue -= move.X.RawValue * wa / (wa + wb);
        a->AccumulatedCorrection.Y.RawValue -= move.Y.RawValue * wa / (wa + wb);
        b->AccumulatedCorrection.X.RawValue += move.X.RawValue * wb / (wa + wb);
        b->AccumulatedCorrection.Y.RawValue += move.Y.RawValue * wb / (wa + wb);
      }
      var entries = scene->_solverEntries.GetBuffer(out var entryCount);
      for (var i = 0; i < entryCount; i++) {
        entries[i]->Transform2D->Position += entries[i]->AccumulatedCorrection;
        entries[i]->AccumulatedCorrection = default;
      }
    }

    /// <summary>
    /// Moves every awake body (kinematic ones too) by its velocity, for the part of the step a CCD
    /// body has not already moved.
    /// </summary>
    static void Task_IntegrateVelocity(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var settings = &scene->CachedSettings;
      var e = scene->DynamicEntries;
      for (var i = 0; i < scene->DynamicEntriesCount; i++, e++) {
        if (e->Body == null || e->HasCompoundRoot || e->Ignore || e->Body->IsSleeping) {
          continue;
        }
        var dt = scene->_deltaTime;
        if (e->UsesCcd && e->FirstTimeOfImpact < dt) {
          dt -= e->FirstTimeOfImpact;
        }
        e->IntegrateVelocity(dt, settings, true, settings->UseAngularVelocity);
      }
    }

    /// <summary>
    /// A body allowed to sleep gathers time while it moves slower than the sleep tolerances.
    /// </summary>
    static void Task_SleepDetectionEntries(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var settings = &scene->CachedSettings;
      var dt = (Int32)scene->_deltaTime.RawValue;
      var linear = settings->LinearSleepTolerance * settings->LinearSleepTolerance;
      var entries = scene->_solverEntries.GetBuffer(out var entryCount);
      for (var i = 0; i < entryCount; i++) {
        var body = entries[i]->Body;
        if (body->IsSleeping) {
          continue;
        }
        var still = body->AllowSleeping && body->Velocity.SqrMagnitude <= linear && FPMath.Abs(body->AngularVelocity) <= settings->AngularSleepToleranceInRad;
        body->_sleepTimeRawInt = still ? (Int32)Math.Min((long)body->_sleepTimeRawInt + dt, Int32.MaxValue) : 0;
      }
    }

    /// <summary>
    /// An island whose every body has been still for the sleep time goes to sleep as a whole; its
    /// bodies lose their velocities.
    /// </summary>
    static void Task_SleepDetectionIslands(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var expiry = (Int32)scene->CachedSettings.SleepTimeSec.RawValue;
      var islands = scene->_islands.GetBuffer();
      int i;
      while ((i = Interlocked.Increment(ref scene->_islandsProcessedSleepDetection) - 1) < scene->_islands.Count) {
        var island = islands + i;
        var entries = island->Entries.GetBuffer(out var entryCount);
        var minSleepTime = Int32.MaxValue;
        for (var j = 0; j < entryCount; j++) {
          minSleepTime = Math.Min(minSleepTime, entries[j]->Body->_sleepTimeRawInt);
        }
        if (island->Ignore || entryCount == 0 || minSleepTime < expiry) {
          continue;
        }
        for (var j = 0; j < entryCount; j++) {
          var body = entries[j]->Body;
          if (body->AllowSleeping) {
            body->Status = PhysicsBodyStatus.Asleep;
            body->_sleepTimeRawInt = 0;
            body->Velocity = default;
            body->AngularVelocity = default;
          }
        }
      }
    }
  }
}
