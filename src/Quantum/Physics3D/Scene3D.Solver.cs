/*
 * Carries out the solving stages of a physics step as task bodies that each receive the scene
 * pointer through arg and run in the order the schedule chains them. Island building unites
 * touching dynamic bodies with a union-find over the dynamic entries. Manifold caching then gives
 * each solvable manifold a block of constraint slots in _collisionSolverData, which contact setup,
 * the Jacobi compute pass and aggregation all reach through ConstraintDataIndex. Aggregation links
 * each unsolved impulse onto its entry's list at SolverImpulsesAdr, and an apply step merges that
 * list with MergeProjected. The legacy Gauss-Seidel pass skips the lists and changes velocities at
 * once.
 */
namespace Quantum.Physics3D {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;
  using static PhysicsCommon;

  unsafe partial struct Scene3D {
    /// <summary>
    /// Compound children stand for their root, so unions, island lookups and position corrections
    /// all act on the root entry.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    static Entry3D* Root(Entry3D* entry) => entry->HasCompoundRoot ? entry->CompoundRoot : entry;

    /// <summary>
    /// Gives the world center of mass; an entry without a body uses its transform position alone.
    /// </summary>
    static FPVector3 CenterOfMass(Entry3D* entry) => entry->Transform3D->Position + (entry->Body3D != null ? entry->RotatedCenterOfMass : default);

    /// <summary>
    /// Gives the velocity of the point at arm from the center of mass, v + ω × arm, and treats an
    /// entry without a body as still. With v = (1,0,0), ω = (0,0,1) and arm = (0,1,0), ω × arm =
    /// (-1,0,0), so that point is at rest.
    /// </summary>
    static FPVector3 PointVelocity(Entry3D* entry, FPVector3 arm, bool useRotation) {
      var body = entry->Body3D;
      if (body == null) {
        return default;
      }
      return useRotation ? body->Velocity + FPVector3.Cross(body->AngularVelocity, arm) : body->Velocity;
    }

    /// <summary>
    /// Adds to an accumulated vector only the part of add that it does not already cover along
    /// add's direction, so two pushes the same way do not add up.
    /// </summary>
    static void MergeProjected(ref FPVector3 accumulated, FPVector3 add) {
      // mu measures how much of add the accumulated vector already covers. An opposite,
      // perpendicular or empty accumulation takes add in full; otherwise only the missing share is
      // added. With accumulated (1,0,0): add (2,0,0) gives mu 2 and m2 4, so half is added and the
      // result is (2,0,0); add (1,0,0) is already covered and adds nothing; add (1,1,0) gives mu
      // 1, m2 2 and a result of (1.5,0.5,0). A zero add gives mu 0 and takes the first branch, so
      // m2 is never zero in the division.
      var mu = FPVector3.Dot(accumulated, add);
      if (mu.RawValue <= 0) {
        accumulated += add;
        return;
      }
      var m2 = add.SqrMagnitude;
      if (mu < m2) {
        accumulated += add * ((m2 - mu) / m2);
      }
    }

    /// <summary>
    /// Pushes impulses onto the front of the entry's singly linked list, kept as an address in
    /// SolverImpulsesAdr, so the list reads newest first. The impulses must stay where they are
    /// until the list is consumed and cleared.
    /// </summary>
    static void Link(Entry3D* entry, EntrySolverImpulses* impulses) {
      impulses->NextAdr = entry->SolverImpulsesAdr;
      entry->SolverImpulsesAdr = (long)impulses;
    }

    /// <summary>
    /// Finds the union-find root using path halving: each step points i at its grandparent, which
    /// shortens later searches. A slot is a root when it is its own parent.
    /// </summary>
    static int Find(int* parent, int i) {
      while (parent[i] != i) {
        i = parent[i] = parent[parent[i]];
      }
      return i;
    }

    #region Islands

