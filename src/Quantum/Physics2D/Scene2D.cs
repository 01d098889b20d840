/*
 * Holds the physics scene of one loaded map as a single unmanaged struct and runs each step as a
 * chain of scheduled tasks. Entries are built from components and mapped by entity, sorted into
 * spatial buckets, tested in the narrow phase, sorted by time of impact, reported to game
 * callbacks, filtered for the solver, and finally solved by summing impulses per body. Tasks share
 * state through raw pointers and growable arrays owned by the struct and released by Free; a
 * pointer into one of those arrays can move whenever a GetNext helper grows it. The entry array
 * holds static colliders first, then one entry per query, then dynamic entries, and the
 * DynamicEntries accessors rely on that order. Atomic counters in TaskManagementData let several
 * task instances claim buckets or slices without repeating work, and ResetScene zeroes them before
 * each step.
 */
namespace Quantum.Physics2D
{
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using static PhysicsCommon;
    using Photon.Deterministic;
    using Native = Photon.Deterministic.Native;
    using Quantum.Collections;
    using Quantum.Task;

    /// <summary>
    /// Represents a physics static scene that specific to a map.
    /// </summary>
    unsafe partial struct Scene2D
    {
        const int MIN_STATIC_CAPACITY = 64;
        const int MIN_ENTRY_CAPACITY = 32;
        const int MIN_QUERY_CAPACITY = 32;
        const int MIN_QUERY_ITEM_CAPACITY = 128;
        const int MIN_ISLAND_CAPACITY = 16;
        const int MIN_MANIFOLD_CAPACITY = 32;
        const int MIN_BUCKETS_CAPACITY = 4;
        const int MIN_JOINTS_CAPACITY = 0;

        // SCENE
        MapPhysicsData                      _mapPhysicsData;
        // TLS & BROADPHASE 
        UnsafeBuffer<Bucket>                _buckets;
        /// <summary>
        /// Number of buckets the broad phase has finished. ResetScene sets it back to zero at the
        /// start of each step.
        /// </summary>
        int                                 _bucketsProcessedBroadPhase; // barrier between broadphase & narrow
        /// <summary>
        /// Becomes true as soon as any user callback runs in this step. Once it is set, later
        /// manifolds recheck their entities and components, because game code inside a callback may
        /// have destroyed entities or changed their colliders. Task_PostCallbacksUpdateManifolds
        /// reads it to decide whether solver manifolds need that extra filtering.
        /// </summary>
        bool                                _callbacksWereCalled;
        /// <summary>
        /// Array of _tlsCount per-thread scratch blocks, one per worker, indexed by thread id in
        /// GetTLS. ResetBucketsAndTls resizes their lists and Free releases them.
        /// </summary>
        Tls*                                _tls;
        int                                 _tlsCount;
        // JOINTS & SOLVER 
        UnsafeBuffer<Island2D>              _islands;
        /// <summary>
        /// Progress counters for island correction and sleep detection. ResetScene zeroes both
        /// before each step.
        /// </summary>
        int                                 _islandsProcessedCorrection;
        int                                 _islandsProcessedSleepDetection;
        // ENTRIES 
        Entry2D*                            _entries;
        /// <summary>
        /// Used and allocated slot counts for _entries. GetNextEntry doubles the capacity when the
        /// two are equal, and ResetScene drops the count back to the number of static colliders so
        /// that statics survive between steps.
        /// </summary>
        int                                 _entriesCount;
        int                                 _entriesCapacity;
        // QUERIES 
        Query2D*                            _queries;
        /// <summary>
        /// Starts at 1 after ResetScene because query slot 0 stands for null; NextInCompound chains
        /// end on index 0.
        /// </summary>
        int                                 _queriesCount;
        int                                 _queriesCapacity;
        /// <summary>
        /// Starts at 1 for the same reason as _queriesCount, so that query resolution skips the
        /// reserved null slot.
        /// </summary>
        int                                 _queriesProcessed;
        /// <summary>
        /// Flat int array holding one list head per query and bucket pair, sized queries times
        /// BucketCount by EnsurePerBucketBuffersCapacity. AddQueryItem pushes items onto these
        /// heads, and ResetScene clears them to zero each step.
        /// </summary>
        int*                                _queriesPerBucketManifolds;
        int                                 _queriesPerBucketManifoldsCapacity;
        /// <summary>
        /// Hit collections handed out by GetNextHitCollection. Every slot up to
        /// _hitCollectionsCapacity holds a constructed collection, even past HitCollectionsCount,
        /// which is why Free walks the whole capacity.
        /// </summary>
        internal HitCollection*             HitCollections;
        internal int                        HitCollectionsCount;
        int                                 _hitCollectionsCapacity;
        // STATIC COMPONENTS CACHE
        StaticComponents*                   _staticComponents;
        /// <summary>
        /// Number of static collider components, which is also the number of leading static entries
        /// in _entries. GetStaticColliderEntry bounds its index by this value.
        /// </summary>
        int                                 _staticComponentsCount;
        int                                 _staticComponentsCapacity;
        // COLLISIONS 
        UnsafePointerBuffer<CollisionManifold2D> _collisionSolverManifolds;
        UnsafeBuffer<ConstraintData>             _collisionSolverData;
        // JOINTS 
        UnsafePointerBuffer<Entry2D>        _jointEntries;
        UnsafeBuffer<ConstraintData>        _jointConstraintData;
        // SOLVER
        FP _deltaTime;
        /// <summary>
        /// Components an entity must have to count as alive for physics. Task_CreateEntries fills
        /// it with Transform2D and PhysicsCollider2D the first time it runs.
        /// </summary>
        ComponentSet64 _minComponentSet;
        /// <summary>
        /// Value copy of the frame's physics settings, taken in ResetScene, so every task in a step
        /// reads the same settings.
        /// </summary>
        internal PhysicsSceneSettings CachedSettings;
        /// <summary>
        /// Task handles and atomic indexers shared by all tasks of one step.
        /// </summary>
        TaskManagementData _taskData;
        /// <summary>
        /// Pointers to the dynamic entries that the velocity and position apply tasks walk.
        /// Task_CreateEntries sizes it to DynamicEntriesCount.
        /// </summary>
        UnsafePointerBuffer<Entry2D> _solverEntries;
        // TOI & POST STEP 
        UnsafePointerBuffer<ManifoldData2D> _ccdManifolds;
        /// <summary>
        /// Maps a dynamic or kinematic entity to the index of its root entry.
        /// Task_CreateEntriesMapping rebuilds it each step.
        /// </summary>
        UnsafeHashMap* _dynamicEntityRefToEntryIndex;
        /// <summary>
        /// Material data used when a collider supplies none. InitScene sets it.
        /// </summary>
        PhysicsMaterialData _fallbackMaterialData;

        /// <summary>
        /// Union of the three static trigger callback flags, and of the three dynamic trigger flags
        /// below, so that one mask test covers any trigger interest.
        /// </summary>
        const CallbackFlags StaticTriggerCallbacks  = CallbackFlags.OnStaticTrigger | CallbackFlags.OnStaticTriggerEnter | CallbackFlags.OnStaticTriggerExit;
        const CallbackFlags DynamicTriggerCallbacks = CallbackFlags.OnDynamicTrigger | CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit;

        /// <summary>
        /// Frees the entire memory owned by the Scene2D instance and the Scene2D instance itself.
        /// </summary>
        /// <param name="scene">Instance to free.</param>
        /// <param name="allocator">Allocator used to allocate and free memory.</param>
        public static void Free(Scene2D* scene, Native.Allocator allocator)
        {
            // Frees every owned block, nulling each pointer and zeroing each count after it is
            // freed. The struct itself is released last, so the caller's pointer is invalid once
            // this returns.
            if ((*scene)._staticComponents != null)
            {
                allocator.Free((*scene)._staticComponents);
                (*scene)._staticComponents = null;
            }
            (*scene)._staticComponentsCapacity = 0;
            (*scene)._staticComponentsCount = 0;

            if ((*scene)._dynamicEntityRefToEntryIndex != null)
            {
                UnsafeHashMap.Free(allocator, (*scene)._dynamicEntityRefToEntryIndex);
                (*scene)._dynamicEntityRefToEntryIndex = null;
            }

            (*scene)._ccdManifolds.Dispose(allocator);
            (*scene)._solverEntries.Dispose(allocator);

            (*scene)._jointConstraintData.Dispose(allocator);
            (*scene)._jointEntries.Dispose(allocator);

            (*scene)._collisionSolverData.Dispose(allocator);
            (*scene)._collisionSolverManifolds.Dispose(allocator);

            // Islands are disposed over the full Capacity rather than the used count, because
            // GetNextIsland initialises every new slot up to capacity whenever the buffer grows,
            // so every slot owns memory.
            Island2D* islands = (*scene)._islands.GetBuffer();
            for (Int32 i = 0; i < (*scene)._islands.Capacity; i++)
            {
                Island2D* island = &islands[i];
                island->Dispose(allocator);
            }
            (*scene)._islands.Dispose(allocator);

            if ((*scene).HitCollections != null)
            {
                // Goes down to index 0 across the whole capacity, because GetNextHitCollection
                // constructs each slot when the array grows, not only the ones in use.
                for (Int32 i = (*scene)._hitCollectionsCapacity - 1; i >= 0; i--)
                {
                    (*scene).HitCollections[i].Free(allocator);
                }
                allocator.Free((*scene).HitCollections);
                (*scene).HitCollections = null;
            }

            (*scene)._hitCollectionsCapacity  = 0;
            (*scene).HitCollectionsCount  = 0;

            if ((*scene)._queriesPerBucketManifolds != null)
            {
                allocator.Free((*scene)._queriesPerBucketManifolds);
                (*scene)._queriesPerBucketManifolds = null;
            }
            (*scene)._queriesPerBucketManifoldsCapacity = 0;

            if ((*scene)._queries != null)
            {
                allocator.Free((*scene)._queries);
                (*scene)._queries = null;
            }
            (*scene)._queriesCapacity = 0;
            (*scene)._queriesCount = 0;

            if ((*scene)._entries != null)
            {
                allocator.Free((*scene)._entries);
                (*scene)._entries = null;
            }
            (*scene)._entriesCapacity = 0;
            (*scene)._entriesCount = 0;

            if ((*scene)._tls != null)
            {
                // Releases each worker's per-thread lists and then its scratch arrays. The box and
                // radix buffers are separate allocations, so they are freed one by one before
                // tls->Free and then nulled.
                for (int i = (*scene)._tlsCount - 1; i >= 0; i--)
                {
                    var tls = (*scene)._tls + i;

                    tls->QueryStaticTrigger.Free(allocator);
                    tls->QueryStatic.Free(allocator);

                    tls->QueryKinematicTrigger.Free(allocator);
                    tls->QueryKinematic.Free(allocator);

                    tls->QueryDynamic.Free(allocator);
                    tls->QueryAll.Free(allocator);

                    tls->StaticTrigger.Free(allocator);
                    tls->Static.Free(allocator);

                    tls->KinematicTrigger.Free(allocator);
                    tls->Kinematic.Free(allocator);

                    tls->Dynamic.Free(allocator);

                    if (tls->BoxNormals != null)
                    {
                        allocator.Free(tls->BoxNormals);
                        tls->BoxNormals = null;
                    }

                    if (tls->BoxVertices != null)
                    {
                        allocator.Free(tls->BoxVertices);
                        tls->BoxVertices = null;
                    }

                    if (tls->RadixCount != null)
                    {
                        allocator.Free(tls->RadixCount);
                        tls->RadixCount = null;
                    }

                    if (tls->RadixPref != null)
                    {
                        allocator.Free(tls->RadixPref);
                        tls->RadixPref = null;
                    }

                    tls->Free(allocator);
                }
                allocator.Free((*scene)._tls);
                (*scene)._tls = null;

            }
            (*scene)._tlsCount = 0;

            (*scene)._taskData.Dispose(allocator);

            // Free buckets.
            Bucket* buckets = (*scene)._buckets.GetBuffer();
            // Frees every bucket slot up to the buffer capacity, not just BucketCount of the
            // current map, since slots beyond that count may still hold buffers from a larger map.
            for (Int32 i = (*scene)._buckets.Capacity - 1; i >= 0; i--)
            {
                FreeBucket(allocator, buckets + i);
            }
            (*scene)._buckets.Dispose(allocator);

            // Releases the scene struct itself. All inner blocks were freed above, because they
            // cannot be reached once this memory is gone.
            allocator.Free(scene);
        }

        /// <summary>
        /// Grows the per-query, per-bucket head array when the number of queries times BucketCount
        /// exceeds its capacity. It first tries doubling and falls back to the next power of two.
        /// Example: 5 queries and 4 buckets need 20; a capacity of 8 doubles to 16, which is still
        /// short, so the new capacity becomes 32. New slots are not cleared here; ResetScene clears
        /// the live range.
        /// </summary>
        static void EnsurePerBucketBuffersCapacity(Native.Allocator allocator, Scene2D* scene)
        {
            var bucketCount    = (*scene)._mapPhysicsData.BucketCount;
			var idealArraySize = (*scene)._queriesCount * bucketCount;
			if (idealArraySize > (*scene)._queriesPerBucketManifoldsCapacity)
			{
                var newCapacity = (*scene)._queriesPerBucketManifoldsCapacity * 2;
                if (newCapacity < idealArraySize)
                    newCapacity = Utils.GetNextPowerOfTwo(idealArraySize);

                (*scene)._queriesPerBucketManifolds = allocator.ExpandArray((*scene)._queriesPerBucketManifolds, (*scene)._queriesPerBucketManifoldsCapacity, newCapacity);
                (*scene)._queriesPerBucketManifoldsCapacity = newCapacity;
			}
        }

        /// <summary>
        /// Sets up a bucket's endpoint store and manifold buffers. Each entry and each query puts a
        /// min and a max endpoint into the bucket, so 100 entries and 10 queries reserve 220
        /// endpoints.
        /// </summary>
        static void AllocateBroadphaseBucket(Bucket* b, Native.Allocator allocator, Int32 index, Int32 entryCapacity,
                                             Int32 queryCapacity, Int32 queryItemCapacity, Int32 manifoldCapacity)
        {
            b->Index = index;

            var endPointsCapacity = (entryCapacity * 2) + (queryCapacity * 2);
            b->EndPointData.ResetAndEnsureEndPointsCapacity(allocator, endPointsCapacity);

            b->QueryManifoldsBuffer     = new UnsafeBuffer<QueryManifold>(allocator, queryItemCapacity);
            b->CollisionManifoldsBuffer = new UnsafeBuffer<CollisionManifold2D>(allocator, manifoldCapacity);
            b->TriggerManifoldsBuffer   = new UnsafeBuffer<ManifoldData2D>(allocator, manifoldCapacity);
            b->SolverManifoldsBuffer    = new UnsafePointerBuffer<CollisionManifold2D>(allocator, manifoldCapacity);
        }

        /// <summary>
        /// Releases everything AllocateBroadphaseBucket and the broad phase placed in a bucket,
        /// including both stabbing lists. Free calls it for every slot up to capacity.
        /// </summary>
        static void FreeBucket(Native.Allocator allocator, Bucket* b)
        {
            b->StaticsStabbingList.Free(allocator);
            b->DynamicsStabbingList.Free(allocator);

            b->CollisionManifoldsBuffer.Dispose(allocator);
            b->TriggerManifoldsBuffer.Dispose(allocator);
            b->SolverManifoldsBuffer.Dispose(allocator);

            b->QueryManifoldsBuffer.Dispose(allocator);

            b->EndPointData.Free(allocator);
        }

        // PUBLIC

        /// <summary>
        /// The map currently loaded in the physics scene.
        /// </summary>
        internal readonly AssetRef<Map> CurrentMap
        {
            // Read from the cached map data. ResetCurrentMap sets it to default when no valid map
            // is loaded.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _mapPhysicsData.CurrentMap;
        }

        /// <summary>
        /// Gets the starting address of the dynamic entries in the scene.
        /// </summary>
        public readonly Entry2D* DynamicEntries
        {
            // Skips the static entries and one entry per real query; the "- 1" removes the
            // reserved null query slot. Example: 10 statics and _queriesCount of 4 (3 real
            // queries) put dynamic entries at offset 13.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _entries + (_staticComponentsCount + _queriesCount - 1);
        }

        /// <summary>
        /// Gets the number of the dynamic entries in the scene.
        /// </summary>
        public readonly Int32 DynamicEntriesCount
        {
            // Everything after the static and query entries. Example: with 20 entries, 10 statics
            // and _queriesCount of 4, this gives 20 - 13 = 7.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _entriesCount - (_staticComponentsCount + _queriesCount - 1);
        }

        /// <summary>
        /// Updates the loaded map data.
        /// </summary>
        /// <param name="f">Simulation frame instance.</param>
        /// <param name="mapId">The map <see cref="AssetRef"/>.</param>
        internal void ResetCurrentMap(Core.FrameBase f, AssetRef<Map> mapId)
        {
            // Builds fresh map data from the map asset. An invalid id resets it to default, so
            // CurrentMap then reports an invalid id and Update schedules nothing.
            if (mapId.Id.IsValid)
            {
                _mapPhysicsData = new MapPhysicsData(f.FindAsset<Map>(mapId.Id));
            }
            else
            {
                _mapPhysicsData = default;
            }
        }

