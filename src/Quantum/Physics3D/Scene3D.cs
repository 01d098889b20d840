/*
 * Maintains a deterministic 3D physics scene in native memory, using raw fixed-point arithmetic
 * with 16 fractional bits. Allocate sizes pooled buffers from the physics config: entries,
 * queries, hit collections, broad-phase buckets, islands, solver data, and one thread-local block
 * per task thread. Later code grows these buffers by doubling or to the next power of two. Entries
 * share one array: static colliders first, then one entry per query after the reserved query slot
 * 0, then dynamic entries, and a hash map from entity to root entry index serves dynamic lookups.
 * Task delegates registered in TaskManagementData and scheduled from Update run each step; they
 * share the scene through a pointer and split work through atomic indexers and per-bucket counters
 * that Reset and ResetScene zero. Beside the narrow phase, callback dispatch with enter, stay and
 * exit tracking, impulse aggregation and sleep detection, the code walks the static triangle mesh
 * grid for linecasts, shape casts and overlaps.
 */
namespace Quantum.Physics3D {
  using System;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;
  using System.Threading;
  using Photon.Deterministic;
  using Quantum;
  using Quantum.Collections;
  using Quantum.Core;
  using Quantum.Task;
  using CollisionInfo3D = Quantum.CollisionInfo3D;
  using static PhysicsCommon;


  internal unsafe partial struct Scene3D {
    /// <summary>
    /// Lower bounds applied in Allocate through Math.Max against the config defaults, so a config
    /// value of 0 still yields, for example, 64 static component slots and 32 entry slots. The
    /// joint floor is 0, so no joint space is reserved unless the config asks for it.
    /// </summary>
    private const int MIN_STATIC_CAPACITY = 64;
    private const int MIN_ENTRY_CAPACITY = 32;
    private const int MIN_QUERY_CAPACITY = 32;
    private const int MIN_QUERY_ITEM_CAPACITY = 128;
    private const int MIN_ISLAND_CAPACITY = 16;
    private const int MIN_MANIFOLD_CAPACITY = 32;
    private const int MIN_BUCKETS_CAPACITY = 4;
    private const int MIN_JOINTS_CAPACITY = 0;
    
    /// <summary>
    /// Describes the current map's broad-phase layout: bucket count, bucket size, world offset, and
    /// which axis is sorted and which is bucketed. Broad-phase insertion, query checks and every
    /// per-bucket loop read their limits from here rather than from the bucket buffer's capacity.
    /// </summary>
    private MapPhysicsData _mapPhysicsData;
    /// <summary>
    /// Allocated to the configured bucket capacity in Allocate, with every slot initialised;
    /// per-step loops only touch the first _mapPhysicsData.BucketCount buckets.
    /// </summary>
    private UnsafeBuffer<Bucket3D> _buckets;
    private int _bucketsProcessedBroadPhase;
    /// <summary>
    /// Set to true as soon as any user callback runs. Later stages treat it as a signal that
    /// entities or colliders may have changed, and re-check entries and manifolds before trusting
    /// them.
    /// </summary>
    private bool _callbacksWereCalled;
    /// <summary>
    /// One thread-local block per task thread, indexed by thread number through GetTLS; its count
    /// is _tlsCount.
    /// </summary>
    private Tls* _tls;
    private int _tlsCount;
    private UnsafeBuffer<Island3D> _islands;
    /// <summary>
    /// Shared work counters for island stages; ResetScene zeroes them each step, and sleep
    /// detection claims islands by incrementing its counter with Interlocked.
    /// </summary>
    private int _islandsProcessedCorrection;
    private int _islandsProcessedSleepDetection;
    /// <summary>
    /// One array holding static entries at [0, _staticComponentsCount), then query entries, then
    /// dynamic entries; _entriesCount is the used length and _entriesCapacity the allocated one.
    /// </summary>
    private Entry3D* _entries;
    private int _entriesCount;
    /// <summary>
    /// Number of mesh entries; ResetBucketsAndTls sizes every bucket's EntryMeshManifoldsBuffer to
    /// this count so each mesh entry owns one slot.
    /// </summary>
    private int _meshEntriesCount;
    private int _entriesCapacity;
    /// <summary>
    /// Query slot 0 is reserved: ResetScene sets _queriesCount and _queriesProcessed to 1, and
    /// NextInCompound uses index 0 as the end of a chain.
    /// </summary>
    private Query3D* _queries;
    private int _queriesCount;
    private int _queriesCapacity;
    private int _queriesProcessed;
    /// <summary>
    /// One int per (query, bucket) pair, each holding the head index of that pair's linked list of
    /// query items built by AddQueryItem. EnsurePerBucketBuffersCapacity keeps it at least
    /// _queriesCount times the bucket count.
    /// </summary>
    private int* _queriesPerBucketManifolds;
    private int _queriesPerBucketManifoldsCapacity;
    /// <summary>
    /// Persistent result collections handed out by GetNextHitCollection; HitCollectionsCount is the
    /// number used this step, and ResetScene sets it back to 0.
    /// </summary>
    internal HitCollection3D* HitCollections;
    internal int HitCollectionsCount;
    private int _hitCollectionsCapacity;
    /// <summary>
    /// Per-static-collider component data; its count also marks where static entries end inside
    /// _entries.
    /// </summary>
    private StaticComponents3D* _staticComponents;
    private int _staticComponentsCount;
    private int _staticComponentsCapacity;
    private FP _deltaTime;
    /// <summary>
    /// Snapshot of the frame's scene settings, copied in ResetScene so solver and sleep tasks read
    /// the same values for the whole step.
    /// </summary>
    internal PhysicsSceneSettings CachedSettings;
    /// <summary>
    /// Set of Transform3D and PhysicsCollider3D, built once in Task_CreateEntries and used to check
    /// that an entity still has both components after callbacks ran.
    /// </summary>
    private ComponentSet64 _minComponentSet;
    private TaskManagementData _taskData;
    
    /// <summary>
    /// Per-step solver work lists. ResetScene clears and resets all of them;
    /// Task_JointsCacheEntries and the collision solver tasks refill them with pointers into bucket
    /// and entry memory.
    /// </summary>
    private UnsafePointerBuffer<CollisionManifold3D> _collisionSolverManifolds;
    private UnsafeBuffer<ConstraintData> _collisionSolverData;
    private UnsafePointerBuffer<Entry3D> _jointEntries; // Entries that need a joint solve, and could share an island.
    private UnsafeBuffer<ConstraintData> _jointConstraintData;
    private UnsafePointerBuffer<Entry3D> _solverEntries;
    private UnsafePointerBuffer<ManifoldData3D> _ccdManifolds;

    /// <summary>
    /// Maps each dynamic root entity to its entry index. Allocate creates it only when joints are
    /// enabled; otherwise Task_CreateEntriesMapping creates it on first use.
    /// </summary>
    private UnsafeHashMap* _dynamicEntityRefToEntryIndex;

    private PhysicsMaterialData _fallbackMaterialData;

    /// <summary>
    /// Flag groups covering stay, enter and exit trigger callbacks for static and dynamic partners
    /// respectively.
    /// </summary>
    const CallbackFlags StaticTriggerCallbacks = CallbackFlags.OnStaticTrigger | CallbackFlags.OnStaticTriggerEnter | CallbackFlags.OnStaticTriggerExit;
    const CallbackFlags DynamicTriggerCallbacks = CallbackFlags.OnDynamicTrigger | CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit;

    
    private partial struct TaskManagementData {
      /// <summary>
      /// Task counts per solver iteration, used to size the indexer arrays. With
      /// HybridJacobiGaussSeidel and 4 velocity iterations, Allocate reserves 5 × 4 = 20 velocity
      /// counters; 3 position iterations give 3 × 3 = 9 position counters.
      /// </summary>
      private const int CollisionSolverHjgsTasksCount = 5;
      private const int CollisionSolverGsTasksCount = 1;
      private const int JointsVelSolverIterationTasksCount = 1;
      private const int JointPosSolverIterationTasksCount = 3;

      /// <summary>
      /// Handles filled by RegisterCallbacks; each names one registered static task method that the
      /// scheduler can enqueue.
      /// </summary>
      private TaskDelegateHandle
        _taskCreateEntries, _taskCreateEntriesMapping, _taskIntegrateForcesFirstHalf,
        _taskBroadPhaseEntryPreStep, _taskBroadPhaseQueryPreStep, _taskBroadPhase, _taskNarrowPhase,
        _taskNarrowPhaseMeshes, _taskSortCcdManifolds, _taskCcdCallbacks, _taskCallbacks, _taskCallbacksUpdateEntries, _taskCallbacksUpdateManifolds,
        _taskBuildIslands, _taskBuildJointIslands, _taskIntegrateFirstToi,
        _taskCollisionSolverInitLegacyGS, _taskVelocitySolverLegacyGS,
        _taskCollisionSolverCacheManifolds, _taskCollisionSolverInit, _taskCollisionSolverCompute, _taskCollisionSolverAggregateMesh, _taskCollisionSolverAggregate,
        _taskJointsCacheEntries, _taskJointVelocitySolverInit, _taskJointVelocitySolverCompute,
        _taskVelocitySolverAggregate, _taskVelocitySolverApply, _taskIntegrateVelocity,
        _taskPenetrationCorrection, _taskPosSolverCompute, _taskPosSolverAggregate, _taskPosSolverApply,
        _taskSleepDetectionEntries, _taskSleepDetectionIslands, _taskQueryResolve, _taskEmptyBarrier;

      /// <summary>
      /// Shared counters that tasks advance with IncrementPost to claim the next bucket, entry or
      /// slice, so each item is processed once across threads. Reset must zero them before the
      /// step's tasks run, or workers would start past the end and skip all work.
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
      /// One AtomicInt per solver task per iteration, so each iteration's tasks get their own fresh
      /// counter instead of sharing one that was already exhausted.
      /// </summary>
      private AtomicInt* _indexerVelocitySolverTasks;
      private int _indexerVelocitySolverTasksCapacity;
      private AtomicInt* _indexerPositionSolverTasks;
      private int _indexerPositionSolverTasksCapacity;

      /// <summary>
      /// Calls Dispose first, so Allocate can be repeated on an already allocated instance without
      /// leaking the previous arrays.
      /// </summary>
      internal void Allocate(Photon.Deterministic.Native.Allocator allocator, PhysicsCommon.Config config) {
        Dispose(allocator);

        // The capacity is the task count for the solver type times the iteration count, and
        // AllocAndClear starts every counter at 0.
        _indexerVelocitySolverTasksCapacity = GetSolverTypeTaskCount(config.SolverType) * config.SolverIterations;
        _indexerVelocitySolverTasks = (AtomicInt*)allocator.AllocAndClear(sizeof(AtomicInt) * _indexerVelocitySolverTasksCapacity);

        _indexerPositionSolverTasksCapacity = JointPosSolverIterationTasksCount * config.PositionSolverIterations;
        _indexerPositionSolverTasks = (AtomicInt*)allocator.AllocAndClear(sizeof(AtomicInt) * _indexerPositionSolverTasksCapacity);
      }

      /// <summary>
      /// Frees only non-null arrays and zeroes the capacities, so calling it twice, or before
      /// Allocate, does nothing harmful.
      /// </summary>
      internal void Dispose(Photon.Deterministic.Native.Allocator allocator) {
        if (_indexerVelocitySolverTasks != null) {
          allocator.Free(_indexerVelocitySolverTasks);
          _indexerVelocitySolverTasks = default;
        }
        _indexerVelocitySolverTasksCapacity = 0;

        if (_indexerPositionSolverTasks != null) {
          allocator.Free(_indexerPositionSolverTasks);
          _indexerPositionSolverTasks = default;
        }
        _indexerPositionSolverTasksCapacity = 0;
      }

      /// <summary>
      /// Maps a solver type to its per-iteration task count; any other enum value throws
      /// ArgumentOutOfRangeException, which makes Allocate fail for unknown solver types.
      /// </summary>
      private int GetSolverTypeTaskCount(PhysicsCommon.ConstraintsSolverType solverType) {
        switch (solverType) {
          case PhysicsCommon.ConstraintsSolverType.LegacyGaussSeidel: return CollisionSolverGsTasksCount;
          case PhysicsCommon.ConstraintsSolverType.HybridJacobiGaussSeidel: return CollisionSolverHjgsTasksCount;
          default: throw new ArgumentOutOfRangeException(nameof(solverType), solverType, null);
        }
      }

      /// <summary>
      /// Binds every task method to a diagnostic name and stores the returned handle in the
      /// matching field; scheduling can only reference tasks after this has run once.
      /// </summary>
      internal void RegisterCallbacks(TaskContext context) {
        context.RegisterDelegate(Task_CreateEntries, "Physics3D.CreateEntries", ref _taskCreateEntries);
        context.RegisterDelegate(Task_CreateEntriesMapping, "Physics3D.CreateEntriesMapping", ref _taskCreateEntriesMapping);
        context.RegisterDelegate(Task_IntegrateForcesFirstHalf, "Physics3D.IntegrateForces", ref _taskIntegrateForcesFirstHalf);
        context.RegisterDelegate(Task_BroadPhaseEntryPreStep, "Physics3D.EntryPreStep", ref _taskBroadPhaseEntryPreStep);
        context.RegisterDelegate(Task_BroadPhaseQueryPreStep, "Physics3D.QueryPreStep", ref _taskBroadPhaseQueryPreStep);
        context.RegisterDelegate(Task_BroadPhase, "Physics3D.BroadPhase", ref _taskBroadPhase);
        context.RegisterDelegate(Task_NarrowPhase, "Physics3D.NarrowPhase", ref _taskNarrowPhase);
        context.RegisterDelegate(Task_NarrowPhaseMeshes, "Physics3D.NarrowPhase.Meshes", ref _taskNarrowPhaseMeshes);
        context.RegisterDelegate(Task_SortCcdManifolds, "Physics3D.SortCcdManifolds", ref _taskSortCcdManifolds);
        context.RegisterDelegate(Task_CcdCallbacks, "Physics3D.Callbacks.CCD", ref _taskCcdCallbacks);
        context.RegisterDelegate(Task_Callbacks, "Physics3D.Callbacks", ref _taskCallbacks);
        context.RegisterDelegate(Task_PostCallbacksUpdateEntries, "Physics3D.Callbacks.UpdateEntries", ref _taskCallbacksUpdateEntries);
        context.RegisterDelegate(Task_PostCallbacksUpdateManifolds, "Physics3D.Callbacks.UpdateManifolds", ref _taskCallbacksUpdateManifolds);
        context.RegisterDelegate(Task_JointsCacheEntries, "Physics3D.Joints.CacheEntries", ref _taskJointsCacheEntries);
        context.RegisterDelegate(Task_BuildIslands, "Physics3D.IslandGeneration", ref _taskBuildIslands);
        context.RegisterDelegate(Task_BuildJointIslands, "Physics3D.Islands.Joints", ref _taskBuildJointIslands);
        context.RegisterDelegate(Task_IntegrateFirstTOI, "Physics3D.CCD.IntegrateFirstTOI", ref _taskIntegrateFirstToi);
        context.RegisterDelegate(Task_VelocitySolverLegacyGS, "Physics3D.VelocitySolver.LGS", ref _taskVelocitySolverLegacyGS);
        context.RegisterDelegate(Task_CollisionSolverInitLegacyGS, "Physics3D.CollisionSolver.InitLGS", ref _taskCollisionSolverInitLegacyGS);
        context.RegisterDelegate(Task_CollisionSolverCacheManifolds, "Physics3D.CollisionSolver.CacheManifolds", ref _taskCollisionSolverCacheManifolds);
        context.RegisterDelegate(Task_CollisionSolverInit, "Physics3D.CollisionSolver.Init", ref _taskCollisionSolverInit);
        context.RegisterDelegate(Task_CollisionSolverCompute, "Physics3D.CollisionSolver.Compute", ref _taskCollisionSolverCompute);
        context.RegisterDelegate(Task_CollisionSolverAggregateContacts, "Physics3D.CollisionSolver.Aggregate", ref _taskCollisionSolverAggregate);
        context.RegisterDelegate(Task_CollisionSolverAggregateMesh, "Physics3D.CollisionSolver.AggregateMesh", ref _taskCollisionSolverAggregateMesh);
        context.RegisterDelegate(Task_JointVelocitySolverInit, "Physics3D.JointsVelocity.Init", ref _taskJointVelocitySolverInit);
        context.RegisterDelegate(Task_JointVelocitySolverCompute, "Physics3D.JointsVelocity.Compute", ref _taskJointVelocitySolverCompute);
        context.RegisterDelegate(Task_VelocitySolverAggregate, "Physics3D.VelocitySolver.Aggregate", ref _taskVelocitySolverAggregate);
        context.RegisterDelegate(Task_VelocitySolverApply, "Physics3D.VelocitySolver.Apply", ref _taskVelocitySolverApply);
        context.RegisterDelegate(Task_PenetrationCorrection, "Physics3D.PenetrationCorrection", ref _taskPenetrationCorrection);
        context.RegisterDelegate(Task_IntegrateVelocity, "Physics3D.VelocityIntegration", ref _taskIntegrateVelocity);
        context.RegisterDelegate(Task_PositionSolverCompute, "Physics3D.PositionSolver.Compute", ref _taskPosSolverCompute);
        context.RegisterDelegate(Task_PositionSolverAggregate, "Physics3D.PositionSolver.Aggregate", ref _taskPosSolverAggregate);
        context.RegisterDelegate(Task_PositionSolverApply, "Physics3D.PositionSolver.Apply", ref _taskPosSolverApply);
        context.RegisterDelegate(Task_SleepDetectionEntries, "Physics3D.SleepDetection.Entries", ref _taskSleepDetectionEntries);
        context.RegisterDelegate(Task_SleepDetectionIslands, "Physics3D.SleepDetection.Islands", ref _taskSleepDetectionIslands);
        context.RegisterDelegate(Task_QueryResolve, "Physics3D.QueryResolve", ref _taskQueryResolve);
        context.RegisterDelegate(Task_EmptyBarrier, "Physics3D.Barrier", ref _taskEmptyBarrier);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal void Reset() {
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

        // Clears the full capacity, not only the part used this step, so counters left over from a
        // run with more iterations cannot leak into the next step.
        Photon.Deterministic.Native.Utils.Clear(_indexerVelocitySolverTasks, sizeof(AtomicInt) * _indexerVelocitySolverTasksCapacity);
        Photon.Deterministic.Native.Utils.Clear(_indexerPositionSolverTasks, sizeof(AtomicInt) * _indexerPositionSolverTasksCapacity);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private void EnsureVelocitySolverIndexerCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity) {
        if (_indexerVelocitySolverTasksCapacity >= capacity)
          return;

        if ((nint)_indexerVelocitySolverTasks != 0) {
          allocator.Free(_indexerVelocitySolverTasks);
          _indexerVelocitySolverTasksCapacity = 0;
        }

        _indexerVelocitySolverTasksCapacity = PhysicsCommon.Utils.GetNextPowerOfTwo(capacity);
        _indexerVelocitySolverTasks = (AtomicInt*)allocator.AllocAndClear(sizeof(AtomicInt) * _indexerVelocitySolverTasksCapacity);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private void EnsurePositionSolverIndexerCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity) {
        if (_indexerPositionSolverTasksCapacity >= capacity)
          return;

        if ((nint)_indexerPositionSolverTasks != 0) {
          allocator.Free(_indexerPositionSolverTasks);
          _indexerPositionSolverTasksCapacity = 0;
        }

        _indexerPositionSolverTasksCapacity = PhysicsCommon.Utils.GetNextPowerOfTwo(capacity);
        _indexerPositionSolverTasks = (AtomicInt*)allocator.AllocAndClear(sizeof(AtomicInt) * _indexerPositionSolverTasksCapacity);
      }
    }

    /// <summary>
    /// A linear and an angular velocity delta for one body, stored as raw fixed-point values so the
    /// blending can work on raw integers.
    /// </summary>
    private struct AccumulatedImpulse {
      public FPVector3 Velocity;
      public FPVector3 AngularVelocity;