    /// <summary>
    /// Groups the dynamic bodies touching each other (through collision manifolds and joints) into
    /// islands, with their manifolds; an island whose bodies all sleep is ignored by the solvers.
    /// Also lists the solver entries: the entries with a dynamic body.
    /// </summary>
    private static void Task_BuildIslands(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var allocator = frame.Context.Allocator;
      // Subtracting first turns an entry's Index into the same position i used when walking
      // DynamicEntries, which is how the union-find arrays are indexed.
      var first = scene->_staticComponentsCount + scene->_queriesCount - 1;
      var dynamicCount = scene->DynamicEntriesCount;
      // Math.Max keeps the temporary arrays non-empty when there are no dynamic entries. The loop
      // below makes every slot its own set, with no island yet.
      var parent = (int*)frame.Context.TempAllocateAndClear(sizeof(int) * Math.Max(1, dynamicCount));
      var islandOf = (int*)frame.Context.TempAllocateAndClear(sizeof(int) * Math.Max(1, dynamicCount));
      for (var i = 0; i < dynamicCount; i++) {
        parent[i] = i;
        islandOf[i] = -1;
      }

      scene->_solverEntries.Reset();
      var entry = scene->DynamicEntries;
      for (var i = 0; i < dynamicCount; i++, entry++) {
        if (!entry->Ignore && entry->HasDynamicBody) {
          scene->_solverEntries.AddUnchecked(entry);
        }
      }

      var buckets = scene->_buckets.GetBuffer();
      for (var b = 0; b < scene->_mapPhysicsData.BucketCount; b++) {
        var manifolds = buckets[b].SolverManifoldsBuffer.GetBuffer(out var n);
        for (var j = 0; j < n; j++) {
          var a = manifolds[j]->GetEntryA(scene);
          var c = manifolds[j]->GetEntryB(scene);
          if (a->HasDynamicBody && c->HasDynamicBody) {
            // A contact joins islands only when both sides have dynamic bodies, so bodies that
            // merely rest on the same non-dynamic entry stay in separate islands.
            parent[Find(parent, Root(a)->Index - first)] = Find(parent, Root(c)->Index - first);
          }
        }
      }

      var jointEntries = scene->_jointEntries.GetBuffer(out var jointEntryCount);
      for (var i = 0; i < jointEntryCount; i++) {
        var joints = jointEntries[i]->Joints->GetJoints(frame, out var jointCount);
        for (var j = 0; j < jointCount; j++) {
          // A joint unites its entry with the connected entity only when the joint is enabled and
          // both sides are dynamic entries with dynamic bodies.
          if (joints[j].Enabled && jointEntries[i]->HasDynamicBody && scene->TryGetDynamicEntry(joints[j].ConnectedEntity, out var other) && other->HasDynamicBody) {
            parent[Find(parent, jointEntries[i]->Index - first)] = Find(parent, other->Index - first);
          }
        }
      }

      // Islands first, as growing the island buffer moves them; then their contents.
      entry = scene->DynamicEntries;
      for (var i = 0; i < dynamicCount; i++, entry++) {
        // One island is made per set, when the set's first entry that is not a compound child is
        // met; compound children never start one and later take their root's island.
        if (!entry->Ignore && entry->HasDynamicBody && !entry->HasCompoundRoot && islandOf[Find(parent, i)] < 0) {
          GetNextIsland(allocator, &scene->_islands);
          islandOf[Find(parent, i)] = scene->_islands.Count - 1;
        }
      }

      var islands = scene->_islands.GetBuffer();
      for (var i = 0; i < scene->_islands.Count; i++) {
        // Every island starts ignored, and the loop below clears the flag as soon as it adds an
        // awake body.
        islands[i].Ignore = true;
      }
      entry = scene->DynamicEntries;
      for (var i = 0; i < dynamicCount; i++, entry++) {
        if (entry->Ignore || !entry->HasDynamicBody) {
          continue;
        }
        // Compound children look up their root's set and get that island on Island, but they are
        // left out of Entries.
        var island = islands + islandOf[Find(parent, Root(entry)->Index - first)];
        entry->Island = island;
        if (!entry->HasCompoundRoot) {
          island->Entries.Add(allocator, entry);
          island->Ignore &= entry->Body3D->IsSleeping;
        }
      }

      for (var b = 0; b < scene->_mapPhysicsData.BucketCount; b++) {
        var manifolds = buckets[b].SolverManifoldsBuffer.GetBuffer(out var n);
        for (var j = 0; j < n; j++) {
          var a = manifolds[j]->GetEntryA(scene);
          // A manifold belongs to entry A's island when A is dynamic, otherwise to B's; it is left
          // out when that entry has no island.
          var island = a->HasDynamicBody ? a->Island : manifolds[j]->GetEntryB(scene)->Island;
          if (island != null) {
            island->CollisionManifolds.Add(allocator, manifolds[j]);
          }
        }
      }
    }

    /// <summary>
    /// Links every joint constraint into the island of its entity, for the island solver.
    /// </summary>
    private static void Task_BuildJointIslands(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var jointEntries = scene->_jointEntries.GetBuffer(out var jointEntryCount);
      for (var i = 0; i < jointEntryCount; i++) {
        var entry = jointEntries[i];
        if (entry->Island == null) {
          continue;
        }
        for (var j = 0; j < entry->Joints->Count; j++) {
          // An entry's joint constraints sit in consecutive slots from JointSolverDataIndex, with
          // the j-th joint at offset j, the same layout Task_JointVelocitySolverInit fills.
          entry->Island->AddJointConstraint(scene->_jointConstraintData.GetBuffer() + entry->JointSolverDataIndex + j);
        }
      }
    }

    #endregion

    #region Collision solver