        /// <summary>
        /// Returns the <see cref="Entry2D"/> of a dynamic or kinematic entity.
        /// </summary>
        /// <param name="entity">Entity to find the entry for.</param>
        /// <returns>The entry, <c>null</c> if not found.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Entry2D* GetDynamicEntry(EntityRef entity)
        {
            // The mapping is rebuilt each step by Task_CreateEntriesMapping. GetEntry throws if a
            // stale index now lies past _entriesCount. The entry's Ref is not compared with the
            // entity here.
            if (UnsafeHashMap.TryGetValue(_dynamicEntityRefToEntryIndex, entity, out Int32 entryIndex))
            {
                return GetEntry(entryIndex);
            }
            return null;
        }

        /// <summary>
        /// Returns the <see cref="Entry2D"/> of a dynamic or kinematic entity.
        /// </summary>
        /// <param name="entity">Entity to find the entry for.</param>
        /// <param name="entry">Entity <see cref="Entry"/> if found; <c>null</c> if not found.</param>
        /// <returns>The entry, <c>null</c> if not found.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean TryGetDynamicEntry(EntityRef entity, out Entry2D* entry)
        {
            // Also checks the index range and that the entry's Ref still equals the entity, so a
            // mapping whose slot now holds another entity returns false. In that case entry still
            // points to the slot that was looked at.
            if (UnsafeHashMap.TryGetValue(_dynamicEntityRefToEntryIndex, entity, out Int32 entryIndex) && EntryIndexIsValid(entryIndex))
            {
                entry = GetEntry(entryIndex);
                return entry->Ref == entity;
            }
            entry = null;
            return false;
        }

        /// <summary>
        /// Returns the <see cref="Entry2D"/> of a dynamic or kinematic group of compound shape owned by a specified <see cref="EntityRef"/>.
        /// </summary>
        /// <param name="entity">Compound owner.</param>
        /// <param name="offsetInCompound">Optional compound part offset in compound.</param>
        /// <returns>The entry.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Entry2D* GetDynamicCompoundEntry(EntityRef entity, Int32 offsetInCompound)
        {
            // The mapping points at the compound's root entry, because the mapping task skips
            // child entries. Adding the offset lands on the children that CreateCompoundEntries
            // appended after the root. Offset 0 returns the root. Any slot in range is returned
            // without checking that it belongs to this compound.
            if (UnsafeHashMap.TryGetValue(_dynamicEntityRefToEntryIndex, entity, out Int32 entryIndex))
            {
                var goalIndex = entryIndex + offsetInCompound;
                var e = GetEntry(goalIndex);
                return e;
            }
            return null;
        }

        /// <summary>
        /// Returns the <see cref="Entry2D"/> of a dynamic or kinematic group of compound shape owned by a specified <see cref="EntityRef"/>.
        /// </summary>
        /// <param name="entity">Compound owner.</param>
        /// <param name="offsetInCompound">Optional compound part offset in compound.</param>
        /// <param name="entry">The matching entry; <c>null</c> if not found.</param>
        /// <returns>The entry.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean TryGetDynamicCompoundEntry(EntityRef entity, Int32 offsetInCompound, out Entry2D* entry)
        {
            // Checks the goal index is in range, that the found entry belongs to the same entity
            // and to this root, and that at least one entry follows the root. Example: root 40
            // with offset 2 checks entry 42's Ref and its CompoundRootIndex == 40.
            if (UnsafeHashMap.TryGetValue(_dynamicEntityRefToEntryIndex, entity, out Int32 entryIndex))
            {
                var goalIndex = entryIndex + offsetInCompound;
                if (!EntryIndexIsValid(goalIndex))
                {
                    entry = null;
                    return false;
                }

                entry = GetEntry(goalIndex);
                return entry->Ref == entity && entry->CompoundRootIndex == entryIndex && EntryIndexIsValid(entryIndex + 1);
            }
            entry = null;
            return false;
        }

        /// <summary>
        /// Returns the <see cref="Entry2D"/> for the specified static collider index.
        /// </summary>
        /// <param name="map">Map instance id the static collider belongs to.</param>
        /// <param name="staticColliderIdx">Static collider index to retrieve.</param>
        /// <returns>The static collider entry.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Entry2D* GetStaticEntry(AssetGuid map, Int32 staticColliderIdx)
        {
            // Static colliders sit in the first entry slots in collider order, so the collider
            // index is used directly as the entry index. The map guid must match, otherwise null
            // is returned; GetEntry still throws for an index outside the entries.
            if (_mapPhysicsData.CurrentMap.Id == map) {
                var entry = GetEntry(staticColliderIdx);
                return entry;
            }
            return null;
        }

        /// <summary>
        /// Returns the <see cref="Entry2D"/> of the specified static collider index.
        /// </summary>
        /// <param name="map">Map instance id the static collider belongs to.</param>
        /// <param name="staticColliderIdx">Static collider index to retrieve.</param>
        /// <param name="entry">The static collider entry if it exists; <c>null</c> if not found.</param>
        /// <returns><c>True</c> if the static collider entry matching the given index was found; <c>false</c> otherwise.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean TryGetStaticEntry(AssetGuid map, Int32 staticColliderIdx, out Entry2D* entry)
        {
            // Confirms that the entry found really holds that static collider, by comparing its
            // StaticColliderIndex with the requested index.
            if (_mapPhysicsData.CurrentMap.Id == map && EntryIndexIsValid(staticColliderIdx)) {
                entry = GetEntry(staticColliderIdx);
                return entry->StaticColliderIndex == staticColliderIdx;
            }
            entry = null;
            return false;
        }

        /// <summary>
        /// Checks if a Entry index is valid.
        /// </summary>
        /// <param name="entryIdx">The Entry index to check.</param>
        /// <returns>Returns true if the index is valid; false otherwise.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean EntryIndexIsValid(Int32 entryIdx) => entryIdx >= 0 && entryIdx < _entriesCount;

        /// <summary>
        /// Returns the entry in the specified index.
        /// </summary>
        /// <param name="index">Index to find the entry in.</param>
        /// <exception cref="IndexOutOfRangeException">Index is out of range.</exception>
        /// <returns>The matching entry.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Entry2D* GetEntry(Int32 index)
        {
            // The unsigned cast folds negative indices into huge values, so a single comparison
            // rejects both ends of the range. For example, -1 becomes 4294967295.
            if ((UInt32)index >= _entriesCount)
            {
                // throws an exception.
                throw new IndexOutOfRangeException($"Index: {index}, Range: (0, {_entriesCount}]");
            }
            return _entries + index;
        }

        /// <summary>
        /// Returns the entry in the specified index without doing bounds check.
        /// </summary>
        /// <param name="index">Index to find the entry in.</param>
        /// <returns>The matching entry.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Entry2D* GetEntryUnchecked(Int32 index)
        {
            // The caller must guarantee 0 <= index < _entriesCount; nothing here stops a read past
            // the array.
            return _entries + index;
        }

        /// <summary>
        /// Takes reference from the built-in thread-local storage for the user to use if necessary. 
        /// </summary>
        /// <param name="thread">Thread id to retrieve the storage.</param>
        /// <returns>The thread local storage instance for the specified thread.</returns>
        public Tls* GetTLS(Int32 thread) => _tls + thread;

        /// <summary>
        /// Returns the static collider entry for the specified static collider.
        /// </summary>
        /// <param name="staticColliderIndex">Index of the static collider to find the entry for.</param>
        /// <returns>The entry for the static collider.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Entry2D* GetStaticColliderEntry(Int32 staticColliderIndex)
        {
            // Only the first _staticComponentsCount slots qualify, so query and dynamic entries
            // are rejected here even though GetEntry would accept them. The unsigned cast also
            // rejects negative indices.
            if ((UInt32)staticColliderIndex < _staticComponentsCount)
            {
                return _entries + staticColliderIndex;
            }
            throw new ArgumentOutOfRangeException($"Static Collider of index {staticColliderIndex} is not loaded in the current static physics scene. Current Physics Map: {this.CurrentMap}");
        }

        /// <summary>
        /// Deterministic recorded deltaTime.
        /// </summary>
        public readonly Photon.Deterministic.FP DeltaTime
        {
            // Set by Update at the start of each step.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _deltaTime;
        }

        /// <summary>
        /// Gets which of the buckets the point intersects with.
        /// </summary>
        /// <param name="point">Point to check for.</param>
        /// <returns>Index of the bucket.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Int32 GetPointBucket(FPVector2* point)
        {
            // Bucket lookup is left entirely to the map data, which knows the bucket axis, offset
            // and size.
            return _mapPhysicsData.GetBucketForPoint(point);
        }

        /// <summary>
        /// Inserts a dynamic entry.
        /// </summary>
        /// <param name="aabb">The entry AABB.</param>
        /// <param name="index">Entry index.</param>
        /// <param name="mapPhysicsData">The container of the static space data.</param>
        /// <param name="buckets">Buckets.</param>
        /// <param name="minBucket">Entry min bucket index.</param>
        /// <param name="maxBucket">Entry max bucket index.</param>
        public static void InsertEndPoints(IntAABB aabb, Int32 index, ref MapPhysicsData mapPhysicsData, Bucket* buckets, out Int32 minBucket, out Int32 maxBucket)
        {
            // deref some variables.
            var bucketCount = mapPhysicsData.BucketCount;
            // Works on raw fixed-point integers taken from the integer AABB and the map data, so
            // no fixed-point conversion happens inside the loop.
            var worldOffset = mapPhysicsData.WorldOffsetRaw;
            var bucketSize  = mapPhysicsData.BucketsSizeRaw;
            var sortOnX     = mapPhysicsData.SortOnX;
            var bucketOnX   = mapPhysicsData.BucketOnX;

            // Get Lookup interval.
            Radix.EndPoint min = default, max = default;
            // Setting the sign bit marks the min endpoint while the low bits keep the entry index;
            // the max endpoint keeps the plain index. Bit 0x40000000 of the index is tested below
            // to choose static insertion, so callers encode that in the index.
            min.Index = index | Int32.MinValue;
            max.Index = index;

            // populate the comparable values.
            if (sortOnX)
            {
                // Endpoints are compared along the map's sort axis, which is X or Y depending on
                // the map data.
                min.Value = aabb.MinX;
                max.Value = aabb.MaxX;
            }
            else
            {
                min.Value = aabb.MinY;
                max.Value = aabb.MaxY;
            }

            // truncate space
            if (max.Value > 1073741823)
                max.Value = 1073741823;
            else if (max.Value < -1073741822)
                max.Value = -1073741822;

            // After max has been held within [-1073741822, 1073741823], min is forced strictly
            // below max and held at or above -1073741823. An empty or inverted span therefore
            // becomes one unit wide, for example min 5, max 5 becomes min 4.
            if (min.Value >= max.Value)
                min.Value = max.Value - 1;
            else if (min.Value < -1073741823)
                min.Value = -1073741823;

            // Center
            min.Value += 1073741823;
            // Shifting both values by 1073741823 makes every value non-negative within [0,
            // 2147483646]. Example: max 1073741823 becomes 2147483646 and min -1073741823 becomes
            // 0, so the sum cannot overflow Int32.
            max.Value += 1073741823;

            // Find Buckets.
            if (bucketOnX)
            {
                // Bucket index is (world offset + coordinate) / bucket size on the bucket axis.
                // Example: offset 100, size 50 and MinX -30 give (70)/50 = bucket 1. The unclamped
                // AABB values are used here, not the truncated endpoints.
                minBucket = (Int32)((worldOffset + aabb.MinX) / bucketSize);
                maxBucket = (Int32)((worldOffset + aabb.MaxX) / bucketSize);
            }
            else
            {
                minBucket = (Int32)((worldOffset + aabb.MinY) / bucketSize);
                maxBucket = (Int32)((worldOffset + aabb.MaxY) / bucketSize);
            }

            // Buckets are clamped to [0, BucketCount - 1], so a box reaching past the world edges
            // still lands in the edge buckets instead of indexing outside the array.
            if (minBucket < 0)
                minBucket = 0;
            else if (minBucket >= bucketCount)
                minBucket = bucketCount - 1;

            if (maxBucket < 0)
                maxBucket = 0;
            else if (maxBucket >= bucketCount)
                maxBucket = bucketCount - 1;

            // The same endpoint pair is inserted into every bucket from minBucket to maxBucket, so
            // a box spanning three buckets appears in all three.
            if ((index & 0x40000000) == 0)
            {
                // Dynamic Entry
                for (Int32 b = minBucket; b <= maxBucket; b++)
                {
                    buckets[b].EndPointData.InsertEndPoints(min, max);
                }
            }
            else
            {
                // Insert Static
                for (Int32 b = minBucket; b <= maxBucket; b++)
                {
                    buckets[b].EndPointData.InsertStaticEndPoints(min, max);
                }
            }
        }

        /// <summary>
        /// Schedules tasks that needs to be done first after update of game state.
        /// </summary>
        /// <param name="frame">Simulation frame instance.</param>
        /// <param name="dt">Current deltaTime of the simulation.</param>
        /// <param name="taskHandle">Initial task handle to be dependent on.</param>
        /// <returns>Returns the current handle to stick onto the next tasks.</returns>
        public TaskHandle Update(Core.FrameBase frame, FP dt, TaskHandle taskHandle)
        {
            // Stored before anything else so that every task scheduled below reads this step's
            // delta time.
            _deltaTime = dt;

            // Brings the scene in line with the frame's current map before deciding whether there
            // is anything to simulate.
            UpdateMap(frame, (AssetRef<Map>)frame.Map);

            var currentMap = this.CurrentMap;
            // With no valid map nothing is scheduled, and the incoming handle is returned
            // unchanged so that later dependents still chain correctly.
            if (!currentMap.Id.IsValid)
                return taskHandle;

            // Schedules the full physics task chain after taskHandle and returns the last handle,
            // so callers can make later work depend on it.
            return _taskData.ScheduleTasks(frame.Context, taskHandle);
        }

        // INTERNAL

        internal void InitScene(Core.FrameBase frame, AssetRef<Map> mapRef) {
            // Init default material data.
            _fallbackMaterialData = PhysicsMaterialData.GetDefaultPhysicsMaterialData();

            // Map data from a loaded state may be invalid; replacing it with default avoids null
            // reads. ResetScene must run before UpdateMap because it reads the map data's bucket
            // count.
            if (!_mapPhysicsData.IsValid)
                _mapPhysicsData = default;

            ResetScene(frame);
            UpdateMap(frame, mapRef);
        }

        /// <summary>
        /// Prepares the scene for a new step. It keeps the static entries and discards queries,
        /// dynamic entries, solver caches and task counters.
        /// </summary>
        internal void ResetScene(Core.FrameBase frame)
        {
            // Copied by value so that settings changed mid-step do not affect tasks of the current
            // step.
            CachedSettings = *frame.PhysicsSceneSettings;
            _callbacksWereCalled = false;

            // If the game state loads a frame where _mapPhysicsData is not valid due to the schema not being up-to-date
            // then initialize it by default to avoid NRE's
            if (!_mapPhysicsData.IsValid)
                _mapPhysicsData = default;

            var bucketCount = _mapPhysicsData.BucketCount;

            // Clears only the part of _entries after the statics. The clears use the counts from
            // the previous step, so they must run before the counts are reset below; otherwise
            // nothing would be cleared.
            Native.Utils.Clear(_entries + _staticComponentsCount, sizeof(Entry2D) * (_entriesCount - _staticComponentsCount));

            Native.Utils.Clear(_queries, sizeof(Query2D) * _queriesCount);
            // Four bytes per int head, queries times buckets. Zeroing empties every per-query,
            // per-bucket item list.
            Native.Utils.Clear(_queriesPerBucketManifolds, 4 * _queriesCount * bucketCount);

            // Each solver buffer is cleared and then reset, so no stale pointers or constraint
            // data carry over into this step.
            _collisionSolverManifolds.Clear(true);
            _collisionSolverManifolds.Reset();

            _collisionSolverData.Clear(true);
            _collisionSolverData.Reset();

            _jointEntries.Clear(true);
            _jointEntries.Reset();
            _jointConstraintData.Clear(true);
            _jointConstraintData.Reset();

            // Retain static components.
            _entriesCount = _staticComponentsCount;
            // Islands are reset without being disposed, so their inner buffers keep their memory
            // for reuse.
            _islands.Reset();
            // Query slot 0 stays reserved as the null query, so the first real query gets index 1.
            _queriesCount = 1; // Index 0 is reserved for NULL.
            HitCollectionsCount = 0;

            _bucketsProcessedBroadPhase = 0;
            _islandsProcessedCorrection = 0;
            _islandsProcessedSleepDetection = 0;
            _queriesProcessed = 1; // Index 0 is reserved for NULL.

            // Zeroes every atomic indexer so the parallel tasks of the new step start claiming
            // work from index 0.
            _taskData.Reset();
        }