      /// <summary>
      /// Merges an impulse into this one for the components chosen by flags. With Add, components
      /// are summed. Without it, only the part of the incoming vector not already covered by the
      /// current vector along the same direction is added. Opposite or orthogonal vectors are
      /// summed in full, and a current vector that already reaches far enough absorbs the incoming
      /// one entirely.
      /// </summary>
      public void Accumulate(AccumulatedImpulse impulse, AccumulatedImpulseFlags flags) {
        var add = (flags & AccumulatedImpulseFlags.Add) == AccumulatedImpulseFlags.Add;

        if ((flags & AccumulatedImpulseFlags.Linear) == AccumulatedImpulseFlags.Linear) {
          if (add) {
            Velocity.X.RawValue += impulse.Velocity.X.RawValue;
            Velocity.Y.RawValue += impulse.Velocity.Y.RawValue;
            Velocity.Z.RawValue += impulse.Velocity.Z.RawValue;
          }
          else {
            // mu is the raw dot product of the current and incoming linear vectors. Each product
            // is shifted right by 16 to stay in fixed-point scale, truncating rather than
            // rounding.
            var mu = (Velocity.X.RawValue * impulse.Velocity.X.RawValue >> 16) +
                     (Velocity.Y.RawValue * impulse.Velocity.Y.RawValue >> 16) +
                     (Velocity.Z.RawValue * impulse.Velocity.Z.RawValue >> 16);
            // A zero current vector gives mu 0, so the first impulse is always added unchanged; a
            // negative dot product means the vectors oppose each other, and these are also summed.
            if (mu <= 0) {
              Velocity.X.RawValue += impulse.Velocity.X.RawValue;
              Velocity.Y.RawValue += impulse.Velocity.Y.RawValue;
              Velocity.Z.RawValue += impulse.Velocity.Z.RawValue;
            } else {
              var m2 = (impulse.Velocity.X.RawValue * impulse.Velocity.X.RawValue >> 16) +
                       (impulse.Velocity.Y.RawValue * impulse.Velocity.Y.RawValue >> 16) +
                       (impulse.Velocity.Z.RawValue * impulse.Velocity.Z.RawValue >> 16);
              // Only when the projection is shorter than the incoming vector is anything added.
              // Example: current (1,0,0) and incoming (2,0,0) give mu 2 and m2 4, a factor (4−2)/4
              // = 0.5, and the result (2,0,0). Current (3,0,0) gives mu 6 ≥ 4, so it stays
              // (3,0,0).
              if (mu < m2) {
                // The factor (m2 − mu)/m2 is kept as a raw fraction scaled by 65536, and each
                // incoming component is multiplied by it and shifted back by 16.
                mu = (m2 - mu << 16) / m2;
                Velocity.X.RawValue += impulse.Velocity.X.RawValue * mu >> 16;
                Velocity.Y.RawValue += impulse.Velocity.Y.RawValue * mu >> 16;
                Velocity.Z.RawValue += impulse.Velocity.Z.RawValue * mu >> 16;
              }
            }
          }
        }

        // The angular components follow the same rule as the linear ones, independently, with au
        // and a2 in place of mu and m2.
        if ((flags & AccumulatedImpulseFlags.Angular) == AccumulatedImpulseFlags.Angular) {
          if (add) {
            AngularVelocity.X.RawValue += impulse.AngularVelocity.X.RawValue;
            AngularVelocity.Y.RawValue += impulse.AngularVelocity.Y.RawValue;
            AngularVelocity.Z.RawValue += impulse.AngularVelocity.Z.RawValue;
          }
          else {
            var au = (AngularVelocity.X.RawValue * impulse.AngularVelocity.X.RawValue >> 16) +
                     (AngularVelocity.Y.RawValue * impulse.AngularVelocity.Y.RawValue >> 16) +
                     (AngularVelocity.Z.RawValue * impulse.AngularVelocity.Z.RawValue >> 16);
            if (au <= 0) {
              AngularVelocity.X.RawValue += impulse.AngularVelocity.X.RawValue;
              AngularVelocity.Y.RawValue += impulse.AngularVelocity.Y.RawValue;
              AngularVelocity.Z.RawValue += impulse.AngularVelocity.Z.RawValue;
            } else {
              var a2 = (impulse.AngularVelocity.X.RawValue * impulse.AngularVelocity.X.RawValue >> 16) +
                       (impulse.AngularVelocity.Y.RawValue * impulse.AngularVelocity.Y.RawValue >> 16) +
                       (impulse.AngularVelocity.Z.RawValue * impulse.AngularVelocity.Z.RawValue >> 16);
              if (au < a2) {
                au = (a2 - au << 16) / a2;
                AngularVelocity.X.RawValue += impulse.AngularVelocity.X.RawValue * au >> 16;
                AngularVelocity.Y.RawValue += impulse.AngularVelocity.Y.RawValue * au >> 16;
                AngularVelocity.Z.RawValue += impulse.AngularVelocity.Z.RawValue * au >> 16;
              }
            }
          }
        }
      }

      /// <summary>
      /// Turns an impulse im applied at offset cv into velocity changes. The linear change is im
      /// times the body's raw inverse mass. When useRotation is set, the angular change is the
      /// cross product cv × im, mapped by the entry's world inverse inertia tensor. Raw products
      /// truncate with &gt;&gt; 16, without rounding.
      /// </summary>
      public void Integrate(Entry3D* entry, ref FPVector3 im, ref FPVector3 cv, bool useRotation) {
        var body = entry->Body3D;
        Velocity.X.RawValue += im.X.RawValue * body->_massInverseRawInt >> 16;
        Velocity.Y.RawValue += im.Y.RawValue * body->_massInverseRawInt >> 16;
        Velocity.Z.RawValue += im.Z.RawValue * body->_massInverseRawInt >> 16;

        FPVector3 temp = default;
        if (useRotation) {
          // Component-wise raw cross product cv × im.
          temp.X.RawValue = (cv.Y.RawValue * im.Z.RawValue >> 16) - (cv.Z.RawValue * im.Y.RawValue >> 16);
          temp.Y.RawValue = (cv.Z.RawValue * im.X.RawValue >> 16) - (cv.X.RawValue * im.Z.RawValue >> 16);
          temp.Z.RawValue = (cv.X.RawValue * im.Y.RawValue >> 16) - (cv.Y.RawValue * im.X.RawValue >> 16);

          // The torque is in world space, so the world inverse inertia tensor turns it into
          // angular velocity.
          AngularVelocity += entry->WorldInertiaTensorInverse * temp;
        }
      }

      /// <summary>
      /// Writes the accumulated impulse into the velocity and angular velocity of body.
      /// </summary>
      public void Apply(Entry3D* entry) {
        var body = entry->Body3D;
        // Checks raw components directly, so an impulse with every component exactly zero neither
        // wakes the body nor flags it.
        var anyLin = Velocity.X.RawValue != 0 || Velocity.Y.RawValue != 0 || Velocity.Z.RawValue != 0;
        var anyAng = AngularVelocity.X.RawValue != 0 || AngularVelocity.Y.RawValue != 0 || AngularVelocity.Z.RawValue != 0;
        if (anyLin | anyAng) {
          // Parts of a compound flag their root instead of themselves, so the root entry is the
          // one marked for velocity integration.
          if (entry->CompoundRoot == null) {
            entry->ShouldIntegrateVelocity = true;
          } else {
            entry->CompoundRoot->ShouldIntegrateVelocity = true;
          }
          // Wakes the body before the velocity is changed.
          body->WakeUpInternal();
          // Linear velocity is always added; rotation freeze flags only gate the matching angular
          // axes below.
          body->Velocity.X.RawValue += Velocity.X.RawValue;
          body->Velocity.Y.RawValue += Velocity.Y.RawValue;
          body->Velocity.Z.RawValue += Velocity.Z.RawValue;
          if ((body->RotationFreeze & RotationFreezeFlags.FreezeX) == 0) {
            body->AngularVelocity.X.RawValue += AngularVelocity.X.RawValue;
          }
          if ((body->RotationFreeze & RotationFreezeFlags.FreezeY) == 0) {
            body->AngularVelocity.Y.RawValue += AngularVelocity.Y.RawValue;
          }
          if ((body->RotationFreeze & RotationFreezeFlags.FreezeZ) == 0) {
            body->AngularVelocity.Z.RawValue += AngularVelocity.Z.RawValue;
          }
        }
      }
    }

    /// <summary>
    /// Holds the impulses for both bodies of a contact pair, A and B; Accumulate applies the same
    /// flags to both sides.
    /// </summary>
    private struct AccumulatedImpulseCollection {
      public AccumulatedImpulse A;
      public AccumulatedImpulse B;

      public void Accumulate(AccumulatedImpulseCollection impulses, AccumulatedImpulseFlags flags) {
        A.Accumulate(impulses.A, flags);
        B.Accumulate(impulses.B, flags);
      }
    }

    [Flags]
    private enum AccumulatedImpulseFlags {
      Linear = 1 << 0,
      Angular = 1 << 1,
      Add = 1 << 2,
      Accumulate = 1 << 3,
      All = Linear | Angular
    }

    /// <summary>
    /// Per-triangle callback that the mesh traversals invoke after they set MeshEntry, Tri and
    /// TriIndex in the shared info struct.
    /// </summary>
    private delegate void TriTraversalDelegate(ref QueryContextInfo3D info);

    /// <summary>
    /// State shared by ref between a mesh traversal and its triangle callback. Query, HitCollection
    /// and QueryEntry describe the query being resolved. The broad-phase fields give
    /// QueryCheckTriangles the bucket and list head where triangle query items are pushed.
    /// </summary>
    private struct QueryContextInfo3D {
      public FrameThreadSafe Frame;
      public Scene3D* Scene;
      public TriangleMesh SceneMesh;
      public HitCollection3D* HitCollection;
      public Tls* CurrentTls;
      public Query3D* Query;
      public Boolean ComputeDetailedInfo;
      public Entry3D* QueryEntry;
      public Entry3D* MeshEntry;
      public TriangleCCW* Tri;
      public Int32 TriIndex;
      public GJKSettings* GjkSettings;

      public Int32 BroadphaseBucketIndex;
      public Bucket3D* BroadphaseBucket;
      public Int32* BroadphaseQueryBucketManifold;

      public PhysicsCommon.StaticCollidersState.Resolved* staticCollidersState;
    }

    /// <summary>
    /// Allocates a zeroed scene and all its pooled buffers from the frame context's allocator, and
    /// registers the task delegates. The returned pointer belongs to the caller, who must release
    /// it with Free and the same allocator.
    /// </summary>
    public static Scene3D* Allocate(FrameContext context) {
      var allocator = context.Allocator;

      var result = (Scene3D*)allocator.AllocAndClear(sizeof(Scene3D));

      var config = context._physicsConfig;

      // Each configured default is raised to its minimum constant, so small or zero config values
      // still produce usable buffers.
      var bucketCapacity = Math.Max(config.DefaultBucketsCapacity, MIN_BUCKETS_CAPACITY);
      var bucketsEntryCapacity = Math.Max(config.DefaultEntriesCapacity, MIN_ENTRY_CAPACITY);
      var bucketsManifoldCapacity = Math.Max(config.DefaultManifoldsCapacity, MIN_MANIFOLD_CAPACITY);
      var bucketsQueryCapacity = Math.Max(config.DefaultQueriesCapacity, MIN_QUERY_CAPACITY);
      var bucketsQueryItemCapacity = Math.Max(config.DefaultQueryItemsCapacity, MIN_QUERY_ITEM_CAPACITY);
      var islandsCapacity = Math.Max(config.DefaultIslandsCapacity, MIN_ISLAND_CAPACITY);
      var staticCapacity = Math.Max(config.DefaultStaticsCapacity, MIN_STATIC_CAPACITY);
      var jointsCapacity = Math.Max(config.DefaultJointsCapacity, MIN_JOINTS_CAPACITY);

      result->_buckets = new UnsafeBuffer<Bucket3D>(allocator, bucketCapacity);

      var buckets = result->_buckets.GetBuffer();
      // Every bucket up to capacity gets its buffers now, not only the map's BucketCount, so a
      // later map with more buckets within this capacity needs no allocation here.
      for (var i = 0; i < result->_buckets.Capacity; i++) {
        AllocateBroadphaseBucket(&buckets[i], allocator, i, bucketsEntryCapacity, bucketsQueryCapacity, bucketsQueryItemCapacity, bucketsManifoldCapacity);
      }

      result->_taskData.Allocate(allocator, config);

      // One thread-local block per task thread; GetTLS indexes this array by thread number without
      // a bounds check.
      result->_tls = (Tls*)allocator.AllocAndClear(sizeof(Tls) * context.TaskContext.ThreadCount);
      result->_tlsCount = context.TaskContext.ThreadCount;

      // Two endpoints (min and max) per entry and per query. With 32 entries and 32 queries this
      // gives 32×2 + 32×2 = 128 endpoint slots.
      var endPointCapacity = bucketsEntryCapacity * 2 + bucketsQueryCapacity * 2;
      for (var i = 0; i < result->_tlsCount; i++) {
        Tls.Init(&result->_tls[i], allocator, endPointCapacity);
      }

      result->_entries = (Entry3D*)allocator.AllocAndClear(sizeof(Entry3D) * bucketsEntryCapacity);
      result->_entriesCapacity = bucketsEntryCapacity;

      result->_queries = (Query3D*)allocator.AllocAndClear(sizeof(Query3D) * bucketsQueryCapacity);
      result->_queriesCapacity = bucketsQueryCapacity;

      // One list head per query per bucket. For example, 32 queries and 4 buckets give 128 ints.
      result->_queriesPerBucketManifoldsCapacity = bucketsQueryCapacity * bucketCapacity;
      result->_queriesPerBucketManifolds = (int*)allocator.AllocAndClear(sizeof(int) * result->_queriesPerBucketManifoldsCapacity);

      result->HitCollections = (HitCollection3D*)allocator.AllocAndClear(sizeof(HitCollection3D) * bucketsQueryCapacity);
      result->_hitCollectionsCapacity = bucketsQueryCapacity;
      // Every hit collection slot is constructed in persistent mode with the configured default
      // item capacity, so GetNextHitCollection only has to reset a slot before reuse.
      for (int i = 0; i < bucketsQueryCapacity; i++) {
        var collection = &result->HitCollections[i];
        *collection = new HitCollection3D(config.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Persistent,
          context);
      }

      result->_islands = new UnsafeBuffer<Island3D>(allocator, islandsCapacity);
      var islands = result->_islands.GetBuffer();
      // Each island slot gets manifold and entry storage up front, matching the configured
      // manifold and entry capacities.
      for (var i = 0; i < result->_islands.Capacity; i++) {
        var courant = &islands[i];
        courant->Init(allocator, bucketsManifoldCapacity, bucketsEntryCapacity);
      }

      result->_collisionSolverManifolds = new UnsafePointerBuffer<CollisionManifold3D>(allocator, bucketsManifoldCapacity);
      // Reserves four constraint records per collision manifold.
      result->_collisionSolverData = new UnsafeBuffer<ConstraintData>(allocator, bucketsManifoldCapacity * 4);

      result->_jointEntries = new UnsafePointerBuffer<Entry3D>(allocator, jointsCapacity);
      result->_jointConstraintData = new UnsafeBuffer<ConstraintData>(allocator, jointsCapacity);

      result->_solverEntries = new UnsafePointerBuffer<Entry3D>(allocator, bucketsEntryCapacity);

      // The CCD manifold list exists only when CCD is allowed, and the entity map only when joints
      // are used; Task_CreateEntriesMapping creates the map later if it is still null.
      if (config.AllowCCD) {
        result->_ccdManifolds = new UnsafePointerBuffer<ManifoldData3D>(allocator, bucketsManifoldCapacity);
      }

      if (config.UseJoints) {
        result->_dynamicEntityRefToEntryIndex = UnsafeHashMap.Allocate<EntityRef, int>(context.Allocator, bucketsEntryCapacity, false);
      }

      result->_staticComponents = (StaticComponents3D*)allocator.AllocAndClear(sizeof(StaticComponents3D) * staticCapacity);
      result->_staticComponentsCapacity = staticCapacity;

      // Delegates are registered last, after every buffer the tasks will read exists.
      result->_taskData.RegisterCallbacks(context.TaskContext);

      return result;
    }

    /// <summary>
    /// Makes sure the per-query, per-bucket head array holds _queriesCount × BucketCount ints. It
    /// doubles the capacity, or jumps to the next power of two when doubling is not enough:
    /// capacity 128 needing 300 doubles to 256, which is short, so it becomes 512.
    /// </summary>
    static void EnsurePerBucketBuffersCapacity(Photon.Deterministic.Native.Allocator allocator, Scene3D* scene) {
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      var perBucketTotalCount = scene->_queriesCount * bucketCount;
      if (perBucketTotalCount > scene->_queriesPerBucketManifoldsCapacity) {
        var newCapacity = scene->_queriesPerBucketManifoldsCapacity * 2;
        if (newCapacity < perBucketTotalCount)
          newCapacity = PhysicsCommon.Utils.GetNextPowerOfTwo(perBucketTotalCount);

        scene->_queriesPerBucketManifolds =
          allocator.ExpandArray(scene->_queriesPerBucketManifolds, scene->_queriesPerBucketManifoldsCapacity, newCapacity);
        scene->_queriesPerBucketManifoldsCapacity = newCapacity;
      }
    }

    /// <summary>
    /// Sets up one bucket's endpoint storage and manifold buffers. Endpoint space follows the same
    /// two-per-entry, two-per-query rule as the thread-local buffers.
    /// </summary>
    static void AllocateBroadphaseBucket(Bucket3D* b, Photon.Deterministic.Native.Allocator allocator, int index, int entryCapacity, int queryCapacity,
      int queryItemCapacity, int manifoldCapacity) {
      b->Index = index;

      var endPointCapacity = entryCapacity * 2 + queryCapacity * 2;

      b->EndPointData.ResetAndEnsureEndPointsCapacity(allocator, endPointCapacity);

      b->QueryManifoldsBuffer = new UnsafeBuffer<QueryManifold3D>(allocator, queryItemCapacity);

      b->CollisionManifoldsBuffer = new UnsafeBuffer<CollisionManifold3D>(allocator, manifoldCapacity);
      b->TriggerManifoldsBuffer = new UnsafeBuffer<ManifoldData3D>(allocator, manifoldCapacity);
      b->SolverManifoldsBuffer = new UnsafePointerBuffer<CollisionManifold3D>(allocator, manifoldCapacity);

      b->MeshCollisionManifoldsBuffer = new UnsafeBuffer<CollisionManifold3D>(allocator, manifoldCapacity);
      b->TriangleCollisionManifoldsBuffer = new UnsafeBuffer<CollisionManifold3D>(allocator, manifoldCapacity);
      b->TriangleTriggerManifoldsBuffer = new UnsafeBuffer<ManifoldData3D>(allocator, manifoldCapacity);
      // Starts empty; ResetBucketsAndTls resizes it each step to the number of mesh entries.
      b->EntryMeshManifoldsBuffer = new UnsafeBuffer<int>(allocator, 0);
    }

    /// <summary>
    /// Releases everything Allocate and later growth created, nulls pointers and zeroes counts, and
    /// finally frees the scene memory itself. The scene pointer must not be used after this call.
    /// </summary>
    public static void Free(Scene3D* scene, Photon.Deterministic.Native.Allocator allocator) {
      if (scene->_dynamicEntityRefToEntryIndex != null) {
        UnsafeHashMap.Free(allocator, scene->_dynamicEntityRefToEntryIndex);
        scene->_dynamicEntityRefToEntryIndex = null;
      }

      if (scene->_staticComponents != null) {
        allocator.Free(scene->_staticComponents);
        scene->_staticComponents = null;
      }

      scene->_staticComponentsCapacity = 0;
      scene->_staticComponentsCount = 0;

      // Free Constraints
      scene->_ccdManifolds.Dispose(allocator);
      scene->_solverEntries.Dispose(allocator);
      scene->_jointConstraintData.Dispose(allocator);
      scene->_jointEntries.Dispose(allocator);
      scene->_collisionSolverData.Dispose(allocator);
      scene->_collisionSolverManifolds.Dispose(allocator);

      var islandBuffer = scene->_islands.GetBuffer();
      // Disposes every island slot up to capacity, because all of them were initialised, not only
      // those in use.
      for (var i = 0; i < scene->_islands.Capacity; ++i) {
        var island = islandBuffer + i;
        island->Dispose(allocator);
      }

      scene->_islands.Dispose(allocator);

      if (scene->HitCollections != null) {
        // Each hit collection owns item storage, which is freed before the array that holds the
        // collections.
        for (int i = scene->_hitCollectionsCapacity - 1; i >= 0; i--) {
          scene->HitCollections[i].Free(allocator);
        }

        allocator.Free(scene->HitCollections);
        scene->HitCollections = default;
      }

      scene->_hitCollectionsCapacity = 0;
      scene->HitCollectionsCount = 0;

      // Free Queries
      if (scene->_queriesPerBucketManifolds != null) {
        allocator.Free(scene->_queriesPerBucketManifolds);
        scene->_queriesPerBucketManifolds = default;
      }
      scene->_queriesPerBucketManifoldsCapacity = 0;

      if (scene->_queries != null) {
        allocator.Free(scene->_queries);
        scene->_queries = default;
      }
      scene->_queriesCapacity = 0;
      scene->_queriesCount = 0;

      // Free Entries
      if (scene->_entries != null) {
        allocator.Free(scene->_entries);
        scene->_entries = default;
        scene->_entriesCapacity = 0;
      }

      scene->_entriesCapacity = 0;
      scene->_entriesCount = 0;

      // Free TLSs
      if (scene->_tls != null) {
        for (var i = scene->_tlsCount - 1; i >= 0; i--) {
          var tls = scene->_tls + i;
          tls->Free(allocator);
        }

        allocator.Free(scene->_tls);
        scene->_tls = default;
      }

      scene->_tlsCount = 0;
      scene->_taskData.Dispose(allocator);

      var bucketsBuffer = scene->_buckets.GetBuffer();
      // Frees each bucket's owned buffers before disposing the bucket array itself.
      for (var i = scene->_buckets.Capacity - 1; i >= 0; i--) {
        FreeBucket(allocator, &bucketsBuffer[i]);
      }

      scene->_buckets.Dispose(allocator);

      allocator.Free(scene);
    }

    /// <summary>
    /// Frees every buffer a bucket owns, including the stabbing lists sized during
    /// ResetBucketsAndTls and the endpoint data.
    /// </summary>
    private static void FreeBucket(Photon.Deterministic.Native.Allocator allocator, Bucket3D* b) {
      b->StaticsStabbingList.Free(allocator);
      b->DynamicsStabbingList.Free(allocator);

      b->CollisionManifoldsBuffer.Dispose(allocator);
      b->TriggerManifoldsBuffer.Dispose(allocator);
      b->SolverManifoldsBuffer.Dispose(allocator);
      b->QueryManifoldsBuffer.Dispose(allocator);
      b->EndPointData.Free(allocator);

      b->MeshCollisionManifoldsBuffer.Dispose(allocator);
      b->TriangleCollisionManifoldsBuffer.Dispose(allocator);
      b->TriangleTriggerManifoldsBuffer.Dispose(allocator);
      b->EntryMeshManifoldsBuffer.Dispose(allocator);
    }

    #region Buckets
    
    internal readonly AssetRef<Map> CurrentMap {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _mapPhysicsData.CurrentMap;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ResetMap() {
      _mapPhysicsData = new MapPhysicsData();
    }

    #endregion

    #region Entries

    /// <summary>
    /// Start of the dynamic block. With 10 static entries and _queriesCount 3 (slot 0 plus two
    /// queries), dynamic entries begin at index 10 + 3 − 1 = 12.
    /// </summary>
    public readonly Entry3D* DynamicEntries {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _entries + (_staticComponentsCount + _queriesCount - 1);
    }

    /// <summary>
    /// Entries after the static and query blocks. With 20 entries, 10 statics and _queriesCount 3,
    /// the count is 20 − 12 = 8.
    /// </summary>
    public readonly int DynamicEntriesCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _entriesCount - (_staticComponentsCount + _queriesCount - 1);
    }