    /// <summary>
    /// Lists the manifolds to solve (those with contacts, outside sleeping islands) and gives each
    /// its constraint slots: one per contact, plus one at the average contact for several.
    /// </summary>
    static void CacheManifolds(FrameThreadSafe frame, Scene3D* scene) {
      var allocator = frame.Context.Allocator;
      var buckets = scene->_buckets.GetBuffer();
      // Counting every manifold first gives an upper bound, so the list's capacity covers every
      // manifold before AddUnchecked appends.
      var total = 0;
      for (var b = 0; b < scene->_mapPhysicsData.BucketCount; b++) {
        total += buckets[b].SolverManifoldsBuffer.Count;
      }
      scene->_collisionSolverManifolds.Reset();
      scene->_collisionSolverManifolds.EnsureCapacity(allocator, total);
      var slots = 0;
      for (var b = 0; b < scene->_mapPhysicsData.BucketCount; b++) {
        var manifolds = buckets[b].SolverManifoldsBuffer.GetBuffer(out var n);
        for (var j = 0; j < n; j++) {
          var m = manifolds[j];
          var island = IslandOf(scene, m);
          // Skipped manifolds are left out of the list that the compute, aggregation and
          // penetration stages walk.
          if (m->Ignore || m->ContactPointsCount == 0 || island == null || island->Ignore) {
            continue;
          }
          // Slots are handed out in order: manifolds with 1, 4 and 2 contacts get
          // ConstraintDataIndex 0, 1 and 6, and 9 slots are used in all.
          m->ConstraintDataIndex = slots;
          slots += m->ContactPointsCount + (m->ContactPointsCount > 1 ? 1 : 0);
          scene->_collisionSolverManifolds.AddUnchecked(m);
        }
        // Mesh manifolds of sleeping entries have nothing to aggregate.
        var meshes = buckets[b].MeshCollisionManifolds;
        for (var j = 1; j < buckets[b].MeshCollisionManifoldsBuffer.Count; j++) {
          var island = meshes[j].GetEntryA(scene)->Island;
          if (!meshes[j].Ignore && (island == null || island->Ignore)) {
            // Marking them Solved makes the aggregation's mesh loop skip them.
            meshes[j].Solved = true;
          }
        }
      }
      // Math.Max keeps the buffer allocated when no slot is needed, and Count is then set to
      // exactly the slots handed out.
      scene->_collisionSolverData.EnsureCapacity(allocator, Math.Max(1, slots));
      scene->_collisionSolverData.Count = slots;
    }

    /// <summary>
    /// Uses the same owner rule as island building: A's island when A is dynamic, else B's.
    /// </summary>
    static Island3D* IslandOf(Scene3D* scene, CollisionManifold3D* m) {
      var a = m->GetEntryA(scene);
      return a->HasDynamicBody ? a->Island : m->GetEntryB(scene)->Island;
    }

    /// <summary>
    /// Readies each contact constraint: the arms from the bodies' centers of mass to the point and
    /// the effective mass along the normal.
    /// </summary>
    static void InitContactConstraints(Scene3D* scene) {
      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var manifolds = scene->_collisionSolverManifolds.GetBuffer(out var n);
      for (var i = 0; i < n; i++) {
        var m = manifolds[i];
        var a = m->GetEntryA(scene);
        var b = m->GetEntryB(scene);
        // Point p uses slot p and the average point uses the slot after the last contact, matching
        // the counts handed out in CacheManifolds.
        var cst = scene->_collisionSolverData.GetBuffer() + m->ConstraintDataIndex;
        for (var p = 0; p < m->ContactPointsCount; p++) {
          InitContactConstraint(scene, cst + p, m, a, b, CollisionManifold3D.GetContactPoint(m, p), useRotation);
        }
        if (m->ContactPointsCount > 1) {
          InitContactConstraint(scene, cst + m->ContactPointsCount, m, a, b, CollisionManifold3D.GetAverageContactPoint(m), useRotation);
        }
      }
    }

    static void InitContactConstraint(Scene3D* scene, ConstraintData* c, CollisionManifold3D* m, Entry3D* a, Entry3D* b, FPVector3 point, bool useRotation) {
      // Flags and impulses are cleared so nothing from an earlier step or manifold survives in the
      // slot.
      c->Flags = default;
      c->ImpulsesA = default;
      c->ImpulsesB = default;
      c->HasDynamicBodyA = a->HasDynamicBody;
      c->HasDynamicBodyB = b->HasDynamicBody;
      var cc = &c->CollisionCst;
      // The arms run from each side's center of mass to the contact point, and the solvers reuse
      // them in every iteration.
      cc->Ra = point - CenterOfMass(a);
      cc->Rb = point - CenterOfMass(b);
      var normal = m->Normal;
      // The raw inverse effective mass sums each dynamic side's inverse mass and, with rotation
      // on, its rotational term along the normal; non-dynamic sides add nothing.
      long inverse = 0;
      if (a->HasDynamicBody) {
        inverse += a->Body3D->_massInverseRawInt + (useRotation ? ComputePerceivedMassRaw(a, ref cc->Ra, ref normal) : 0);
      }
      if (b->HasDynamicBody) {
        inverse += b->Body3D->_massInverseRawInt + (useRotation ? ComputePerceivedMassRaw(b, ref cc->Rb, ref normal) : 0);
      }
      EnsurePerceivedMassInverseRawIsWithinRange(&scene->CachedSettings, a, b, ref inverse, true);
      // The raw division turns the summed inverse into its reciprocal, the effective mass along
      // the normal, which scales velocity errors into impulses.
      cc->NormalMass.RawValue = (1L << 32) / inverse;
    }