        /// <summary>
        /// Resizes per-thread lists and bucket storage to the entry and query counts of this step.
        /// Task_CreateEntries calls it after the entries exist.
        /// </summary>
        static void ResetBucketsAndTls(Native.Allocator allocator, Scene2D* scene)
        {
            // Each entry and each query contributes a min and a max endpoint. Example: 100 entries
            // and 10 queries give 220.
            int tempCapacity = scene->_entriesCount * 2 + scene->_queriesCount * 2;

            for (int i = 0; i < scene->_tlsCount; ++i)
            {
                Tls* tls = scene->_tls + i;

                // Dynamic and kinematic lists can hold every entry. The static lists only have
                // their count zeroed and keep their storage.
                tls->Dynamic.ResetAndEnsureCapacity(allocator, scene->_entriesCount);
                tls->Kinematic.ResetAndEnsureCapacity(allocator, scene->_entriesCount);
                tls->KinematicTrigger.ResetAndEnsureCapacity(allocator, scene->_entriesCount);
                tls->Static.ResetCount();
                tls->StaticTrigger.ResetCount();
        
                // Each query list is sized by the query count, which includes the reserved slot 0.
                tls->QueryAll.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
                tls->QueryDynamic.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
                tls->QueryKinematic.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
                tls->QueryKinematicTrigger.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
                tls->QueryStatic.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
                tls->QueryStaticTrigger.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
                tls->EnsureTempEndPointsCapacity(allocator, tempCapacity);
            }

            // Handle buckets.
            var bucketCount = scene->_mapPhysicsData.BucketCount;
            var bucketSubdivisions = scene->_mapPhysicsData.BucketSubdivisions;
            var buckets = scene->_buckets.GetBuffer();
            // Only the buckets of the current map are touched; slots beyond BucketCount keep
            // whatever they held.
            for (int i = 0; i < bucketCount; ++i)
            {
                Bucket* b = buckets + i;

                // The dynamic stabbing list is sized from the map's subdivisions and the entry
                // count, so it can take every entry.
                b->DynamicsStabbingList.ResetAndEnsureCapacity(allocator, bucketSubdivisions, scene->_entriesCount);

                b->EndPointData.ResetAndEnsureEndPointsCapacity(allocator, tempCapacity);
                b->ClearAndResetBuffers();
            }
        }

		/// <summary>
		/// When the capacity is too small, the old block is freed without copying and a cleared
		/// block of the next power of two is allocated. Example: capacity 100 becomes 128. Either
		/// way the count drops to zero, so callers must refill it.
		/// </summary>
		void ResetAndEnsureStaticComponentsCapacity(Native.Allocator allocator, Int32 capacity)
        {
            // Ensure enough space.
            if (_staticComponentsCapacity < capacity)
            {
                var newCapacity = Utils.GetNextPowerOfTwo(capacity);

                if (_staticComponents != null)
                    allocator.Free(_staticComponents);

                _staticComponents    = (StaticComponents*)allocator.AllocAndClear(sizeof(StaticComponents) * newCapacity);
                _staticComponentsCapacity = newCapacity;
            }
            _staticComponentsCount = 0;
        }

        /// <summary>
        /// Appends an entry and returns a pointer to it, with its Index already set to its own
        /// slot.
        /// </summary>
        Entry2D* GetNextEntry(Native.Allocator allocator, out Int32 index)
        {
            if (_entriesCount == _entriesCapacity)
            {
                var newCapacity = _entriesCapacity * 2;

                // The capacity doubles, for example 64 to 128, and ExpandArray returns the new
                // address. Any Entry2D pointer taken before this call must be fetched again, which
                // is why CreateCompoundEntries reads the parent after getting the child.
                _entries         = allocator.ExpandArray(_entries, _entriesCapacity, newCapacity);
                _entriesCapacity = newCapacity;
            }

            // Post-increment hands out the current count as the index, then advances the count.
            index = _entriesCount++;

            var entry    = _entries + index;
            // The entry records its own slot. Task_CreateEntriesMapping stores this Index as the
            // mapped value.
            entry->Index = index;

            return entry;
        }

        /// <summary>
        /// Takes a pointer to the buffer so that growth is seen by the caller. Slots added by
        /// growth are initialised with Init using the capacities given there, and the returned
        /// island is cleared, so reused slots carry no old data.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static Island2D* GetNextIsland(Native.Allocator allocator, UnsafeBuffer<Island2D>* islandsBuffer)
        {
            var oldCapacity = islandsBuffer->Capacity;
            var island      = islandsBuffer->GetNextEntry(allocator, out var islandIndex);
            if (islandsBuffer->Capacity > oldCapacity)
            {
                var buffer = islandsBuffer->GetBuffer();
                for (int i = oldCapacity; i < islandsBuffer->Capacity; ++i)
                {
                    buffer[i].Init(allocator, 1024, 2048);
                }
            }
            island->ClearAndReset();
            return island;
        }

        /// <summary>
        /// Grows the query array by doubling, like GetNextEntry. The returned slot is not cleared;
        /// callers copy a whole query into it. Pointers into _queries may move, so callers must
        /// read the root query again afterwards.
        /// </summary>
        Query2D* GetNextQuery(Native.Allocator allocator, out Int32 index)
        {
            if (_queriesCount == _queriesCapacity)
            {
                var newCapacity = _queriesCapacity * 2;

                _queries         = allocator.ExpandArray(_queries, _queriesCapacity, newCapacity);
                _queriesCapacity = newCapacity;
            }
            index = _queriesCount++;
            var query = _queries + index;
            return query;
        }

        /// <summary>
        /// ORs bit 0x20000000 into the frame number. Example: frame 7 gives 0x20000007, so the
        /// result is nonzero for any non-negative frame number. Both overloads compute the same
        /// value.
        /// </summary>
        internal static Int32 GetPhysicsQueryVersion(FrameThreadSafe frame)
        {
            return frame.Number | 0x20000000;
        }
        internal static Int32 GetPhysicsQueryVersion(Core.FrameBase frame)
        {
            return frame.Number | 0x20000000;
        }

        /// <summary>
        /// Hands out the next hit collection together with a PhysicsQueryRef naming it by slot and
        /// version. When the array is full it doubles, and each new slot is built as a persistent
        /// collection with the configured default item capacity.
        /// </summary>
        HitCollection* GetNextHitCollection(Core.FrameBase frame, out PhysicsQueryRef queryRef)
        {
            if (HitCollectionsCount == _hitCollectionsCapacity)
            {
                var frameContext = frame.Context;
                var newCapacity = _hitCollectionsCapacity * 2;

                HitCollections         = frameContext.Allocator.ExpandArray(HitCollections, _hitCollectionsCapacity, newCapacity);

                var hintCollectionHitsCount = frameContext._physicsConfig.DefaultHitCollectionItemsCapacity;
                for (int i = _hitCollectionsCapacity; i < newCapacity; ++i)
                {
                    var hits = HitCollections + i;
                    *hits = new HitCollection(hintCollectionHitsCount, HitCollection.Modes.Persistent, frameContext);
                }
                _hitCollectionsCapacity = newCapacity;
            }

            // The ref stores the slot index together with this frame's version, so a ref from
            // another frame can be told apart even when it names the same slot.
            queryRef = new PhysicsQueryRef(HitCollectionsCount, GetPhysicsQueryVersion(frame));
            HitCollectionsCount++;

            var result = HitCollections + queryRef.Index;
            // Reset empties a slot that may still hold hits from an earlier use.
            result->Reset();

            return result;
        }

        [Conditional("DEBUG_PHYSICS")]
        static void CheckDuplicateManifold(CollisionManifold2D* check, Scene2D* scene)
        {
            var buckets = scene->_buckets.GetBuffer();
            for (Int32 i = 0; i < scene->_mapPhysicsData.BucketCount; ++i)
            {
                var bucket = buckets + i;
                for (Int32 j = 0; j < bucket->CollisionManifoldsBuffer.Count; j++)
                {
                    var manifold = bucket->CollisionManifolds + j;
                }
            }
        }

        [Conditional("DEBUG_PHYSICS")]
        static void CheckManifoldsAreSolvedOrIgnored(Scene2D* scene)
        {
            var buckets = scene->_buckets.GetBuffer();
            for (Int32 i = 0; i < scene->_mapPhysicsData.BucketCount; ++i)
            {
                var bucket = buckets + i;
                for (Int32 j = 0; j < bucket->CollisionManifoldsBuffer.Count; j++)
                {
                    CollisionManifold2D* manifold = bucket->CollisionManifolds + j;
                    if (!manifold->Ignore && !manifold->Solved)
                    {
                        var e0 = manifold->GetEntryA(scene);
                        var e1 = manifold->GetEntryB(scene);
                    }
                }
            }
        }

        [Conditional("DEBUG")]
        static void AssertLineSquaredMagnitudeInUsableRange(FPVector2 start, FPVector2 end)
        {
            FPVector2 diff = end - start;
            try
            {
                FP rawLineSquareMagnitude;
                rawLineSquareMagnitude.RawValue = checked(((diff.X.RawValue * diff.X.RawValue + FP._0_50.RawValue) >> 16) + ((diff.Y.RawValue * diff.Y.RawValue + FP._0_50.RawValue) >> 16));
            }
            catch (OverflowException)
            {

            }
        }