    /// <summary>
    /// Loads bucket layout data from the map asset when the reference is valid; otherwise falls
    /// back to empty default map data.
    /// </summary>
    internal void ResetCurrentMap(FrameBase f, AssetRef<Map> mapId) {
      if (mapId.Id.IsValid) {
        _mapPhysicsData = new MapPhysicsData(f.FindAsset<Map>(mapId));
      }
      else { 
        _mapPhysicsData = new MapPhysicsData();
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetDynamicEntry(EntityRef entity) {
      if (UnsafeHashMap.TryGetValue<EntityRef, int>(_dynamicEntityRefToEntryIndex, entity, out var entryIdx)) {
        return GetEntry(entryIdx);
      }

      return null;
    }

    /// <summary>
    /// Gets an entry of a given entity. This function checks that the entry is valid. This
    /// means that the entry can be old or being used by another entity (in case it was reused), in which case
    /// this method will return false.
    /// </summary>
    /// <param name="entity">The entity that you're trying to resolve the entry from.</param>
    /// <param name="entry">A pointer to an entry. Note that the entry cannot be assumed valid if this method returns false.</param>
    /// <returns>True if the entry was resolved successfully and is still valid. False otherwise.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetDynamicEntry(EntityRef entity, out Entry3D* entry) {
      // The index must be in range before GetEntry is called; afterwards the Ref comparison
      // decides the result, so a slot reused by another entity returns false with a non-null entry
      // pointer.
      if (UnsafeHashMap.TryGetValue<EntityRef, int>(_dynamicEntityRefToEntryIndex, entity, out var entryIdx) && EntryIndexIsValid(entryIdx)) {
        entry = GetEntry(entryIdx);
        return entry->Ref == entity;
      }

      entry = null;
      return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetDynamicCompoundEntry(EntityRef entity, int offsetInCompound) {
      // Compound parts are addressed as the root index plus offsetInCompound; GetEntry throws if
      // that sum is out of range.
      if (UnsafeHashMap.TryGetValue<EntityRef, int>(_dynamicEntityRefToEntryIndex, entity, out var entryIdx)) {
        var finalEntryIdx = entryIdx + offsetInCompound;
        var entry = GetEntry(finalEntryIdx);
        return entry;
      }

      return null;
    }

    /// <summary>
    /// Gets the entry of a compound shape part of a given entity. This function checks that the entry is valid. This
    /// means that the entry can be old or being used by another entity (in case it was reused), in which case
    /// this method will return false.
    /// </summary>
    /// <param name="entity">The entity that you're trying to resolve the entry from.</param>
    /// <param name="offsetInCompound">The offset of the shape in the compound.</param>
    /// <param name="entry">A pointer to an entry. Note that the entry cannot be assumed valid if this method returns false.</param>
    /// <returns>True if the entry was resolved successfully and is still valid. False otherwise.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetDynamicCompoundEntry(EntityRef entity, int offsetInCompound, out Entry3D* entry) {
      if (UnsafeHashMap.TryGetValue<EntityRef, int>(_dynamicEntityRefToEntryIndex, entity, out var entryIdx)) {
        var finalEntryIdx = entryIdx + offsetInCompound;
        // The range check comes first, so a stale root index plus an offset cannot reach
        // GetEntry's exception.
        if (!EntryIndexIsValid(finalEntryIdx)) {
          entry = null;
          return false;
        }

        entry = GetEntry(finalEntryIdx);
        // Three conditions must hold: the part belongs to the same entity, it points back to this
        // root index, and at least one entry follows the root.
        return entry->Ref == entity && entry->CompoundRootIndex == entryIdx && EntryIndexIsValid(entryIdx + 1);
      }

      entry = null;
      return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetStaticEntry(AssetGuid map, int staticColliderIdx) {
      if (_mapPhysicsData.CurrentMap.Id == map) {
        var entry = GetEntry(staticColliderIdx);
        return entry;
      }

      return null;
    }

    /// <summary>
    /// Gets the entry of a static collider. This function checks that the entry is valid, i.e. that
    /// the map is the current one and the entry belongs to the static collider.
    /// </summary>
    /// <param name="map">The map the static collider belongs to.</param>
    /// <param name="staticColliderIdx">The index of the static collider.</param>
    /// <param name="entry">A pointer to an entry. Note that the entry cannot be assumed valid if this method returns false.</param>
    /// <returns>True if the entry was resolved successfully and is still valid. False otherwise.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetStaticEntry(AssetGuid map, int staticColliderIdx, out Entry3D* entry) {
      // Also requires the stored StaticColliderIndex to equal the requested one, which rejects
      // slots filled with something else.
      if (_mapPhysicsData.CurrentMap.Id == map && EntryIndexIsValid(staticColliderIdx)) {
        entry = GetEntry(staticColliderIdx);
        return entry->StaticColliderIndex == staticColliderIdx;
      }

      entry = null;
      return false;
    }

    /// <summary>
    /// Sees if the entry index is within the valid range.
    /// </summary>
    /// <param name="entryIdx">The index of the entry to check.</param>
    /// <returns>True if the entry is within range, false otherwise.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool EntryIndexIsValid(int entryIdx) {
      // Valid indices are 0 to _entriesCount − 1, counting static, query and dynamic entries
      // alike.
      return entryIdx >= 0 && entryIdx < _entriesCount;
    }

    /// <summary>
    /// Gets an entry in the _entries buffer at a specific index.
    /// </summary>
    /// <param name="index">The index in the buffer where the target entry is located.</param>
    /// <returns>A pointer to the target entry.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetEntry(int index) {
      // The uint cast folds the negative check into one comparison: −1 becomes 4294967295, which
      // is never below _entriesCount.
      if ((uint)index >= _entriesCount) {
        throw new IndexOutOfRangeException($"Index: {index}, Range: (0, {_entriesCount}]");
      }