    private static void Task_CollisionSolverCacheManifolds(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      CacheManifolds(frame, (Scene3D*)arg);
    }

    private static void Task_CollisionSolverInit(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      InitContactConstraints((Scene3D*)arg);
    }

    /// <summary>
    /// The legacy path does caching and setup in one task, in the same order the separate tasks
    /// use.
    /// </summary>
    private static void Task_CollisionSolverInitLegacyGS(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      CacheManifolds(frame, (Scene3D*)arg);
      InitContactConstraints((Scene3D*)arg);
    }

    /// <summary>
    /// The impulse at one contact for the bodies' current velocities (one Jacobi pass): along the
    /// normal it stops the approach (with restitution for fast ones; a speculative CCD contact,
    /// negative penetration, may still close its gap), and friction cancels the sliding up to the
    /// static friction limit, else acts with dynamic friction. The impulses are stored in the
    /// constraint (zero when nothing is needed, which leaves it solved) and returned as the
    /// velocity changes of both bodies.
    /// </summary>
    static AccumulatedImpulseCollection ComputeImpulse(Scene3D* scene, ConstraintData* c, CollisionManifold3D* m, Entry3D* entryA, Entry3D* entryB,
      ref FPVector3 contactPoint, bool useRotation, ref QBoolean solved) {
      var cc = &c->CollisionCst;
      var normal = m->Normal;
      // relative is B's contact velocity minus A's. Because B's impulse points along the normal, a
      // negative approach means the bodies are closing in.
      var relative = PointVelocity(entryB, cc->Rb, useRotation) - PointVelocity(entryA, cc->Ra, useRotation);
      var approach = FPVector3.Dot(relative, normal);

      // This sets the target normal speed. A gap (negative penetration) allows closing at up to
      // gap / deltaTime. Otherwise an approach faster than 1 (approach below -1) bounces back at
      // restitution times its speed, and anything slower is simply stopped. With approach -3 and
      // restitution 0.5 the target is 1.5 and the impulse is 4.5 × NormalMass; with approach -0.5
      // the target stays 0.
      FP target = FP._0;
      if (m->Penetration.RawValue < 0) {
        target = m->Penetration / scene->_deltaTime;
      } else if (approach.RawValue < -FP._1.RawValue) {
        target = -approach * m->CombinedRestitution;
      }

      c->ImpulsesA = default;
      c->ImpulsesB = default;
      var normalImpulse = (target - approach) * cc->NormalMass;
      // A nonpositive impulse means the contact separates or is within its target: the slot is
      // marked solved with zero impulses, and solved is left as it was. With a gap of 0.1 and
      // deltaTime 0.02, target is -5, so an approach of -3 needs nothing.
      if (normalImpulse.RawValue <= 0) {
        c->WasSolved = true;
        return default;
      }

      var impulse = normal * normalImpulse;
      // The sliding velocity is what remains of relative after the normal part is removed;
      // Normalize yields its direction and its speed, slide.
      var tangential = relative - normal * approach;
      var tangent = FPVector3.Normalize(tangential, out var slide);
      if (slide.RawValue > 0) {
        long inverse = 0;
        if (entryA->HasDynamicBody) {
          inverse += entryA->Body3D->_massInverseRawInt + (useRotation ? ComputePerceivedMassRaw(entryA, ref cc->Ra, ref tangent) : 0);
        }
        if (entryB->HasDynamicBody) {
          inverse += entryB->Body3D->_massInverseRawInt + (useRotation ? ComputePerceivedMassRaw(entryB, ref cc->Rb, ref tangent) : 0);
        }
        EnsurePerceivedMassInverseRawIsWithinRange(&scene->CachedSettings, entryA, entryB, ref inverse, false);
        // This is the impulse that would stop the sliding; above the static limit it is replaced
        // by the dynamic one. With normalImpulse 2, static 0.6 and dynamic 0.4, a needed 1.5
        // exceeds 1.2, so 0.8 is used.
        var friction = slide * FP.FromRaw((1L << 32) / inverse);
        if (friction > m->CombinedStaticFriction * normalImpulse) {
          friction = m->CombinedDynamicFriction * normalImpulse;
        }
        // tangent follows B's sliding relative to A, so subtracting it makes B's impulse oppose
        // that sliding.
        impulse -= tangent * friction;
      }

      c->WasSolved = false;
      solved = false;
      // The linear impulses are kept for both sides (the aggregation reads B's for A too); only
      // dynamic bodies get angular impulses and velocity changes.
      AccumulatedImpulseCollection result = default;
      // A gets the equal and opposite impulse.
      var impulseA = -impulse;
      c->ImpulsesA.Linear = impulseA;
      c->ImpulsesB.Linear = impulse;
      if (entryA->HasDynamicBody) {
        // The angular impulse is the arm crossed with the linear impulse, and is zero when
        // rotation is off.
        c->ImpulsesA.Angular = useRotation ? FPVector3.Cross(cc->Ra, impulseA) : default;
        result.A.Integrate(entryA, ref impulseA, ref cc->Ra, useRotation);
      }
      if (entryB->HasDynamicBody) {
        c->ImpulsesB.Angular = useRotation ? FPVector3.Cross(cc->Rb, impulse) : default;
        result.B.Integrate(entryB, ref impulse, ref cc->Rb, useRotation);
      }
      return result;
    }

