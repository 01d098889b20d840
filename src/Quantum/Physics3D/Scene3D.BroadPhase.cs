namespace Quantum.Physics3D {
  using System;
  using System.Threading;
  using Photon.Deterministic;
  using Quantum.Core;
  using static PhysicsCommon;

  unsafe partial struct Scene3D {
    /// <summary>
    /// Applies gravity, forces, torques and queued angular impulses of the awake dynamic bodies to
    /// their velocities for the step, clears them, and marks the entries that move fast enough for
    /// continuous collision detection.
    /// </summary>
    private static void Task_IntegrateForcesFirstHalf(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var settings = &scene->CachedSettings;
      var dt = scene->_deltaTime;
      var ccd = settings->CCD.AllowCCD;
      var entry = scene->DynamicEntries;
      for (var i = 0; i < scene->DynamicEntriesCount; i++, entry++) {
        var body = entry->Body3D;
        if (entry->HasCompoundRoot || !entry->HasDynamicBody || body->IsSleeping) {
          continue;
        }
        body->Velocity += (settings->Gravity * body->GravityScale + body->Force * body->MassInverse) * dt;
        if (settings->UseAngularVelocity) {
          var angular = entry->WorldInertiaTensorInverse * (body->Torque * dt + (FPVector3)body->_angularImpulse);
          if ((body->RotationFreeze & RotationFreezeFlags.FreezeX) == 0) body->AngularVelocity.X += angular.X;
          if ((body->RotationFreeze & RotationFreezeFlags.FreezeY) == 0) body->AngularVelocity.Y += angular.Y;
          if ((body->RotationFreeze & RotationFreezeFlags.FreezeZ) == 0) body->AngularVelocity.Z += angular.Z;
        }
        body->ClearForce();
        body->ClearTorque();
        body->_angularImpulse = default;
        entry->UseCCD = ccd && body->UseContinuousCollisionDetection &&
                        (body->Velocity.SqrMagnitude > settings->CCD._linearVelocityThresholdSqr ||
                         body->AngularVelocity.SqrMagnitude > settings->CCD._angularVelocityThresholdSqr);
      }
    }

    /// <summary>
    /// Puts the end points of the dynamic entries (compound parts, not their roots) into the
    /// buckets their AABBs cover. A CCD entry's AABB also covers where it moves in the step.
    /// </summary>
    private static void Task_BroadPhaseEntryPreStep(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var buckets = scene->_buckets.GetBuffer();
      var entry = scene->DynamicEntries;
      for (var i = 0; i < scene->DynamicEntriesCount; i++, entry++) {
        if (entry->Ignore || entry->Shape->_type == Shape3DType.Compound) {
          continue;
        }
        if (entry->UsesCcd) {
          var move = entry->Body3D->Velocity * scene->_deltaTime;
          entry->AABB.MinX += (int)Math.Min(0, move.X.RawValue);
          entry->AABB.MaxX += (int)Math.Max(0, move.X.RawValue);
          entry->AABB.MinY += (int)Math.Min(0, move.Y.RawValue);
          entry->AABB.MaxY += (int)Math.Max(0, move.Y.RawValue);
          entry->AABB.MinZ += (int)Math.Min(0, move.Z.RawValue);
          entry->AABB.MaxZ += (int)Math.Max(0, move.Z.RawValue);
        }
        InsertEndPoints(entry->AABB, entry->Index, ref scene->_mapPhysicsData, buckets, out entry->BucketStart, out entry->BucketEnd);
        entry->BucketIncrement = 1;
      }
    }

    /// <summary>
    /// Places every query's entry: its shape at the query pose (a cast's AABB covers the whole
    /// sweep), or a line's AABB.
    /// </summary>
    private static void Task_BroadPhaseQueryPreStep(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      for (var i = 1; i < scene->_queriesCount; i++) {
        InitQueryEntry(scene, scene->_queries + i, scene->_entries + scene->_queries[i].EntryIndex);
      }
    }

    /// <summary>
    /// Sweep and prune per bucket: its dynamic and static end points are radix sorted along the
    /// map's sort axis, and each entry whose interval opens meets the open ones; pairs whose AABBs
    /// overlap become trigger or collision manifolds. A pair spanning several buckets is kept in
    /// the first bucket both are in. Entries starting in the bucket then meet the scene mesh
    /// triangles in their AABB cells: one mesh (or trigger) manifold per mesh collider, with a
    /// chain of triangle manifolds.
    /// </summary>
    private static void Task_BroadPhase(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var allocator = frame.Context.Allocator;
      var tls = scene->GetTLS(frame.Thread);
      var buckets = scene->_buckets.GetBuffer();
      var statics = frame._physicsStateInternal3D->MapStaticCollidersState.GetResolvedStaticColliderState(((FrameBase)frame).Heap);
      var matrix = frame.Context._physicsConfig.LayerMatrix;
      var sortOnX = (bool)scene->_mapPhysicsData.SortOnX;

      while (true) {
        var b = Interlocked.Increment(ref scene->_bucketsProcessedBroadPhase) - 1;
        if (b >= scene->_mapPhysicsData.BucketCount) {
          break;
        }
        var bucket = buckets + b;
        var endPoints = bucket->EndPointData.GetEndPoints(out var n);
        var staticEndPoints = bucket->EndPointData.GetStaticEndPoints(out var staticCount);
        Native.Utils.Copy(endPoints + n, staticEndPoints, sizeof(Radix.EndPoint) * staticCount);
        n += staticCount;
        tls->EnsureTempEndPointsCapacity(allocator, n);
        Radix.SortEndPoints(endPoints, tls->EndPointsSortTemp, n, tls->RadixPref, tls->RadixCount);

        var open = &tls->Dynamic;
        var openStatic = &tls->Static;
        open->ResetCount();
        openStatic->ResetCount();
        for (var i = 0; i < n; i++) {
          var raw = endPoints[i].Index;
          var isStatic = (raw & 0x40000000) != 0;
          var index = raw & 0x3FFFFFFF;
          var list = isStatic ? openStatic : open;
          if (raw >= 0) {
            list->Remove(index);
            continue;
          }
          var entry = scene->_entries + index;
          for (var j = 0; j < open->Count; j++) {
            AddPair(scene, allocator, bucket, &statics, matrix, entry, scene->_entries + open->Entries[j].Index);
          }
          if (!isStatic) {
            for (var j = 0; j < openStatic->Count; j++) {
              AddPair(scene, allocator, bucket, &statics, matrix, entry, scene->_entries + openStatic->Entries[j].Index);
            }
          }
          list->Add(new ActiveEntry { Index = index, Min = sortOnX ? entry->AABB.MinZ : entry->AABB.MinX, Max = sortOnX ? entry->AABB.MaxZ : entry->AABB.MaxX });
        }

        var dynamic = scene->DynamicEntries;
        for (var i = 0; i < scene->DynamicEntriesCount; i++, dynamic++) {
          if (!dynamic->Ignore && dynamic->BucketStart == b && dynamic->Shape->_type != Shape3DType.Compound) {
            AddMeshPairs(frame, scene, bucket, tls, &statics, matrix, dynamic);
          }
        }
      }
    }

    static bool LayersCollide(int[] matrix, int layerA, int layerB) {
      return matrix == null || layerA >= matrix.Length || (matrix[layerA] & (1 << layerB)) != 0;
    }

    static bool Overlap(ref IntAABB a, ref IntAABB b) {
      return a.MinX <= b.MaxX && b.MinX <= a.MaxX && a.MinY <= b.MaxY && b.MinY <= a.MaxY && a.MinZ <= b.MaxZ && b.MinZ <= a.MaxZ;
    }

    /// <summary>
    /// Whether an entity's callbacks want trigger events with the other entry.
    /// </summary>
    static bool WantsTrigger(Entry3D* entry, Entry3D* other) {
      return entry->IsDynamic && (other->IsDynamic ? entry->HasDynamicTriggerCallbacks : entry->HasStaticTriggerCallbacks);
    }

    /// <summary>
    /// Makes the manifold of two entries whose AABBs overlap: none for the same entity, layers that
    /// ignore each other, a disabled static or two triggers; a trigger manifold when one is a trigger
    /// and a side wants its events; a collision manifold when a side has a dynamic body.
    /// </summary>
    static void AddPair(Scene3D* scene, Native.Allocator allocator, Bucket3D* bucket, StaticCollidersState.Resolved* statics, int[] matrix, Entry3D* a, Entry3D* b) {
      if (a->Ignore || b->Ignore || (a->IsDynamic && a->Ref == b->Ref) || !Overlap(ref a->AABB, ref b->AABB) ||
          bucket->Index != Math.Max(a->BucketStart, b->BucketStart) || !LayersCollide(matrix, a->Collider3D->Layer, b->Collider3D->Layer) ||
          (!a->IsDynamic && !statics->IsStaticColliderEnabled(a->StaticColliderIndex)) ||
          (!b->IsDynamic && !statics->IsStaticColliderEnabled(b->StaticColliderIndex))) {
        return;
      }
      var triggerA = a->Collider3D->IsTrigger;
      var triggerB = b->Collider3D->IsTrigger;
      if (triggerA || triggerB) {
        if (!(triggerA && triggerB) && (WantsTrigger(a, b) || WantsTrigger(b, a))) {
          bucket->GetNextTriggerManifold(allocator, out _)->SetEntries(scene, a->Index, b->Index);
        }
        return;
      }
      if (a->HasDynamicBody || b->HasDynamicBody) {
        bucket->GetNextCollisionManifold(allocator)->SetEntries(scene, a->Index, b->Index, 0);
      }
    }

    /// <summary>
    /// Meets an entry with the enabled mesh triangles in its AABB's cells (each triangle once):
    /// per mesh collider one collision manifold (dynamic bodies) or trigger manifold (when one
    /// side is a trigger and the entry wants static trigger events), each with a NextInMesh chain
    /// of triangle manifolds.
    /// </summary>
    static void AddMeshPairs(FrameThreadSafe frame, Scene3D* scene, Bucket3D* bucket, Tls* tls, StaticCollidersState.Resolved* statics, int[] matrix, Entry3D* entry) {
      var mesh = frame.Context.Physics3D._sceneMesh;
      if (mesh.TriangleCount <= 1) {
        return;
      }
      var allocator = frame.Context.Allocator;
      var seq = ++tls->OverlapSequence;
      var mailboxes = tls->GetTrianglesMailboxes(allocator, mesh.TriangleCount, out _);
      var bounds = mesh.GetBounds(entry->AABB);
      var firstMesh = bucket->MeshCollisionManifoldsBuffer.Count;
      var firstTrigger = bucket->TriggerManifoldsBuffer.Count;
      var isTrigger = entry->Collider3D->IsTrigger;

      for (var z = bounds.MinZ; z <= bounds.MaxZ; ++z)
      for (var y = bounds.MinY; y <= bounds.MaxY; ++y)
      for (var x = bounds.MinX; x <= bounds.MaxX; ++x) {
        if (!mesh.TryGetTriangles(x, y, z, out var cellTriangles, out var cellCount)) {
          continue;
        }
        for (var i = 0; i < cellCount; i++) {
          var triIndex = cellTriangles[i];
          if (mailboxes[triIndex] == seq) {
            continue;
          }
          mailboxes[triIndex] = seq;
          var tri = mesh.GetTriangle(triIndex);
          var staticIndex = tri->StaticDataIndex;
          var meshEntry = scene->_entries + staticIndex;
          IntAABB triAabb = default;
          var min = tri->Min3();
          var max = tri->Max3();
          triAabb.MinX = (int)min.X.RawValue; triAabb.MinY = (int)min.Y.RawValue; triAabb.MinZ = (int)min.Z.RawValue;
          triAabb.MaxX = (int)max.X.RawValue; triAabb.MaxY = (int)max.Y.RawValue; triAabb.MaxZ = (int)max.Z.RawValue;
          if (!statics->IsStaticColliderEnabled(staticIndex) || !Overlap(ref triAabb, ref entry->AABB) ||
              !LayersCollide(matrix, entry->Collider3D->Layer, meshEntry->Collider3D->Layer)) {
            continue;
          }

          if (isTrigger || meshEntry->Collider3D->IsTrigger) {
            if ((isTrigger && meshEntry->Collider3D->IsTrigger) || !entry->HasStaticTriggerCallbacks) {
              continue;
            }
            var m = FindMeshManifold(bucket->TriggerManifolds, firstTrigger, bucket->TriggerManifoldsBuffer.Count, staticIndex);
            if (m < 0) {
              bucket->GetNextTriggerManifold(allocator, out m)->SetEntries(scene, entry->Index, staticIndex);
            }
            var t = bucket->GetNextTriangleTriggerManifold(allocator, out var tIndex);
            t->SetEntries(scene, entry->Index, staticIndex, triIndex);
            t->NextInMesh = bucket->TriggerManifolds[m].NextInMesh;
            bucket->TriggerManifolds[m].NextInMesh = tIndex;
          } else {
            if (!entry->HasDynamicBody) {
              continue;
            }
            var m = FindMeshManifold((ManifoldData3D*)bucket->MeshCollisionManifolds, firstMesh, bucket->MeshCollisionManifoldsBuffer.Count, staticIndex, sizeof(CollisionManifold3D));
            if (m < 0) {
              bucket->GetNextMeshCollisionManifold(allocator, out m)->SetEntries(scene, entry->Index, staticIndex, 0);
            }
            var t = bucket->GetNextTriangleCollisionManifold(allocator, out var tIndex);
            t->SetEntries(scene, entry->Index, staticIndex, triIndex);
            t->NextInMesh = bucket->MeshCollisionManifolds[m].NextInMesh;
            bucket->MeshCollisionManifolds[m].NextInMesh = tIndex;
          }
        }
      }
    }

    /// <summary>
    /// The index of the manifold in [from, to) whose B entry is the given mesh collider, or -1.
    /// Manifolds lie stride bytes apart.
    /// </summary>
    static int FindMeshManifold(ManifoldData3D* manifolds, int from, int to, int staticIndex, int stride = ManifoldData3D.SIZE) {
      for (var i = from; i < to; i++) {
        if (((ManifoldData3D*)((byte*)manifolds + i * stride))->EntryIndexB == staticIndex) {
          return i;
        }
      }
      return -1;
    }
  }
}