        /// <summary>
        /// Resolves a shape cast for every leaf shape of a compound, reusing one query entry. The
        /// nested-compound branch recurses, and nested compounds with no shapes are skipped. Hits
        /// from all leaves accumulate into the same collection.
        /// </summary>
        static void CompoundShapeCast(FrameThreadSafe f, Scene2D* scene, Query2D* query, Entry2D* qEntry, HitCollection* hits, Shape2D* rootShape)
        {
            if (rootShape->Compound.GetShapes((Core.FrameBase)f, out Shape2D* shapes, out Int32 shapesCount))
            {
                for (Int32 i = 0; i < shapesCount; i++)
                {
                    Shape2D* shape = shapes + i;
                    if (shape->_type == Shape2DType.Compound)
                    {
                        // Recursively resolve.
                        if (shape->Compound._count > 0)
                            CompoundShapeCast(f, scene, query, qEntry, hits, shape);
                    }
                    else
                    {
                        // Resolve child directly.
                        qEntry->Shape = shape;
                        // The entry is rebuilt for each leaf before resolving, since Shape and the
                        // derived cast data change between leaves.
                        InitShapeCastEntry(f, scene, query, shape, qEntry);
                        ResolveQuery(f, scene, hits, query, qEntry);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a compound cast query into one query per leaf, each with its own entry, linked
        /// from the root through NextInCompound. Example: leaves L1, L2, L3 give root(L1) -&gt; L3
        /// -&gt; L2 -&gt; 0, where 0 is the null query.
        /// </summary>
        void AddBroadphaseCompoundShapeCast(Core.FrameBase f, Int32 rootQueryIdx, Shape2D* cmpShape)
        {
            var allocator = f.Context.Allocator;
            if (cmpShape->Compound.GetShapes(f, out Shape2D* shapes, out Int32 shapesCount))
            {
                for (Int32 i = 0; i < shapesCount; i++)
                {
                    Shape2D* shape = shapes + i;
                    if (shape->_type == Shape2DType.Compound)
                    {
                        // Recursively find the shape.
                        AddBroadphaseCompoundShapeCast(f, rootQueryIdx, shape);
                    }
                    else
                    {
                        // Create a query.
                        Query2D* q, root;
                        Int32 nextIndex;
                        root = _queries + rootQueryIdx;
                        // An EntryIndex of -1 means the root has not taken a leaf yet, so the
                        // first leaf reuses the root itself.
                        if (root->EntryIndex == -1)
                        {
                            // Reuse the first sub query.
                            q = root;
                            // Index 0 is the null query. Storing it as the root's next ends the
                            // chain until more leaves are added.
                            nextIndex = 0;
                        }
                        else
                        {
                            // GetNextQuery may move the query array, so the root pointer is
                            // fetched again before its contents are copied.
                            q = GetNextQuery(allocator, out nextIndex);
                            //Get root again in case it changed
                            root = _queries + rootQueryIdx;
                            // Copy the input of the root query.
                            *q = *root;
                            // Marks the copy as part of a compound.
                            q->IsPartOfCompound = true;
                        }

                        // Allocate entry.
                        GetNextEntry(allocator, out q->EntryIndex);

                        // Add remaining information.
                        q->Parameters.Shape = *shape;
                        // The new query is pushed right after the root: it takes the root's old
                        // next, and the root then points at it.
                        q->NextInCompound = root->NextInCompound;

                        // Add to the root.
                        root->NextInCompound = nextIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves an overlap for every leaf of a compound, rebuilding the same query entry with
        /// InitShapeOverlapEntry for each leaf. Unlike the cast version, nested compounds are
        /// recursed into without checking their shape count.
        /// </summary>
        static void OverlapCompoundShape(FrameThreadSafe f, Scene2D* scene, Query2D* query, Entry2D* qEntry, HitCollection* hits, Shape2D* rootShape)
        {
            if (rootShape->Compound.GetShapes((Core.FrameBase)f, out Shape2D* shapes, out Int32 shapesCount))
            {
                for (Int32 i = 0; i < shapesCount; i++)
                {
                    Shape2D* shape = shapes + i;
                    if (shape->_type == Shape2DType.Compound)
                    {
                        // Recursively resolve.
                        OverlapCompoundShape(f, scene, query, qEntry, hits, shape);
                    }
                    else
                    {
                        // Resolve child directly.
                        qEntry->Shape = shape;
                        // Rebuilds the entry for this leaf, then resolves it into the shared hit
                        // collection.
                        InitShapeOverlapEntry(f, scene, query, shape, qEntry);
                        ResolveQuery(f, scene, hits, query, qEntry);
                    }
                }
            }
        }
    
        /// <summary>
        /// Overlap version of AddBroadphaseCompoundShapeCast, building the same root-first linked
        /// list of per-leaf queries that each get their own entry.
        /// </summary>
        void AddBroadphaseCompoundShapeOverlap(Core.FrameBase f, Int32 rootQueryIdx, Shape2D* cmpShape)
        {
            var allocator = f.Context.Allocator;
            if (cmpShape->Compound.GetShapes(f, out Shape2D* shapes, out Int32 shapesCount))
            {
                for (Int32 j = 0; j < shapesCount; j++)
                {
                    Shape2D* shape = shapes + j;
                    if (shape->_type == Shape2DType.Compound)
                    {
                        // Recursively find the shape.
                        AddBroadphaseCompoundShapeOverlap(f, rootQueryIdx, shape);
                    }
                    else
                    {
                        // Create a query.
                        Query2D* q, root;
                        Int32 nextIndex;
                        root = _queries + rootQueryIdx;
                        if (root->EntryIndex == -1)
                        {
                            // Reuse the first sub query.
                            q = root;
                            nextIndex = 0;
                        }
                        else
                        {
                            q = GetNextQuery(allocator, out nextIndex);
                            //Get root again in case it changed
                            root = _queries + rootQueryIdx;
                            // Copy the input of the root query.
                            *q = *root;
                            q->IsPartOfCompound = true;
                        }

                        // Allocate entry.
                        GetNextEntry(allocator, out q->EntryIndex);

                        // Add remaining information.
                        q->Parameters.Shape = *shape;
                        q->NextInCompound = root->NextInCompound;

                        // Add to the root.
                        root->NextInCompound = nextIndex;
                    }
                }
            }
        }

        /// <summary>
        /// First task of the step. It builds entries from components and then sizes every buffer
        /// that depends on the new counts. start and count are unused; arg is the scene.
        /// </summary>
        static void Task_CreateEntries(FrameThreadSafe frame, Int32 start, Int32 count, void* arg)
        {
            try
            {
                Scene2D* scene = (Scene2D*)arg;
                var context = frame.Context;
                var allocator = context.Allocator;

                // The component set is filled once and reused in later steps, since it only
                // depends on component type ids.
                if (scene->_minComponentSet.IsEmpty)
                {
                    ComponentSet64 set = default;
                    set.Add(ComponentTypeId<Transform2D>.Id);
                    set.Add(ComponentTypeId<PhysicsCollider2D>.Id);
                    scene->_minComponentSet = set;
                }

                // Buckets, TLS lists and solver buffers are sized from the entry and query counts,
                // so entry creation must happen first.
                CreateEntries(frame, scene);
                ResetBucketsAndTls(allocator, scene);

                scene->_solverEntries.Reset();
                // Sized to the dynamic entry count so that later tasks can add solver entries
                // without growing the buffer.
                scene->_solverEntries.EnsureCapacity(allocator, scene->DynamicEntriesCount);
                // Sized to queries times buckets now that the query count for this step is known.
                EnsurePerBucketBuffersCapacity(allocator, scene);
            }
            catch (Exception ex)
            {
                // Logs the exception and rethrows it, so the task system still sees the failure.
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Appends one child entry per leaf shape of a compound, recursing through nested compounds
        /// that have shapes. Each child copies the root's entity, transform, collider, body and
        /// callback data and records the root index.
        /// </summary>
        static void CreateCompoundEntries(FrameThreadSafe frame, Scene2D* scene, Int32 rootEntryIndex, Shape2D* compoundShape)
        {
            Native.Allocator allocator = frame.Context.Allocator;
            //Resolve array of shapes
            compoundShape->Compound.GetShapes((Core.FrameBase)frame, out Shape2D* shapes, out Int32 shapesCount);
            for (Int32 i = 0; i < shapesCount; i++)
            {
                Shape2D* shape = shapes + i;
                if (shape->_type == Shape2DType.Compound)
                {
                    // Recursively resolve.
                    if (shape->Compound._count > 0)
                        CreateCompoundEntries(frame, scene, rootEntryIndex, shape);
                }
                else
                {
                    // Directly add child entries.
                    var child = scene->GetNextEntry(allocator, out var _);
                    // The parent is fetched after GetNextEntry because growing the entry array can
                    // move it.
                    var parent = scene->GetEntry(rootEntryIndex);

                    child->Ref = parent->Ref;
                    child->Transform2D = parent->Transform2D;
                    child->Transform2DVertical = parent->Transform2DVertical;
                    child->Collider = parent->Collider;
                    // -1 marks that the child is not a static collider.
                    child->StaticColliderIndex = -1;
                    child->Material = parent->Material;
                    child->Body = parent->Body;
                    child->HasDynamicBody = parent->HasDynamicBody;
                    child->Callbacks = parent->Callbacks;
                    child->HasDynamicTriggerCallbacks = parent->HasDynamicTriggerCallbacks;
                    child->HasStaticTriggerCallbacks = parent->HasStaticTriggerCallbacks;
                    child->Shape = shape;
                    // Links the child to its root. TryGetDynamicCompoundEntry checks this, and the
                    // mapping task skips entries that have a root.
                    child->CompoundRootIndex = rootEntryIndex;

                    // Polygon leaves need their vertex data loaded from the collider asset.
                    if (child->Shape->_type == Shape2DType.Polygon)
                    {
                        var polygon = frame.FindAsset<PolygonCollider>(child->Shape->Polygon.AssetRef.Id);
                        child->Polygon.Init(polygon);
                    }
                }
            }
        }

        // Map EntityRef to their entry index if it is a dynamic entity. This is to access directly from component class.
        static void Task_CreateEntriesMapping(FrameThreadSafe frame, Int32 start, Int32 count, void* arg)
        {
            // Rebuilds the map from entity to root entry index over all dynamic entries. An
            // existing map is cleared when its capacity is enough, and freed and reallocated
            // otherwise.
            try
            {
                Scene2D* scene = (Scene2D*)arg;
                Native.Allocator allocator = frame.Context.Allocator;
                var count2 = scene->DynamicEntriesCount;
                if (scene->_dynamicEntityRefToEntryIndex == null)
                {
                    scene->_dynamicEntityRefToEntryIndex = UnsafeHashMap.Allocate<EntityRef, Int32>(allocator, count2, true);
                }
                else if (scene->_dynamicEntityRefToEntryIndex->Capacity >= count2)
                {
                    UnsafeHashMap.Clear(scene->_dynamicEntityRefToEntryIndex);
                }
                else
                {
                    UnsafeHashMap.Free(allocator, scene->_dynamicEntityRefToEntryIndex);
                    scene->_dynamicEntityRefToEntryIndex = UnsafeHashMap.Allocate<EntityRef, Int32>(allocator, count2, true);
                }
                var entry = scene->DynamicEntries;
                for (int i = 0; i < count2; i++)
                {
                    // Only root entries are added, so each entity has a single mapping that points
                    // at its root, and compound children are reached through an offset from it.
                    if (!entry->HasCompoundRoot) // So we don't have the dynamic compound shapes duplicate their mappings
                        UnsafeHashMap.AddUnchecked(allocator, scene->_dynamicEntityRefToEntryIndex, entry->Ref, entry->Index);
                    entry++;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Pushes an item onto the front of a query's list for this bucket. Example: head 5 and new
        /// item 9 give item9.NextInBucket = 5 and head = 9. Heads start at zero after ResetScene's
        /// clear.
        /// </summary>
        void AddQueryItem(Native.Allocator allocator, Bucket* bucket, Int32* queryBucketManifold, Int32 entryIndex)
        {
            var manifold = bucket->GetNextQueryManifold(allocator, out var itemIndex);
            manifold->Entry = entryIndex;
            manifold->NextInBucket = *queryBucketManifold;
            *queryBucketManifold = itemIndex;
        }

        /// <summary>
        /// Tests one query against the active entries of one bucket and records each entry that
        /// passes every filter as a query item.
        /// </summary>
        void QueryCheckEntryList(
            Native.Allocator allocator,
            ActiveEntryList* list, Bucket* buckets, Int32 bIdx, Int32 epIdx, Boolean useVertical,
            Int32* queryBucketManifold)
        {
            var q = _queries + epIdx;
            var e = _entries + q->EntryIndex;

            // The sort axis is already handled by the active list, so the test here uses the other
            // axis: Y bounds when sorting on X, X bounds otherwise.
            QBoolean checkVerticalBounds = _mapPhysicsData.SortOnX;
            Int32 qMin = checkVerticalBounds ? e->AABB.MinY : e->AABB.MinX;
            Int32 qMax = checkVerticalBounds ? e->AABB.MaxY : e->AABB.MaxX;
            Boolean queryInOrigin = e->BucketStart == bIdx;

            Int32 count = list->Count;
            ActiveEntry* entries = list->Entries;
            for (Int32 i = 0; i < count; i++)
            {
                // Each active entry supplies its index and its Min and Max, which are compared
                // below with the query's bounds on the same axis. An entry is skipped first when
                // its layer bit is not in the query mask; for example, layer 3 needs bit 8.
                var tOverlap = entries[i];

                // Grab entry data.
                var t = _entries + tOverlap.Index;
                // Check if interacts.
                if ((q->LayerMask & (1 << t->Collider->Layer)) == 0)
                {
                    continue;
                }

                if (useVertical)
                {
                    // Vertical test.
                    Int64 vPos = t->Transform2DVertical != null ? t->Transform2DVertical->Position.RawValue : 0;
                    // Heights form closed intervals, and touching counts as overlap. Example:
                    // entry at 2 with height 1 spans [2, 3], which overlaps a query spanning [3,
                    // 5]. A missing vertical transform counts as position 0, height 0.
                    Int64 vMax = vPos + (t->Transform2DVertical != null ? t->Transform2DVertical->Height.RawValue : 0);
                    var vOverlap = vMax >= q->VPositionRaw && q->VPositionRaw + q->VHeightRaw >= vPos;
                    if (!vOverlap)
                        continue;
                }

                // Only allow ones that started in previous buckets or those that end in here.
                if (!queryInOrigin)
                {
                    // When the query did not start in this bucket, a pair is kept only in one
                    // chosen bucket: the other entry's start bucket when the query's
                    // BucketIncrement is 1, and its end bucket otherwise.
                    if (e->BucketIncrement == 1)
                    {
                        if (t->BucketStart != bIdx)
                            continue;
                    }
                    else if (t->BucketEnd != bIdx)
                        continue;
                }
                
                // Check Overlap
                if (qMin > tOverlap.Max || qMax < tOverlap.Min)
                    continue;

                // The item goes into this bucket's item pool and onto the list head passed by the
                // caller for this query.
                AddQueryItem(allocator, buckets + bIdx, queryBucketManifold, tOverlap.Index);
            }
        }

        /// <summary>
        /// Mirror of QueryCheckEntryList: one entry is tested against the active queries of a
        /// bucket. The same layer, vertical, bucket and axis filters apply, with the roles of entry
        /// and query swapped.
        /// </summary>
        void EntryCheckQueryList(
            Native.Allocator allocator,
            ActiveEntryList* list, Bucket* buckets, Int32 bIdx, Int32 epIdx, Boolean useVertical,
            Int32* bucketQueryManifolds)
        {
            // Grab entry data.
            var e = _entries + epIdx;

            QBoolean checkVerticalBounds = _mapPhysicsData.SortOnX;
            Int32 eMin = checkVerticalBounds ? e->AABB.MinY : e->AABB.MinX;
            Int32 eMax = checkVerticalBounds ? e->AABB.MaxY : e->AABB.MaxX;
            Boolean queryInOrigin = e->BucketStart == bIdx;

            Int32 count = list->Count;
            ActiveEntry* entries = list->Entries;
            for (Int32 i = 0; i < count; i++)
            {
                var qOverlap = entries[i];

                // Grab query data.
                var q = _queries + qOverlap.Index;
                var qEntry = _entries + q->EntryIndex;

                // Check if interacts.
                if ((q->LayerMask & (1 << e->Collider->Layer)) == 0)
                {
                    continue;
                }

                if (useVertical)
                {
                    // Vertical test.
                    Int64 vPos = e->Transform2DVertical != null ? e->Transform2DVertical->Position.RawValue : 0;
                    Int64 vMax = vPos + (e->Transform2DVertical != null ? e->Transform2DVertical->Height.RawValue : 0);
                    var vOverlap = vMax >= q->VPositionRaw && q->VPositionRaw + q->VHeightRaw >= vPos;
                    if (!vOverlap)
                        continue;
                }

                // Only allow ones that started in previous buckets or those that end in here.
                if (!queryInOrigin)
                {
                    if (qEntry->BucketIncrement == 1)
                    {
                        if (qEntry->BucketStart != bIdx)
                            continue;
                    }
                    else if (qEntry->BucketEnd != bIdx)
                        continue;
                }
                
                // Check Overlap
                if (eMin > qOverlap.Max || eMax < qOverlap.Min)
                    continue;

                // The list head is picked by the query's index, so the caller passes the base of
                // this bucket's heads.
                AddQueryItem(allocator, buckets + bIdx, bucketQueryManifolds + qOverlap.Index, epIdx);
            }
        }

        /// <summary>
        /// Runs the detailed test on each bucket's collision and trigger manifolds. Several task
        /// instances can work through the same buckets, each pulling manifold indices from the
        /// bucket's counter.
        /// </summary>
        static void Task_NarrowPhase(FrameThreadSafe frame, Int32 start, Int32 count, void* arg)
        {
            try
            {
                Scene2D* scene = (Scene2D*)arg;
                var buckets = scene->_buckets.GetBuffer();
                var bucketCount = scene->_mapPhysicsData.BucketCount;

                // Go through all the buckets.
                for (var i = 0; i < bucketCount; ++i)
                {
                    // get a different bucket each time based on the task index.
                    // This is an inexpensive way to avoid processing the same
                    // bucket at the same time across different threads.
                    var actualIndex = (start + i) % bucketCount;
                    // Each instance starts at a different bucket. Example: with 4 buckets and
                    // start 2, the order is 2, 3, 0, 1.
                    var bucket = buckets + actualIndex;

                    // narrow pass for static, kinematic and dynamic collision manifolds.
                    int taskId;
                    // Pulls indices until one passes the count. A manifold that fails the detailed
                    // check is marked Ignore, so later tasks drop it.
                    while ((taskId = bucket->GetNextCollisionManifoldToProcess()) < bucket->CollisionManifoldsBuffer.Count)
                    {
                        var tryManifold = bucket->CollisionManifolds + taskId;
                        var info        = new CollisionManifoldInfo2D(tryManifold, tryManifold->GetEntryA(scene), tryManifold->GetEntryB(scene));

                        if (!NarrowChecks.Check(frame, scene, &info))
                        {
                            tryManifold->Ignore = true;
                        }
                    }

                    // narrow pass for static, kinematic and dynamic trigger manifolds.
                    // find time of impact for triggers.
                    var tmArray = bucket->TriggerManifoldsBuffer.GetBuffer(out var count2);
                    var taskId2 = bucket->GetNextTriggerManifoldToProcess();
                    while (taskId2 < count2)
                    {
                        var mani = tmArray + taskId2;

                        // Init a collision manifold.
                        CollisionManifold2D m = default;
                        // Triggers are tested through a temporary collision manifold; only its
                        // time of impact is copied back onto the trigger.
                        m.SetEntries(scene, mani->EntryIndexA, mani->EntryIndexB, true);

                        var info = new CollisionManifoldInfo2D(&m, mani->GetEntryA(scene), mani->GetEntryB(scene));

                        // Collision check, pass.
                        if (NarrowChecks.Check(frame, scene, &info, false))
                        {
                            // save TOI. Needed for callbacks.
                            mani->TimeOfImpact = m.TimeOfImpact;
                        }
                        else
                        {
                            // mark trigger as ignored.
                            mani->Ignore = true;
                        }
                        // The next index is pulled only at the end of the loop body, after the
                        // current trigger is finished.
                        taskId2 = bucket->GetNextTriggerManifoldToProcess();

                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Gathers every manifold that uses continuous detection and is not ignored, collisions
        /// first and then triggers per bucket, and sorts them by time of impact.
        /// </summary>
        static void Task_SortCcdManifolds(FrameThreadSafe frame, Int32 start, Int32 count, void* arg)
        {
            try
            {
                Scene2D* scene = (Scene2D*)arg;
                // Works on a local copy of the buffer struct. EnsureCapacity may replace the
                // buffer in that copy, so the copy is written back to the scene at the end.
                var ccdManifolds = scene->_ccdManifolds;
                Native.Allocator allocator = frame.Context.Allocator;

                // Get max manifolds count.
                Int32 amount = 0;
                var buckets = scene->_buckets.GetBuffer();
                var bucketCount = scene->_mapPhysicsData.BucketCount;

                for (var i = 0; i < bucketCount; ++i)
                {
                    var bucket = buckets + i;
                    amount += bucket->CollisionManifoldsBuffer.Count;
                    amount += bucket->TriggerManifoldsBuffer.Count;
                }

                // Allocate.
                ccdManifolds.Reset();
                // The sum of all collision and trigger manifolds is an upper bound, so the writes
                // below need no growth checks.
                ccdManifolds.EnsureCapacity(allocator, amount);

                // Serialize the manifolds that requires for the CCD first. Mark Triggers as special.
                var manifoldsArray  = ccdManifolds.GetBuffer();
                var manifoldCount   = ccdManifolds.Count;
                for (var i = 0; i < bucketCount; ++i)
                {
                    // iterate through all managed buckets.
                    var bucket = buckets + i;

                    var cList = bucket->CollisionManifolds;
                    var cm = bucket->CollisionManifoldsBuffer.Count;
                    for (int j = 0; j < cm; ++j)
                    {
                        // Grab the manifold.
                        var manifold        = cList + j;
                        // Collision manifolds are stored as ManifoldData2D pointers, so the sorted
                        // list holds both kinds of manifold in one array.
                        if (manifold->Ignore || !manifold->UsesCcd)
                            continue;

                        // add to the array.
                        manifoldsArray[manifoldCount++] = (ManifoldData2D*)manifold;
                    }

                    // add triggers after collisions.
                    // these are being handled differently after the sorted list is done.

                    // Triggers.
                    var tList = bucket->TriggerManifoldsBuffer.GetBuffer(out Int32 tm);
                    for (int k = 0; k < tm; ++k)
                    {
                        // Grab the manifold.
                        var manifold        = tList + k;
                        if (manifold->Ignore || !manifold->UsesCcd)
                            continue;

                        // add to array.
                        manifoldsArray[manifoldCount++] = manifold;
                    }
                }
                // Sort manifolds by TOI.
                QuickSortManifoldsByTimeOfImpact(manifoldsArray, 0, manifoldCount - 1);
                // Count is set once after filling, because the writes go straight into the raw
                // buffer. When nothing qualifies, the sort receives range 0..-1 and the count
                // stays 0.
                ccdManifolds.Count = manifoldCount;
                scene->_ccdManifolds = ccdManifolds;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends collision and trigger callbacks for non-CCD manifolds bucket by bucket, then walks
        /// dynamic entries and reports exits for cached contacts that were not seen again this
        /// step.
        /// </summary>
        static void Task_Callbacks(FrameThreadSafe frame, Int32 start, Int32 count, void* arg)
        {
            try
            {
                Scene2D* scene = (Scene2D*)arg;
                var buckets     = scene->_buckets.GetBuffer();
                var callbacks   = frame.Context.Physics2D._callbacks;

                // The frame is used through its FrameBase view, because the handlers take that
                // type.
                var frameThreadSafe  = (Core.FrameBase)frame; // Simple and faster cast, since this is not aligned to the ThreadSafeFrame memory data.
                var callbackCmpIndex = ComponentTypeId<PhysicsCallbacks2D>.Id;
                var minCmpSet = scene->_minComponentSet;
                var currentMap = frame.FindAsset<Map>(scene->CurrentMap.Id);
                var bucketCount = scene->_mapPhysicsData.BucketCount;

                for (var i = 0; i < bucketCount; ++i)
                {
                    // iterate through all managed buckets.
                    var bucket = buckets + i;

                    // Go through Collision Manifolds.
                    var list = bucket->CollisionManifolds;
                    for (var mI = 0; mI < bucket->CollisionManifoldsBuffer.Count; mI++)
                    {
                        var manifold        = list + mI;
                        // Ignored manifolds are dropped, and CCD manifolds are skipped here
                        // because they are reported by the CCD callback task.
                        if (manifold->Ignore || manifold->UsesCcd)
                            continue;

                        // Entities are rechecked only after some callback has run, because only
                        // user code inside callbacks can have changed them mid-pass.
                        var entryA = manifold->GetEntryA(scene);
                        var entryB = manifold->GetEntryB(scene);

                        // Check for callbacks ignore.
                        if (scene->_callbacksWereCalled && CheckIgnoreCollisionManifold(frame, frameThreadSafe, minCmpSet, callbackCmpIndex, (ManifoldData2D*)manifold, entryA, entryB))
                        {
                            continue;
                        }

                        // Handle Callbacks
                        if (manifold->IsDynamic)
                        {
                            HandleDynamicCollision(frameThreadSafe, callbacks, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
                        }
                        else
                        {
                            HandleStaticCollision(frameThreadSafe, callbacks, currentMap, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
                        }
                    }

                    // Go through Triggers.
                    var tArray = bucket->TriggerManifoldsBuffer.GetBuffer(out var count2);
                    for (var mI = 0; mI < count2; mI++)
                    {
                        var manifold = tArray + mI;
                        if (manifold->Ignore || manifold->UsesCcd)
                            continue;

                        var entryA = manifold->GetEntryA(scene);
                        var entryB = manifold->GetEntryB(scene);

                        // Check for callbacks ignore.
                        if (scene->_callbacksWereCalled && CheckIgnoreTriggerManifold(frame, frameThreadSafe, minCmpSet, callbackCmpIndex, manifold, entryA, entryB))
                        {
                            continue;
                        }

                        // Handle Callbacks
                        if (manifold->IsDynamic)
                        {
                            HandleDynamicTrigger(frameThreadSafe, callbacks, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
                        }
                        else
                        {
                            HandleStaticTrigger(frameThreadSafe, callbacks, currentMap, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
                        }
                    }
                }

                // Dynamic Callbacks.
                var iCount = scene->DynamicEntriesCount;
                // Exit pass. Each cached contact the handlers did not mark active in this step
                // gets an exit callback and is removed from the list.
                var it = scene->DynamicEntries;
                for (Int32 p = 0; p < iCount; p++)
                {
                    // Only root entries with callbacks and a non-empty list are checked, so a
                    // compound reports its exits once.
                    if (it->Callbacks != null && it->Callbacks->ListCount != 0 && !it->HasCompoundRoot)
                    {
                        // Contacts with non-trigger colliders are kept while this body sleeps, so
                        // a sleeping body does not report exits.
                        var ignoreNonColliders = it->Body != null && it->Body->IsSleeping;
                        // Got through callbacks.
                        var cAry = it->Callbacks;
                        var cList = (CollisionCallbackInfo*)frame.Void(cAry->ListBufferPtr);
                        // The index only advances when an item is kept. A removed item is replaced
                        // by the last one, which is then checked at the same index.
                        for (Int32 ii = 0; ii < cAry->ListCount;)
                        {
                            if (scene->_callbacksWereCalled)
                            {
                                // Delete entities.
                                if (!frameThreadSafe.IsSupersetOf(it->Ref, scene->_minComponentSet) || !it->Collider->Enabled)
                                {
                                    // An entity that lost its required components or whose
                                    // collider was disabled gets an empty list and is ignored for
                                    // the rest of the step.
                                    it->Callbacks->ListCount = 0;  // Do not call callbacks again, this frame.
                                    it->Ignore = true;
                                    break;
                                }
                            }

                            // Check Exit callbacks.
                            var cValidTest = (cAry->Flags & (CallbackFlags.OnDynamicCollisionExit | CallbackFlags.OnStaticCollisionExit | CallbackFlags.OnDynamicTriggerExit | CallbackFlags.OnStaticTriggerExit)) > 0;

                            // cValidTest above is true when any exit flag is set; without one,
                            // stale contacts are just dropped.
                            CollisionCallbackInfo* info = cList + ii;
                            // Still active means seen this step, so the flag is cleared for the
                            // next step and the item is kept.
                            if (info->IsActive)
                            {
                                // Set flag to false, to check next step.
                                info->IsActive = false;
                                ii++;
                                continue;
                            }

                            // Temporary ad-hoc fix to ignore contacts with dynamic entities that are sleeping
                            if (ignoreNonColliders && frame.TryGetPointer(info->Entity, out PhysicsCollider2D* col) && !col->IsTrigger)
                            {
                                ii++;
                                continue;
                            }

                            if (cValidTest)
                            {
                                if (info->IsStatic)
                                {
                                    // Static exits are reported only for contacts on the current
                                    // map, and never for two triggers.
                                    if ((cAry->Flags & (CallbackFlags.OnStaticCollisionExit | CallbackFlags.OnStaticTriggerExit)) > 0
                                        && scene->CurrentMap.Id.Value == info->MapGuid.Value
                                        && (!it->Collider->IsTrigger || ! info->IsStaticTrigger)) // Not both static triggers (since those don't exist)
                                    {
                                        // Exactly one trigger on either side means a trigger exit;
                                        // otherwise it is a collision exit. A collision exit needs
                                        // this entity to have a body with nonzero status that is
                                        // not kinematic.
                                        if (it->Collider->IsTrigger ^ info->IsStaticTrigger)
                                        {
                                            // Call exit one.
                                            if ((cAry->Flags & CallbackFlags.OnStaticTriggerExit) == CallbackFlags.OnStaticTriggerExit)
                                            {
                                                callbacks.OnTriggerExit2D(frame, new ExitInfo2D(currentMap, it->Ref, info->StaticColliderIndex));
                                                scene->_callbacksWereCalled = true;
                                            }
                                        }
                                        else
                                        {
                                            //Only non kinematic bodies test callbacks
                                            if (((cAry->Flags & CallbackFlags.OnStaticCollisionExit) == CallbackFlags.OnStaticCollisionExit) 
                                                && frame.TryGetPointer<PhysicsBody2D>(it->Ref, out var body)
                                                && body->Status != 0 
                                                && (body->Config & PhysicsBody2D.ConfigFlags.IsKinematic) == 0)
                                            {
                                                callbacks.OnCollisionExit2D(frame, new ExitInfo2D(currentMap, it->Ref, info->StaticColliderIndex));
                                                scene->_callbacksWereCalled = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Dynamic exit test.
                                    if ((cAry->Flags & (CallbackFlags.OnDynamicCollisionExit | CallbackFlags.OnDynamicTriggerExit)) > 0)
                                    {
                                        // Is entity valid?
                                        if (frame.Exists(info->Entity) && frameThreadSafe.IsSupersetOf(info->Entity, scene->_minComponentSet))
                                        {
                                            // The other entity must still exist, keep the required
                                            // components and have an enabled collider; otherwise
                                            // the contact is dropped with no callback.
                                            var b = frameThreadSafe.GetPointer<PhysicsCollider2D>(info->Entity);
                                            // Collider is disabled?
                                            if (b->Enabled)
                                            {
                                                if (!it->Collider->IsTrigger || !b->IsTrigger)
                                                {
                                                    // One of them is trigger.
                                                    if (it->Collider->IsTrigger ^ b->IsTrigger)
                                                    {
                                                        // Call exit one.
                                                        if ((cAry->Flags & CallbackFlags.OnDynamicTriggerExit) == CallbackFlags.OnDynamicTriggerExit)
                                                        {
                                                            callbacks.OnTriggerExit2D(frame, new ExitInfo2D(currentMap, it->Ref, info->Entity));
                                                            scene->_callbacksWereCalled = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Only test for non kinematic bodies
                                                        if (((cAry->Flags & CallbackFlags.OnDynamicCollisionExit) == CallbackFlags.OnDynamicCollisionExit)
                                                            && (frame.TryGetPointer<PhysicsBody2D>(info->Entity, out var info_body)
                                                                && info_body->Status != 0
                                                                && (info_body->Config & PhysicsBody2D.ConfigFlags.IsKinematic) == 0
                                                                || frame.TryGetPointer<PhysicsBody2D>(it->Ref, out var body)
                                                                && body->Status != 0
                                                                && (body->Config & PhysicsBody2D.ConfigFlags.IsKinematic) == 0))
                                                        {
                                                            // A sleeping partner gets no collision exit. The
                                                            // contact is marked active again and kept, so it is
                                                            // tested again next step.
                                                            if (info_body != null && info_body->IsSleeping)
                                                            {
                                                                //Do not consider exit if the other entity is sleeping (would be missing positive feedback)
                                                                //Keep it active to test in next tick. It will be removed if the entity is deactivated
                                                                info->IsActive = true;
                                                                ii++;
                                                                continue;
                                                            }

                                                            callbacks.OnCollisionExit2D(frame, new ExitInfo2D(currentMap, it->Ref, info->Entity));
                                                            scene->_callbacksWereCalled = true;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Erase from the callback list.
                            if (cAry->ListCount > 0)
                            {
                                // Removes the item by overwriting it with the last one and
                                // shrinking the count.
                                cList[ii] = cList[--cAry->ListCount];
                            }
                        }
                    }
                    it++;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Method to test if trigger manifold with specified entries should have its callbacks processed.
        /// The method has two distinct uses and returns a boolean whether it should be ignored or not.
        /// 1. Tests for inactive entry removal that are present in the CallbackInfo lists. (may not always be populated if test was not successful when calculating)
        /// 2. Optionally removes all collision callbacks for the entity if the components are set as missing when the test was not aborted one frame earlier.
        /// </summary>
        /// <returns>
        /// <c>true</c> if <param name="entryA"/> or <param name="entryB"/> has to be ignored (no collision callbacks should be calculated and processed)
        /// <c>false</c> if <param name="entryA"/> and <param name="entryB"/> passed this specific test.
        /// Note that the internal <see cref="PhysicsCommon.Entry2D.Ignore"/> field is set to <c>true</c> on any <param name="entryA"/> or <param name="entryB"/> that has to be ignored.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static Boolean CheckIgnoreTriggerManifold(FrameThreadSafe frame, Core.FrameBase frameUnsafe, ComponentSet64 minComponentSet, Int32 callbacksComponentIdx, ManifoldData2D* m, Entry2D* entryA, Entry2D* entryB)
        {
            // Static sides have a Ref whose Raw is 0 and are never flagged by the checks below.
            var eAEntity = entryA->Ref;
            var eBEntity = entryB->Ref;

            // Ignore is only ever added to here, never cleared, so a flag set by an earlier
            // manifold in the same step stays set.
            entryA->Ignore |= (eAEntity.Raw != 0 && (!frame.Exists(eAEntity) || !frameUnsafe.IsSupersetOf(eAEntity, minComponentSet) || !entryA->Collider->Enabled));
            entryB->Ignore |= (eBEntity.Raw != 0 && (!frame.Exists(eBEntity) || !frameUnsafe.IsSupersetOf(eBEntity, minComponentSet) || !entryB->Collider->Enabled));

            // A trigger manifold is kept only when exactly one side is a trigger; for two triggers
            // or two solid colliders the XOR is false and the manifold is dropped.
            if (entryA->Ignore || entryB->Ignore || (entryA->Collider->IsTrigger ^ entryB->Collider->IsTrigger) == false)
            {
                m->Ignore = true;
                return true;
            }

            // Retrieve callbacks pointer again in case the game called ATTACH/DETACH.
            var cbA = entryA->Callbacks;
            var cbB = entryB->Callbacks;

            // Check if game removed the components via command but didn't crash yet.
            if ((entryA->Callbacks != null) ^ frameUnsafe.IsBuiltInComponentSet(eAEntity, callbacksComponentIdx))
            {
                // The callbacks pointer is refreshed when the stored pointer and the component's
                // presence disagree, for example after game code added or removed the component.
                frame.TryGetPointer(eAEntity, out cbA);
                entryA->Callbacks = cbA;
            }

            if ((entryB->Callbacks != null) ^ frameUnsafe.IsBuiltInComponentSet(eBEntity, callbacksComponentIdx))
            {
                frame.TryGetPointer(eBEntity, out cbB);
                entryB->Callbacks = cbB;
            }
            return false;
        }

        /// <summary>
        /// Same checks as CheckIgnoreTriggerManifold, with two differences: a trigger collider on
        /// either side flags its entry, and the manifold is dropped when neither side has a live,
        /// non-kinematic body with nonzero status.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static Boolean CheckIgnoreCollisionManifold(FrameThreadSafe frame, Core.FrameBase frameUnsafe, ComponentSet64 minComponentSet, Int32 callbacksComponentIdx, ManifoldData2D* m, Entry2D* entryA, Entry2D* entryB)
        {
            var eAEntity = entryA->Ref;
            var eBEntity = entryB->Ref;

            // Raw 0 marks a static side, which never gets flagged here.
            entryA->Ignore |= (eAEntity.Raw != 0 && (!frame.Exists(eAEntity) || !frameUnsafe.IsSupersetOf(eAEntity, minComponentSet) || !entryA->Collider->Enabled || entryA->Collider->IsTrigger));
            entryB->Ignore |= (eBEntity.Raw != 0 && (!frame.Exists(eBEntity) || !frameUnsafe.IsSupersetOf(eBEntity, minComponentSet) || !entryB->Collider->Enabled || entryB->Collider->IsTrigger));

            // The manifold survives only if at least one side is an entity whose body is active
            // and not kinematic.
            if (entryA->Ignore || entryB->Ignore || 
                (eAEntity.Raw == 0 || 
                    !frame.TryGetPointer<PhysicsBody2D>(eAEntity, out var colBodyA) || colBodyA->Status == 0 || (colBodyA->Config & PhysicsBody2D.ConfigFlags.IsKinematic) == PhysicsBody2D.ConfigFlags.IsKinematic) 
                    && 
                    (eBEntity.Raw == 0 || 
                        !frame.TryGetPointer<PhysicsBody2D>(eBEntity, out var colBodyB) || colBodyB->Status == 0 || (colBodyB->Config & PhysicsBody2D.ConfigFlags.IsKinematic) == PhysicsBody2D.ConfigFlags.IsKinematic))
            {
                m->Ignore = true;
                return true;
            }

            // Retrieve callbacks pointer again in case the game called ATTACH/DETACH.
            var cbA = entryA->Callbacks;
            var cbB = entryB->Callbacks;

            // Check if game removed the components via command but didn't crash yet.
            if ((entryA->Callbacks != null) ^ frameUnsafe.IsBuiltInComponentSet(eAEntity, callbacksComponentIdx))
            {
                frame.TryGetPointer(eAEntity, out cbA);
                entryA->Callbacks = cbA;
            }

            if ((entryB->Callbacks != null) ^ frameUnsafe.IsBuiltInComponentSet(eBEntity, callbacksComponentIdx))
            {
                frame.TryGetPointer(eBEntity, out cbB);
                entryB->Callbacks = cbB;
            }
            return false;
        }

        /// <summary>
        /// Sends dynamic trigger callbacks to each side that asked for them, and then updates each
        /// side's contact cache so the exit pass in Task_Callbacks can see the contact.
        /// </summary>
        static void HandleDynamicTrigger(Core.FrameBase f, Core.ICollisionCallbacks2D callbacks,
                                        ManifoldData2D* manifold, Entry2D* entryA, Entry2D* entryB, ref Boolean callbacksCalled)
        {
            // Prepare conditions.
            var aFlags = entryA->Callbacks;
            Boolean aTestFirst = false;
            Boolean AFirstTest = false;
            Int32 aIndex1 = default;

            if (entryA->Callbacks != null && aFlags->Flags != 0)
            {
                // The last argument tells the info which side it is seen from: false for entity A
                // here, true for B below.
                var info = new TriggerInfo2D(manifold, entryA, entryB, null, false, false);

                // Handle first entity event.
                aTestFirst = (aFlags->Flags & (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) > 0;
                if (aTestFirst)
                {
                    // Already collided before?
                    AFirstTest = aFlags->IsCollidingWith(f, entryB->Ref, out aIndex1);
                    if (!AFirstTest)
                    {
                        // No processed collision between entities.
                        if ((aFlags->Flags & CallbackFlags.OnDynamicTriggerEnter) == CallbackFlags.OnDynamicTriggerEnter)
                        {
                            // Called only once.
                            callbacks.OnTriggerEnter2D(f, info);
                            callbacksCalled = true;
                        }
                    }
                }
                // The plain trigger callback fires on every step the pair overlaps, not only on
                // entry.
                if ((aFlags->Flags & CallbackFlags.OnDynamicTrigger) == CallbackFlags.OnDynamicTrigger)
                {
                    callbacks.OnTrigger2D(f, info);
                    callbacksCalled = true;
                }
            }

            // Also for B entity.
            var bFlags = entryB->Callbacks;
            Boolean bTestFirst = false;
            Boolean BFirstTest = false;
            Int32 bIndex1 = default;

            if (entryB->Callbacks != null && bFlags->Flags != 0)
            {
                var info = new TriggerInfo2D(manifold, entryA, entryB, null, false, true);

                // Handle second entity event.
                bTestFirst = (bFlags->Flags & (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) > 0;
                if (bTestFirst)
                {
                    // Already collided before?
                    BFirstTest = bFlags->IsCollidingWith(f, entryA->Ref, out bIndex1);
                    if (!BFirstTest)
                    {
                        // No processed collision between entities.
                        if ((bFlags->Flags & CallbackFlags.OnDynamicTriggerEnter) == CallbackFlags.OnDynamicTriggerEnter)
                        {
                            // Called only once.
                            callbacks.OnTriggerEnter2D(f, info);
                            callbacksCalled = true;
                        }
                    }
                }
                // Generic.
                if ((bFlags->Flags & CallbackFlags.OnDynamicTrigger) == CallbackFlags.OnDynamicTrigger)
                {
                    callbacks.OnTrigger2D(f, info);
                    callbacksCalled = true;
                }
            }

            // Handle collision cache.
            if (manifold->Ignore)
                return; // Ignore due to error.

            // Caches are updated only when the manifold is still not ignored after the callbacks.
            // A known contact is marked active so the exit pass keeps it; a new one is added.
            if (aTestFirst && ((aFlags->Flags & (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) > 0))
            {
                // add if not processed.
                if (AFirstTest)
                {
                    aFlags->SetEntryIsActive(f, aIndex1, true);
                }
                else
                {
                    aFlags->AddCollision(f, entryB->Ref);
                }
            }

            if (bTestFirst && ((bFlags->Flags & (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) > 0))
            {
                // add if not processed.
                if (BFirstTest)
                {
                    bFlags->SetEntryIsActive(f, bIndex1, true);
                }
                else
                {
                    bFlags->AddCollision(f, entryA->Ref);
                }
            }
        }

        // Handles trigger callback for entity-static interaction.
        static void HandleStaticTrigger(Core.FrameBase f, Core.ICollisionCallbacks2D callbacks, Map map, 
                                        ManifoldData2D* manifold, Entry2D* entryA, Entry2D* entryB, ref Boolean callbacksCalled)
        {

            // Figure out which one is the static one.
            // Dynamic / Static is always the signature.
            PhysicsCallbacks2D* flags;
            Entry2D* otherParam;
            Boolean isFlipped;
            // The side that is dynamic owns the callbacks; the other side is the static collider.
            // isFlipped records whether the static side came first.
            if (entryA->IsDynamic)
            {
                flags = entryA->Callbacks;
                otherParam = entryB;
                isFlipped = false;
            }
            else
            {
                flags = entryB->Callbacks;
                otherParam = entryA;
                isFlipped = true;
            }

            // No callbacks component or no flags means there is nothing to report or cache.
            if (flags == null || flags->Flags == 0)
                return;

            // Passing the map and true marks this as a static interaction for the callback
            // receiver.
            var info = new TriggerInfo2D(manifold, entryA, entryB, map, true, isFlipped);

            // Async test whether entry was already processed.
            Boolean testExit = (flags->Flags & (CallbackFlags.OnStaticTriggerEnter | CallbackFlags.OnStaticTriggerExit)) > 0;
            Boolean processCollisionCache = false;
            Int32 entryIndex = 0;
            if (testExit)
            {
                // Already collided before?
                processCollisionCache = flags->IsCollidingWith(f, map.Guid, otherParam->StaticColliderIndex, out entryIndex);
                if (!processCollisionCache)
                {
                    // No processed collision between entities.
                    if ((flags->Flags & CallbackFlags.OnStaticTriggerEnter) == CallbackFlags.OnStaticTriggerEnter)
                    {
                        // Called only once.
                        callbacks.OnTriggerEnter2D(f, info);
                        callbacksCalled = true;
                    }
                }
            }

            // Generic callback.
            if ((flags->Flags & CallbackFlags.OnStaticTrigger) == CallbackFlags.OnStaticTrigger)
            {
                callbacks.OnTrigger2D(f, info);
                callbacksCalled = true;
            }

            // Set collision cache state.
            if (!manifold->Ignore && testExit && ((flags->Flags & (CallbackFlags.OnStaticTriggerEnter | CallbackFlags.OnStaticTriggerExit)) > 0))
            {
                // The static collider's trigger flag is stored with the cache entry; the exit pass
                // reads it back as IsStaticTrigger to choose between trigger and collision exits.
                if (processCollisionCache)
                {
                    // Update existing.
                    flags->SetEntryIsActive(f, entryIndex, true);
                }
                else
                {
                    // Add new cache.
                    flags->AddCollision(f, map.Guid, otherParam->StaticColliderIndex, otherParam->Collider->IsTrigger);
                }
            }
        }

        /// <summary>
        /// Collision version of HandleDynamicTrigger: enter fires on first contact, the generic
        /// callback fires on every step, and caches are updated per side unless the manifold ended
        /// up ignored.
        /// </summary>
        static void HandleDynamicCollision(Core.FrameBase f, Core.ICollisionCallbacks2D callbacks,
                                            CollisionManifold2D* manifold, Entry2D* entryA, Entry2D* entryB, ref Boolean callbacksCalled)
        {
            // Prepare conditions.
            var aFlags = entryA->Callbacks;
            Boolean aTestFirst = false;
            Boolean AFirstTest = false;
            Int32 aIndex1 = default;

            if (entryA->Callbacks != null && aFlags->Flags != 0)
            {
                var info = new CollisionInfo2D(manifold, entryA, entryB, null, false, false);

                // Handle first entity event.
                aTestFirst = (aFlags->Flags & (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) > 0;
                if (aTestFirst)
                {
                    // Already collided before?
                    AFirstTest = aFlags->IsCollidingWith(f, entryB->Ref, out aIndex1);
                    if (!AFirstTest)
                    {
                        // No processed collision between entities.
                        if ((aFlags->Flags & CallbackFlags.OnDynamicCollisionEnter) == CallbackFlags.OnDynamicCollisionEnter)
                        {
                            // Called only once.
                            callbacks.OnCollisionEnter2D(f, info);
                            callbacksCalled = true;
                        }
                    }
                }
                if ((aFlags->Flags & CallbackFlags.OnDynamicCollision) == CallbackFlags.OnDynamicCollision)
                {
                    callbacks.OnCollision2D(f, info);
                    callbacksCalled = true;
                }
            }

            // Also for B entity.
            var bFlags = entryB->Callbacks;
            Boolean bTestFirst = false;
            Boolean BFirstTest = false;
            Int32 bIndex1 = default;

            if (entryB->Callbacks != null && bFlags->Flags != 0)
            {
                // B's info is built from B's side, as in the trigger handler.
                var info = new CollisionInfo2D(manifold, entryA, entryB, null, false, true);

                // Handle second entity event.
                bTestFirst = (bFlags->Flags & (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) > 0;
                if (bTestFirst)
                {
                    // Already collided before?
                    BFirstTest = bFlags->IsCollidingWith(f, entryA->Ref, out bIndex1);
                    if (!BFirstTest)
                    {
                        // No processed collision between entities.
                        if ((bFlags->Flags & CallbackFlags.OnDynamicCollisionEnter) == CallbackFlags.OnDynamicCollisionEnter)
                        {
                            // Called only once.
                            callbacks.OnCollisionEnter2D(f, info);
                            callbacksCalled = true;
                        }
                    }
                }
                // Generic.
                if ((bFlags->Flags & CallbackFlags.OnDynamicCollision) == CallbackFlags.OnDynamicCollision)
                {
                    callbacks.OnCollision2D(f, info);
                    callbacksCalled = true;
                }
            }

            // Handle collision cache.
            if (manifold->Ignore)
                return; // Ignore due to error.

            // A known contact is marked active so the exit pass keeps it; a new one is added.
            if (aTestFirst && ((aFlags->Flags & (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) > 0))
            {
                // add if not processed.
                if (AFirstTest)
                {
                    aFlags->SetEntryIsActive(f, aIndex1, true);
                }
                else
                {
                    aFlags->AddCollision(f, entryB->Ref);
                }
            }

            if (bTestFirst && ((bFlags->Flags & (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) > 0))
            {
                // add if not processed.
                if (BFirstTest)
                {
                    bFlags->SetEntryIsActive(f, bIndex1, true);
                }
                else
                {
                    bFlags->AddCollision(f, entryA->Ref);
                }
            }
        }

        //Handles collision callback for entity-static interaction.
        static void HandleStaticCollision(Core.FrameBase f, Core.ICollisionCallbacks2D callbacks, Map map,
                                            CollisionManifold2D* manifold, Entry2D* entryA, Entry2D* entryB, ref Boolean callbacksCalled)
        {

            // Figure out which one is the static one.
            // Dynamic / Static is always the signature.
            PhysicsCallbacks2D* flags;
            // Collision version of HandleStaticTrigger. The dynamic side holds the callbacks, and
            // contacts are cached by map guid and collider index.
            Entry2D* otherParam;
            Boolean isFlipped;
            if (entryA->IsDynamic)
            {
                flags = entryA->Callbacks;
                otherParam = entryB;
                isFlipped = false;
            }
            else
            {
                flags = entryB->Callbacks;
                otherParam = entryA;
                isFlipped = true;
            }

            if (flags == null || flags->Flags == 0)
                return;

            // The info carries the map and is marked as static; isFlipped records which side was
            // static.
            var info = new CollisionInfo2D(manifold, entryA, entryB, map, true, isFlipped);

            // Async test whether entry was already processed.
            Boolean testExit = (flags->Flags & (CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit)) > 0;
            Boolean processCollisionCache = false;
            Int32 entryIndex = 0;
            if (testExit)
            {
                // Already collided before?
                processCollisionCache = flags->IsCollidingWith(f, map.Guid, otherParam->StaticColliderIndex, out entryIndex);
                if (!processCollisionCache)
                {
                    // No processed collision between entities.
                    if ((flags->Flags & CallbackFlags.OnStaticCollisionEnter) == CallbackFlags.OnStaticCollisionEnter)
                    {
                        // Called only once.
                        callbacks.OnCollisionEnter2D(f, info);
                        callbacksCalled = true;
                    }
                }
            }

            // Generic callback.
            if ((flags->Flags & CallbackFlags.OnStaticCollision) == CallbackFlags.OnStaticCollision)
            {
                callbacks.OnCollision2D(f, info);
                callbacksCalled = true;
            }

            // Set collision cache state.
            if (!manifold->Ignore && testExit && ((flags->Flags & (CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit)) > 0))
            {
                // The cache entry is stored with isTrigger false, so the exit pass treats it as a
                // collision exit.
                if (processCollisionCache)
                {
                    // Update existing.
                    flags->SetEntryIsActive(f, entryIndex, true);
                }
                else
                {
                    // Add new cache.
                    flags->AddCollision(f, map.Guid, otherParam->StaticColliderIndex, isTrigger: false);
                }
            }
        }
        
        /// <summary>
        /// Builds each bucket's solver manifold list from the manifolds that survived. Task
        /// instances claim buckets through a shared atomic counter.
        /// </summary>
        static void Task_PostCallbacksUpdateManifolds(FrameThreadSafe frame, Int32 start, Int32 count, void* arg)
        {
            try
            {
                Scene2D* scene = (Scene2D*)arg;
                var buckets = scene->_buckets.GetBuffer();
                var bucketCount = scene->_mapPhysicsData.BucketCount;
                // Iterate over all buckets.
                var p = TaskDataPostCallbacksUpdateManifolds.Create(scene->_callbacksWereCalled, scene->_entries, buckets, 0, 0); // callback updated manifolds state
                while (true)
                {
                    // Get the appropriate index.
                    Int32 bucketIndex = scene->_taskData.IndexerPostCallbacksUpdateManifolds.IncrementPost();
                    // Claims the next bucket; when the claimed index reaches BucketCount, all
                    // buckets are taken and this instance stops.
                    if (bucketIndex >= bucketCount) break;

                    // Get the bucket.
                    var bucket = buckets + bucketIndex;

                    // Serialize post step for collisions solver.
                    var manifolds = bucket->CollisionManifolds;
                    var manifoldCount = bucket->CollisionManifoldsBuffer.Count;
                    // Reset and sized to the bucket's manifold count, so AddUnchecked below cannot
                    // overflow.
                    bucket->SolverManifoldsBuffer.Reset();
                    bucket->SolverManifoldsBuffer.EnsureCapacity(frame.Context.Allocator, manifoldCount);

                    for (Int32 i = 0; i < manifoldCount; i++, manifolds++)
                    {
                        if (manifolds->Ignore)
                            continue;
                        
                        // After callbacks ran, a manifold is dropped when either entry was flagged
                        // Ignore or neither entry has a dynamic body to solve.
                        if (scene->_callbacksWereCalled)
                        {
                            // Get definitions.
                            var entryA = manifolds->GetEntryA(scene);
                            var entryB = manifolds->GetEntryB(scene);
                            
                            // Ignore if callback caller destroyed entities, or none of the manifolds entities is solvable.
                            if (entryA->Ignore || entryB->Ignore || (!entryA->HasDynamicBody && !entryB->HasDynamicBody))
                            {
                                manifolds->Ignore = true;
                                continue;
                            }
                        }
                        
                        // Register solver manifold.
                        bucket->SolverManifoldsBuffer.AddUnchecked(manifolds);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Collects dynamic entries that have joints and are not ignored, and gives each a starting
        /// slot in the joint constraint data. Example: joint counts 2 and 3 give slots 0 and 2, for
        /// 5 slots in total.
        /// </summary>
        static void Task_JointsCacheEntries(FrameThreadSafe frame, Int32 start, Int32 count, void* arg)
        {
            try
            {
                Scene2D* scene = (Scene2D*)arg;
                var entry = scene->DynamicEntries;
                var entryCount = scene->DynamicEntriesCount;

                scene->_jointEntries.Reset();
                var ptr     = scene->_jointEntries.EnsureCapacity(frame.Context.Allocator, entryCount);
                Int32 iter  = 0;
                for (Int32 i = 0; i < entryCount; i++)
                {
                    if (!entry->Ignore && entry->Joints != null)
                    {
                        // The running total before adding this entry's joints is where its
                        // constraint data begins.
                        entry->JointSolverDataIndex = iter;
                        iter += entry->Joints->Count;

                        *ptr = entry;
                        scene->_jointEntries.Count++;
                        ptr++;
                    }
                    entry++;
                }

                // Cache dynamic joints.
                scene->_jointConstraintData.Reset();
                scene->_jointConstraintData.EnsureCapacity(frame.Context.Allocator, iter);
                // Count is set directly to the total; the slots are sized here and filled by later
                // joint tasks.
                scene->_jointConstraintData.Count = iter;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Copies every bucket's solver manifold pointers into one flat array in bucket order, and
        /// gives each manifold a range of constraint data slots.
        /// </summary>
        static void Task_CollisionSolverCacheManifolds(FrameThreadSafe frame, Int32 start, Int32 count, void* arg)
        {
            try
            {
                Scene2D* scene     = (Scene2D*)arg;
                var buckets        = scene->_buckets.GetBuffer();
                var bucket         = buckets;
                var bucketCount    = scene->_mapPhysicsData.BucketCount;
                var solverCount    = 0;
                for (var i = 0; i < bucketCount; ++i)
                {
                    solverCount += bucket->SolverManifoldsBuffer.Count;
                    ++bucket;
                }

                // Returns early with nothing to solve, before the flat buffers are reset.
                if (solverCount == 0)
                    return;
                
                // Prepare & Ensure a copy in arrays.
                scene->_collisionSolverManifolds.Reset();
                scene->_collisionSolverManifolds.EnsureCapacity(frame.Context.Allocator, solverCount);

                scene->_collisionSolverData.Reset();
                // Three slots per manifold cover the one base slot plus the extra slots given to
                // manifolds with two contact points.
                scene->_collisionSolverData.EnsureCapacity(frame.Context.Allocator, solverCount * 3);

                var solverBuffer = scene->_collisionSolverManifolds.GetBuffer();

                // Copy manifolds on a serial manner.
                bucket = buckets;
                for (var i = 0; i < bucketCount; ++i)
                {
                    if (bucket->SolverManifoldsBuffer.Count != 0)
                    {
                        // Only the pointers are copied, so the manifolds themselves stay inside
                        // their buckets.
                        Native.Utils.Copy
                        (
                            solverBuffer + scene->_collisionSolverManifolds.Count,
                            bucket->SolverManifolds,
                            bucket->SolverManifoldsBuffer.Count * sizeof(CollisionManifold2D*)
                        );

                        scene->_collisionSolverManifolds.Count += bucket->SolverManifoldsBuffer.Count;

                        // Prepare Constraint data for running tasks in parallel.
                        for (var j = 0; j < bucket->SolverManifoldsBuffer.Count; j++)
                        {
                            var m = *(bucket->SolverManifolds + j);
                            // Each manifold gets one slot, plus one slot per contact point when it
                            // has more than one. Example: a 1-point manifold takes slot 0, and a
                            // following 2-point manifold takes slot 1 and moves the count to 4.
                            m->ConstraintDataIndex = scene->_collisionSolverData.Count++;
                            if (m->ContactPointsCount <= 1)
                                continue;

                            scene->_collisionSolverData.Count += m->ContactPointsCount;
                        }
                    }
                    ++bucket;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Adds each solver entry's summed impulses to its body's velocity. The scene comes from
        /// the context, and the argument is the slice counter that the threads share.
        /// </summary>
        static void Task_VelocitySolverApply(FrameThreadSafe frame, Int32 start, Int32 count, void* slicesIndexer)
        {
            try
            {
                Scene2D* scene = frame.Context.Physics2D._scene;
                if (scene->_solverEntries.Count == 0)
                    return; // no solvable entries

                bool useAngularVelocity = (scene->CachedSettings._flags & PhysicsSceneSettings.PhysicsSceneSettingsFlags.UseAngularVelocity) == PhysicsSceneSettings.PhysicsSceneSettingsFlags.UseAngularVelocity;
                TaskSlice* tasks = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
                // The slicer gives out ranges of solver entries, so each entry is handled by
                // exactly one thread.
                var slicer = frame.Context.TaskContext.SlicePerThread((AtomicInt*)slicesIndexer, scene->_solverEntries.Count, tasks);

                Entry2D** listStart = scene->_solverEntries.GetBuffer();

                while (true)
                {
                    if (!slicer.Next(out var slice))
                        break;

                    for (Int32 j = slice.StartInclusive; j < slice.EndExclusive; j++)
                    {
                        Entry2D* e = *(listStart + j);

                        // Process accumulated impulses ignored all other tasks. 
                        if (e->SolverImpulsesAdr != 0)
                        {
                            FPVector2 linear = default;
                            FP angular = default;
                            // SolverImpulsesAdr is the address of the first impulse record in a
                            // list linked through NextAdr.
                            var i = (EntrySolverImpulses*)e->SolverImpulsesAdr;
                            PhysicsBody2D* body = e->Body;
                            bool applyAngular = useAngularVelocity && (body->Config & PhysicsBody2D.ConfigFlags.FreezeRotation) == 0;
                            // Any body receiving impulses is woken and marked for velocity
                            // integration.
                            body->WakeUpInternal();

                            e->ShouldIntegrateVelocity = true;

                            while (i != null)
                            {
                                // Increment linear impulse back to the body.
                                FPVector2 vA = i->Linear;
                                FP dot;
                                dot.RawValue = ((linear.X.RawValue * vA.X.RawValue + FP._0_50.RawValue) >> 16) + ((linear.Y.RawValue * vA.Y.RawValue + FP._0_50.RawValue) >> 16);
                                // Linear impulses are combined so that overlap is not counted
                                // twice. A record pointing away from the running sum is added in
                                // full; otherwise only the part beyond the sum is added. Example:
                                // sum (1,0) and record (2,0) give dot 2, self-dot 4, ratio 0.5,
                                // and add (1,0) to reach (2,0). A record (1,0) against sum (2,0)
                                // adds nothing.
                                if (dot.RawValue <= 0)
                                {
                                    linear.X.RawValue += vA.X.RawValue;
                                    linear.Y.RawValue += vA.Y.RawValue;
                                }
                                else
                                {
                                    FP selfDot;
                                    selfDot.RawValue = ((vA.X.RawValue * vA.X.RawValue + FP._0_50.RawValue) >> 16) + ((vA.Y.RawValue * vA.Y.RawValue + FP._0_50.RawValue) >> 16);

                                    if (dot.RawValue < selfDot.RawValue)
                                    {
                                        FP ratio;
                                        ratio.RawValue = FP._1.RawValue - ((dot.RawValue << 16) / selfDot.RawValue);
                                        linear.X.RawValue += (ratio.RawValue * vA.X.RawValue + FP._0_50.RawValue) >> 16;
                                        linear.Y.RawValue += (ratio.RawValue * vA.Y.RawValue + FP._0_50.RawValue) >> 16;
                                    }
                                }

                                if (applyAngular)
                                {
                                    FP aA = i->Angular;
                                    // Angular impulses of opposite sign are added. For the same
                                    // sign, the one with the larger magnitude is kept; for
                                    // example, 3 then 5 gives 5, not 8.
                                    if (((angular.RawValue ^ aA.RawValue) < 0))
                                    {
                                        angular.RawValue += aA.RawValue;
                                    }
                                    else if (((aA.RawValue > 0) ^ (aA.RawValue < angular.RawValue)))
                                    {
                                        angular.RawValue = aA.RawValue;
                                    }
                                }

                                // Advance to next.
                                i = (EntrySolverImpulses*)i->NextAdr;
                            }

                            // The summed impulse is scaled by inverse mass and inverse inertia and
                            // added to the velocities. The list is then cleared so the next solver
                            // pass starts empty.
                            body->Velocity.X.RawValue += (linear.X.RawValue * body->_massInverseRawInt + FP._0_50.RawValue) >> 16;
                            body->Velocity.Y.RawValue += (linear.Y.RawValue * body->_massInverseRawInt + FP._0_50.RawValue) >> 16;
                            if (applyAngular)
                            {
                                body->AngularVelocity.RawValue += (angular.RawValue * body->InertiaInverse.RawValue + FP._0_50.RawValue) >> 16;
                            }
                            
                            e->SolverImpulsesAdr = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Clamps the inverse mass to [MinContactInverseMass, Int32.MaxValue] in raw units. For
        /// example, a raw value below the configured minimum is raised to that minimum.
        /// </summary>
        static void EnsurePerceivedMassInverseRawIsWithinRange(PhysicsSceneSettings* settings, Entry2D* entryA, Entry2D* entryB, ref Int64 perceivedMassInverseRaw, bool isNormalMass)
        {
            Int64 minContactInverseMassRaw = settings->MinContactInverseMass.RawValue;
            Int64 perceivedMassBeforeRaw = perceivedMassInverseRaw;
            perceivedMassInverseRaw = System.Math.Clamp(perceivedMassInverseRaw, minContactInverseMassRaw, Int32.MaxValue);
        }

        /// <summary>
        /// Computes the normal and friction impulse for one contact point and returns it as
        /// velocity changes for A and B, without changing the bodies. solved is set to false when
        /// the contact is approaching.
        /// </summary>
        static AccumulatedImpulseCollection ComputeImpulse(Scene2D* scene, ConstraintData* cst, CollisionManifold2D* m, Entry2D* entryA, Entry2D* entryB, ref FPVector2 cp, bool useRotation, ref QBoolean solved)
        {
            var deltaTime = scene->_deltaTime;
            var settings = scene->CachedSettings;

            AccumulatedImpulseCollection result = default;
            var n0 = m->Normal;
            var bodyA = entryA->Body;
            var entryADynamic = entryA->HasDynamicBody;
            var bodyB = entryB->Body;
            var entryBDynamic = entryB->HasDynamicBody;
            var e = m->CombinedRestitution.RawValue;
            var ra = cst->CollisionCst.Ra;
            var rb = cst->CollisionCst.Rb;

            // Sequential solve.
            FPVector2 dv = default;
            // Relative velocity at the contact is B's point velocity minus A's, where a point
            // velocity is the linear velocity plus angular velocity crossed with the contact
            // radius. A missing body adds nothing.
            if (bodyA != null)
            {
                // Compute relative velocity for the initial point.
                FPVector2 crossAngularVelocityAndRadius = default;
                crossAngularVelocityAndRadius.X.RawValue = (-bodyA->AngularVelocity.RawValue * ra.Y.RawValue + FP._0_50.RawValue) >> 16;
                crossAngularVelocityAndRadius.Y.RawValue = (bodyA->AngularVelocity.RawValue * ra.X.RawValue + FP._0_50.RawValue) >> 16;
                dv.X.RawValue -= bodyA->Velocity.X.RawValue + crossAngularVelocityAndRadius.X.RawValue;
                dv.Y.RawValue -= bodyA->Velocity.Y.RawValue + crossAngularVelocityAndRadius.Y.RawValue;
            }

            if (bodyB != null)
            {
                // Compute relative velocity for the initial point.
                FPVector2 crossAngularVelocityAndRadius = default;
                crossAngularVelocityAndRadius.X.RawValue = (-bodyB->AngularVelocity.RawValue * rb.Y.RawValue + FP._0_50.RawValue) >> 16;
                crossAngularVelocityAndRadius.Y.RawValue = (bodyB->AngularVelocity.RawValue * rb.X.RawValue + FP._0_50.RawValue) >> 16;

                dv.X.RawValue += bodyB->Velocity.X.RawValue + crossAngularVelocityAndRadius.X.RawValue;
                dv.Y.RawValue += bodyB->Velocity.Y.RawValue + crossAngularVelocityAndRadius.Y.RawValue;
            }

            // Edge detect increment user restitution.
            var restitutionVelocityThreshold = (settings.Gravity.XY.SqrMagnitude.RawValue * deltaTime.RawValue + 32768) >> 16;
            // Restitution is dropped to zero when the squared relative speed is below the squared
            // gravity times dt, so slow resting contacts do not bounce.
            if (dv.SqrMagnitude.RawValue < restitutionVelocityThreshold + FP.Epsilon.RawValue)
            {
                e = 0;
            }

            var vDotN = ((dv.X.RawValue * n0.X.RawValue + FP._0_50.RawValue) >> 16) + ((dv.Y.RawValue * n0.Y.RawValue + FP._0_50.RawValue) >> 16);
            // A positive normal component means the bodies are already separating, so no impulse
            // is needed.
            if (vDotN > 0)
            {
                // Skip since we are separating.
                return result;
            }

            // We have a collision.
            solved = false;

            // Compute tangent for friction.
            FPVector2 tn = default;
            // The tangent is the normal rotated by a quarter turn, then flipped if needed so that
            // the tangential speed vDotT is not negative.
            tn.X.RawValue = n0.Y.RawValue;
            tn.Y.RawValue = -n0.X.RawValue;

            // Compute relative velocity for the initial point.
            var vDotT = ((dv.X.RawValue * tn.X.RawValue + FP._0_50.RawValue) >> 16) + ((dv.Y.RawValue * tn.Y.RawValue + FP._0_50.RawValue) >> 16);
            if (vDotT < 0)
            {
                tn.X.RawValue = -tn.X.RawValue;
                tn.Y.RawValue = -tn.Y.RawValue;

                vDotT = -vDotT;
            }

            // Precalculate normal part of the impulse
            var jn = ((-(FP._1.RawValue + e) * vDotN + FP._0_50.RawValue) >> 16);
            // Normal impulse is -(1 + restitution) * vDotN divided by the constraint's normal
            // mass. Since vDotN is at most zero here, jn is not negative when the mass is
            // positive.
            jn = (jn << 16) / cst->CollisionCst.NormalMass.RawValue;

            // Save the impulses, which are multiplied by -1 on each side. 
            FPVector2 impulse = new FPVector2();
            // B receives the impulse along the normal and A receives its negation; each is added
            // only to a dynamic side.
            impulse.X.RawValue = (n0.X.RawValue * jn + FP._0_50.RawValue) >> 16;
            impulse.Y.RawValue = (n0.Y.RawValue * jn + FP._0_50.RawValue) >> 16;

            // Apply positional impulses.
            if (entryADynamic)
            {
                FPVector2 impA = default;
                impA.X.RawValue = -impulse.X.RawValue;
                impA.Y.RawValue = -impulse.Y.RawValue;
                result.A.Integrate(bodyA, ref impA, ref ra, useRotation);
            }

            if (entryBDynamic)
            {
                result.B.Integrate(bodyB, ref impulse, ref rb, useRotation);
            }

            // Tangent.
            bool velocityIsNotVerySmall = vDotT > FP.Epsilon.RawValue;
            // Friction is skipped when the tangential speed is within one epsilon.
            if (!velocityIsNotVerySmall)
            {
                return result;
            }

            var jt = ((-vDotT) << 16) / cst->CollisionCst.TangentMass.RawValue;
            if (jt == 0)
            {
                return result;
            }
            var sF = m->CombinedStaticFriction.RawValue;

            // Is it static friction
            {
                // Coulomb rule: when the impulse needed to stop sliding stays below jn times
                // static friction, the whole jt is applied. Otherwise a sliding impulse of jn
                // times dynamic friction, against the tangent, is applied.
                if (System.Math.Abs(jt) < ((jn * sF + 32768) >> 16))
                {
                    // Accumulate.
                    impulse.X.RawValue = (tn.X.RawValue * jt + FP._0_50.RawValue) >> 16;
                    impulse.Y.RawValue = (tn.Y.RawValue * jt + FP._0_50.RawValue) >> 16;
                }
                // Apply dynamic friction.
                else
                {
                    var dyF = m->CombinedDynamicFriction.RawValue;
                    impulse.X.RawValue = (((tn.X.RawValue * -jn + FP._0_50.RawValue) >> 16) * dyF + FP._0_50.RawValue) >> 16;
                    impulse.Y.RawValue = (((tn.Y.RawValue * -jn + FP._0_50.RawValue) >> 16) * dyF + FP._0_50.RawValue) >> 16;
                }
            }

            // Apply tangential impulses.
            {
                if (entryADynamic)
                {
                    FPVector2 imp = default;
                    imp.X.RawValue = -impulse.X.RawValue;
                    imp.Y.RawValue = -impulse.Y.RawValue;
                    result.A.Integrate(bodyA, ref imp, ref ra, useRotation);
                }

                if (entryBDynamic)
                {
                    result.B.Integrate(bodyB, ref impulse, ref rb, useRotation);
                }

                // Both normal and friction contributions are summed inside result, and the caller
                // decides how to apply them.
                return result;
            }
        }

        /// <summary>
        /// Holds each raw coordinate within Int32 range and reports whether anything changed.
        /// Example: a raw X of 3000000000 becomes 2147483647 and the method returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool ClampPositionUsableSpace(FPVector2* pos)
        {
            bool modified = false;
            
            if (pos->X.RawValue < Int32.MinValue)
            {
                pos->X.RawValue = Int32.MinValue;
                modified = true;
            }

            if (pos->X.RawValue > Int32.MaxValue)
            {
                pos->X.RawValue = Int32.MaxValue;
                modified = true;
            }

            if (pos->Y.RawValue < Int32.MinValue)
            {
                pos->Y.RawValue = Int32.MinValue;
                modified = true;
            }

            if (pos->Y.RawValue > Int32.MaxValue)
            {
                pos->Y.RawValue = Int32.MaxValue;
                modified = true;
            }

            return modified;
        }

        /// <summary>
        /// Position version of Task_VelocitySolverApply. It combines impulse records with the same
        /// rules, but adds the scaled result to the transform's position and rotation instead of
        /// the velocity.
        /// </summary>
        static void Task_PositionSolverApply(FrameThreadSafe frame, Int32 start, Int32 count, void* slicesIndexer)
        {
            try
            {
                Scene2D* scene = frame.Context.Physics2D._scene;
                if (scene->_solverEntries.Count == 0)
                    return; // no solvable entries

                bool useAngularVelocity = (scene->CachedSettings._flags & PhysicsSceneSettings.PhysicsSceneSettingsFlags.UseAngularVelocity) == PhysicsSceneSettings.PhysicsSceneSettingsFlags.UseAngularVelocity;
                TaskSlice* tasks = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
                var slicer = frame.Context.TaskContext.SlicePerThread((AtomicInt*)slicesIndexer, scene->_solverEntries.Count, tasks);

                Entry2D** listStart = scene->_solverEntries.GetBuffer();
                
                while (true)
                {
                    if (!slicer.Next(out var slice))
                        break;

                    for (Int32 j = slice.StartInclusive; j < slice.EndExclusive; j++)
                    {
                        Entry2D* e = *(listStart + j);

                        // Process accumulated impulses ignored all other tasks. 
                        if (e->SolverImpulsesAdr != 0)
                        {
                            FPVector2 linear = default;
                            FP angular = default;
                            var i = (EntrySolverImpulses*)e->SolverImpulsesAdr;
                            var t = e->Transform2D;
                            var body = e->Body;
                            // Rotation is corrected only when angular velocity is enabled in the
                            // settings and the body does not freeze rotation.
                            bool applyAngular = useAngularVelocity && (body->Config & PhysicsBody2D.ConfigFlags.FreezeRotation) == 0;

                            while (i != null)
                            {
                                // Increment linear impulse back to the body.
                                FPVector2 vA = i->Linear;
                                FP dot;
                                dot.RawValue = ((linear.X.RawValue * vA.X.RawValue + FP._0_50.RawValue) >> 16) + ((linear.Y.RawValue * vA.Y.RawValue + FP._0_50.RawValue) >> 16);
                                if (dot.RawValue <= 0)
                                {
                                    linear.X.RawValue += vA.X.RawValue;
                                    linear.Y.RawValue += vA.Y.RawValue;
                                }
                                else
                                {
                                    FP selfDot;
                                    selfDot.RawValue = ((vA.X.RawValue * vA.X.RawValue + FP._0_50.RawValue) >> 16) + ((vA.Y.RawValue * vA.Y.RawValue + FP._0_50.RawValue) >> 16);

                                    if (dot.RawValue < selfDot.RawValue)
                                    {
                                        FP ratio;
                                        ratio.RawValue = FP._1.RawValue - ((dot.RawValue << 16) / selfDot.RawValue);
                                        linear.X.RawValue += ((ratio.RawValue * vA.X.RawValue + FP._0_50.RawValue) >> 16);
                                        linear.Y.RawValue += ((ratio.RawValue * vA.Y.RawValue + FP._0_50.RawValue) >> 16);
                                    }
                                }

                                if (applyAngular)
                                {
                                    FP aA = i->Angular;
                                    if (((angular.RawValue ^ aA.RawValue) < 0))
                                    {
                                        angular.RawValue += aA.RawValue;
                                    }
                                    else if (((aA.RawValue > 0) ^ (aA.RawValue < angular.RawValue)))
                                    {
                                        angular.RawValue = aA.RawValue;
                                    }
                                }

                                // Advance to next.
                                i = (EntrySolverImpulses*)i->NextAdr;
                            }

                            // Position and rotation change by the summed impulse scaled by inverse
                            // mass and inverse inertia; the list is then cleared.
                            t->Position.X.RawValue += (linear.X.RawValue * body->_massInverseRawInt + FP._0_50.RawValue) >> 16;
                            t->Position.Y.RawValue += (linear.Y.RawValue * body->_massInverseRawInt + FP._0_50.RawValue) >> 16;
                            if (applyAngular)
                            {
                                t->Rotation.RawValue += (angular.RawValue * body->InertiaInverse.RawValue + FP._0_50.RawValue) >> 16;
                            }
                            // Note: We do not update the inner QuadMatrix2x2 of the Transform2D here
                            // Restrict to only Position and Rotation in Transform2D.

                            e->SolverImpulsesAdr = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        private partial struct TaskManagementData
        {
            /// <summary>
            /// Handles of the registered task delegates, filled by RegisterCallbacks and used when
            /// the step's tasks are scheduled.
            /// </summary>
            TaskDelegateHandle _taskCreateEntries;
            TaskDelegateHandle _taskCreateEntriesMapping;
            TaskDelegateHandle _taskIntegrateForcesFirstHalf;
            private TaskDelegateHandle _taskBroadPhaseEntryPreStep;
            private TaskDelegateHandle _taskBroadPhaseQueryPreStep;
            TaskDelegateHandle _taskBroadPhase;
            TaskDelegateHandle _taskNarrowPhase;
            TaskDelegateHandle _taskSortCcdManifolds;
            TaskDelegateHandle _taskCcdCallbacks;
            TaskDelegateHandle _taskCallbacks;
            TaskDelegateHandle _taskCallbacksUpdateEntries;
            TaskDelegateHandle _taskCallbacksUpdateManifolds;
            TaskDelegateHandle _taskBuildIslands;
            TaskDelegateHandle _taskBuildJointIslands;
            TaskDelegateHandle _taskIntegrateFirstToi;
            TaskDelegateHandle _taskVelocitySolverLegacyGS;
            TaskDelegateHandle _taskCollisionSolverCacheManifolds;
            TaskDelegateHandle _taskCollisionSolverInit;
            TaskDelegateHandle _taskCollisionSolverCompute;
            TaskDelegateHandle _taskJointsCacheEntries;
            TaskDelegateHandle _taskJointVelocitySolverInit;
            TaskDelegateHandle _taskJointVelocitySolverCompute;
            TaskDelegateHandle _taskVelocitySolverAggregate;
            TaskDelegateHandle _taskVelocitySolverApply;
            TaskDelegateHandle _taskIntegrateVelocity;
            TaskDelegateHandle _taskPenetrationCorrection;
            TaskDelegateHandle _taskPosSolverCompute;
            TaskDelegateHandle _taskPosSolverAggregate;
            TaskDelegateHandle _taskPosSolverApply;
            TaskDelegateHandle _taskSleepDetectionEntries;
            TaskDelegateHandle _taskSleepDetectionIslands;
            TaskDelegateHandle _taskQueryResolve;
            TaskDelegateHandle _taskEmptyBarrier;

            /// <summary>
            /// Shared counters through which parallel task instances claim work. Reset sets each
            /// one to zero.
            /// </summary>
            internal AtomicInt IndexerForcesFirstHalf;
            internal AtomicInt IndexerEntryPreBuckets;
            internal AtomicInt IndexerQueryPreBuckets;
            internal AtomicInt IndexerPostCallbacksUpdateEntries;
            internal AtomicInt IndexerPostCallbacksUpdateManifolds;
            internal AtomicInt IndexerJointVelocitySolverInit;
            internal AtomicInt IndexerIntegrateFirstToi;
            internal AtomicInt IndexerInitCollisionSolver;
            internal AtomicInt IndexerIntegrateVelocity;
            internal AtomicInt IndexerSleepDetection;

            /// <summary>
            /// One counter per solver task per iteration, for the velocity and position solver
            /// passes.
            /// </summary>
            AtomicInt* _indexerVelocitySolverTasks;
            Int32 _indexerVelocitySolverTasksCapacity;
            AtomicInt* _indexerPositionSolverTasks;
            Int32 _indexerPositionSolverTasksCapacity;

            /// <summary>
            /// Frees any previous counters, then allocates zeroed ones. The velocity count is tasks
            /// per solver type times iterations; for example, the hybrid solver with 4 iterations
            /// gets 3 * 4 = 12 counters.
            /// </summary>
            internal void Allocate(Native.Allocator allocator, PhysicsCommon.Config config)
            {
                Dispose(allocator);

                _indexerVelocitySolverTasksCapacity = GetSolverTypeTaskCount(config.SolverType) * config.SolverIterations;
                _indexerVelocitySolverTasks = (AtomicInt*)allocator.AllocAndClear(sizeof(AtomicInt) * _indexerVelocitySolverTasksCapacity);

                // Position solving always uses three tasks per iteration, whatever solver type is
                // chosen.
                _indexerPositionSolverTasksCapacity = CollisionSolverHjgsTasksCount * config.PositionSolverIterations;
                _indexerPositionSolverTasks = (AtomicInt*)allocator.AllocAndClear(sizeof(AtomicInt) * _indexerPositionSolverTasksCapacity);
            }


            /// <summary>
            /// Safe to call repeatedly, since each pointer is checked and then nulled; Allocate
            /// relies on this.
            /// </summary>
            internal void Dispose(Native.Allocator allocator)
            {
                if (_indexerVelocitySolverTasks != null)
                {
                    allocator.Free(_indexerVelocitySolverTasks);
                    _indexerVelocitySolverTasks = null;
                }
                _indexerVelocitySolverTasksCapacity = 0;

                if (_indexerPositionSolverTasks != null)
                {
                    allocator.Free(_indexerPositionSolverTasks);
                    _indexerPositionSolverTasks = null;
                }
                _indexerPositionSolverTasksCapacity = 0;
            }

            /// <summary>
            /// The hybrid solver runs three tasks per iteration and the legacy one runs a single
            /// task. Any other value throws.
            /// </summary>
            int GetSolverTypeTaskCount(PhysicsCommon.ConstraintsSolverType solverType)
            {
                switch (solverType)
                {
                    case PhysicsCommon.ConstraintsSolverType.HybridJacobiGaussSeidel:
                        return CollisionSolverHjgsTasksCount;
                    case PhysicsCommon.ConstraintsSolverType.LegacyGaussSeidel:
                        return CollisionSolverGsTasksCount;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(solverType), solverType, null);
                }
            }

            const int CollisionSolverHjgsTasksCount = 3;
            const int CollisionSolverGsTasksCount   = 1;

            const int JointsVelSolverIterationTasksCount = 1;
            const int JointPosSolverIterationTasksCount  = 3;

            /// <summary>
            /// Binds each static task method to its handle under a readable name. This must run
            /// before any task of the step is scheduled.
            /// </summary>
            internal unsafe void RegisterCallbacks(TaskContext context)
            {
                context.RegisterDelegate(Task_CreateEntries, "Physics2D.CreateEntries", ref _taskCreateEntries);
                context.RegisterDelegate(Task_CreateEntriesMapping, "Physics2D.CreateEntriesMapping", ref _taskCreateEntriesMapping);

                context.RegisterDelegate(Task_IntegrateForcesFirstHalf, "Physics2D.IntegrateForces", ref _taskIntegrateForcesFirstHalf);
                
                context.RegisterDelegate(Task_BroadPhaseEntryPreStep, "Physics2D.EntryPreStep", ref _taskBroadPhaseEntryPreStep);
                context.RegisterDelegate(Task_BroadPhaseQueryPreStep, "Physics2D.QueryPreStep", ref _taskBroadPhaseQueryPreStep);

                context.RegisterDelegate(Task_BroadPhase, "Physics2D.BroadPhase", ref _taskBroadPhase);
                 
                context.RegisterDelegate(Task_NarrowPhase, "Physics2D.NarrowPhase", ref _taskNarrowPhase);
                context.RegisterDelegate(Task_SortCcdManifolds, "Physics2D.SortCcdManifolds", ref _taskSortCcdManifolds);
                context.RegisterDelegate(Task_CcdCallbacks, "Physics2D.Callbacks.CCD", ref _taskCcdCallbacks);

                context.RegisterDelegate(Task_Callbacks, "Physics2D.Callbacks", ref _taskCallbacks);
                context.RegisterDelegate(Task_PostCallbacksUpdateEntries, "Physics2D.Callbacks.UpdateEntries", ref _taskCallbacksUpdateEntries);
                context.RegisterDelegate(Task_PostCallbacksUpdateManifolds, "Physics2D.Callbacks.UpdateManifolds", ref _taskCallbacksUpdateManifolds);
                
                context.RegisterDelegate(Task_JointsCacheEntries, "Physics2D.Joints.CacheEntries", ref _taskJointsCacheEntries);
                
                context.RegisterDelegate(Task_BuildIslands, "Physics2D.Islands.Manifolds", ref _taskBuildIslands);
                context.RegisterDelegate(Task_BuildJointIslands, "Physics2D.Islands.Joints", ref _taskBuildJointIslands);
                
                context.RegisterDelegate(Task_IntegrateFirstTOI, "Physics2D.CCD.IntegrateFirstTOI", ref _taskIntegrateFirstToi);

                context.RegisterDelegate(Task_VelocitySolverLegacyGS, "Physics2D.VelocitySolver.LGS", ref _taskVelocitySolverLegacyGS);

                context.RegisterDelegate(Task_CollisionSolverCacheManifolds, "Physics2D.CollisionSolver.CacheManifolds", ref _taskCollisionSolverCacheManifolds);
                context.RegisterDelegate(Task_CollisionSolverInit, "Physics2D.CollisionSolver.Init", ref _taskCollisionSolverInit);
                context.RegisterDelegate(Task_CollisionSolverCompute, "Physics2D.CollisionSolver.Compute", ref _taskCollisionSolverCompute);
                    
                context.RegisterDelegate(Task_JointVelocitySolverInit, "Physics2D.JointsVelocity.Init", ref _taskJointVelocitySolverInit);
                context.RegisterDelegate(Task_JointVelocitySolverCompute, "Physics2D.JointsVelocity.Compute", ref _taskJointVelocitySolverCompute);
                context.RegisterDelegate(Task_VelocitySolverAggregate, "Physics2D.VelocitySolver.Aggregate", ref _taskVelocitySolverAggregate);
                context.RegisterDelegate(Task_VelocitySolverApply, "Physics2D.VelocitySolver.Apply", ref _taskVelocitySolverApply);

                context.RegisterDelegate(Task_PenetrationCorrection, "Physics2D.PenetrationCorrection", ref _taskPenetrationCorrection);
                context.RegisterDelegate(Task_IntegrateVelocity, "Physics2D.VelocityIntegration", ref _taskIntegrateVelocity);

                context.RegisterDelegate(Task_PositionSolverCompute, "Physics2D.PositionSolver.Compute", ref _taskPosSolverCompute);
                context.RegisterDelegate(Task_PositionSolverAggregate, "Physics2D.PositionSolver.Aggregate", ref _taskPosSolverAggregate);
                context.RegisterDelegate(Task_PositionSolverApply, "Physics2D.PositionSolver.Apply", ref _taskPosSolverApply);

                context.RegisterDelegate(Task_SleepDetectionEntries, "Physics2D.SleepDetection.Entries", ref _taskSleepDetectionEntries);
                context.RegisterDelegate(Task_SleepDetectionIslands, "Physics2D.SleepDetection.Islands", ref _taskSleepDetectionIslands);

                context.RegisterDelegate(Task_QueryResolve, "Physics2D.QueryResolve", ref _taskQueryResolve);
                context.RegisterDelegate(Task_EmptyBarrier, "Physics2D.Barrier", ref _taskEmptyBarrier);
            }

            /// <summary>
            /// Zeroes every shared indexer and both counter arrays, so each step claims work from
            /// index 0.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void Reset()
            {
                IndexerForcesFirstHalf.Exchange(0);
                IndexerEntryPreBuckets.Exchange(0);
                IndexerQueryPreBuckets.Exchange(0);

                IndexerInitCollisionSolver.Exchange(0);
                IndexerPostCallbacksUpdateEntries.Exchange(0);
                IndexerPostCallbacksUpdateManifolds.Exchange(0);
                IndexerJointVelocitySolverInit.Exchange(0);
                IndexerIntegrateVelocity.Exchange(0);
                IndexerSleepDetection.Exchange(0);
                IndexerIntegrateFirstToi.Exchange(0);

                Native.Utils.Clear(_indexerVelocitySolverTasks, sizeof(AtomicInt) * _indexerVelocitySolverTasksCapacity);
                Native.Utils.Clear(_indexerPositionSolverTasks, sizeof(AtomicInt) * _indexerPositionSolverTasksCapacity);
            }

            /// <summary>
            /// Grows the counter array to the next power of two when it is too small. The old
            /// counters are discarded, and the new ones start at zero.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void EnsureVelocitySolverIndexerCapacity(Native.Allocator allocator, Int32 capacity)
            {
                if (_indexerVelocitySolverTasksCapacity >= capacity)
                    return;

                if (_indexerVelocitySolverTasks != null)
                {
                    allocator.Free(_indexerVelocitySolverTasks);
                    _indexerVelocitySolverTasksCapacity = 0;
                }

                var capacity2 = Utils.GetNextPowerOfTwo(capacity);
                _indexerVelocitySolverTasksCapacity = capacity2;
                _indexerVelocitySolverTasks = (AtomicInt*)allocator.AllocAndClear(sizeof(AtomicInt) * capacity2);
            }

            /// <summary>
            /// Same growth rule as EnsureVelocitySolverIndexerCapacity, for the position solver
            /// counters.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void EnsurePositionSolverIndexerCapacity(Native.Allocator allocator, Int32 capacity)
            {
                if (_indexerPositionSolverTasksCapacity >= capacity)
                    return;

                if (_indexerPositionSolverTasks != null)
                {
                    allocator.Free(_indexerPositionSolverTasks);
                    _indexerPositionSolverTasksCapacity = 0;
                }

                var capacity2 = Utils.GetNextPowerOfTwo(capacity);
                _indexerPositionSolverTasksCapacity = capacity2;
                _indexerPositionSolverTasks = (AtomicInt*)allocator.AllocAndClear(sizeof(AtomicInt) * capacity2);
            }


            /// <summary>
            /// Does nothing; a dependency point where later tasks wait for earlier ones.
            /// </summary>
            static void Task_EmptyBarrier(FrameThreadSafe frame, Int32 start, Int32 count, void* arg)
            {}
        }

        #region Accumulated Impulses

        /// <summary>
        /// Chooses which parts of an impulse AccumulatedImpulse.Add takes.
        /// </summary>
        enum AccumulatedImpulseType
        {
            Linear,
            Angular,
            All
        }

        /// <summary>
        /// Velocity change summed for one body: linear part and angular part.
        /// </summary>
        struct AccumulatedImpulse
        {
            public FPVector2 Velocity;
            public FP AngularVelocity;

            /// <summary>
            /// Adds the linear and/or angular part of another impulse, as selected by the type. All
            /// adds both.
            /// </summary>
            public void Add(AccumulatedImpulse impulse, AccumulatedImpulseType addImpulseType)
            {
                if (addImpulseType == AccumulatedImpulseType.Linear || addImpulseType == AccumulatedImpulseType.All)
                {
                    Velocity.X.RawValue += impulse.Velocity.X.RawValue;
                    Velocity.Y.RawValue += impulse.Velocity.Y.RawValue;
                }

                if (addImpulseType == AccumulatedImpulseType.Angular || addImpulseType == AccumulatedImpulseType.All)
                {
                    AngularVelocity.RawValue += impulse.AngularVelocity.RawValue;
                }
            }

            /// <summary>
            /// Turns an impulse into a velocity change: linear velocity grows by impulse times
            /// inverse mass, and angular velocity by inverse inertia times the 2D cross product of
            /// contact radius and impulse. The angular part is skipped when rotation is off or
            /// frozen.
            /// </summary>
            public void Integrate(PhysicsBody2D* body, ref FPVector2 im, ref FPVector2 cv, bool useRotation)
            {
                Velocity.X.RawValue += (im.X.RawValue * body->_massInverseRawInt + FP._0_50.RawValue) >> 16;
                Velocity.Y.RawValue += (im.Y.RawValue * body->_massInverseRawInt + FP._0_50.RawValue) >> 16;

                if (useRotation && ((body->Config & PhysicsBody2D.ConfigFlags.FreezeRotation) == 0))
                {
                    FP crossAngularVelocityAndRadius;
                    crossAngularVelocityAndRadius.RawValue = (((cv.X.RawValue * im.Y.RawValue + FP._0_50.RawValue) >> 16) - (( cv.Y.RawValue * im.X.RawValue + FP._0_50.RawValue) >> 16));
                    AngularVelocity.RawValue += ((body->InertiaInverse.RawValue * crossAngularVelocityAndRadius.RawValue + FP._0_50.RawValue) >> 16);
                }
            }
            
            /// <summary>
            /// Adds the accumulated change to the body only when it is nonzero. The body is woken,
            /// and the entry or its compound root is marked for velocity integration.
            /// </summary>
            public void Apply(Entry2D* entry)
            {
                var body = entry->Body;

                // Apply only if impulse has content.
                if (Velocity.X.RawValue != 0 || Velocity.Y.RawValue != 0 || AngularVelocity.RawValue != 0)
                {
                    body->WakeUpInternal();
                    
                    if (entry->CompoundRoot == null)
                    {
                        entry->ShouldIntegrateVelocity = true; // Will not pass to solvers;
                    }
                    else
                    {
                        entry->CompoundRoot->ShouldIntegrateVelocity = true;
                    }

                    body->Velocity.X.RawValue += Velocity.X.RawValue;
                    body->Velocity.Y.RawValue += Velocity.Y.RawValue;
                    body->AngularVelocity.RawValue += AngularVelocity.RawValue;
                }
            }
            
        }

        /// <summary>
        /// Pair of accumulated impulses for the two sides of a contact, as returned by
        /// ComputeImpulse.
        /// </summary>
        struct AccumulatedImpulseCollection
        {
            public AccumulatedImpulse A, B;

            /// <summary>
            /// Adds each side to the matching side, using the same type selection as
            /// AccumulatedImpulse.Add.
            /// </summary>
            public void Add(AccumulatedImpulseCollection impulses, AccumulatedImpulseType addImpulseType)
            {
                A.Add(impulses.A, addImpulseType);
                B.Add(impulses.B, addImpulseType);
            }
        }

        #endregion
    }
}