    /// <summary>
    /// One Jacobi pass over all contacts: every contact's impulse from the current velocities.
    /// </summary>
    private static void Task_CollisionSolverCompute(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var manifolds = scene->_collisionSolverManifolds.GetBuffer(out var n);
      for (var i = 0; i < n; i++) {
        var m = manifolds[i];
        var a = m->GetEntryA(scene);
        var b = m->GetEntryB(scene);
        var cst = scene->_collisionSolverData.GetBuffer() + m->ConstraintDataIndex;
        // solved starts true for each manifold and is cleared by any contact, or by the average
        // contact, that needs an impulse.
        QBoolean solved = true;
        for (var p = 0; p < m->ContactPointsCount; p++) {
          var point = CollisionManifold3D.GetContactPoint(m, p);
          ComputeImpulse(scene, cst + p, m, a, b, ref point, useRotation, ref solved);
        }
        if (m->ContactPointsCount > 1) {
          // The points' turning impulses are averaged later; their pushing impulse is the one at
          // the average contact, so a face contact stops the approach as a whole.
          var average = cst + m->ContactPointsCount;
          var point = CollisionManifold3D.GetAverageContactPoint(m);
          ComputeImpulse(scene, average, m, a, b, ref point, useRotation, ref solved);
          for (var p = 0; p < m->ContactPointsCount; p++) {
            // When the average contact is solved, its zero linear impulses also replace the
            // points' ones.
            cst[p].ImpulsesA.Linear = average->ImpulsesA.Linear;
            cst[p].ImpulsesB.Linear = average->ImpulsesB.Linear;
          }
        }
        m->Solved = solved;
      }
    }

    /// <summary>
    /// Queues the pass's impulses on the entries: a manifold's aggregated impulse (a mesh's merged
    /// one for its triangles) and each unsolved joint's.
    /// </summary>
    private static void Task_VelocitySolverAggregate(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var data = scene->_collisionSolverData.GetBuffer();
      var manifolds = scene->_collisionSolverManifolds.GetBuffer(out var n);
      for (var i = 0; i < n; i++) {
        var m = manifolds[i];
        var b = m->GetEntryB(scene);
        var cst = data + m->ConstraintDataIndex;
        // Only the manifold's first slot is tested and linked; with several contacts, its linear
        // part is the average contact's. Mesh manifolds are left to the loop below.
        if (b->Shape->_type == Shape3DType.Mesh || cst->WasSolved) {
          continue;
        }
        if (cst->HasDynamicBodyA) {
          Link(m->GetEntryA(scene), &cst->ImpulsesA);
        }
        if (cst->HasDynamicBodyB) {
          Link(b, &cst->ImpulsesB);
        }
      }

      var buckets = scene->_buckets.GetBuffer();
      for (var bi = 0; bi < scene->_mapPhysicsData.BucketCount; bi++) {
        var meshes = buckets[bi].MeshCollisionManifolds;
        for (var j = 1; j < buckets[bi].MeshCollisionManifoldsBuffer.Count; j++) {
          var m = meshes + j;
          // Mesh manifolds link only entry A's impulse. Solved covers manifolds that were solved
          // and those CacheManifolds marked because their island is missing or ignored.
          if (m->Ignore || m->Solved || data[m->ConstraintDataIndex].WasSolved) {
            continue;
          }
          Link(m->GetEntryA(scene), &data[m->ConstraintDataIndex].ImpulsesA);
        }
      }

      LinkJointImpulses(scene, false);
    }

    static void LinkJointImpulses(Scene3D* scene, bool position) {
      var joints = scene->_jointConstraintData.GetBuffer();
      for (var i = 0; i < scene->_jointConstraintData.Count; i++) {
        var cst = joints + i;
        // The position flag selects which ignore flag applies, so one routine serves both the
        // velocity and the position aggregation. Constraints left marked solved add nothing.
        if ((position ? cst->IgnorePositionSolver : cst->IgnoreVelocitySolver) || cst->WasSolved) {
          continue;
        }
        var a = (Entry3D*)cst->JointCst.EntryAdrA;
        var b = (Entry3D*)cst->JointCst.EntryAdrB;
        if (a->HasDynamicBody) {
          Link(a, &cst->ImpulsesA);
        }
        // EntryAdrB is zero when the joint has no connected dynamic entry with a body, and then
        // only A is linked.
        if (b != null && b->HasDynamicBody) {
          Link(b, &cst->ImpulsesB);
        }
      }
    }