      return _entries + index;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetEntryUnchecked(int index) {
      return _entries + index;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Tls* GetTLS(int thread) {
      return _tls + thread;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetStaticColliderEntry(int staticColliderIndex) {
      // Only the static block is accepted; an index at or past the static count throws even if an
      // entry exists there.
      if ((uint)staticColliderIndex < _staticComponentsCount) {
        return _entries + staticColliderIndex;
      }

      throw new ArgumentOutOfRangeException(
        $"Static Collider of index {staticColliderIndex} is not loaded in the current static physics scene. Current Physics Map: {CurrentMap}");
    }

    public readonly FP DeltaTime {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _deltaTime;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetPointBucket(FPVector3* point) {
      return _mapPhysicsData.GetBucketForPoint(point);
    }

    /// <summary>
    /// Inserts endpoints of a specific entry to the buckets that the AABB of this entry overlaps.
    /// </summary>
    /// <param name="aabb">The AABB of the entry that you are sorting in the buckets.</param>
    /// <param name="index">The entry's index that you are sorting in the buckets.</param>
    public static void InsertEndPoints(IntAABB aabb, int index, ref MapPhysicsData mapPhysicsData, Bucket3D* buckets,
      out int minBucket, out int maxBucket) {
      // Inserts the entry's interval on the sort axis into each bucket its range on the bucket
      // axis overlaps. The sort axis (X or Z) and the bucket axis are chosen separately by the map
      // data.
      var bucketCount = mapPhysicsData.BucketCount;
      var worldOffset = mapPhysicsData.WorldOffsetRaw;
      var bucketSize = mapPhysicsData.BucketsSizeRaw;
      var sortOnX = mapPhysicsData.SortOnX;
      var bucketOnX = mapPhysicsData.BucketOnX;

      Radix.EndPoint min = default, max = default;
      // Both endpoints carry the entry index, and the min endpoint also has the top bit set, so
      // the two can be told apart after sorting.
      min.Index = index | unchecked((int)0x80000000);
      max.Index = index;
      if (sortOnX) {
        min.Value = aabb.MinX;
        max.Value = aabb.MaxX;
      }
      else {
        min.Value = aabb.MinZ;
        max.Value = aabb.MaxZ;
      }

      // Clamps max to [−1073741822, 1073741823], then keeps min strictly below max and no lower
      // than −1073741823. Adding 1073741823 afterwards shifts both into 0 to 2147483646, a
      // non-negative int range.
      if (max.Value > 1073741823) {
        max.Value = 1073741823;
      }
      else if (max.Value < -1073741822) {
        max.Value = -1073741822;
      }

      // A zero-width or inverted interval is widened to width 1, so min always precedes max: min 5
      // and max 5 become min 4.
      if (min.Value >= max.Value)
        min.Value = max.Value - 1;
      else if (min.Value < -1073741823) {
        min.Value = -1073741823;
      }

      min.Value += 1073741823;
      max.Value += 1073741823;

      // Bucket index is (worldOffset + coordinate) / bucketSize, truncated toward zero and then
      // clamped to [0, bucketCount − 1]. With offset 1000 and size 250, MinX −300 gives 700 / 250
      // = 2, and a coordinate far beyond the world gives the last bucket.
      minBucket = (int)((worldOffset + (bucketOnX ? aabb.MinX : aabb.MinZ)) / bucketSize);
      maxBucket = (int)((worldOffset + (bucketOnX ? aabb.MaxX : aabb.MaxZ)) / bucketSize);

      if (minBucket < 0) {
        minBucket = 0;
      }
      else if (minBucket >= bucketCount) {
        minBucket = bucketCount - 1;
      }

      if (maxBucket < 0) {
        maxBucket = 0;
      }
      else if (maxBucket >= bucketCount) {
        maxBucket = bucketCount - 1;
      }

      // Entry indices with 0x40000000 set go through InsertStaticEndPoints; all others are
      // inserted as dynamic endpoints.
      if ((index & 0x40000000) == 0) {
        for (var i = minBucket; i <= maxBucket; i++) {
          buckets[i].EndPointData.InsertEndPoints(min, max);
        }
      }
      else {
        for (var i = minBucket; i <= maxBucket; i++) {
          buckets[i].EndPointData.InsertStaticEndPoints(min, max);
        }
      }
    }
    #endregion

    #region Dynamics

    /// <summary>
    /// Stores the step's delta time and refreshes the map. Without a valid map it returns the
    /// incoming handle unchanged and schedules no physics tasks.
    /// </summary>
    public TaskHandle Update(FrameBase frame, FP dt, TaskHandle taskHandle) {
      _deltaTime = dt;
      UpdateMap(frame, (AssetRef<Map>)frame.Map);

      if (!CurrentMap.Id.IsValid) {
        return taskHandle;
      }

      return _taskData.ScheduleTasks(frame.Context, taskHandle);
    }

    internal void InitScene(FrameBase frame, AssetRef<Map> mapRef) {
      // Material used when an entry has no material of its own.
      _fallbackMaterialData = PhysicsMaterialData.GetDefaultPhysicsMaterialData();

      if (!_mapPhysicsData.IsValid) {
        _mapPhysicsData = new MapPhysicsData();
      }
      // ResetScene runs before UpdateMap, so per-step counts are back at their base values when
      // the map is applied.
      ResetScene(frame);
      UpdateMap(frame, mapRef);
    }

    /// <summary>
    /// Resets the broad phase structure, removing all entries that were previously inserted.
    /// </summary>
    internal void ResetScene(FrameBase frame) {
      // Copies the settings by value, so changes made to the frame's settings later in the step do
      // not affect this step.
      CachedSettings = *frame.PhysicsSceneSettings;
      _callbacksWereCalled = false;

      if (!_mapPhysicsData.IsValid) {
        _mapPhysicsData = new MapPhysicsData();
      }

      var bucketCount = _mapPhysicsData.BucketCount;

      // Only entries after the static block are cleared; static entries survive resets so they
      // need not be rebuilt each step.
      Photon.Deterministic.Native.Utils.Clear(_entries + _staticComponentsCount, sizeof(Entry3D) * (_entriesCount - _staticComponentsCount));
      Photon.Deterministic.Native.Utils.Clear(_queries, sizeof(Query3D) * _queriesCount);
      // Clears the heads for the queries of the last step across every bucket before the count
      // drops back to 1.
      Photon.Deterministic.Native.Utils.Clear(_queriesPerBucketManifolds, sizeof(int) * _queriesCount * bucketCount);

      // Each solver list is cleared with Clear(true) and then Reset, which leaves it empty with
      // its capacity kept.
      _collisionSolverManifolds.Clear(true);
      _collisionSolverManifolds.Reset();

      _collisionSolverData.Clear(true);
      _collisionSolverData.Reset();

      _jointEntries.Clear(true);
      _jointEntries.Reset();

      _jointConstraintData.Clear(true);
      _jointConstraintData.Reset();

      _solverEntries.Clear(true);
      _solverEntries.Reset();

      _ccdManifolds.Clear(true);
      _ccdManifolds.Reset();

      // Dropping the count to the static count discards all query and dynamic entries while
      // keeping the statics.
      _entriesCount = _staticComponentsCount;

      _islands.Reset();

      // Query slot 0 stays reserved, so counting restarts at 1, and _queriesProcessed also starts
      // at 1.
      _queriesCount = 1;
      HitCollectionsCount = 0;

      // Reset atomic values
      _bucketsProcessedBroadPhase = 0;
      _islandsProcessedCorrection = 0;
      _islandsProcessedSleepDetection = 0;
      _queriesProcessed = 1;

      // Zeroes every task counter so the next scheduled tasks start from index 0.
      _taskData.Reset();
    }

    /// <summary>
    /// Sizes each thread's working lists to this step's entry and query counts and empties them.
    /// Static lists only reset their count, since their size does not follow the dynamic counts.
    /// Then each bucket in use gets stabbing list and endpoint capacity for entries × 2 + queries ×
    /// 2 endpoints, and its per-step buffers are cleared. Must run after entries and queries are
    /// created.
    /// </summary>
    private static void ResetBucketsAndTls(Photon.Deterministic.Native.Allocator allocator, Scene3D* scene) {
      var maxEndPointsCount = scene->_entriesCount * 2 + scene->_queriesCount * 2;

      for (var j = 0; j < scene->_tlsCount; j++) {
        var tls = scene->_tls + j;
        tls->Dynamic.ResetAndEnsureCapacity(allocator, scene->_entriesCount);
        tls->Kinematic.ResetAndEnsureCapacity(allocator, scene->_entriesCount);
        tls->KinematicTrigger.ResetAndEnsureCapacity(allocator, scene->_entriesCount);

        tls->Static.ResetCount();
        tls->StaticTrigger.ResetCount();

        tls->QueryAll.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
        tls->QueryDynamic.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
        tls->QueryKinematic.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
        tls->QueryKinematicTrigger.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
        tls->QueryStatic.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
        tls->QueryStaticTrigger.ResetAndEnsureCapacity(allocator, scene->_queriesCount);

        tls->EnsureTempEndPointsCapacity(allocator, maxEndPointsCount);
      }

      var bucketCount = scene->_mapPhysicsData.BucketCount;
      var bucketSubdivs = scene->_mapPhysicsData.BucketSubdivisions;
      var buckets = scene->_buckets.GetBuffer();
      for (var i = 0; i < bucketCount; i++) {
        var b = &buckets[i];
        b->DynamicsStabbingList.ResetAndEnsureCapacity(allocator, bucketSubdivs, scene->_entriesCount);
        b->EndPointData.ResetAndEnsureEndPointsCapacity(allocator, maxEndPointsCount);

        b->ClearAndResetBuffers();
        
        // The per-mesh manifold slot array is grown and its count set to the mesh entry count,
        // giving every mesh entry one slot in every bucket.
        b->EntryMeshManifoldsBuffer.EnsureCapacity(allocator, scene->_meshEntriesCount);
        b->EntryMeshManifoldsBuffer.Count = scene->_meshEntriesCount;
      }
    }
    #endregion

    #region Statics

    /// <summary>
    /// Reallocates only when too small, rounding up to a power of two; the old data is freed, not
    /// kept, and the count is always reset to 0.
    /// </summary>
    private void ResetAndEnsureStaticComponentsCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity) {
      if (_staticComponentsCapacity < capacity) {
        if (_staticComponents != null) {
          allocator.Free(_staticComponents);
        }

        _staticComponentsCapacity = PhysicsCommon.Utils.GetNextPowerOfTwo(capacity);
        _staticComponents = (StaticComponents3D*)allocator.AllocAndClear(sizeof(StaticComponents3D) * _staticComponentsCapacity);
      }

      _staticComponentsCount = 0;
    }
    #endregion

    #region Entry Management
    /// <summary>
    /// Doubles the entry array when full, appends one entry and stamps its Index with its position,
    /// so entry-&gt;Index always equals its offset in _entries.
    /// </summary>
    private Entry3D* GetNextEntry(Photon.Deterministic.Native.Allocator allocator, out int index) {
      if (_entriesCount == _entriesCapacity) {
        var newCapacity = _entriesCapacity * 2;
        _entries = allocator.ExpandArray(_entries, _entriesCapacity, newCapacity);
        _entriesCapacity = newCapacity;
      }

      index = _entriesCount++;
      var entry = _entries + index;
      entry->Index = index;

      return entry;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static private Island3D* GetNextIsland(Photon.Deterministic.Native.Allocator allocator, UnsafeBuffer<Island3D>* islandsBuffer) {
      var i = islandsBuffer->Capacity;
      var island = islandsBuffer->GetNextEntry(allocator, out _);
      island->ClearAndReset();

      if (islandsBuffer->Capacity > i) {
        var buffer = islandsBuffer->GetBuffer();
        for (var e = i; e < islandsBuffer->Capacity; e++) {
          buffer[e].Init(allocator, 1024, 2048);
        }
      }

      return island;
    }
    #endregion Entry Management

    #region Query Management
    /// <summary>
    /// Doubles the query array when full and appends one query. Unlike GetNextEntry, it stamps no
    /// index, so callers keep the returned index themselves.
    /// </summary>
    private Query3D* GetNextQuery(Photon.Deterministic.Native.Allocator allocator, out int index) {
      if (_queriesCount == _queriesCapacity) {
        var newCapacity = _queriesCapacity * 2;
        _queries = allocator.ExpandArray(_queries, _queriesCapacity, newCapacity);
        _queriesCapacity = newCapacity;
      }

      index = _queriesCount++;
      var query = _queries + index;
      return query;
    }

    internal static int GetPhysicsQueryVersion(FrameThreadSafe frame) {
      // Sets bit 30 on the frame number, so frame 5 gives 0x40000005; both overloads compute the
      // same value.
      return frame.Number | unchecked(0x40000000);
    }

    internal static int GetPhysicsQueryVersion(FrameBase frame) {
      return frame.Number | unchecked(0x40000000);
    }

    /// <summary>
    /// Returns a reset hit collection and a reference holding its index and this frame's version.
    /// When all slots are used, the array doubles and each new slot is constructed as a persistent
    /// collection.
    /// </summary>
    private HitCollection3D* GetNextHitCollection(FrameBase frame, out PhysicsQueryRef queryRef) {
      if (HitCollectionsCount == _hitCollectionsCapacity) {
        var contextUnsafe = frame.Context;
        var newCapacity = _hitCollectionsCapacity * 2;
        HitCollections = contextUnsafe.Allocator.ExpandArray(HitCollections, _hitCollectionsCapacity, newCapacity);

        for (int i = _hitCollectionsCapacity; i < newCapacity; i++) {
          var collection = &HitCollections[i];
          *collection = new HitCollection3D(contextUnsafe._physicsConfig.DefaultHitCollectionItemsCapacity,
            HitCollection3D.Modes.Persistent, contextUnsafe);
        }

        _hitCollectionsCapacity = newCapacity;
      }

      queryRef = new PhysicsQueryRef(HitCollectionsCount, GetPhysicsQueryVersion(frame));
      HitCollectionsCount++;

      var result = HitCollections + queryRef.Index;
      result->Reset();
      return result;
    }
    #endregion

    #region PostCallback

    [Conditional("DEBUG_PHYSICS")]
    static void CheckDuplicateManifold(CollisionManifold3D* check, Scene3D* scene) {
      var entryA = check->GetEntryA(scene);
      var entryB = check->GetEntryB(scene);
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      var buckets = scene->_buckets.GetBuffer();
      for (int i = 0; i < bucketCount; i++) {
        Bucket3D* b = &buckets[i];
        for (int j = 1; j < b->CollisionManifoldsBuffer.Count; j++) {
          var m = b->CollisionManifolds + j;
          if (m != check) {
            var eA = m->GetEntryA(scene);
            var eB = m->GetEntryB(scene);
          }
        }
      }
    }
    #endregion

    #region QueryResolve

    /// <summary>
    /// Tests the linecast segment, Start plus (End − Start), against one triangle. A hit records
    /// the normalized distance, the triangle normal and index, and the owning static collider, then
    /// is appended to the query's hit collection.
    /// </summary>
    private static void RaycastTri(ref QueryContextInfo3D triInfo) {
      if (triInfo.Tri->RayIntersectsTriangle(
        ref triInfo.Query->Parameters.Linecast.Start,
        triInfo.Query->Parameters.Linecast.End - triInfo.Query->Parameters.Linecast.Start,
        out var point, out var castDistanceNormalized, triInfo.Query->DetectOverlapsAtCastOrigin)) {
        var hit = new Hit3D() {
          Point = point,
          CastDistanceNormalized = castDistanceNormalized,
          _staticColliderIndex = triInfo.MeshEntry->StaticColliderIndex,
          _mapGuid = triInfo.Scene->CurrentMap.Id,
          Normal = triInfo.Tri->Normal,
          IsTrigger = triInfo.MeshEntry->Collider3D->IsTrigger,
          ShapeUserTag = triInfo.MeshEntry->Shape->UserTag,
          OffsetInCompound = triInfo.MeshEntry->OffsetInCompound,
          TriangleIndex = triInfo.TriIndex
        };
        triInfo.HitCollection->Add(hit, triInfo.Frame.Context);
      }
    }

    /// <summary>
    /// Walks the triangle-mesh grid cells crossed by the segment, one cell per loop, and runs
    /// triDelegate for each triangle that passes the filters. Axis steps follow the usual grid
    /// traversal: each axis keeps the parameter of its next cell boundary in min and the per-cell
    /// increment in tDelta, and the smallest min advances.
    /// </summary>
    private static void TraverseSceneMeshLinecast(ref QueryContextInfo3D info, TriTraversalDelegate triDelegate) {
      FPVector3 min = default;
      FPVector3 tDelta = default;
      var p0 = info.Query->Parameters.Linecast.Start;
      var p1 = info.Query->Parameters.Linecast.End;
      // Increments the thread's sequence number; a triangle whose mailbox already holds it was
      // handled in an earlier cell of this walk and is skipped.
      var seq = ++info.CurrentTls->OverlapSequence;
      var scene = info.Frame.Context.Physics3D._scene3D;
      var hitCount = info.HitCollection != null ? info.HitCollection->Count : 0;
      var allocator = info.Frame.Context.Allocator;

      var mailboxes = info.CurrentTls->GetTrianglesMailboxes(allocator, info.SceneMesh.TriangleCount, out _);

      FP cellSize = info.SceneMesh.CellSize;
      FPVector3 pd0 = p0 / cellSize;
      FPVector3 pd1 = p1 / cellSize;
      int x0 = pd0.X.AsInt;
      int y0 = pd0.Y.AsInt;
      int z0 = pd0.Z.AsInt;
      int x1 = pd1.X.AsInt;
      int y1 = pd1.Y.AsInt;
      int z1 = pd1.Z.AsInt;
      
      // Number of cells to visit: 1 plus the cell distance travelled on each axis. From cell
      // (0,0,0) to (2,1,0) that is 1 + 2 + 1 = 4.
      int cellCount = 1;
      int stepX;
      // An axis without movement gets long.MaxValue for both values, so the comparison below never
      // selects it.
      if (p1.X.RawValue == p0.X.RawValue) {
        stepX = +1;
        min.X.RawValue = long.MaxValue;
        tDelta.X.RawValue = long.MaxValue;
      } else if (p1.X.RawValue > p0.X.RawValue) {
        stepX = +1;
        cellCount += x1 - x0;
        // 2^32 divided by the raw difference is the raw form of 1/difference. For p0.X 0.5 and
        // p1.X 2.5 with cell size 1, tDelta is 0.5 and min.X is (1 − 0.5) × 0.5 = 0.25, rounded by
        // adding 0x8000 before the shift.
        tDelta.X.RawValue = 0x1_0000_0000L / (p1.X.RawValue - p0.X.RawValue);
        min.X.RawValue = ((((long)(x0 + 1)) << 16) - pd0.X.RawValue) * tDelta.X.RawValue + 0x8000 >> 16;
      } else {
        stepX = -1;
        cellCount += x0 - x1;
        tDelta.X.RawValue = 0x1_0000_0000L / (p0.X.RawValue - p1.X.RawValue);
        // For a negative direction, the distance to the next boundary is measured back to the
        // cell's own lower edge.
        min.X.RawValue = ((pd0.X.RawValue - ((long)x0 << 16)) * tDelta.X.RawValue + 0x8000) >> 16;
      }
      int stepY;
      if (p1.Y.RawValue == p0.Y.RawValue) {
        stepY = +1;
        min.Y.RawValue = long.MaxValue;
        tDelta.Y.RawValue = long.MaxValue;
      } else if (p1.Y.RawValue > p0.Y.RawValue) {
        stepY = +1;
        cellCount += y1 - y0;
        tDelta.Y.RawValue = 0x1_0000_0000L / (p1.Y.RawValue - p0.Y.RawValue);
        min.Y.RawValue = ((((long)(y0 + 1)) << 16) - pd0.Y.RawValue) * tDelta.Y.RawValue + 0x8000 >> 16;
      } else {
        stepY = -1;
        cellCount += y0 - y1;
        tDelta.Y.RawValue = 0x1_0000_0000L / (p0.Y.RawValue - p1.Y.RawValue);
        min.Y.RawValue = ((pd0.Y.RawValue - ((long)y0 << 16)) * tDelta.Y.RawValue + 0x8000) >> 16;
      }
      int stepZ;
      if (p1.Z.RawValue == p0.Z.RawValue) {
        stepZ = +1;
        min.Z.RawValue = long.MaxValue;
        tDelta.Z.RawValue = long.MaxValue;
      } else if (p1.Z.RawValue > p0.Z.RawValue) {
        stepZ = +1;
        cellCount += z1 - z0;
        tDelta.Z.RawValue = 0x1_0000_0000L / (p1.Z.RawValue - p0.Z.RawValue);
        min.Z.RawValue = ((((long)(z0 + 1)) << 16) - pd0.Z.RawValue) * tDelta.Z.RawValue + 0x8000 >> 16;
      } else {
        stepZ = -1;
        cellCount += z0 - z1;
        tDelta.Z.RawValue = 0x1_0000_0000L / (p0.Z.RawValue - p1.Z.RawValue);
        min.Z.RawValue = ((pd0.Z.RawValue - ((long)z0 << 16)) * tDelta.Z.RawValue + 0x8000) >> 16;
      }

      while (cellCount > 0) {
        if (info.SceneMesh.TryGetTriangles(x0, y0, z0, out var bucketTris, out var bucketTrisCount)) {
          for (var i = 0; i < bucketTrisCount; i++) {
            var triIndex = bucketTris[i];
            // Marking the mailbox before the filters means a rejected triangle is not tested again
            // in another cell.
            if (mailboxes[triIndex] != seq) {
              mailboxes[triIndex] = seq;

              var tri = info.SceneMesh.GetTriangle(triIndex);
              // Triangles are skipped when their static collider is disabled, when the collider's
              // layer bit is not in the query mask, or when the collider is a trigger and the
              // query lacks HitTriggers.
              if (!info.staticCollidersState->IsStaticColliderEnabled(tri->StaticDataIndex)) {
                continue;
              }
              // A triangle's StaticDataIndex is also the index of its static entry, because
              // statics occupy the start of _entries.
              var meshEntry = scene->_entries + tri->StaticDataIndex;
              var collider3D = meshEntry->Collider3D;
              if ((info.Query->LayerMask & (1 << collider3D->Layer)) == 0) {
                continue;
              }

              if (collider3D->IsTrigger && (info.Query->Options & QueryOptions.HitTriggers) == 0) {
                continue;
              }

              info.MeshEntry = meshEntry;
              info.Tri = tri;
              info.TriIndex = triIndex;

              triDelegate(ref info);
            }
          }
        }

        // For first-hit queries, the walk stops once a hit added during this walk lies in a cell
        // that is not ahead of the current one on any stepping axis. On each axis, (cell −
        // current) × step ≤ 0 means at or behind the current cell.
        if (info.Query->FirstHitOnly && hitCount < info.HitCollection->Count) {
          var didHitNow = false;
          for (int i = hitCount; i < info.HitCollection->Count; i++) {
            var hit = info.HitCollection->HitsBuffer + i;
            info.SceneMesh.ToCell(hit->Point, out int x, out int y, out int z);
            if ((x - x0) * stepX <= 0 && (y - y0) * stepY <= 0 &&
                (z - z0) * stepZ <= 0) {
              didHitNow = true;
              break;
            }
          }

          if (didHitNow) {
            break;
          }
        }
      
        // On ties the Y or Z branch wins: equal min.X and min.Y advance Y or Z, never X.
        if (min.X.RawValue < min.Y.RawValue) {
          if (min.X.RawValue < min.Z.RawValue) {
            x0 += stepX;
            min.X.RawValue += tDelta.X.RawValue;
          } else {
            z0 += stepZ;
            min.Z.RawValue += tDelta.Z.RawValue;
          }
        } else {
          if (min.Y.RawValue < min.Z.RawValue) {
            y0 += stepY;
            min.Y.RawValue += tDelta.Y.RawValue;
          } else {
            z0 += stepZ;
            min.Z.RawValue += tDelta.Z.RawValue;
          }
        }

        cellCount--;
      }
    }

    
    [Conditional("DEBUG")]
    private static void AssertLineSquaredMagnitudeInUsableRange(FPVector3 start, FPVector3 end) {
      var sub = end - start;
      try {
        FP sqrSelf;
        // Checking if all components actually fit fine and are in usable range
        sqrSelf.RawValue = checked((sub.X.RawValue * sub.X.RawValue + 0x8000 >> 16) +
                                   (sub.Y.RawValue * sub.Y.RawValue + 0x8000 >> 16) +
                                   (sub.Z.RawValue * sub.Z.RawValue + 0x8000 >> 16));
      }
      catch (OverflowException) {
      }
    }

    /// <summary>
    /// Resolves a shape cast once per leaf of a compound shape, writing each leaf into
    /// qEntry-&gt;Shape before initialising and resolving it, so all leaves add hits to the same
    /// collection. Nested compounds recurse only when they contain shapes.
    /// </summary>
    private static void CompoundShapeCast(FrameThreadSafe f, Scene3D* scene, Query3D* query, Entry3D* qEntry, HitCollection3D* hits,
      Shape3D* rootShape) {
      if (rootShape->Compound.GetShapes((FrameBase)f, out var shapes, out var shapeCount)) {
        for (int i = 0; i < shapeCount; i++) {
          var qShape = shapes + i;
          if (qShape->_type == Shape3DType.Compound) {
            if (qShape->Compound._count > 0) {
              CompoundShapeCast(f, scene, query, qEntry, hits, qShape);
            }
          } else {
            qEntry->Shape = qShape;
            InitShapeCastEntry(scene, query, qShape, qEntry);
            ResolveQuery(f, scene, hits, query, qEntry);
          }
        }
      }
    }

    /// <summary>
    /// Registers one broad-phase query per leaf of a compound shape, each with its own new entry.
    /// The first leaf reuses the root query while the root has no entry (EntryIndex −1); later
    /// leaves are copies of the root flagged as compound parts.
    /// </summary>
    private void AddBroadphaseCompoundShapeCast(FrameBase f, int rootQueryIdx,
      Shape3D* cmpShape) {
      var contextUnsafe = f.Context;
      var allocator = contextUnsafe.Allocator;

      if (cmpShape->Compound.GetShapes(f, out var shapes, out var shapeCount)) {
        for (int i = 0; i < shapeCount; i++) {
          var shape = shapes + i;
          if (shape->_type == Shape3DType.Compound) {
            AddBroadphaseCompoundShapeCast(f, rootQueryIdx, shape);
          } else {
            Query3D* q;
            int index;
            var root = _queries + rootQueryIdx;
            // Once the root has received an entry through GetNextEntry below, its EntryIndex is no
            // longer −1, so every later leaf takes the cloning branch.
            if (root->EntryIndex == -1) {
              // root query already initialized
              q = root;
              index = 0;
            } else {
              q = GetNextQuery(allocator, out index);
              // Re-read from _queries because GetNextQuery may have reassigned the array while
              // growing it.
              root = _queries + rootQueryIdx;
              *q = *root;
              q->IsPartOfCompound = true;
            }

            // Copying the root also copied its EntryIndex; a fresh entry index overwrites it here.
            GetNextEntry(allocator, out q->EntryIndex);
            q->Parameters.Shape = *shape;
            // Each new leaf is linked in right after the root. For leaves L1, L2 and L3 at query
            // indices 0 (the root itself), k and m, the chain becomes root → m → k → 0, and index
            // 0 ends the chain.
            q->NextInCompound = root->NextInCompound;
            root->NextInCompound = index;
          }
        }
      }
    }

    /// <summary>
    /// Sweeps the grid along the shape's center path from the query entry's position by the cast
    /// translation. At each step it scans a block of cells around the current cell, sized so the
    /// shape's broad radius is covered. Cells whose centers lie too far from the cast line are
    /// skipped before their triangles are filtered and handed to triDelegate.
    /// </summary>
    private static void TraverseSceneMeshShapeCast(ref QueryContextInfo3D info, TriTraversalDelegate triDelegate) {
      var p0 = info.QueryEntry->Narrow.Position;
      var direction = info.Query->Parameters.ShapeCast.Translation;
      var directionNormalized = direction.Normalized;
      var seq = ++info.CurrentTls->OverlapSequence;
      var scene = info.Frame.Context.Physics3D._scene3D;
      var hitCount = info.HitCollection != null ? info.HitCollection->Count : 0;
      var allocator = info.Frame.Context.Allocator;

      var mailboxes = info.CurrentTls->GetTrianglesMailboxes(allocator, info.SceneMesh.TriangleCount, out _);

      FPVector3 p1;
      p1.X.RawValue = p0.X.RawValue + direction.X.RawValue;
      p1.Y.RawValue = p0.Y.RawValue + direction.Y.RawValue;
      p1.Z.RawValue = p0.Z.RawValue + direction.Z.RawValue;


      var broadRadius = info.Query->Parameters.ShapeCast.Shape.BroadRadius;
      // The block extends safety cells each side: broad radius / cell size, truncated, plus 1. A
      // radius of 1.5 with cell size 1 gives safety 2, a 5-cell span per axis.
      var safety = (broadRadius / info.SceneMesh.CellSize).AsInt + 1;
      var safetyX = safety;
      var safetyY = safetyX;
      var safetyZ = safetyX;
      // The cull radius is the shape's broad radius plus safety cell radii. It is squared in raw
      // form with rounding so it can be compared with squared distances.
      broadRadius.RawValue += info.SceneMesh.CellBroadRadius.RawValue * safetyX;
      broadRadius.RawValue = broadRadius.RawValue * broadRadius.RawValue + 0x8000L >> 16;
      

      FP cellSize = info.SceneMesh.CellSize;
      FPVector3 pd0 = p0 / cellSize;
      FPVector3 pd1 = p1 / cellSize;
      int x0 = pd0.X.AsInt;
      int y0 = pd0.Y.AsInt;
      int z0 = pd0.Z.AsInt;
      int x1 = pd1.X.AsInt;
      int y1 = pd1.Y.AsInt;
      int z1 = pd1.Z.AsInt;

      int cellCount = 1;
      int stepX;
      FP tMaxX, tDeltaX;
      if (p1.X.RawValue == p0.X.RawValue) {
        stepX = +1;
        tMaxX.RawValue = long.MaxValue;
        tDeltaX.RawValue = long.MaxValue;
      } else if (p1.X.RawValue > p0.X.RawValue) {
        stepX = +1;
        cellCount += x1 - x0;
        tDeltaX.RawValue = 0x1_0000_0000L / (p1.X.RawValue - p0.X.RawValue);
        tMaxX.RawValue = ((((long)(x0 + 1)) << 16) - pd0.X.RawValue) * tDeltaX.RawValue + 0x8000 >> 16;
      } else {
        // On an axis that steps downward, safety is negated so the block loops below still run in
        // the step direction and stop at the far side.
        safetyX = -safetyX;
        stepX = -1;
        cellCount += x0 - x1;
        tDeltaX.RawValue = 0x1_0000_0000L / (p0.X.RawValue - p1.X.RawValue);
        tMaxX.RawValue = ((pd0.X.RawValue - ((long)x0 << 16)) * tDeltaX.RawValue + 0x8000) >> 16;
      }

      int stepY;
      FP tMaxY, tDeltaY;
      if (p1.Y.RawValue == p0.Y.RawValue) {
        stepY = +1;
        tMaxY.RawValue = long.MaxValue;
        tDeltaY.RawValue = long.MaxValue;
      } else if (p1.Y.RawValue > p0.Y.RawValue) {
        stepY = +1;
        cellCount += y1 - y0;
        tDeltaY.RawValue = 0x1_0000_0000L / (p1.Y.RawValue - p0.Y.RawValue);
        tMaxY.RawValue = ((((long)(y0 + 1)) << 16) - pd0.Y.RawValue) * tDeltaY.RawValue + 0x8000 >> 16;
      } else {
        safetyY = -safetyY;
        stepY = -1;
        cellCount += y0 - y1;
        tDeltaY.RawValue = 0x1_0000_0000L / (p0.Y.RawValue - p1.Y.RawValue);
        tMaxY.RawValue = ((pd0.Y.RawValue - ((long)y0 << 16)) * tDeltaY.RawValue + 0x8000) >> 16;
      }

      int stepZ;
      FP tMaxZ, tDeltaZ;
      if (p1.Z.RawValue == p0.Z.RawValue) {
        stepZ = +1;
        tMaxZ.RawValue = long.MaxValue;
        tDeltaZ.RawValue = long.MaxValue;
      } else if (p1.Z.RawValue > p0.Z.RawValue) {
        stepZ = +1;
        cellCount += z1 - z0;
        tDeltaZ.RawValue = 0x1_0000_0000L / (p1.Z.RawValue - p0.Z.RawValue);
        tMaxZ.RawValue = ((((long)(z0 + 1)) << 16) - pd0.Z.RawValue) * tDeltaZ.RawValue + 0x8000 >> 16;
      } else {
        safetyZ = -safetyZ;
        stepZ = -1;
        cellCount += z0 - z1;
        tDeltaZ.RawValue = 0x1_0000_0000L / (p0.Z.RawValue - p1.Z.RawValue);
        tMaxZ.RawValue = ((pd0.Z.RawValue - ((long)z0 << 16)) * tDeltaZ.RawValue + 0x8000) >> 16;
      }
      
      // Initial loop bounds cover x0 − safety to x0 + safety inclusive, with the exclusive end one
      // step beyond. Stepping +1 with safety 2 at x0 = 5 visits 3 to 7; stepping −1 visits 7 down
      // to 3.
      var xStop = x0 - safetyX;
      var yStop = y0 - safetyY;
      var zStop = z0 - safetyZ;
      int xStart = x0 + safetyX + stepX;
      int yStart = y0 + safetyY + stepY;
      int zStart = z0 + safetyZ + stepZ;
      var cellExtent = info.SceneMesh.CellExtent;
      while (cellCount > 0) {
        for (int x = xStop; x != xStart; x += stepX) {
          for (int y = yStop; y != yStart; y += stepY) {
            for (int z = zStop; z != zStart; z += stepZ) {
              if (info.SceneMesh.TryGetTriangles(x, y, z, out var bucketTris, out var bucketTrisCount)) {
                var nodeCenter = info.SceneMesh.GetNodeCenter(x, y, z);
                var cellToPoint = nodeCenter - p0; // we need a closest point on ray to our point
                // project our point to ray cast
                FP dot;
                dot.RawValue = (cellToPoint.X.RawValue * directionNormalized.X.RawValue + 0x8000L >> 16) +
                               (cellToPoint.Y.RawValue * directionNormalized.Y.RawValue + 0x8000L >> 16) +
                               (cellToPoint.Z.RawValue * directionNormalized.Z.RawValue + 0x8000L >> 16);
                
                // find point on ray cast that is closest to our point
                cellToPoint.X.RawValue -= (dot.RawValue * directionNormalized.X.RawValue + 0x8000L >> 16);
                cellToPoint.Y.RawValue -= (dot.RawValue * directionNormalized.Y.RawValue + 0x8000L >> 16);
                cellToPoint.Z.RawValue -= (dot.RawValue * directionNormalized.Z.RawValue + 0x8000L >> 16);

                // Squared distance from the cell center to the cast line; cells farther than the
                // cull radius are skipped without reading their triangles.
                dot.RawValue = (cellToPoint.X.RawValue * cellToPoint.X.RawValue + 0x8000L >> 16) +
                               (cellToPoint.Y.RawValue * cellToPoint.Y.RawValue + 0x8000L >> 16) +
                               (cellToPoint.Z.RawValue * cellToPoint.Z.RawValue + 0x8000L >> 16);
                if (dot.RawValue > broadRadius.RawValue) {
                  continue;
                }

                for (var i = 0; i < bucketTrisCount; i++) {
                  var triIndex = bucketTris[i];
                  if (mailboxes[triIndex] != seq) {
                    mailboxes[triIndex] = seq;

                    var tri = info.SceneMesh.GetTriangle(triIndex);
                    if (!info.staticCollidersState->IsStaticColliderEnabled(tri->StaticDataIndex)) {
                      continue;
                    }
                    var meshEntry = scene->_entries + tri->StaticDataIndex;
                    var collider3D = meshEntry->Collider3D;
                    if ((info.Query->LayerMask & (1 << collider3D->Layer)) == 0) {
                      continue;
                    }

                    if (collider3D->IsTrigger && (info.Query->Options & QueryOptions.HitTriggers) == 0) {
                      continue;
                    }

                    info.MeshEntry = meshEntry;
                    info.Tri = tri;
                    info.TriIndex = triIndex;
                    
                    triDelegate(ref info);
                  }
                }
              }
            }
          }
        }

        if (info.Query->FirstHitOnly && hitCount < info.HitCollection->Count) {
          var didHitNow = false;
          for (int i = hitCount; i < info.HitCollection->Count; i++) {
            var hit = info.HitCollection->HitsBuffer + i;
            info.SceneMesh.ToCell(hit->Point, out int x, out int y, out int z);
            // Same early stop as the linecast walk, but a hit may be up to safety cells ahead on
            // each axis, since the block reaches that far around the path.
            if ((x - x0) * stepX <= safety && (y - y0) * stepY <= safety &&
                (z - z0) * stepZ <= safety) {
              didHitNow = true;
              break;
            }
          }

          if (didHitNow) {
            break;
          }
        }

        // After a step, the axis that moved scans only its new leading layer: stepping +1 to x0 =
        // 6 with safety 2 sets both bounds around x = 8, so only that slice is visited. The other
        // two axes span the full block again.
        if (tMaxX.RawValue < tMaxY.RawValue) {
          if (tMaxX.RawValue < tMaxZ.RawValue) {
            x0 += stepX;
            xStop = x0 + safetyX;
            xStart = x0 + safetyX + stepX;
            yStop = y0 - safetyY;
            yStart = y0 + safetyY + stepY;
            zStop = z0 - safetyZ;
            zStart = z0 + safetyZ + stepZ;
            tMaxX.RawValue += tDeltaX.RawValue;
          } else {
            z0 += stepZ;
            zStop = z0 + safetyZ;
            zStart = z0 + safetyZ + stepZ;
            xStop = x0 - safetyX;
            xStart = x0 + safetyX + stepX;
            yStop = y0 - safetyY;
            yStart = y0 + safetyY + stepY;
            tMaxZ.RawValue += tDeltaZ.RawValue;
          }
        } else {
          if (tMaxY.RawValue < tMaxZ.RawValue) {
            y0 += stepY;
            yStop = y0 + safetyY;
            yStart = y0 + safetyY + stepY;
            xStop = x0 - safetyX;
            xStart = x0 + safetyX + stepX;
            zStop = z0 - safetyZ;
            zStart = z0 + safetyZ + stepZ;
            tMaxY.RawValue += tDeltaY.RawValue;
          } else {
            z0 += stepZ;
            zStop = z0 + safetyZ;
            zStart = z0 + safetyZ + stepZ;
            xStop = x0 - safetyX;
            xStart = x0 + safetyX + stepX;
            yStop = y0 - safetyY;
            yStart = y0 + safetyY + stepY;
            tMaxZ.RawValue += tDeltaZ.RawValue;
          }
        }

        cellCount--;
      }
    }

    /// <summary>
    /// Resolves an overlap once per leaf of a compound shape, writing each leaf into
    /// qEntry-&gt;Shape before initialising and resolving it; nested compounds recurse whether or
    /// not they contain shapes.
    /// </summary>
    private static void OverlapCompoundShape(FrameThreadSafe f, Scene3D* scene, Query3D* query, Entry3D* qEntry,
      HitCollection3D* hits,
      Shape3D* rootShape) {
      if (rootShape->Compound.GetShapes((FrameBase)f, out var shapes, out var shapeCount)) {
        for (int i = 0; i < shapeCount; i++) {
          var qShape = shapes + i;
          if (qShape->_type == Shape3DType.Compound) {
            OverlapCompoundShape(f, scene, query, qEntry, hits, qShape);
          } else {
            qEntry->Shape = qShape;
            InitShapeOverlapEntry(scene, query, qShape, qEntry);
            ResolveQuery(f, scene, hits, query, qEntry);
          }
        }
      }
    }

    /// <summary>
    /// Overlap counterpart of AddBroadphaseCompoundShapeCast, with the same root reuse, cloning,
    /// fresh entry per leaf, and insert-after-root chaining through NextInCompound.
    /// </summary>
    private void AddBroadphaseCompoundShapeOverlap(FrameBase f, int rootQueryIdx, Shape3D* cmpShape) {
      var contextUnsafe = f.Context;
      var allocator = contextUnsafe.Allocator;

      if (cmpShape->Compound.GetShapes(f, out var shapes, out var shapeCount)) {
        for (int i = 0; i < shapeCount; i++) {
          var shape = shapes + i;
          if (shape->_type == Shape3DType.Compound) {
            AddBroadphaseCompoundShapeOverlap(f, rootQueryIdx, shape);
          } else {
            Query3D* q;
            int index;
            var root = _queries + rootQueryIdx;
            if (root->EntryIndex == -1) {
              // root query already initialized
              q = root;
              index = 0;
            } else {
              q = GetNextQuery(allocator, out index);
              root = _queries + rootQueryIdx;
              *q = *root;
              q->IsPartOfCompound = true;
            }

            GetNextEntry(allocator, out q->EntryIndex);
            q->Parameters.Shape = *shape;
            q->NextInCompound = root->NextInCompound;
            root->NextInCompound = index;
          }
        }
      }
    }

    /// <summary>
    /// Visits every grid cell within the query entry's AABB and hands each triangle that passes the
    /// filters and a bounding-sphere test to triDelegate. The thread's overlap sequence is
    /// incremented through a ref, and the mailboxes keep each triangle from being handed over
    /// twice.
    /// </summary>
    private static void TraverseSceneMeshShapeOverlap(ref QueryContextInfo3D info, TriTraversalDelegate triDelegate) {
      ref var seq = ref info.CurrentTls->OverlapSequence;
      seq += 1;
      
      var center = info.QueryEntry->Narrow.Position;
      var shapeRadiusRaw = info.Query->Parameters.ShapeOverlap.Shape.BroadRadius;

      var bounds = info.SceneMesh.GetBounds(info.QueryEntry->AABB);

      var scene = info.Frame.Context.Physics3D._scene3D;
      var allocator = info.Frame.Context.Allocator;

      var mailboxes = info.CurrentTls->GetTrianglesMailboxes(allocator, info.SceneMesh.TriangleCount, out _);

      FPVector3 diff = default;
      for (var z = bounds.MinZ; z <= bounds.MaxZ; ++z) {
        for (var y = bounds.MinY; y <= bounds.MaxY; ++y) {
          for (var x = bounds.MinX; x <= bounds.MaxX; ++x) {
            if (info.SceneMesh.TryGetTriangles(x, y, z, out var bucketTris, out var bucketTrisCount)) {
              for (var i = 0; i < bucketTrisCount; i++) {
                var triIndex = bucketTris[i];
                if (mailboxes[triIndex] != seq) {
                  mailboxes[triIndex] = seq;

                  var tri = info.SceneMesh.GetTriangle(triIndex);
                  
                  if (!info.staticCollidersState->IsStaticColliderEnabled(tri->StaticDataIndex)) {
                    continue;
                  }
                  var meshEntry = scene->_entries + tri->StaticDataIndex;
                  var collider3D = meshEntry->Collider3D;
                  if ((info.Query->LayerMask & (1 << collider3D->Layer)) == 0) {
                    continue;
                  }

                  if (collider3D->IsTrigger && (info.Query->Options & QueryOptions.HitTriggers) == 0) {
                    continue;
                  }

                  // The triangle's raw center integers are combined with raw fixed-point positions
                  // as if they were raw FP values.
                  diff.X.RawValue = tri->RawCenter.RawIntX - center.X.RawValue;
                  diff.Y.RawValue = tri->RawCenter.RawIntY - center.Y.RawValue;
                  diff.Z.RawValue = tri->RawCenter.RawIntZ - center.Z.RawValue;
                  var sqrPoint = diff.SqrMagnitude;
                  // Bounding-sphere test: the triangle is kept only if the squared sum of both
                  // broad radii is at least the squared center distance. Radii 1 and 2 give 9, so
                  // a squared distance of 10 skips the triangle.
                  var radiusAdded = tri->RawBroadRadius + shapeRadiusRaw.RawValue;
                  var sqrRadiusAdded = radiusAdded * radiusAdded + 0x8000L >> 16;
                  if (sqrRadiusAdded < sqrPoint.RawValue) {
                    continue;
                  }

                  info.MeshEntry = meshEntry;
                  info.Tri = tri;
                  info.TriIndex = triIndex;
                  triDelegate(ref info);
                }
              }
            }
          }
        }
      }
    }
    #endregion
    #region Tasks
    
    /// <summary>
    /// Builds this step's entries and then resizes everything whose size depends on them:
    /// thread-local lists, bucket buffers, the solver entry list, and the per-query bucket heads.
    /// The order matters because the resizing reads the final entry and query counts.
    /// </summary>
    private static void Task_CreateEntries(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      try {
        var scene = (Scene3D*)arg;

        var contextUnsafe = frame.Context;
        var allocator = contextUnsafe.Allocator;

        // The minimal component set is built once and then kept across steps, since ResetScene
        // does not clear it.
        if (scene->_minComponentSet.IsEmpty) {
          var minComponentSet = default(ComponentSet64);
          minComponentSet.Add(ComponentTypeId<Transform3D>.Id);
          minComponentSet.Add(ComponentTypeId<PhysicsCollider3D>.Id);
          scene->_minComponentSet = minComponentSet;
        }
        
        CreateEntries(frame, scene);

        ResetBucketsAndTls(allocator, scene);

        scene->_solverEntries.Reset();
        scene->_solverEntries.EnsureCapacity(allocator, scene->DynamicEntriesCount);

        EnsurePerBucketBuffersCapacity(allocator, scene);
      }
      catch (Exception e) {
        // Every task writes the exception to the console and rethrows it, so the failure still
        // reaches the task system.
        Console.WriteLine(e);
        throw;
      }
    }

    /// <summary>
    /// Appends one entry per leaf of a compound shape, copying the root's entity, components,
    /// material, body and callback state, and pointing back through CompoundRootIndex.
    /// StaticColliderIndex is −1 for these parts.
    /// </summary>
    private static void CreateCompoundEntries(FrameThreadSafe frame, Scene3D* scene, int rootEntryIdx, Shape3D* compoundShape) {
      var contextUnsafe = frame.Context;
      var allocator = contextUnsafe.Allocator;
      compoundShape->Compound.GetShapes((FrameBase)frame, out var shapes, out var shapeCount);
      for (int i = 0; i < shapeCount; i++) {
        var shape = shapes + i;
        if (shape->_type == Shape3DType.Compound) {
          if (shape->Compound._count > 0) {
            CreateCompoundEntries(frame, scene, rootEntryIdx, shape);
          }
        } else {
          var e = scene->GetNextEntry(allocator, out _);
          // The root is fetched again after GetNextEntry because that call can reassign _entries
          // while growing.
          var root = scene->GetEntry(rootEntryIdx);
          e->Ref = root->Ref;
          e->Transform3D = root->Transform3D;
          e->Collider3D = root->Collider3D;
          e->StaticColliderIndex = -1;
          e->Material = root->Material;
          e->Body3D = root->Body3D;
          e->HasDynamicBody = root->HasDynamicBody;
          e->Callbacks = root->Callbacks;
          e->HasDynamicTriggerCallbacks = root->HasDynamicTriggerCallbacks;
          e->HasStaticTriggerCallbacks = root->HasStaticTriggerCallbacks;
          e->Shape = shape;
          e->CompoundRootIndex = rootEntryIdx;
        }
      }
    }

    /// <summary>
    /// Rebuilds the map from entity to dynamic entry index. It clears the existing map when its
    /// capacity is enough and reallocates it otherwise. Compound parts are left out, so each entity
    /// maps to its root, and lookups for parts add their offset to that root.
    /// </summary>
    private static void Task_CreateEntriesMapping(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      try {
        var scene = (Scene3D*)arg;

        var allocator = frame.Context.Allocator;

        var dynamicEntryCount = scene->DynamicEntriesCount;

        if (scene->_dynamicEntityRefToEntryIndex == null) {
          scene->_dynamicEntityRefToEntryIndex = UnsafeHashMap.Allocate<EntityRef, int>(allocator, dynamicEntryCount, true);
        } else if (scene->_dynamicEntityRefToEntryIndex->Capacity >= dynamicEntryCount) {
          UnsafeHashMap.Clear(scene->_dynamicEntityRefToEntryIndex);
        } else {
          UnsafeHashMap.Free(allocator, scene->_dynamicEntityRefToEntryIndex);
          scene->_dynamicEntityRefToEntryIndex = UnsafeHashMap.Allocate<EntityRef, int>(allocator, dynamicEntryCount, true);
        }

        var dynamicEntry = scene->DynamicEntries;

        for (int i = 0; i < dynamicEntryCount; i++, dynamicEntry++) {
          if (dynamicEntry->HasCompoundRoot) {
            continue;
          }
          
          UnsafeHashMap.AddUnchecked(
            allocator,
            scene->_dynamicEntityRefToEntryIndex, 
            dynamicEntry->Ref, 
            dynamicEntry->Index);
        }
      }
      catch (Exception e) {
        Console.WriteLine(e);
        throw;
      }
    }

    /// <summary>
    /// Pushes a query item onto the front of the linked list whose head is *queryBucketManifold.
    /// From an empty head 0, adding item 5 then item 7 yields 7 → 5 → 0. A triIndex of −1 marks a
    /// whole-entry hit rather than a triangle.
    /// </summary>
    private static void AddQueryItem(
          Photon.Deterministic.Native.Allocator allocator, 
          Bucket3D* bucket, 
          int* queryBucketManifold,
          int entryIndex,
          int triIndex = -1) {
      var queryItem = bucket->GetNextQueryManifold(allocator, out var queryItemIdx);
      queryItem->Entry = entryIndex;
      queryItem->NextInBucket = *queryBucketManifold;
      queryItem->TriIndex = triIndex;
      *queryBucketManifold = queryItemIdx;
    }

    /// <summary>
    /// Tests one query against the entries active in a bucket and pushes a query item for each
    /// overlap. Entries are skipped when the query's layer mask lacks their layer, and when the
    /// pair would also be reported from another bucket. Overlap is then tested on the non-sorted
    /// horizontal axis and on Y.
    /// </summary>
    private void QueryCheckEntryList(Photon.Deterministic.Native.Allocator allocator, ActiveEntryList* list, Bucket3D* buckets, int bucket,
      int epIdx, int* queryBucketManifold) {
      var qr = _queries + epIdx;
      var e = _entries + qr->EntryIndex;

      var sortOnX = _mapPhysicsData.SortOnX;
      var min = (bool)sortOnX ? e->AABB.MinZ : e->AABB.MinX;
      var max = (bool)sortOnX ? e->AABB.MaxZ : e->AABB.MaxX;

      var entryOnStartBucket = e->BucketStart == bucket;

      var count = list->Count;
      var entries = list->Entries;
      for (var i = 0; i < count; ++i) {
        var epc = entries[i];
        var ep = _entries + epc.Index;

        if ((qr->LayerMask & (1 << ep->Collider3D->Layer)) == 0) {
          continue;
        }

        // When the query does not start in this bucket, a pair is kept only here: if the query's
        // bucket increment is 1, the entry must start in this bucket; otherwise it must end here.
        if (!entryOnStartBucket) {
          if (e->BucketIncrement == 1) {
            if (ep->BucketStart != bucket) {
              continue;
            }
          }
          else {
            if (ep->BucketEnd != bucket) {
              continue;
            }
          }
        }

        if (min <= epc.Max && max >= epc.Min && e->AABB.MinY <= ep->AABB.MaxY && ep->AABB.MinY <= e->AABB.MaxY) {
          AddQueryItem(allocator, buckets + bucket, queryBucketManifold, epc.Index);
        }
      }
    }

    /// <summary>
    /// Gathers mesh triangles near a query as query items, but only in the query's start bucket so
    /// each triangle is added once. First-hit-only queries return without adding any items.
    /// </summary>
    private void QueryCheckTriangles(ref QueryContextInfo3D info) {
      if (info.QueryEntry->BucketStart != info.BroadphaseBucketIndex || info.Query->FirstHitOnly == true) {
        return;
      }

      switch (info.Query->Type) {
        case QueryType.ShapeOverlap: {
          TraverseSceneMeshShapeOverlap(ref info, (ref QueryContextInfo3D triInfo) => {
            AddQueryItem(
              triInfo.Frame.Context.Allocator,
              triInfo.BroadphaseBucket,
              triInfo.BroadphaseQueryBucketManifold, 
              triInfo.MeshEntry->Index, 
              triInfo.TriIndex);
          });
          break;
        }
        case QueryType.ShapeCast: {
          TraverseSceneMeshShapeCast(ref info, (ref QueryContextInfo3D triInfo) => {
            AddQueryItem(
              triInfo.Frame.Context.Allocator,
              triInfo.BroadphaseBucket,
              triInfo.BroadphaseQueryBucketManifold,
              triInfo.MeshEntry->Index,
              triInfo.TriIndex);
          });
          break;
        }
        case QueryType.Linecast: {
          TraverseSceneMeshLinecast(ref info, (ref QueryContextInfo3D triInfo) => {
              AddQueryItem(
                triInfo.Frame.Context.Allocator,
                triInfo.BroadphaseBucket,
                triInfo.BroadphaseQueryBucketManifold,
                triInfo.MeshEntry->Index,
                triInfo.TriIndex);
            }
          );
          break;
        }
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Reverse of QueryCheckEntryList: tests one entry against the queries active in a bucket and
    /// pushes the entry onto the matching query's list. The duplicate check uses the query entry's
    /// own bucket start, end and increment fields.
    /// </summary>
    private void EntryCheckQueryList(Photon.Deterministic.Native.Allocator allocator, ActiveEntryList* list, Bucket3D* buckets, int bucket,
      int epIdx, int* bucketQueryManifolds) {
      var ep = _entries + epIdx;
      var sortOnX = _mapPhysicsData.SortOnX;
      var min = (bool)sortOnX ? ep->AABB.MinZ : ep->AABB.MinX;
      var max = (bool)sortOnX ? ep->AABB.MaxZ : ep->AABB.MaxX;
      var entryOnStartBucket = ep->BucketStart == bucket;

      var count = list->Count;
      var entries = list->Entries;
      for (var i = 0; i < count; ++i) {
        var epc = entries[i];
        var qr = _queries + epc.Index;
        var e = _entries + qr->EntryIndex;

        if ((qr->LayerMask & (1 << ep->Collider3D->Layer)) == 0) {
          continue;
        }

        if (!entryOnStartBucket) {
          if (e->BucketIncrement == 1) {
            if (e->BucketStart != bucket) {
              continue;
            }
          }
          else {
            if (e->BucketEnd != bucket) {
              continue;
            }
          }
        }

        if (min <= epc.Max && max >= epc.Min && ep->AABB.MinY <= e->AABB.MaxY && e->AABB.MinY <= ep->AABB.MaxY) {
          AddQueryItem(allocator, buckets + bucket, bucketQueryManifolds + epc.Index, epIdx);
        }
      }
    }

    /// <summary>
    /// Every worker walks all buckets, each beginning at its own start offset, and claims manifolds
    /// through the bucket's counters, so each manifold is checked once. Trigger manifolds are
    /// handled first, then entry pairs, then triangle pairs. Pairs that fail the check are marked
    /// Ignore for later stages.
    /// </summary>
    private static void Task_NarrowPhase(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      try {
        var scene = (Scene3D*)arg;

        var buckets = scene->_buckets.GetBuffer();
        var bucketsCount = scene->_mapPhysicsData.BucketCount;

        var sceneMesh = frame.Context.Physics3D._sceneMesh;

        for (int j = 0; j < bucketsCount; j++) {
          var bucketIdx = (start + j) % bucketsCount;
          var bucket = buckets + bucketIdx;

          var triggers = bucket->TriggerManifoldsBuffer.GetBuffer(out var triggerCount);
          var triggerTris = bucket->TriangleTriggerManifoldsBuffer.GetBuffer(out _);

          var triggerIdx = bucket->GetNextTriggerManifoldToProcess();
          while (triggerIdx < triggerCount) {
            var m = triggers + triggerIdx;
            if (m->Ignore) {
              triggerIdx = bucket->GetNextTriggerManifoldToProcess();
              continue;
            }

            var entryB = m->GetEntryB(scene);
            var shape = entryB->Shape;
            // A mesh trigger stays ignored unless one triangle in its chain passes the check; the
            // first passing triangle supplies the time of impact and ends the search.
            if (shape->_type == Shape3DType.Mesh) {
              m->Ignore = true;
              var queue = m;
              while (queue->NextInMesh != 0) {
                queue = triggerTris + queue->NextInMesh;
                CollisionManifold3D m2 = default;
                m2.SetEntries(scene, queue->EntryIndexA, queue->EntryIndexB, queue->TriIndex, true);
                var info2 = new CollisionManifoldInfo3D {
                  Manifold = &m2,
                  EntryA = m2.GetEntryA(scene),
                  EntryB = m2.GetEntryB(scene),
                  Tri = sceneMesh.GetTriangle(m2.TriIndex)
                };
                if (NarrowChecks.Check(frame, scene, &info2, false)) {
                  m->TimeOfImpact = m2.TimeOfImpact;
                  m->Ignore = false;
                  break;
                }
              }
            } else {
              // Non-mesh triggers are checked on a temporary manifold so the trigger record only
              // receives the time of impact or the Ignore flag.
              CollisionManifold3D manifold3D = default;
              manifold3D.SetEntries(scene, m->EntryIndexA, m->EntryIndexB, 0, true);
              var info = new CollisionManifoldInfo3D {
                Manifold = &manifold3D,
                EntryA = manifold3D.GetEntryA(scene),
                EntryB = manifold3D.GetEntryB(scene),
                Tri = null
              };
              if (NarrowChecks.Check(frame, scene, &info, false)) {
                m->TimeOfImpact = manifold3D.TimeOfImpact;
              } else {
                m->Ignore = true;
              }
            }

            triggerIdx = bucket->GetNextTriggerManifoldToProcess();
          }

          for (var manifoldIdx = bucket->GetNextCollisionManifoldToProcess(); manifoldIdx < bucket->CollisionManifoldsBuffer.Count; manifoldIdx = bucket->GetNextCollisionManifoldToProcess()) {
            var m = bucket->CollisionManifolds + manifoldIdx;
            var info = new CollisionManifoldInfo3D() {
              Manifold = m,
              EntryA = m->GetEntryA(scene),
              EntryB = m->GetEntryB(scene),
              Tri = null
            };
            if (!NarrowChecks.Check(frame, scene, &info, true)) {
              m->Ignore = true;
            }
          }

          for (var manifoldIdx = bucket->GetNextTriangleManifoldToProcess(); manifoldIdx < bucket->TriangleCollisionManifoldsBuffer.Count; manifoldIdx = bucket->GetNextTriangleManifoldToProcess()) {
            var m = bucket->TriangleCollisionManifolds + manifoldIdx;
            var info = new CollisionManifoldInfo3D() {
              Manifold = m,
              EntryA = m->GetEntryA(scene),
              EntryB = m->GetEntryB(scene),
              Tri = sceneMesh.GetTriangle(m->TriIndex)
            };
            if (!NarrowChecks.Check(frame, scene, &info, true)) {
              m->Ignore = true;
            }
          }
        }
      }
      catch (Exception e) {
        Console.WriteLine(e);
        throw;
      }
    }

    /// <summary>
    /// Removes ignored triangles from each mesh manifold's chain and stores the smallest triangle
    /// time of impact on the manifold. It relies on the triangle checks in Task_NarrowPhase having
    /// finished. Chain m → 3 → 5 → 8 with 5 ignored becomes m → 3 → 8, with the time of impact
    /// taken from 3 and 8.
    /// </summary>
    private static void Task_NarrowPhaseMeshes(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      try {
        var scene = (Scene3D*)arg;

        var buckets = scene->_buckets.GetBuffer();
        var bucketsCount = scene->_mapPhysicsData.BucketCount;

        for (int j = 0; j < bucketsCount; j++) {
          var bucketIdx = (start + j) % bucketsCount;
          var bucket = buckets + bucketIdx;

          for (var manifoldIdx = bucket->GetNextMeshManifoldToProcess(); manifoldIdx < bucket->MeshCollisionManifoldsBuffer.Count; manifoldIdx = bucket->GetNextMeshManifoldToProcess()) {
            var m = bucket->MeshCollisionManifolds + manifoldIdx;
            if (m->Ignore) {
              continue;
            }

            var queue = m;
            var triIdx = m->NextInMesh;
            // Starts at the largest usable value, so any kept triangle lowers it.
            m->TimeOfImpact = FP.UseableMax;
            while (triIdx != 0) {
              var trian = bucket->TriangleCollisionManifolds + triIdx;
              if (trian->Ignore) {
                queue->NextInMesh = 0;
                triIdx = trian->NextInMesh;
              } else {
                if (trian->TimeOfImpact.RawValue < m->TimeOfImpact.RawValue) {
                  m->TimeOfImpact = trian->TimeOfImpact;
                }
                queue->NextInMesh = triIdx;
                queue = trian;
                triIdx = trian->NextInMesh;
              }
            }

            // A manifold whose chain is empty after compaction had only ignored triangles and is
            // marked Ignore itself.
            if (m->NextInMesh == 0) {
              // all triangles were ignored
              m->Ignore = true;
            }
          }
        }
      }
      catch (Exception e) {
        Console.WriteLine(e);
        throw;
      }
    }

    /// <summary>
    /// Collects every non-ignored manifold that uses CCD across all buckets (entry pairs, mesh
    /// manifolds and triggers), then sorts them with QuickSortManifoldsByTimeOfImpact. Slot 0 of
    /// each buffer is skipped.
    /// </summary>
    private static void Task_SortCcdManifolds(FrameThreadSafe frame, int start, int count, void* arg) {

      try {
        var scene = (Scene3D*)arg;
        // Works on a local copy of the buffer struct and writes it back at the end, so the new
        // count and any growth are stored on the scene.
        var ccdConstraints = scene->_ccdManifolds;

        var allocator = frame.Context.Allocator;

        var totalManifoldsCount = 0;
        var buckets = scene->_buckets.GetBuffer();
        var bucket = buckets;
        var bucketCount = scene->_mapPhysicsData.BucketCount;
        for (var i = 0; i < bucketCount; i++, bucket++) {
          // The capacity request counts every slot including slot 0, so the filled list always
          // fits without per-item checks.
          totalManifoldsCount += bucket->CollisionManifoldsBuffer.Count +
                                 bucket->MeshCollisionManifoldsBuffer.Count +
                                 bucket->TriggerManifoldsBuffer.Count;
        }

        ccdConstraints.Reset();
        ccdConstraints.EnsureCapacity(allocator, totalManifoldsCount);
        var ccdConstraintsBuffer = ccdConstraints.GetBuffer();
        var ccdConstraintsCount = ccdConstraints.Count; // it's 0

        bucket = buckets;
        for (var i = 0; i < bucketCount; i++) {

          // get regular manifolds
          var manifoldBuffer = bucket->CollisionManifolds;
          var manifoldCount = bucket->CollisionManifoldsBuffer.Count;
          for (var j = 1; j < manifoldCount; j++) {
            var manifold = manifoldBuffer + j;
            if (manifold->Ignore || manifold->UsesCcd == false) {
              continue;
            }

            ccdConstraintsBuffer[ccdConstraintsCount++] = (ManifoldData3D*)manifold;
          }

          // get mesh manifolds
          manifoldBuffer = bucket->MeshCollisionManifolds;
          manifoldCount = bucket->MeshCollisionManifoldsBuffer.Count;
          for (var j = 1; j < manifoldCount; j++) {
            var manifold = manifoldBuffer + j;
            if (manifold->Ignore || manifold->UsesCcd == false) {
              continue;
            }

            ccdConstraintsBuffer[ccdConstraintsCount++] = (ManifoldData3D*)manifold;
          }

          // get trigger manifolds
          {
            var triggerBuffer =
              bucket->TriggerManifoldsBuffer.GetBuffer(out var triggerManifoldCount);
            for (var j = 1; j < triggerManifoldCount; j++) {
              var trigger = triggerBuffer + j;
              if (trigger->Ignore || trigger->UsesCcd == false) {
                continue;
              }
              ccdConstraintsBuffer[ccdConstraintsCount++] = trigger;
            }
          }

          bucket++;
        }

        // With nothing collected, the range is 0 to −1.
        QuickSortManifoldsByTimeOfImpact(ccdConstraintsBuffer, 0, ccdConstraintsCount - 1);

        ccdConstraints.Count = ccdConstraintsCount;
        scene->_ccdManifolds = ccdConstraints;
      }
      catch (Exception e) {
        Console.WriteLine(e);
        throw;
      }
    }

    /// <summary>
    /// Dispatches user collision and trigger callbacks for every non-ignored, non-CCD manifold,
    /// bucket by bucket. After any callback has run, each later manifold is re-checked first,
    /// because user code may have removed entities or disabled colliders. Then each dynamic root's
    /// contact list is swept: entries confirmed this step are kept, and the rest produce exit
    /// callbacks and are removed.
    /// </summary>
    private static void Task_Callbacks(FrameThreadSafe frame, int start, int count, void* arg) {
      try {
        var scene = (Scene3D*)arg;

        var buckets = scene->_buckets.GetBuffer();

        var callbacks = frame.Context.Physics3D._callbacks;

        var fr0 = (FrameBase)frame;
        var callbackComponentIdx = ComponentTypeId<PhysicsCallbacks3D>.Id;
        ComponentSet64 minComponentSet = scene->_minComponentSet;

        var sceneMesh = frame.Context.Physics3D._sceneMesh;
        var map = frame.FindAsset<Map>(scene->CurrentMap.Id);
        
        var bucketCount = scene->_mapPhysicsData.BucketCount;
        for (var i = 0; i < bucketCount; i++) {
          var bucket = buckets + i;

          for (var manifoldIdx = 1; manifoldIdx < bucket->CollisionManifoldsBuffer.Count; manifoldIdx++) {
            var manifold = bucket->CollisionManifolds + manifoldIdx;
            if (manifold->Ignore || manifold->UsesCcd) {
              continue;
            }

            var entryA = manifold->GetEntryA(scene);
            var entryB = manifold->GetEntryB(scene);

            if (scene->_callbacksWereCalled && CheckIgnoreCollisionManifold(frame, fr0, minComponentSet, callbackComponentIdx, (ManifoldData3D*)manifold, entryA, entryB)) {
              continue;
            }

            if (manifold->IsDynamic) {
              HandleDynamicCollision(fr0, callbacks, manifold, entryA, entryB, ref scene->_callbacksWereCalled);

            } else {
              HandleStaticCollision(fr0, callbacks, map, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
            }
          }

          for (var manifoldIdx = 1; manifoldIdx < bucket->MeshCollisionManifoldsBuffer.Count; manifoldIdx++) {
            var manifold = bucket->MeshCollisionManifolds + manifoldIdx;
            if (manifold->Ignore || manifold->UsesCcd) {
              continue;
            }

            var entryA = manifold->GetEntryA(scene);
            var entryB = manifold->GetEntryB(scene);

            if (scene->_callbacksWereCalled && CheckIgnoreMeshCollisionManifold(frame, fr0, minComponentSet, callbackComponentIdx, (ManifoldData3D*)manifold, entryA)) {
              continue;
            }

            HandleMeshCollision(fr0, callbacks, map, sceneMesh, manifold, 
              entryA, entryB, 
              bucket->TriangleCollisionManifolds, ref scene->_callbacksWereCalled);
          }


          var triggers = bucket->TriggerManifoldsBuffer.GetBuffer(out var managerCount);

          for (var manifoldIdx = 1; manifoldIdx < managerCount; manifoldIdx++) {
            var manifold = triggers + manifoldIdx;
            if (manifold->Ignore || manifold->UsesCcd) {
              continue;
            }

            var entryA = manifold->GetEntryA(scene);
            var entryB = manifold->GetEntryB(scene);

            if (scene->_callbacksWereCalled && CheckIgnoreTriggerManifold(frame, fr0, minComponentSet, callbackComponentIdx, manifold, entryA, entryB)) {
              continue;
            }

            if (manifold->IsDynamic) {
              HandleDynamicTrigger(fr0, callbacks, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
            } else {
              HandleStaticTrigger(fr0, callbacks, map, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
            }
          }
        }

        var dynamicEntryCount = scene->DynamicEntriesCount;
        var entry = scene->DynamicEntries;

        for (int i = 0; i < dynamicEntryCount; i++, entry++) {
          var callback = entry->Callbacks;
          var kBody = entry->Body3D;

          // Compound parts are skipped because contact lists are handled on the root entry.
          if (callback == null || callback->ListCount == 0 || entry->HasCompoundRoot) {
            continue;
          }

          var isSleeping = kBody != null && kBody->IsSleeping;

          // The list buffer pointer is stored as a frame-relative value and resolved to an address
          // here.
          var buffer = (CollisionCallbackInfo*) frame.Void(callback->ListBufferPtr);
          var j = 0;
          while (j < callback->ListCount) {
            if (scene->_callbacksWereCalled) {
              // Something bad happened in the callback, we cannot trust this memory
              if (!fr0.IsSupersetOf(entry->Ref, scene->_minComponentSet) || !entry->Collider3D->Enabled) {
                callback->ListCount = 0;
                entry->Ignore = true;
                break;
              }
            }
            // Exit handling is needed only if the callback flags ask for at least one kind of
            // exit.
            var doCheckExits = ((callback->Flags & (CallbackFlags.OnDynamicCollisionExit | 
                                                    CallbackFlags.OnStaticCollisionExit | 
                                                    CallbackFlags.OnDynamicTriggerExit | 
                                                    CallbackFlags.OnStaticTriggerExit)) != 0);

            var lastCollisionInfo = buffer + j;
            // Entries marked active during this step's manifold pass are kept; the flag is cleared
            // so the next step has to confirm the contact again.
            if (lastCollisionInfo->IsActive) {
              lastCollisionInfo->IsActive = false;
              j++;
              continue;
            }

            // While this body sleeps, contacts with non-trigger colliders are kept without an
            // exit, since no new manifold would confirm them.
            if (isSleeping && frame.TryGetPointer<PhysicsCollider3D>(lastCollisionInfo->Entity, out var otherCollider) && !otherCollider->IsTrigger) {
              j++;
              continue;
            }
            
            if (doCheckExits) {
              if (lastCollisionInfo->IsStatic) {
                // Static exits apply only when the recorded map is the current one, and never when
                // both this collider and the static one are triggers. Exactly one trigger means a
                // trigger exit; neither means a collision exit.
                if (((callback->Flags & (CallbackFlags.OnStaticCollisionExit | CallbackFlags.OnStaticTriggerExit)) != 0) && scene->CurrentMap.Id.Value == lastCollisionInfo->MapGuid.Value &&
                    !(entry->Collider3D->IsTrigger && lastCollisionInfo->IsStaticTrigger)) {
                  if (entry->Collider3D->IsTrigger ^ lastCollisionInfo->IsStaticTrigger) {
                    if ((callback->Flags & CallbackFlags.OnStaticTriggerExit) == CallbackFlags.OnStaticTriggerExit) {
                      callbacks.OnTriggerExit3D(fr0, new ExitInfo3D(map, entry->Ref, lastCollisionInfo->StaticColliderIndex));
                      scene->_callbacksWereCalled = true;
                    }
                  }
                  else if ((callback->Flags & CallbackFlags.OnStaticCollisionExit) == CallbackFlags.OnStaticCollisionExit) {
                    // A collision exit also requires this entity to have a body with non-zero
                    // Status that is not kinematic.
                    if (frame.TryGetPointer<PhysicsBody3D>(entry->Ref, out kBody) && kBody->Status != 0 && (kBody->Config & PhysicsBody3D.ConfigFlags.IsKinematic) == 0) {
                      callbacks.OnCollisionExit3D(fr0, new ExitInfo3D(map, entry->Ref, lastCollisionInfo->StaticColliderIndex));
                      scene->_callbacksWereCalled = true;
                    }
                  }
                }
              }
              else {
                // Dynamic exits need the other entity to still exist with both minimal components;
                // a missing entity drops the contact without a callback.
                if (((callback->Flags & (CallbackFlags.OnDynamicCollisionExit | CallbackFlags.OnDynamicTriggerExit)) != 0) &&
                    frame.Exists(lastCollisionInfo->Entity) && fr0.IsSupersetOf(lastCollisionInfo->Entity, scene->_minComponentSet)) {
                  var collider3D = fr0.GetPointer<PhysicsCollider3D>(lastCollisionInfo->Entity);
                  if (collider3D->Enabled && !(entry->Collider3D->IsTrigger && collider3D->IsTrigger)) {
                    if (entry->Collider3D->IsTrigger ^ collider3D->IsTrigger) {
                      if ((callback->Flags & CallbackFlags.OnDynamicTriggerExit) == CallbackFlags.OnDynamicTriggerExit) {
                        callbacks.OnTriggerExit3D(fr0, new ExitInfo3D(map, entry->Ref, lastCollisionInfo->Entity));
                        scene->_callbacksWereCalled = true;
                      }
                    }
                    else if ((callback->Flags & CallbackFlags.OnDynamicCollisionExit) == CallbackFlags.OnDynamicCollisionExit) {
                      // A collision exit needs at least one side to have a body with non-zero
                      // Status that is not kinematic.
                      if ((frame.TryGetPointer<PhysicsBody3D>(lastCollisionInfo->Entity, out var kinematicBody3D) && kinematicBody3D->Status != 0 &&
                           (kinematicBody3D->Config & PhysicsBody3D.ConfigFlags.IsKinematic) == 0) ||
                          (frame.TryGetPointer<PhysicsBody3D>(entry->Ref, out kBody) && kBody->Status != 0 && (kBody->Config & PhysicsBody3D.ConfigFlags.IsKinematic) == 0)) {
                        if (kinematicBody3D != null && kinematicBody3D->IsSleeping) {
                          // Other entity is sleeping, let's not send any exit messages yet, instead we record that it's still there
                          lastCollisionInfo->IsActive = true;
                          j++;
                          continue;
                        }

                        callbacks.OnCollisionExit3D(fr0, new ExitInfo3D(map, entry->Ref, lastCollisionInfo->Entity));
                        scene->_callbacksWereCalled = true;
                      }
                    }
                  }
                }
              }
            }

            // Removal swaps the last entry into slot j without advancing j, so the moved entry is
            // examined next. In [a, b, c], removing a leaves [c, b].
            if (callback->ListCount > 0) {
              // swap with last
              var bb2 = callback->ListCount - 1;
              callback->ListCount = bb2;
              if (j < callback->ListCount) {
                buffer[j] = buffer[callback->ListCount];
              }
            }
          }
        }
      }
      catch (Exception e) {
        Console.WriteLine(e);
        throw;
      }
    }

    /// <summary>
    /// Marks an entry Ignore when its entity (Raw non-zero) no longer exists, lacks a minimal
    /// component, or has a disabled collider. Entries with Raw 0 skip these checks. The manifold is
    /// ignored if either side is, or unless exactly one side is a trigger. Otherwise the cached
    /// callback pointers are refreshed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool CheckIgnoreTriggerManifold(
      FrameThreadSafe frame, FrameBase frameUnsafe, 
      ComponentSet64 minComponentSet, int callbacksComponentIdx,
      ManifoldData3D* m, Entry3D* entryA, Entry3D* entryB) {
      EntityRef entityA = entryA->Ref, entityB = entryB->Ref;
      PhysicsCollider3D* collider3DA = entryA->Collider3D, collider3DB = entryB->Collider3D;

      entryA->Ignore |= entityA.Raw != 0
                        && (!frame.Exists(entityA) || !frameUnsafe.IsSupersetOf(entityA, minComponentSet) ||
                            !collider3DA->Enabled);
      entryB->Ignore |= entityB.Raw != 0
                        && (!frame.Exists(entityB) || !frameUnsafe.IsSupersetOf(entityB, minComponentSet) ||
                            !collider3DB->Enabled);

      if (entryA->Ignore || entryB->Ignore || (collider3DA->IsTrigger ^ collider3DB->IsTrigger) == false) {
        m->Ignore = true;
        return true;
      }

      var cbA = entryA->Callbacks;
      var cbB = entryB->Callbacks;
      // The cached pointer is re-read when it disagrees with the component's presence: null while
      // the component exists, or set while it is gone.
      if ((cbA == null) == frameUnsafe.IsBuiltInComponentSet(entityA, callbacksComponentIdx)) {
        frame.TryGetPointer<PhysicsCallbacks3D>(entityA, out cbA);
        entryA->Callbacks = cbA;
      }

      if ((cbB == null) == frameUnsafe.IsBuiltInComponentSet(entityB, callbacksComponentIdx)) {
        frame.TryGetPointer<PhysicsCallbacks3D>(entityB, out cbB);
        entryB->Callbacks = cbB;
      }

      return false;
    }

    /// <summary>
    /// Same checks as the trigger variant, but a trigger collider also ignores its entry. The
    /// manifold is also ignored when neither side has a body with non-zero Status that is not
    /// kinematic.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool CheckIgnoreCollisionManifold(
      FrameThreadSafe frame, FrameBase frameUnsafe, 
      ComponentSet64 minComponentSet, int callbacksComponentIdx,
      ManifoldData3D* m, Entry3D* entryA, Entry3D* entryB) {
      EntityRef entityA = entryA->Ref, entityB = entryB->Ref;
      PhysicsCollider3D* collider3DA = entryA->Collider3D, collider3DB = entryB->Collider3D;

      entryA->Ignore |= entityA.Raw != 0
                        && (!frame.Exists(entityA) || !frameUnsafe.IsSupersetOf(entityA, minComponentSet) ||
                            !collider3DA->Enabled || collider3DA->IsTrigger);
      entryB->Ignore |= entityB.Raw != 0
                        && (!frame.Exists(entityB) || !frameUnsafe.IsSupersetOf(entityB, minComponentSet) ||
                            !collider3DB->Enabled || collider3DB->IsTrigger);

      if (entryA->Ignore || entryB->Ignore
                         || ((entityA.Raw == 0 || !frame.TryGetPointer<PhysicsBody3D>(entityA, out var kinematicBody3DA) || kinematicBody3DA->Status == 0 || (kinematicBody3DA->Config & PhysicsBody3D.ConfigFlags.IsKinematic) == PhysicsBody3D.ConfigFlags.IsKinematic)
                             &&
                             (entityB.Raw == 0 || !frame.TryGetPointer<PhysicsBody3D>(entityB, out var kinematicBody3DB) || kinematicBody3DB->Status == 0 || (kinematicBody3DB->Config & PhysicsBody3D.ConfigFlags.IsKinematic) == PhysicsBody3D.ConfigFlags.IsKinematic))) {
        m->Ignore = true;
        return true;
      }

      var cbA = entryA->Callbacks;
      var cbB = entryB->Callbacks;
      if ((cbA == null) == frameUnsafe.IsBuiltInComponentSet(entityA, callbacksComponentIdx)) {
        frame.TryGetPointer<PhysicsCallbacks3D>(entityA, out cbA);
        entryA->Callbacks = cbA;
      }

      if ((cbB == null) == frameUnsafe.IsBuiltInComponentSet(entityB, callbacksComponentIdx)) {
        frame.TryGetPointer<PhysicsCallbacks3D>(entityB, out cbB);
        entryB->Callbacks = cbB;
      }

      return false;
    }

    /// <summary>
    /// Only side A is checked because the other side of a mesh manifold is the static mesh. A needs
    /// an existing, enabled, non-trigger collider and a body with non-zero Status that is not
    /// kinematic.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool CheckIgnoreMeshCollisionManifold(
      FrameThreadSafe frame, FrameBase frameUnsafe, 
      ComponentSet64 minComponentSet, int callbacksComponentIdx,
      ManifoldData3D* m, Entry3D* entryA) {
      EntityRef entityA = entryA->Ref;
      PhysicsCollider3D* collider3DA = entryA->Collider3D;
      var callbacks = entryA->Callbacks;

      entryA->Ignore |= !frame.Exists(entityA) || !frameUnsafe.IsSupersetOf(entityA, minComponentSet) ||
                        !collider3DA->Enabled || collider3DA->IsTrigger;

      if (entryA->Ignore || !frame.TryGetPointer<PhysicsBody3D>(entityA, out var kinematicBody3DA) ||
          kinematicBody3DA->Status == 0 ||
          (kinematicBody3DA->Config & PhysicsBody3D.ConfigFlags.IsKinematic) ==
          PhysicsBody3D.ConfigFlags.IsKinematic) {
        m->Ignore = true;
        return true;
      }

      if ((callbacks == null) == frameUnsafe.IsBuiltInComponentSet(entityA, callbacksComponentIdx)) {
        frame.TryGetPointer<PhysicsCallbacks3D>(entityA, out callbacks);
        entryA->Callbacks = callbacks;
      }

      return false;
    }

    /// <summary>
    /// For each side with callback flags, OnTriggerEnter3D fires when the other entity is not yet
    /// in its contact list, and OnTrigger3D fires every step it is enabled. Unless the manifold is
    /// now ignored, the side's list then marks the existing record active or adds a new one, which
    /// the exit sweep in Task_Callbacks reads.
    /// </summary>
    private static void HandleDynamicTrigger(FrameBase f, ICollisionCallbacks3D callbacks, ManifoldData3D* manifold, Entry3D* entryA,
      Entry3D* entryB, ref bool callbacksCalled) {
      var hasA = false;
      var hasB = false;
      bool existedA = false, existedB = false;
      int listIdxA = 0, listIdxB = 0;

      var cbA = entryA->Callbacks;
      if (cbA != null && cbA->Flags != default) {
        var info = new TriggerInfo3D(manifold, entryA, entryB, null, false, false);

        hasA = (cbA->Flags & (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) != 0;
        if (hasA) {
          existedA = cbA->IsCollidingWith(f, entryB->Ref, out listIdxA);
          if (!existedA &&
              (cbA->Flags & CallbackFlags.OnDynamicTriggerEnter) == CallbackFlags.OnDynamicTriggerEnter) {
            callbacks.OnTriggerEnter3D(f, info);
            callbacksCalled = true;
          }
        }

        if ((cbA->Flags & CallbackFlags.OnDynamicTrigger) == CallbackFlags.OnDynamicTrigger) {
          callbacks.OnTrigger3D(f, info);
          callbacksCalled = true;
        }
      }

      var cbB = entryB->Callbacks;
      if (cbB != null && cbB->Flags != default) {
        // Side B gets the same data with the flip flag set, so the info is reported from B's point
        // of view.
        var info = new TriggerInfo3D(manifold, entryA, entryB, null, false, true);

        hasB = (cbB->Flags & (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) != 0;
        if (hasB) {
          existedB = cbB->IsCollidingWith(f, entryA->Ref, out listIdxB);
          if (!existedB &&
              (cbB->Flags & CallbackFlags.OnDynamicTriggerEnter) == CallbackFlags.OnDynamicTriggerEnter) {
            callbacks.OnTriggerEnter3D(f, info);
            callbacksCalled = true;
          }
        }

        if ((cbB->Flags & CallbackFlags.OnDynamicTrigger) == CallbackFlags.OnDynamicTrigger) {
          callbacks.OnTrigger3D(f, info);
          callbacksCalled = true;
        }
      }

      // Checked after the callbacks, so a manifold ignored during them fires no list update and
      // will produce an exit in the sweep.
      if (manifold->Ignore) {
        return;
      }

      if (hasA && (cbA->Flags & (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) != 0) {
        if (existedA) {
          cbA->SetEntryIsActive(f, listIdxA, true);
        }
        else {
          cbA->AddCollision(f, entryB->Ref);
        }
      }

      if (hasB && (cbB->Flags & (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) != 0) {
        if (existedB) {
          cbB->SetEntryIsActive(f, listIdxB, true);
        }
        else {
          cbB->AddCollision(f, entryA->Ref);
        }
      }
    }

    /// <summary>
    /// Only the dynamic side can receive callbacks. isFlipped is true when the dynamic entry is B,
    /// and the contact list keys static partners by map GUID and static collider index.
    /// </summary>
    private static void HandleStaticTrigger(FrameBase f, ICollisionCallbacks3D callbacks, Map map, ManifoldData3D* manifold,
      Entry3D* entryA, Entry3D* entryB, ref bool callbacksCalled) {
      PhysicsCallbacks3D* cb;
      Entry3D* staticEntry;
      bool isFlipped;
      if (entryA->IsDynamic) {
        cb = entryA->Callbacks;
        staticEntry = entryB;
        isFlipped = false;
      } else {
        cb = entryB->Callbacks;
        staticEntry = entryA;
        isFlipped = true;
      }

      if (cb == null || cb->Flags == default) {
        return;
      }

      var info = new TriggerInfo3D(manifold, entryA, entryB, map, true, isFlipped);

      var hasEnterExit = (cb->Flags & (CallbackFlags.OnStaticTriggerEnter | CallbackFlags.OnStaticTriggerExit)) != 0;
      var staticExistedInList = false;
      var listIdx = 0;
      if (hasEnterExit) {
        staticExistedInList = cb->IsCollidingWith(f, map.Guid, staticEntry->StaticColliderIndex, out listIdx);
        if (!staticExistedInList &&
            (cb->Flags & CallbackFlags.OnStaticTriggerEnter) == CallbackFlags.OnStaticTriggerEnter) {
          callbacks.OnTriggerEnter3D(f, info);
          callbacksCalled = true;
        }
      }

      if ((cb->Flags & CallbackFlags.OnStaticTrigger) == CallbackFlags.OnStaticTrigger) {
        callbacks.OnTrigger3D(f, info);
        callbacksCalled = true;
      }

      if (manifold->Ignore == false) {
        if (hasEnterExit &&
            (cb->Flags & (CallbackFlags.OnStaticTriggerEnter | CallbackFlags.OnStaticTriggerExit)) != 0) {
          if (staticExistedInList) {
            cb->SetEntryIsActive(f, listIdx, true);
          }
          else {
            // The static collider's trigger flag is stored with the record, which the exit sweep
            // uses to pick trigger or collision exits.
            cb->AddCollision(f, map.Guid, staticEntry->StaticColliderIndex, staticEntry->Collider3D->IsTrigger);
          }
        }
      }
    }
    
    /// <summary>
    /// Collision counterpart of HandleDynamicTrigger: enter fires on first contact, stay fires
    /// every step, and list records are refreshed unless the manifold is now ignored.
    /// </summary>
    private static void HandleDynamicCollision(FrameBase f, ICollisionCallbacks3D callbacks, CollisionManifold3D* manifold,
      Entry3D* entryA, Entry3D* entryB, ref bool callbacksCalled) {
      var hasA = false;
      var hasB = false;

      bool existedA = false, existedB = false;
      int listIdxA = 0, listIdxB = 0;

      var cbA = entryA->Callbacks;
      if (cbA != null && (cbA->Flags != default)) {
        CollisionInfo3D info = new(manifold, entryA, entryB, null, null, false, false, false, null);
        hasA = (cbA->Flags & (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) != 0;
        if (hasA) {
          existedA = cbA->IsCollidingWith(f, entryB->Ref, out listIdxA);
          if (!existedA && 
              (cbA->Flags & CallbackFlags.OnDynamicCollisionEnter) == CallbackFlags.OnDynamicCollisionEnter) {
            callbacks.OnCollisionEnter3D(f, info);
            callbacksCalled = true;
          }
        }

        if ((cbA->Flags & CallbackFlags.OnDynamicCollision) == CallbackFlags.OnDynamicCollision) {
          callbacks.OnCollision3D(f, info);
          callbacksCalled = true;
        }
      }

      var cbB = entryB->Callbacks;
      if (cbB != null && (cbB->Flags != default)) {
        CollisionInfo3D info = new(manifold, entryA, entryB, null, null, false, true, false, null);
        hasB = (cbB->Flags & (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) != 0;
        if (hasB) {
          existedB = cbB->IsCollidingWith(f, entryA->Ref, out listIdxB);
          if (!existedB && 
              (cbB->Flags & CallbackFlags.OnDynamicCollisionEnter) == CallbackFlags.OnDynamicCollisionEnter) {
            callbacks.OnCollisionEnter3D(f, info);
            callbacksCalled = true;
          }
        }

        if ((cbB->Flags & CallbackFlags.OnDynamicCollision) == CallbackFlags.OnDynamicCollision) {
          callbacks.OnCollision3D(f, info);
          callbacksCalled = true;
        }
      }

      if (manifold->Ignore) {
        return;
      }

      if (hasA && (cbA->Flags & (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) != 0) {
        if (existedA) {
          cbA->SetEntryIsActive(f, listIdxA, true);
        } else {
          cbA->AddCollision(f, entryB->Ref);
        }
      }

      if (hasB && (cbB->Flags & (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) != 0) {
        if (existedB) {
          cbB->SetEntryIsActive(f, listIdxB, true);
        } else {
          cbB->AddCollision(f, entryA->Ref);
        }
      }
    }

    /// <summary>
    /// Collision counterpart of HandleStaticTrigger. New records are stored as non-trigger, so
    /// their exits are collision exits.
    /// </summary>
    private static void HandleStaticCollision(FrameBase f, ICollisionCallbacks3D callbacks, Map map, CollisionManifold3D* manifold,
      Entry3D* entryA, Entry3D* entryB, ref bool callbacksCalled) {
      PhysicsCallbacks3D* cb;
      Entry3D* staticEntry;
      bool isFlipped;
      if (entryA->IsDynamic) {
        cb = entryA->Callbacks;
        staticEntry = entryB;
        isFlipped = false;
      } else {
        cb = entryB->Callbacks;
        staticEntry = entryA;
        isFlipped = true;
      }

      if (cb == null || cb->Flags == default) {
        return;
      }

      CollisionInfo3D info = new(manifold, entryA, entryB, null, map, true, isFlipped, false, null);

      var hasEnterExit = (cb->Flags & (CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit)) != 0;
      var staticExistedInList = false;
      var listIdx = 0;
      if (hasEnterExit) {
        staticExistedInList = cb->IsCollidingWith(f, map.Guid, staticEntry->StaticColliderIndex, out listIdx);
        if (!staticExistedInList && 
            (cb->Flags & CallbackFlags.OnStaticCollisionEnter) == CallbackFlags.OnStaticCollisionEnter) {
          callbacks.OnCollisionEnter3D(f, info);
          callbacksCalled = true;
        }
      }

      if ((cb->Flags & CallbackFlags.OnStaticCollision) == CallbackFlags.OnStaticCollision) {
        callbacks.OnCollision3D(f, info);
        callbacksCalled = true;
      }

      if (manifold->Ignore == false) {
        if (hasEnterExit && (cb->Flags & (CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit)) != 0) {
          if (staticExistedInList) {
            cb->SetEntryIsActive(f, listIdx, true);
          } else {
            cb->AddCollision(f, map.Guid, staticEntry->StaticColliderIndex, false);
          }
        }
      }
    }

    /// <summary>
    /// Entry A is always the dynamic side and entry B the mesh's static entry. The info also
    /// carries the scene mesh and the bucket's triangle manifolds so callbacks can inspect
    /// individual triangles.
    /// </summary>
    private static void HandleMeshCollision(FrameBase f, ICollisionCallbacks3D callbacks, Map map, TriangleMesh sceneMesh,
      CollisionManifold3D* manifold, Entry3D* entryA, Entry3D* entryB, CollisionManifold3D* triManifolds, ref bool callbacksCalled) {
      var cb = entryA->Callbacks;
      if (cb == null || cb->Flags == default) {
        return;
      }

      CollisionInfo3D info = new(manifold, entryA, entryB, sceneMesh, map, true, false, true, triManifolds);

      var hasEnterExit = (cb->Flags & (CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit)) != 0;
      var staticExistedInList = false;
      int listIdx = 0;
      if (hasEnterExit) {
        staticExistedInList = cb->IsCollidingWith(f, map.Guid, entryB->StaticColliderIndex, out listIdx);
        if (!staticExistedInList && 
            (cb->Flags & CallbackFlags.OnStaticCollisionEnter) == CallbackFlags.OnStaticCollisionEnter) {
          callbacks.OnCollisionEnter3D(f, info);
          callbacksCalled = true;
        }
      }

      if ((cb->Flags & CallbackFlags.OnStaticCollision) == CallbackFlags.OnStaticCollision) {
        callbacks.OnCollision3D(f, info);
        callbacksCalled = true;
      }
      if (manifold->Ignore == false) {
        if (hasEnterExit && (cb->Flags & (CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit)) != 0) {
          if (staticExistedInList) {
            cb->SetEntryIsActive(f, listIdx, true);
          } else {
            cb->AddCollision(f, map.Guid, entryB->StaticColliderIndex, entryB->Collider3D->IsTrigger);
          }
        }
      }
    }
    
    /// <summary>
    /// Claims buckets through a shared counter and builds each bucket's solver list. The list gets
    /// non-ignored entry-pair manifolds, then the surviving triangle manifolds of each mesh
    /// manifold, while mesh chains and minimum times of impact are recomputed. After callbacks,
    /// pairs whose entries were ignored or that lack a dynamic body are dropped.
    /// </summary>
    private static void Task_PostCallbacksUpdateManifolds(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      try {
        var scene = (Scene3D*)arg;

        var buckets = scene->_buckets.GetBuffer();
        var bucketsCount = scene->_mapPhysicsData.BucketCount;

        var taskData = TaskDataPostCallbacksUpdateManifolds.Create(
          scene->_callbacksWereCalled, scene->_entries, buckets, 0, 0);

        while (true) {
          var i = scene->_taskData.IndexerPostCallbacksUpdateManifolds.IncrementPost();
          if (i >= bucketsCount) {
            break;
          }

          var bucket = buckets + i;
          // Counts exclude the reserved slot 0, and capacity is reserved for the worst case, so
          // AddUnchecked below cannot overflow.
          var regularManifoldCount = bucket->CollisionManifoldsBuffer.Count - 1;
          var triangleCollisionCount = bucket->TriangleCollisionManifoldsBuffer.Count - 1;
          bucket->SolverManifoldsBuffer.Reset();
          bucket->SolverManifoldsBuffer.EnsureCapacity(frame.Context.Allocator, regularManifoldCount + triangleCollisionCount);

          var manifold = bucket->CollisionManifolds + 1;

          // regular manifolds
          for (var j = 0; j < regularManifoldCount; j++, manifold++) {
            if (manifold->Ignore) {
              continue;
            }

            // should we ignore this manifold?
            if (scene->_callbacksWereCalled) {
              var entryA = manifold->GetEntryA(scene);
              var entryB = manifold->GetEntryB(scene);
              
              if (entryA->Ignore || entryB->Ignore || (!entryA->HasDynamicBody && !entryB->HasDynamicBody)) {
                manifold->Ignore = true;
                continue;
              }
            }

            // Manifolds reach the solver list only after passing both the Ignore flag and the
            // post-callback check.
            bucket->SolverManifoldsBuffer.AddUnchecked(manifold);
          }

          manifold = bucket->MeshCollisionManifolds + 1;

          // mesh manifolds
          regularManifoldCount = bucket->MeshCollisionManifoldsBuffer.Count - 1;
          for (var j = 0; j < regularManifoldCount; j++, manifold++) {
            if (manifold->Ignore) {
              continue;
            }
            
            // should we ignore this manifold?
            if (scene->_callbacksWereCalled) {
              var entryA = manifold->GetEntryA(scene);
              
              if (entryA->Ignore || !entryA->HasDynamicBody) {
                manifold->Ignore = true;
                continue;
              }
            }

            manifold->TimeOfImpact = FP.UseableMax;

            var queue = manifold;
            var triIdx = manifold->NextInMesh;
            while (triIdx != 0) {
              var triManifold = bucket->TriangleCollisionManifolds + triIdx;
              // Surviving triangle manifolds go straight to the solver list while the chain is
              // relinked; ignored ones are unlinked the same way as in Task_NarrowPhaseMeshes.
              if (triManifold->Ignore is false) {
                bucket->SolverManifoldsBuffer.AddUnchecked(triManifold);
                if (triManifold->TimeOfImpact.RawValue < manifold->TimeOfImpact.RawValue) {
                  manifold->TimeOfImpact = triManifold->TimeOfImpact;
                }
                queue->NextInMesh = triIdx;
                queue = triManifold;
                triIdx = triManifold->NextInMesh;
              } else {
                queue->NextInMesh = 0;
                triIdx = triManifold->NextInMesh;
              }
            }

            if (manifold->NextInMesh == 0) {
              // all triangles were ignored
              manifold->Ignore = true;
            }
          }
        }
      }
      catch (Exception e) {
        Console.WriteLine(e);
        throw;
      }
    }

    /// <summary>
    /// Collects dynamic entries that are not ignored and have joints, and gives each a contiguous
    /// block in the joint constraint array. Entries with 2 and 3 joints get start indices 0 and 2,
    /// and 5 records in total.
    /// </summary>
    private static void Task_JointsCacheEntries(FrameThreadSafe frame, int start, int count, void* arg) {
      try {
        var scene = (Scene3D*)arg;

        var entryBuffer = scene->DynamicEntries;
        var dynamicEntryCount = scene->DynamicEntriesCount;

        // Reset internal buffers without clearing the memory (faster)
        scene->_jointEntries.Reset();

        // Ensure capacity
        var jointEntries = scene->_jointEntries.EnsureCapacity(frame.Context.Allocator, dynamicEntryCount);

        var maxConstraintDatas = 0;
        for (var i = 0; i < dynamicEntryCount; ++i, entryBuffer++) {
          var joints = entryBuffer->Joints;
          if (entryBuffer->Ignore || joints == null) {
            continue;
          }

          var kBody = entryBuffer->Body3D;

          entryBuffer->JointSolverDataIndex = maxConstraintDatas;
          maxConstraintDatas += joints->Count;

          *jointEntries = entryBuffer;
          scene->_jointEntries.Count++;
          jointEntries++;
        }

        scene->_jointConstraintData.EnsureCapacity(frame.Context.Allocator, maxConstraintDatas);
        // The count is set directly so every reserved record is addressable by
        // JointSolverDataIndex without appending.
        scene->_jointConstraintData.Count = maxConstraintDatas;
      }
      catch (Exception e) {
        Console.WriteLine(e);
        throw;
      }
    }
    #region CollisionSolver Stage

    /// <summary>
    /// Splits the solver manifold list into per-thread slices using the counter passed in. For each
    /// unsolved manifold with several contacts, it writes averaged impulses into the first
    /// constraint record. Single-contact and solved manifolds keep their records as they are.
    /// </summary>
    private static void Task_CollisionSolverAggregateContacts(FrameThreadSafe frame, int start, int count, void* slicesIndexer) {
      try {
        var scene = frame.Context.Physics3D._scene3D;

        if (scene->_collisionSolverManifolds.Count == 0) {
          return;
        }

        TaskSlice* slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
        var slicer = frame.Context.TaskContext.SlicePerThread((AtomicInt*)slicesIndexer, scene->_collisionSolverManifolds.Count, slices);

        var hasAngularVelocity = (scene->CachedSettings._flags & PhysicsSceneSettings.PhysicsSceneSettingsFlags.UseAngularVelocity) ==
                                 PhysicsSceneSettings.PhysicsSceneSettingsFlags.UseAngularVelocity;

        var allConstraints = scene->_collisionSolverData.GetBuffer();
        var sortedManifolds = scene->_collisionSolverManifolds.GetBuffer();

        while (slicer.Next(out var slice)) {
          for (var j = slice.StartInclusive; j < slice.EndExclusive; j++) {
            var manifold = sortedManifolds[j];
            if (manifold->Solved || manifold->ContactPointsCount == 1) {
              continue;
            }

            var cst = allConstraints + manifold->ConstraintDataIndex;
            FPVector3 avgImpulseLin = default;
            FPVector3 avgImpulseAngA = default;
            FPVector3 avgImpulseAngB = default;
            var wasSolved = true;

            // Angular impulses are averaged only for sides with a dynamic body, and only when the
            // scene uses angular velocity.
            var addBodyAngVel = hasAngularVelocity && cst->HasDynamicBodyA;
            var subBodyAngVel = hasAngularVelocity && cst->HasDynamicBodyB;

            for (var i = 0; i < manifold->ContactPointsCount; ++i, ++cst) {
              if (!cst->WasSolved) {
                wasSolved = false;

                // Only contacts not yet solved contribute, but the sum is later divided by the
                // total contact count.
                avgImpulseLin += cst->ImpulsesB.Linear;

                if (addBodyAngVel) {
                  avgImpulseAngA += cst->ImpulsesA.Angular;
                }

                if (subBodyAngVel) {
                  avgImpulseAngB += cst->ImpulsesB.Angular;
                }
              }
            }

            if (wasSolved == false) {
              var constraintBase = allConstraints + manifold->ConstraintDataIndex;
              constraintBase->WasSolved = false;
              // 65536 / count is the raw reciprocal: 3 contacts give 21845, so multiplying and
              // shifting by 16 gives about a third. ImpulsesA.Linear is then set to the negation
              // of B's average.
              var divisor = 65536L / manifold->ContactPointsCount;
              avgImpulseLin.X.RawValue = avgImpulseLin.X.RawValue * divisor + 0x8000L >> 16;
              avgImpulseLin.Y.RawValue = avgImpulseLin.Y.RawValue * divisor + 0x8000L >> 16;
              avgImpulseLin.Z.RawValue = avgImpulseLin.Z.RawValue * divisor + 0x8000L >> 16;
              constraintBase->ImpulsesB.Linear = avgImpulseLin;
              constraintBase->ImpulsesA.Linear = -avgImpulseLin;

              if (addBodyAngVel) {
                constraintBase->ImpulsesA.Angular.X.RawValue = avgImpulseAngA.X.RawValue * divisor + 0x8000L >> 16;
                constraintBase->ImpulsesA.Angular.Y.RawValue = avgImpulseAngA.Y.RawValue * divisor + 0x8000L >> 16;
                constraintBase->ImpulsesA.Angular.Z.RawValue = avgImpulseAngA.Z.RawValue * divisor + 0x8000L >> 16;
              }

              if (subBodyAngVel) {
                constraintBase->ImpulsesB.Angular.X.RawValue = avgImpulseAngB.X.RawValue * divisor + 0x8000L >> 16;
                constraintBase->ImpulsesB.Angular.Y.RawValue = avgImpulseAngB.Y.RawValue * divisor + 0x8000L >> 16;
                constraintBase->ImpulsesB.Angular.Z.RawValue = avgImpulseAngB.Z.RawValue * divisor + 0x8000L >> 16;
              }
            }
          }
        }
      }
      catch (Exception e) {
        Console.WriteLine(e);
        throw;
      }
    }

    /// <summary>
    /// Claims buckets through a shared counter and, for each mesh manifold, folds the constraint
    /// impulses of its triangle chain into one record. The blend rule matches
    /// AccumulatedImpulse.Accumulate, with rounding. The result is stored in the last triangle's
    /// constraint, and the manifold's ConstraintDataIndex is pointed at it.
    /// </summary>
    private static void Task_CollisionSolverAggregateMesh(FrameThreadSafe frame, int start, int count, void* slicesIndexer) {
      try {
        var scene = frame.Context.Physics3D._scene3D;

        if (scene->_collisionSolverManifolds.Count == 0) {
          return;
        }

        var indexerCollider = (AtomicInt*)slicesIndexer;

        var hasAngularVelocity = (scene->CachedSettings._flags & PhysicsSceneSettings.PhysicsSceneSettingsFlags.UseAngularVelocity) ==
                                 PhysicsSceneSettings.PhysicsSceneSettingsFlags.UseAngularVelocity;

        var allConstraints = scene->_collisionSolverData.GetBuffer();
        var sortedManifolds = scene->_collisionSolverManifolds.GetBuffer();

        var bucketCount = scene->_mapPhysicsData.BucketCount;
        var buckets = scene->_buckets.GetBuffer();
        
        while (true) {
          var i = indexerCollider->IncrementPost();
          if (i >= bucketCount) {
            break;
          }

          var bucket = buckets + i;
          var manifold = bucket->MeshCollisionManifolds + 1;
          var meshManifoldCount = bucket->MeshCollisionManifoldsBuffer.Count -1;

          for (var j = 0; j < meshManifoldCount; ++j, ++manifold) {
            if (manifold->Ignore || manifold->Solved) {
              continue;
            }

            var triIdx = manifold->NextInMesh;
            var trian = bucket->TriangleCollisionManifolds + triIdx;
            var cst = allConstraints + trian->ConstraintDataIndex;
            
            // The first triangle seeds the result whether or not it was solved; later triangles
            // contribute only while unsolved and clear wasSolved.
            var wasSolved = cst->WasSolved;
            var impulseB = cst->ImpulsesB.Linear;
            var impulseAngA = cst->ImpulsesA.Angular;

            triIdx = trian->NextInMesh;
            while (triIdx != 0) {
              trian = bucket->TriangleCollisionManifolds + triIdx;
              cst = allConstraints + trian->ConstraintDataIndex;

              if (cst->WasSolved == false) {
                wasSolved = false;

                var cstImpulseB = cst->ImpulsesB.Linear;
                var dot = (cstImpulseB.X.RawValue * impulseB.X.RawValue + 0x8000L >> 16)
                          + (cstImpulseB.Y.RawValue * impulseB.Y.RawValue + 0x8000L >> 16)
                          + (cstImpulseB.Z.RawValue * impulseB.Z.RawValue + 0x8000L >> 16);
                if (dot <= 0) {
                  impulseB.X.RawValue += cstImpulseB.X.RawValue;
                  impulseB.Y.RawValue += cstImpulseB.Y.RawValue;
                  impulseB.Z.RawValue += cstImpulseB.Z.RawValue;
                } else {
                  var laSq = (cstImpulseB.X.RawValue * cstImpulseB.X.RawValue + 0x8000L >> 16) +
                             (cstImpulseB.Y.RawValue * cstImpulseB.Y.RawValue + 0x8000L >> 16) +
                             (cstImpulseB.Z.RawValue * cstImpulseB.Z.RawValue + 0x8000L >> 16);
                  // Blending example: accumulated (2,0,0) and incoming (2,0,0) give dot 4 and laSq
                  // 4; 4 is not below 4, so nothing is added and the result stays (2,0,0).
                  if (dot < laSq) {
                    dot = (laSq - dot << 16) / laSq;
                    impulseB.X.RawValue += cstImpulseB.X.RawValue * dot + 0x8000L >> 16;
                    impulseB.Y.RawValue += cstImpulseB.Y.RawValue * dot + 0x8000L >> 16;
                    impulseB.Z.RawValue += cstImpulseB.Z.RawValue * dot + 0x8000L >> 16;
                  }
                }

                if (hasAngularVelocity) {
                  var cstImpulseAngA = cst->ImpulsesA.Angular;
                  dot = (cstImpulseAngA.X.RawValue * impulseAngA.X.RawValue + 0x8000L >> 16)
                        + (cstImpulseAngA.Y.RawValue * impulseAngA.Y.RawValue + 0x8000L >> 16)
                        + (cstImpulseAngA.Z.RawValue * impulseAngA.Z.RawValue + 0x8000L >> 16);
                  if (dot <= 0) {
                    impulseAngA.X.RawValue += cstImpulseAngA.X.RawValue;
                    impulseAngA.Y.RawValue += cstImpulseAngA.Y.RawValue;
                    impulseAngA.Z.RawValue += cstImpulseAngA.Z.RawValue;
                  } else {
                    var laSq = (cstImpulseAngA.X.RawValue * cstImpulseAngA.X.RawValue + 0x8000L >> 16) +
                               (cstImpulseAngA.Y.RawValue * cstImpulseAngA.Y.RawValue + 0x8000L >> 16) +
                               (cstImpulseAngA.Z.RawValue * cstImpulseAngA.Z.RawValue + 0x8000L >> 16);
                    if (dot < laSq) {
                      dot = (laSq - dot << 16) / laSq;
                      impulseAngA.X.RawValue += cstImpulseAngA.X.RawValue * dot + 0x8000L >> 16;
                      impulseAngA.Y.RawValue += cstImpulseAngA.Y.RawValue * dot + 0x8000L >> 16;
                      impulseAngA.Z.RawValue += cstImpulseAngA.Z.RawValue * dot + 0x8000L >> 16;
                    }
                  }
                }
              }

              triIdx = trian->NextInMesh;
            }

            // After the loop, trian and cst refer to the chain's last triangle, which holds the
            // combined impulses from here on.
            manifold->ConstraintDataIndex = trian->ConstraintDataIndex;
            
            cst->WasSolved = wasSolved;

            // A receives exactly the opposite of B's linear impulse; only A's angular part is
            // written.
            cst->ImpulsesA.Linear.X.RawValue = -impulseB.X.RawValue;
            cst->ImpulsesA.Linear.Y.RawValue = -impulseB.Y.RawValue;
            cst->ImpulsesA.Linear.Z.RawValue = -impulseB.Z.RawValue;
            
            cst->ImpulsesB.Linear.X.RawValue = impulseB.X.RawValue;
            cst->ImpulsesB.Linear.Y.RawValue = impulseB.Y.RawValue;
            cst->ImpulsesB.Linear.Z.RawValue = impulseB.Z.RawValue;
            
            cst->ImpulsesA.Angular.X.RawValue = impulseAngA.X.RawValue;
            cst->ImpulsesA.Angular.Y.RawValue = impulseAngA.Y.RawValue;
            cst->ImpulsesA.Angular.Z.RawValue = impulseAngA.Z.RawValue;
          }
        }
      }
      catch (Exception e) {
        Console.WriteLine(e);
        throw;
      }
    }
    #endregion

    #region Velocity Stage

    /// <summary>
    /// For each solver entry, walks the list of impulse records linked by raw addresses, blends
    /// them with the same projection rule as the aggregation tasks, and applies the result. It then
    /// clears the list head so the next iteration starts with no records.
    /// </summary>
    private static void Task_VelocitySolverApply(FrameThreadSafe frame, int start, int count, void* slicesIndexer) {
      try {
        var scene = frame.Context.Physics3D._scene3D;

        if (scene->_solverEntries.Count == 0) {
          return;
        }

        var hasAngularVelocity = (scene->CachedSettings._flags & PhysicsSceneSettings.PhysicsSceneSettingsFlags.UseAngularVelocity) ==
                                 PhysicsSceneSettings.PhysicsSceneSettingsFlags.UseAngularVelocity;

        TaskSlice* slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
        var slicer = frame.Context.TaskContext.SlicePerThread((AtomicInt*)slicesIndexer, scene->_solverEntries.Count, slices);

        var indexedEntries = scene->_solverEntries.GetBuffer();
        while (slicer.Next(out var slice)) {
          for (var i = slice.StartInclusive; i < slice.EndExclusive; i++) {
            var courant = indexedEntries[i];
            if (courant->SolverImpulsesAdr == 0) {
              continue;
            }

            FPVector3 linImpulse = default, angImpulse = default;
            // Angular impulses count only when the scene uses angular velocity and at least one
            // rotation axis is free.
            var addAngular = hasAngularVelocity && ((courant->Body3D->RotationFreeze & RotationFreezeFlags.FreezeAll) != RotationFreezeFlags.FreezeAll);

            var impulse = (EntrySolverImpulses*)(nint)courant->SolverImpulsesAdr;
            while (impulse != null) {
              var deltaLin = impulse->Linear;

              var dot = (deltaLin.X.RawValue * linImpulse.X.RawValue + 0x8000L >> 16) +
                        (deltaLin.Y.RawValue * linImpulse.Y.RawValue + 0x8000L >> 16) +
                        (deltaLin.Z.RawValue * linImpulse.Z.RawValue + 0x8000L >> 16);
              if (dot <= 0) {
                linImpulse.X.RawValue += deltaLin.X.RawValue;
                linImpulse.Y.RawValue += deltaLin.Y.RawValue;
                linImpulse.Z.RawValue += deltaLin.Z.RawValue;
              } else {
                var laSq = (deltaLin.X.RawValue * deltaLin.X.RawValue + 0x8000L >> 16) +
                           (deltaLin.Y.RawValue * deltaLin.Y.RawValue + 0x8000L >> 16) +
                           (deltaLin.Z.RawValue * deltaLin.Z.RawValue + 0x8000L >> 16);
                if (dot < laSq) {
                  dot = (laSq - dot << 16) / laSq;
                  linImpulse.X.RawValue += deltaLin.X.RawValue * dot + 0x8000L >> 16;
                  linImpulse.Y.RawValue += deltaLin.Y.RawValue * dot + 0x8000L >> 16;
                  linImpulse.Z.RawValue += deltaLin.Z.RawValue * dot + 0x8000L >> 16;
                }
              }

              if (addAngular) {
                var deltaAng = impulse->Angular;

                var angDot = (deltaAng.X.RawValue * angImpulse.X.RawValue + 0x8000L >> 16) +
                             (deltaAng.Y.RawValue * angImpulse.Y.RawValue + 0x8000L >> 16) +
                             (deltaAng.Z.RawValue * angImpulse.Z.RawValue + 0x8000L >> 16);
                if (angDot <= 0) {
                  angImpulse.X.RawValue += deltaAng.X.RawValue;
                  angImpulse.Y.RawValue += deltaAng.Y.RawValue;
                  angImpulse.Z.RawValue += deltaAng.Z.RawValue;
                } else {
                  var angLaSq = (deltaAng.X.RawValue * deltaAng.X.RawValue + 0x8000L >> 16) +
                                (deltaAng.Y.RawValue * deltaAng.Y.RawValue + 0x8000L >> 16) +
                                (deltaAng.Z.RawValue * deltaAng.Z.RawValue + 0x8000L >> 16);
                  if (angDot < angLaSq) {
                    angDot = (angLaSq - angDot << 16) / angLaSq;
                    angImpulse.X.RawValue += deltaAng.X.RawValue * angDot + 0x8000L >> 16;
                    angImpulse.Y.RawValue += deltaAng.Y.RawValue * angDot + 0x8000L >> 16;
                    angImpulse.Z.RawValue += deltaAng.Z.RawValue * angDot + 0x8000L >> 16;
                  }
                }
              }

              // move to next adr
              impulse = (EntrySolverImpulses*)(nint)impulse->NextAdr;
            }
            
            // ApplyImpulse is passed null for the angular part when angular is disabled, and then
            // changes only linear velocity.
            ApplyImpulse(courant, linImpulse, addAngular ? angImpulse : null);
            courant->SolverImpulsesAdr = 0;
          }
        }
      }
      catch (Exception e) {
        Console.WriteLine(e);
        throw;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static long ComputePerceivedMassRaw(Entry3D* entry, ref FPVector3 r, ref FPVector3 dir) {
      FPVector3 rCrossDir = default;
      rCrossDir.X.RawValue = (r.Y.RawValue * dir.Z.RawValue + 0x8000L >> 16)
                             - (r.Z.RawValue * dir.Y.RawValue + 0x8000L >> 16);
      rCrossDir.Y.RawValue = (r.Z.RawValue * dir.X.RawValue + 0x8000L >> 16)
                             - (r.X.RawValue * dir.Z.RawValue + 0x8000L >> 16);
      rCrossDir.Z.RawValue = (r.X.RawValue * dir.Y.RawValue + 0x8000L >> 16)
                             - (r.Y.RawValue * dir.X.RawValue + 0x8000L >> 16);

      var tensor = entry->WorldInertiaTensorInverse;
      FPVector3 tmp = default;
      tmp.X.RawValue = (tensor.M00.RawValue * rCrossDir.X.RawValue + 0x8000L >> 16)
                       + (tensor.M01.RawValue * rCrossDir.Y.RawValue + 0x8000L >> 16)
                       + (tensor.M02.RawValue * rCrossDir.Z.RawValue + 0x8000L >> 16);
      tmp.Y.RawValue = (tensor.M10.RawValue * rCrossDir.X.RawValue + 0x8000L >> 16)
                       + (tensor.M11.RawValue * rCrossDir.Y.RawValue + 0x8000L >> 16)
                       + (tensor.M12.RawValue * rCrossDir.Z.RawValue + 0x8000L >> 16);
      tmp.Z.RawValue = (tensor.M20.RawValue * rCrossDir.X.RawValue + 0x8000L >> 16)
                       + (tensor.M21.RawValue * rCrossDir.Y.RawValue + 0x8000L >> 16)
                       + (tensor.M22.RawValue * rCrossDir.Z.RawValue + 0x8000L >> 16);
      rCrossDir.X.RawValue = (tmp.Y.RawValue * r.Z.RawValue + 0x8000L >> 16)
                             - (tmp.Z.RawValue * r.Y.RawValue + 0x8000L >> 16);
      rCrossDir.Y.RawValue = (tmp.Z.RawValue * r.X.RawValue + 0x8000L >> 16)
                             - (tmp.X.RawValue * r.Z.RawValue + 0x8000L >> 16);
      rCrossDir.Z.RawValue = (tmp.X.RawValue * r.Y.RawValue + 0x8000L >> 16)
                             - (tmp.Y.RawValue * r.X.RawValue + 0x8000L >> 16);
      return (rCrossDir.X.RawValue * dir.X.RawValue + 0x8000L >> 16) 
             + (rCrossDir.Y.RawValue * dir.Y.RawValue + 0x8000L >> 16) 
             + (rCrossDir.Z.RawValue * dir.Z.RawValue + 0x8000L >> 16);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ApplyImpulse(Entry3D* entry, FPVector3 linImpulse, FPVector3? angImpulse) {
      var kBody = entry->Body3D;

      kBody->WakeUpInternal();

      entry->ShouldIntegrateVelocity = true;

      var invMass = kBody->_massInverseRawInt;
      kBody->Velocity.X.RawValue += linImpulse.X.RawValue * invMass + 0x8000L >> 16;
      kBody->Velocity.Y.RawValue += linImpulse.Y.RawValue * invMass + 0x8000L >> 16;
      kBody->Velocity.Z.RawValue += linImpulse.Z.RawValue * invMass + 0x8000L >> 16;

      if (angImpulse.HasValue == false) {
        return;
      }

      var angImp = angImpulse.Value;
      var tensor = entry->WorldInertiaTensorInverse;
      FPVector3 tmp = default;
      tmp.X.RawValue = (tensor.M00.RawValue * angImp.X.RawValue + 0x8000L >> 16)
                       + (tensor.M01.RawValue * angImp.Y.RawValue + 0x8000L >> 16)
                       + (tensor.M02.RawValue * angImp.Z.RawValue + 0x8000L >> 16);
      tmp.Y.RawValue = (tensor.M10.RawValue * angImp.X.RawValue + 0x8000L >> 16)
                       + (tensor.M11.RawValue * angImp.Y.RawValue + 0x8000L >> 16)
                       + (tensor.M12.RawValue * angImp.Z.RawValue + 0x8000L >> 16);
      tmp.Z.RawValue = (tensor.M20.RawValue * angImp.X.RawValue + 0x8000L >> 16)
                       + (tensor.M21.RawValue * angImp.Y.RawValue + 0x8000L >> 16)
                       + (tensor.M22.RawValue * angImp.Z.RawValue + 0x8000L >> 16);

      // With no freeze bits set, all three axes are applied at once; otherwise each axis is
      // applied only if its freeze flag is clear.
      if ((kBody->RotationFreeze & RotationFreezeFlags.FreezeAll) == 0) {
        kBody->AngularVelocity.X.RawValue += tmp.X.RawValue;
        kBody->AngularVelocity.Y.RawValue += tmp.Y.RawValue;
        kBody->AngularVelocity.Z.RawValue += tmp.Z.RawValue;
        return;
      }
      
      if ((kBody->RotationFreeze & RotationFreezeFlags.FreezeX) == 0) {
        kBody->AngularVelocity.X.RawValue += tmp.X.RawValue;
      }
                
      if ((kBody->RotationFreeze & RotationFreezeFlags.FreezeY) == 0) {
        kBody->AngularVelocity.Y.RawValue += tmp.Y.RawValue;
      }
                
      if ((kBody->RotationFreeze & RotationFreezeFlags.FreezeZ) == 0) {
        kBody->AngularVelocity.Z.RawValue += tmp.Z.RawValue;
      }
    }

    /// <summary>
    /// Clamps the raw perceived inverse mass to the range from the scene's MinContactInverseMass up
    /// to int.MaxValue. With a minimum of raw 100, a value of 50 becomes 100.
    /// </summary>
    private static void EnsurePerceivedMassInverseRawIsWithinRange(PhysicsSceneSettings* settings, Entry3D* entryA, Entry3D* entryB,
      ref long perceivedMassInverseRaw, bool isNormalMass) {
      // Enforce min/max contact mass.
      var rawMin = settings->MinContactInverseMass.RawValue;
      
      var temp = perceivedMassInverseRaw;
      perceivedMassInverseRaw = Math.Clamp(perceivedMassInverseRaw, rawMin, int.MaxValue);
    }

    /// <summary>
    /// A single contact gives one impulse at its point, merged into both linear and angular parts
    /// with the caller's flags. With several contacts, per-contact angular impulses are summed and
    /// divided by the count for dynamic sides before merging. Linear is computed once at the
    /// average contact point, using the constraint record after the per-contact ones.
    /// </summary>
    private static void AccumulateImpulses(Scene3D* scene, ConstraintData* cst, CollisionManifold3D* m, Entry3D* entryA, Entry3D* entryB,
      bool useRotation, ref AccumulatedImpulseCollection accumulatedImpulses, 
      ref QBoolean solved, AccumulatedImpulseFlags flags) {
      ConstraintData* c;
      FPVector3 contactPoint;
      if (m->ContactPointsCount == 1) {
        c = cst;
        contactPoint = CollisionManifold3D.GetContactPoint(m, 0);
        accumulatedImpulses.Accumulate(
          ComputeImpulse(scene, c, m, entryA, entryB, ref contactPoint, useRotation, ref solved),
          flags | AccumulatedImpulseFlags.All);
      } else {
        // if Angular is supposed to be applied, we average the ones of each contact point
        if (useRotation) {
          AccumulatedImpulseCollection averageAngularImpulse = default;
          c = cst;
          for (var i = 0; i < m->ContactPointsCount; ++i, ++c) {
            contactPoint = CollisionManifold3D.GetContactPoint(m, i);
            averageAngularImpulse.Accumulate(
              ComputeImpulse(scene, c, m, entryA, entryB, ref contactPoint, useRotation, ref solved),
              AccumulatedImpulseFlags.Angular | AccumulatedImpulseFlags.Add);
          }

          if (entryA->HasDynamicBody) {
            averageAngularImpulse.A.AngularVelocity.X.RawValue /= m->ContactPointsCount;
            averageAngularImpulse.A.AngularVelocity.Y.RawValue /= m->ContactPointsCount;
            averageAngularImpulse.A.AngularVelocity.Z.RawValue /= m->ContactPointsCount;
          }

          if (entryB->HasDynamicBody) {
            averageAngularImpulse.B.AngularVelocity.X.RawValue /= m->ContactPointsCount;
            averageAngularImpulse.B.AngularVelocity.Y.RawValue /= m->ContactPointsCount;
            averageAngularImpulse.B.AngularVelocity.Z.RawValue /= m->ContactPointsCount;
          }

          accumulatedImpulses.Accumulate(averageAngularImpulse, flags | AccumulatedImpulseFlags.Angular);
        }

        // The averaged linear solve uses record cst + ContactPointsCount, the slot after the
        // per-contact records.
        c = cst + m->ContactPointsCount;
        contactPoint = CollisionManifold3D.GetAverageContactPoint(m);
        accumulatedImpulses.Accumulate(
          ComputeImpulse(scene, c, m, entryA, entryB, ref contactPoint, useRotation, ref solved),
          flags | AccumulatedImpulseFlags.Linear);
      }
    }
    #endregion Velocity Stage

    #region PositionStage

    /// <summary>
    /// Clamps each raw position component to the int range and reports whether anything changed. A
    /// raw value of 3000000000 becomes 2147483647.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool ClampPositionUsableSpace(FPVector3* pos) {
      var gotClamped = false;
      if (pos->X.RawValue < int.MinValue) {
        pos->X.RawValue = int.MinValue;
        gotClamped = true;
      }
      if (pos->X.RawValue > int.MaxValue) {
        pos->X.RawValue = int.MaxValue;
        gotClamped = true;
      }
      if (pos->Y.RawValue < int.MinValue) {
        pos->Y.RawValue = int.MinValue;
        gotClamped = true;
      }
      if (pos->Y.RawValue > int.MaxValue) {
        pos->Y.RawValue = int.MaxValue;
        gotClamped = true;
      }
      if (pos->Z.RawValue < int.MinValue) {
        pos->Z.RawValue = int.MinValue;
        gotClamped = true;
      }
      if (pos->Z.RawValue > int.MaxValue) {
        pos->Z.RawValue = int.MaxValue;
        gotClamped = true;
      }

      return gotClamped;
    }
    #endregion PositionStage

    #region SleepDetection
    
    /// <summary>
    /// Claims islands through an Interlocked counter. An island sleeps only when the smallest sleep
    /// timer among its bodies has reached the configured sleep time, compared as raw integers.
    /// Among those bodies, only ones allowed to sleep are set asleep, with the timer reset and both
    /// velocities zeroed; the rest stay awake.
    /// </summary>
    private static void Task_SleepDetectionIslands(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      try {
        var scene = (Scene3D*)arg;

        // Sleep the island, if timer expires
        var expiry = (int)scene->CachedSettings.SleepTimeSec.RawValue;

        var islands = scene->_islands.GetBuffer();
        while (true) {
          var i = Interlocked.Increment(ref scene->_islandsProcessedSleepDetection) - 1;
          if (i >= scene->_islands.Count) {
            break;
          }

          var island = islands + i;
          // Islands flagged Ignore are skipped and keep their bodies' state.
          if (island->Ignore != false) {
            continue;
          }

          // Sleep the whole island. If one entity has a sleep time lower than the expiry time, the whole island can't sleep
          var entry = island->Entries.GetIterator();
          var minSleepTime = int.MaxValue;
          while (entry.MoveNext()) {
            var courant = *entry.CurrentUnsafe;
            var kinematicBody = courant->Body3D;
            if (kinematicBody->_sleepTimeRawInt < minSleepTime) {
              minSleepTime = kinematicBody->_sleepTimeRawInt;
            }
          }

          // put it to sleep if timer expired
          if (minSleepTime >= expiry) {
            entry.Reset();
            while (entry.MoveNext()) {
              var courant = (Entry3D*)(void*)entry.Current;
              var kBody = courant->Body3D;
              if ((kBody->Config & PhysicsBody3D.ConfigFlags.IsAllowedToSleep) == PhysicsBody3D.ConfigFlags.IsAllowedToSleep) {
                kBody->Status = PhysicsBodyStatus.Asleep;
                kBody->_sleepTimeRawInt = 0;
                kBody->Velocity = default;
                kBody->AngularVelocity = default;
              }
            }
          }
        }
      }
      catch (Exception e) {
        Console.WriteLine(e);
        throw;
      }
    }
    #endregion
    /// <summary>
    /// Does nothing when run; it exists only as a registered task handle that the scheduler can use
    /// as a step between stages.
    /// </summary>
    private static void Task_EmptyBarrier(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
    }
    #endregion

  }
}
