/*
 * Turns the scene's cached settings into one strictly ordered chain of main-thread tasks for a
 * physics step. Every task is added with the previous task's handle as its dependency, so the
 * stages run one after another and each can read what the earlier ones left in the scene. The
 * settings decide which tasks join the chain and how many times the solver groups repeat. The
 * per-step counters are cleared before any task is added.
 */
namespace Quantum.Physics3D {
  using Quantum.Core;
  using Quantum.Task;

  unsafe partial struct Scene3D {
    private partial struct TaskManagementData {
      /// <summary>
      /// Schedules one physics step after taskHandle, each stage depending on the one before:
      /// entries, forces, broad and narrow phase, (CCD and) callbacks, islands, the velocity
      /// solver iterations of the configured solver with the joints, penetration correction,
      /// integration, the joints' position iterations, sleeping and the frame's queries.
      /// Returns the handle of the last stage.
      /// </summary>
      internal TaskHandle ScheduleTasks(FrameContext context, TaskHandle taskHandle) {
        var scene = context.Physics3D._scene3D;
        var tasks = context.TaskContext;
        var settings = &scene->CachedSettings;
        var joints = settings->UseJoints;
        // h always holds the newest task's handle. Each AddMainThreadTask gets h as its
        // dependency, and its result replaces h, which builds the chain.
        var h = taskHandle;
        // The step's counters and islands start over even when the scene was not reset for this
        // frame (as when older ticks are simulated again).
        Reset();
        // The island task only appends islands, so the list is emptied here first.
        scene->_islands.Reset();
        scene->_bucketsProcessedBroadPhase = 0;
        scene->_islandsProcessedSleepDetection = 0;
        scene->_queriesProcessed = 1;

        h = tasks.AddMainThreadTask(_taskCreateEntries, scene, h);
        h = tasks.AddMainThreadTask(_taskCreateEntriesMapping, scene, h);
        h = tasks.AddMainThreadTask(_taskIntegrateForcesFirstHalf, scene, h);
        h = tasks.AddMainThreadTask(_taskBroadPhaseEntryPreStep, scene, h);
        h = tasks.AddMainThreadTask(_taskBroadPhaseQueryPreStep, scene, h);
        h = tasks.AddMainThreadTask(_taskBroadPhase, scene, h);
        h = tasks.AddMainThreadTask(_taskNarrowPhase, scene, h);
        h = tasks.AddMainThreadTask(_taskNarrowPhaseMeshes, scene, h);
        // CCD stages run only when both the scene's cached settings and the frame's physics config
        // allow them; otherwise the narrow phase leads straight to the callbacks.
        if (settings->CCD.AllowCCD && context._physicsConfig.AllowCCD) {
          h = tasks.AddMainThreadTask(_taskSortCcdManifolds, scene, h);
          h = tasks.AddMainThreadTask(_taskIntegrateFirstToi, scene, h);
          h = tasks.AddMainThreadTask(_taskCcdCallbacks, scene, h);
        }
        h = tasks.AddMainThreadTask(_taskCallbacks, scene, h);
        h = tasks.AddMainThreadTask(_taskCallbacksUpdateEntries, scene, h);
        h = tasks.AddMainThreadTask(_taskCallbacksUpdateManifolds, scene, h);
        if (joints) {
          h = tasks.AddMainThreadTask(_taskJointsCacheEntries, scene, h);
        }
        h = tasks.AddMainThreadTask(_taskBuildIslands, scene, h);
        if (joints) {
          h = tasks.AddMainThreadTask(_taskBuildJointIslands, scene, h);
        }

        // The legacy Gauss-Seidel path uses one init task that does manifold caching and contact
        // setup together; the other solver does these in two tasks.
        var legacy = settings->SolverType == PhysicsCommon.ConstraintsSolverType.LegacyGaussSeidel;
        if (legacy) {
          h = tasks.AddMainThreadTask(_taskCollisionSolverInitLegacyGS, scene, h);
        } else {
          h = tasks.AddMainThreadTask(_taskCollisionSolverCacheManifolds, scene, h);
          h = tasks.AddMainThreadTask(_taskCollisionSolverInit, scene, h);
        }
        if (joints) {
          h = tasks.AddMainThreadTask(_taskJointVelocitySolverInit, scene, h);
        }
        // Each iteration uses its own block of CollisionSolverHjgsTasksCount indexers, so capacity
        // for all blocks is ensured before any pointer into the buffer is taken; with 4 iterations
        // the buffer holds 4 blocks.
        EnsureVelocitySolverIndexerCapacity(context.Allocator, CollisionSolverHjgsTasksCount * settings->SolverIterations);
        for (var i = 0; i < settings->SolverIterations; i++) {
          // The legacy solver applies its impulses inside its single task, so one task per
          // iteration is enough.
          if (legacy) {
            h = tasks.AddMainThreadTask(_taskVelocitySolverLegacyGS, scene, h);
            continue;
          }
          // Iteration i's block starts at i * CollisionSolverHjgsTasksCount. The aggregate, mesh
          // aggregate and apply tasks get consecutive indexers from that block as their argument
          // instead of the scene.
          var indexers = _indexerVelocitySolverTasks + i * CollisionSolverHjgsTasksCount;
          h = tasks.AddMainThreadTask(_taskCollisionSolverCompute, scene, h);
          h = tasks.AddMainThreadTask(_taskCollisionSolverAggregate, indexers, h);
          h = tasks.AddMainThreadTask(_taskCollisionSolverAggregateMesh, indexers + 1, h);
          if (joints) {
            h = tasks.AddMainThreadTask(_taskJointVelocitySolverCompute, scene, h);
          }
          h = tasks.AddMainThreadTask(_taskVelocitySolverAggregate, scene, h);
          h = tasks.AddMainThreadTask(_taskVelocitySolverApply, indexers + 2, h);
        }

        // Penetration correction is accumulated after the velocity iterations and before
        // integration, which adds it to the positions.
        h = tasks.AddMainThreadTask(_taskPenetrationCorrection, scene, h);
        h = tasks.AddMainThreadTask(_taskIntegrateVelocity, scene, h);
        if (joints) {
          // Position iterations are scheduled only when joints are used; without joints none run,
          // whatever PositionSolverIterations says.
          for (var i = 0; i < settings->PositionSolverIterations; i++) {
            h = tasks.AddMainThreadTask(_taskPosSolverCompute, scene, h);
            h = tasks.AddMainThreadTask(_taskPosSolverAggregate, scene, h);
            h = tasks.AddMainThreadTask(_taskPosSolverApply, scene, h);
          }
        }
        if (settings->AllowSleeping) {
          h = tasks.AddMainThreadTask(_taskSleepDetectionEntries, scene, h);
          h = tasks.AddMainThreadTask(_taskSleepDetectionIslands, scene, h);
        }
        // The query stage ends every chain, and its handle lets the caller schedule work after the
        // whole step.
        return tasks.AddMainThreadTask(_taskQueryResolve, scene, h);
      }
    }
  }
}