    /// <summary>
    /// The Gauss-Seidel pass: island by island, each contact's and joint's impulse is applied
    /// right away, so the next one sees its effect.
    /// </summary>
    private static void Task_VelocitySolverLegacyGS(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var islands = scene->_islands.GetBuffer();
      for (var i = 0; i < scene->_islands.Count; i++) {
        var island = islands + i;
        if (island->Ignore) {
          continue;
        }
        var manifolds = island->CollisionManifolds.GetBuffer(out var n);
        for (var j = 0; j < n; j++) {
          var m = manifolds[j];
          if (m->Ignore || m->ContactPointsCount == 0) {
            continue;
          }
          var a = m->GetEntryA(scene);
          var b = m->GetEntryB(scene);
          AccumulatedImpulseCollection impulses = default;
          QBoolean solved = true;
          // Each manifold's impulses go straight onto velocities here instead of onto the entry
          // lists, so no aggregation task runs on this path.
          AccumulateImpulses(scene, scene->_collisionSolverData.GetBuffer() + m->ConstraintDataIndex, m, a, b, useRotation, ref impulses, ref solved, AccumulatedImpulseFlags.Add);
          m->Solved = solved;
          if (a->HasDynamicBody) {
            impulses.A.Apply(a);
          }
          if (b->HasDynamicBody) {
            impulses.B.Apply(b);
          }
        }
        for (var cst = (ConstraintData*)island->JointConstraintHeadAdr; cst != null; cst = (ConstraintData*)cst->NextInIslandAdr) {
          if (cst->IgnoreVelocitySolver) {
            continue;
          }
          SolveJointVelocity(cst);
          var a = (Entry3D*)cst->JointCst.EntryAdrA;
          var b = (Entry3D*)cst->JointCst.EntryAdrB;
          if (a->HasDynamicBody) {
            // With rotation off, no angular impulse is passed.
            ApplyImpulse(a, cst->ImpulsesA.Linear, useRotation ? cst->ImpulsesA.Angular : null);
          }
          if (b != null && b->HasDynamicBody) {
            ApplyImpulse(b, cst->ImpulsesB.Linear, useRotation ? cst->ImpulsesB.Angular : null);
          }
        }
      }
    }

    #endregion

    #region Joints

    /// <summary>
    /// Readies the joints' constraints for the step: entries, anchors in world orientation and
    /// their arms from the centers of mass, then each kind's own setup. Disabled joints and joints
    /// of entities without a body are skipped by the solvers.
    /// </summary>
    private static void Task_JointVelocitySolverInit(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var jointEntries = scene->_jointEntries.GetBuffer(out var jointEntryCount);
      for (var i = 0; i < jointEntryCount; i++) {
        var entry = jointEntries[i];
        var joints = entry->Joints->GetJoints(frame, out var jointCount);
        for (var j = 0; j < jointCount; j++) {
          var cst = scene->_jointConstraintData.GetBuffer() + entry->JointSolverDataIndex + j;
          // Every slot is reset each step, disabled joints included, so no flags or impulses carry
          // over.
          cst->Flags = default;
          cst->ImpulsesA = default;
          cst->ImpulsesB = default;
          var joint = joints + j;
          if (!joint->Enabled || entry->Body3D == null) {
            cst->IgnoreVelocitySolver = true;
            cst->IgnorePositionSolver = true;
            continue;
          }
          var jc = &cst->JointCst;
          var transformA = entry->Transform3D;
          jc->EntryAdrA = (long)entry;
          jc->JointAdr = (long)joint;
          jc->PositionA = transformA->Position;
          // The anchor is rotated into world orientation, and subtracting the rotated center of
          // mass makes Ra the arm from A's center of mass.
          jc->AnchorA = transformA->Rotation * joint->Anchor;
          jc->Ra = jc->AnchorA - entry->RotatedCenterOfMass;
          // Without a connected transform, B is just the unrotated ConnectedAnchor, with PositionB
          // zero and no entry, so B never receives impulses.
          jc->EntryAdrB = 0;
          jc->TransformAdrB = 0;
          jc->PositionB = default;
          jc->AnchorB = joint->ConnectedAnchor;
          jc->Rb = jc->AnchorB;
          if (joint->ConnectedEntity.IsValid && frame.TryGetPointer<Transform3D>(joint->ConnectedEntity, out var transformB)) {
            jc->TransformAdrB = (long)transformB;
            jc->PositionB = transformB->Position;
            jc->AnchorB = transformB->Rotation * joint->ConnectedAnchor;
            jc->Rb = jc->AnchorB;
            // A connected entity that has a transform but no dynamic entry with a body only fixes
            // the anchor: EntryAdrB stays zero and Rb is the rotated anchor itself.
            if (scene->TryGetDynamicEntry(joint->ConnectedEntity, out var other) && other->Body3D != null) {
              jc->EntryAdrB = (long)other;
              jc->Rb = jc->AnchorB - other->RotatedCenterOfMass;
            }
          }
          switch (joint->Type) {
            case JointType3D.DistanceJoint: cst->DistanceJointCst.InitConstraint(cst, &cst->DistanceJointCst, scene->_deltaTime); break;
            case JointType3D.SpringJoint: cst->SpringJointCst.InitConstraint(cst, &cst->SpringJointCst, scene->_deltaTime); break;
            case JointType3D.HingeJoint: cst->HingeJointCst.InitConstraint(cst, &cst->HingeJointCst, scene->_deltaTime); break;
          }
        }
      }
    }

    static void SolveJointVelocity(ConstraintData* cst) {
      cst->ImpulsesA = default;
      cst->ImpulsesB = default;
      // WasSolved starts true, and the aggregation skips any constraint still marked solved after
      // its kind's solver has run.
      cst->WasSolved = true;
      switch (((Joint3D*)cst->JointCst.JointAdr)->Type) {
        case JointType3D.DistanceJoint: cst->DistanceJointCst.SolveVelocityConstraint(cst, &cst->DistanceJointCst); break;
        case JointType3D.SpringJoint: cst->SpringJointCst.SolveVelocityConstraint(cst, &cst->SpringJointCst); break;
        case JointType3D.HingeJoint: cst->HingeJointCst.SolveVelocityConstraint(cst, &cst->HingeJointCst); break;
      }
    }

    private static void Task_JointVelocitySolverCompute(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      for (var i = 0; i < scene->_jointConstraintData.Count; i++) {
        var cst = scene->_jointConstraintData.GetBuffer() + i;
        // All joints read the same velocities in this pass, as the contacts do in
        // Task_CollisionSolverCompute; their impulses reach the bodies only through the
        // aggregation.
        if (!cst->IgnoreVelocitySolver) {
          SolveJointVelocity(cst);
        }
      }
    }

    /// <summary>
    /// One pass of the joints' position correction (drift of anchors and distances).
    /// </summary>
    private static void Task_PositionSolverCompute(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      for (var i = 0; i < scene->_jointConstraintData.Count; i++) {
        var cst = scene->_jointConstraintData.GetBuffer() + i;
        if (cst->IgnorePositionSolver) {
          continue;
        }
        // This uses the same reset and solved marking as SolveJointVelocity, for the position
        // pass.
        cst->ImpulsesA = default;
        cst->ImpulsesB = default;
        cst->WasSolved = true;
        switch (((Joint3D*)cst->JointCst.JointAdr)->Type) {
          case JointType3D.DistanceJoint: cst->DistanceJointCst.SolvePositionConstraint(cst, &cst->DistanceJointCst); break;
          case JointType3D.SpringJoint: cst->SpringJointCst.SolvePositionConstraint(cst, &cst->SpringJointCst); break;
          case JointType3D.HingeJoint: cst->HingeJointCst.SolvePositionConstraint(cst, &cst->HingeJointCst); break;
        }
      }
    }

    private static void Task_PositionSolverAggregate(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      LinkJointImpulses((Scene3D*)arg, true);
    }

    /// <summary>
    /// Moves and turns the bodies by their queued position impulses (over the inverse mass and
    /// inertia), merged as velocity impulses are.
    /// </summary>
    private static void Task_PositionSolverApply(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var entries = scene->_solverEntries.GetBuffer(out var n);
      for (var i = 0; i < n; i++) {
        var entry = entries[i];
        // Entries without queued impulses keep their pose.
        if (entry->SolverImpulsesAdr == 0) {
          continue;
        }
        FPVector3 linear = default, angular = default;
        // Queued impulses are merged with MergeProjected, so two joints pushing the same way move
        // the body once, not twice.
        for (var impulse = (EntrySolverImpulses*)entry->SolverImpulsesAdr; impulse != null; impulse = (EntrySolverImpulses*)impulse->NextAdr) {
          MergeProjected(ref linear, impulse->Linear);
          MergeProjected(ref angular, impulse->Angular);
        }
        // Clearing the head empties the list, so the next pass links into an empty one.
        entry->SolverImpulsesAdr = 0;
        var body = entry->Body3D;
        var transform = entry->Transform3D;
        // Position moves by the linear impulse over mass; rotation uses the world inverse inertia
        // times the angular impulse, with frozen axes zeroed.
        transform->Position += linear * body->MassInverse;
        if (useRotation && (body->RotationFreeze & RotationFreezeFlags.FreezeAll) != RotationFreezeFlags.FreezeAll) {
          var turn = entry->WorldInertiaTensorInverse * angular;
          if ((body->RotationFreeze & RotationFreezeFlags.FreezeX) != 0) turn.X = FP._0;
          if ((body->RotationFreeze & RotationFreezeFlags.FreezeY) != 0) turn.Y = FP._0;
          if ((body->RotationFreeze & RotationFreezeFlags.FreezeZ) != 0) turn.Z = FP._0;
          // The turn is applied as a yaw-pitch-roll rotation about Y, X and Z, placed in front of
          // the current rotation and renormalized so it stays a unit quaternion.
          transform->Rotation = FPQuaternion.Product(FPQuaternion.CreateFromYawPitchRoll(turn.Y, turn.X, turn.Z), transform->Rotation).Normalized;
        }
      }
    }

    #endregion

    #region Integration

    /// <summary>
    /// Pushes overlapping bodies apart: for each solved manifold deeper than the allowance, a share
    /// of the depth (by inverse mass) is accumulated on each dynamic body along the normal.
    /// </summary>
    private static void Task_PenetrationCorrection(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var settings = &scene->CachedSettings;
      var manifolds = scene->_collisionSolverManifolds.GetBuffer(out var n);
      for (var i = 0; i < n; i++) {
        var m = manifolds[i];
        var depth = m->Penetration - settings->PenetrationAllowance;
        if (m->Ignore || depth.RawValue <= 0) {
          continue;
        }
        var a = m->GetEntryA(scene);
        var b = m->GetEntryB(scene);
        var weightA = a->HasDynamicBody ? a->Body3D->MassInverse : FP._0;
        var weightB = b->HasDynamicBody ? b->Body3D->MassInverse : FP._0;
        var total = weightA + weightB;
        // When neither side is dynamic there is nothing to move, and skipping also avoids dividing
        // by zero.
        if (total.RawValue == 0) {
          continue;
        }
        // Each side moves by a share of the excess depth times PenetrationCorrection, in
        // proportion to its inverse mass. With penetration 0.05, allowance 0.01, factor 0.5 and
        // two unit inverse masses, each side moves 0.01 apart, closing half of the 0.04 excess;
        // with B non-dynamic, A alone moves 0.02.
        var correction = m->Normal * (depth * settings->PenetrationCorrection / total);
        if (a->HasDynamicBody) {
          // Corrections go to the root so compounds move as one, and they are merged so several
          // manifolds pushing the same way do not add up.
          MergeProjected(ref Root(a)->AccumulatedCorrection, -correction * weightA);
        }
        if (b->HasDynamicBody) {
          MergeProjected(ref Root(b)->AccumulatedCorrection, correction * weightB);
        }
      }
    }

    /// <summary>
    /// Moves the awake bodies (dynamic and kinematic) by their velocities over the step, plus the
    /// penetration correction.
    /// </summary>
    private static void Task_IntegrateVelocity(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var settings = &scene->CachedSettings;
      var entry = scene->DynamicEntries;
      for (var i = 0; i < scene->DynamicEntriesCount; i++, entry++) {
        // Compound children, sleeping bodies and entries without a body are not integrated here.
        if (entry->Ignore || entry->HasCompoundRoot || entry->Body3D == null || entry->Body3D->IsSleeping) {
          continue;
        }
        entry->IntegrateVelocity(scene->_deltaTime, settings, true, settings->UseAngularVelocity);
        // The correction is added after integration, so it moves the position without changing
        // velocity.
        entry->Transform3D->Position += entry->AccumulatedCorrection;
      }
    }

    /// <summary>
    /// Counts how long each dynamic body allowed to sleep has stayed below the sleep tolerances.
    /// </summary>
    private static void Task_SleepDetectionEntries(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var settings = &scene->CachedSettings;
      // Squared tolerances are compared with squared speeds, so no square root is needed. A
      // tolerance of 0.1 gives 0.01, and a velocity of (0.05,0.05,0), squared 0.005, counts as
      // slow.
      var linear = settings->LinearSleepTolerance * settings->LinearSleepTolerance;
      var angular = settings->AngularSleepToleranceInRad * settings->AngularSleepToleranceInRad;
      var entry = scene->DynamicEntries;
      for (var i = 0; i < scene->DynamicEntriesCount; i++, entry++) {
        var body = entry->Body3D;
        if (entry->Ignore || entry->HasCompoundRoot || !entry->HasDynamicBody || body->IsSleeping) {
          continue;
        }
        if (body->AllowSleeping && body->Velocity.SqrMagnitude < linear && body->AngularVelocity.SqrMagnitude < angular) {
          // Sleep time grows by the step's raw delta time while the body stays slow and may sleep;
          // any faster step, or AllowSleeping being off, restarts it at zero.
          body->_sleepTimeRawInt += (int)scene->_deltaTime.RawValue;
        } else {
          body->_sleepTimeRawInt = 0;
        }
      }
    }

    #endregion
  }
}
