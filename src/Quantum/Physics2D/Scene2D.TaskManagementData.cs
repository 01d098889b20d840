/*
 * Builds the task chain for one 2D physics step. Each Add call takes the previous handle and
 * returns a new one, so every task waits for the one before it and the stages run strictly in
 * order. The two indexer buffers are sized first because the threaded apply tasks receive slices
 * of them instead of the scene.
 */
namespace Quantum.Physics2D {
  using System;
  using Quantum.Core;
  using Quantum.Task;

  unsafe partial struct Scene2D {
    partial struct TaskManagementData {
      /// <summary>
      /// Adds the step to the task graph after <paramref name="handle"/>, one task after the other:
      /// entries, forces, broadphase and narrowphase (threaded), the callbacks (main thread), the
      /// refresh after them, islands and joints, the velocity solver iterations, penetration
      /// correction, integration, the position solver iterations, sleep and the queries.
      /// </summary>
      internal TaskHandle ScheduleTasks(FrameContext context, TaskHandle handle) {
        var tasks = context.TaskContext;
        var scene = context.Physics2D._scene;
        var settings = &scene->CachedSettings;
        // Clamped so at least one velocity iteration runs even when the setting is zero or
        // negative.
        var iterations = Math.Max(1, settings->SolverIterations);
        var legacy = settings->SolverType == PhysicsCommon.ConstraintsSolverType.LegacyGaussSeidel;
        // The capacity grows with the iteration count because each iteration's apply task takes
        // its own slice, offset by the iteration index.
        EnsureVelocitySolverIndexerCapacity(context.Allocator, GetSolverTypeTaskCount(settings->SolverType) * iterations);
        // At least one slice is reserved even when PositionSolverIterations is zero, in which case
        // the loop below adds no position tasks.
        EnsurePositionSolverIndexerCapacity(context.Allocator, CollisionSolverHjgsTasksCount * Math.Max(1, settings->PositionSolverIterations));

        // Reassigning handle is what orders the chain; passing an older handle instead would let
        // two tasks run side by side.
        handle = tasks.AddSingletonTask(_taskCreateEntries, scene, handle);
        handle = tasks.AddSingletonTask(_taskCreateEntriesMapping, scene, handle);
        handle = tasks.AddSingletonTask(_taskIntegrateForcesFirstHalf, scene, handle);
        handle = tasks.AddSingletonTask(_taskBroadPhaseEntryPreStep, scene, handle);
        handle = tasks.AddSingletonTask(_taskBroadPhaseQueryPreStep, scene, handle);
        handle = tasks.AddThreadedTask(_taskBroadPhase, scene, handle);
        handle = tasks.AddThreadedTask(_taskNarrowPhase, scene, handle);
        handle = tasks.AddSingletonTask(_taskSortCcdManifolds, scene, handle);
        // Both callback tasks run on the main thread, with the CCD callbacks first.
        handle = tasks.AddMainThreadTask(_taskCcdCallbacks, scene, handle);
        handle = tasks.AddMainThreadTask(_taskCallbacks, scene, handle);
        // Must follow the callbacks, since they may destroy entities or disable colliders, and
        // must come before the joint, manifold and island tasks that read the entries.
        handle = tasks.AddSingletonTask(_taskCallbacksUpdateEntries, scene, handle);
        handle = tasks.AddThreadedTask(_taskCallbacksUpdateManifolds, scene, handle);
        handle = tasks.AddSingletonTask(_taskJointsCacheEntries, scene, handle);
        handle = tasks.AddSingletonTask(_taskCollisionSolverCacheManifolds, scene, handle);
        handle = tasks.AddSingletonTask(_taskJointVelocitySolverInit, scene, handle);
        handle = tasks.AddSingletonTask(_taskBuildIslands, scene, handle);
        handle = tasks.AddSingletonTask(_taskBuildJointIslands, scene, handle);
        handle = tasks.AddSingletonTask(_taskIntegrateFirstToi, scene, handle);
        handle = tasks.AddSingletonTask(_taskCollisionSolverInit, scene, handle);
        // The legacy solver runs all its iterations inside one task, so the loop is skipped.
        if (legacy) {
          handle = tasks.AddSingletonTask(_taskVelocitySolverLegacyGS, scene, handle);
        } else {
          for (var i = 0; i < iterations; i++) {
            handle = tasks.AddSingletonTask(_taskCollisionSolverCompute, scene, handle);
            handle = tasks.AddSingletonTask(_taskJointVelocitySolverCompute, scene, handle);
            handle = tasks.AddSingletonTask(_taskVelocitySolverAggregate, scene, handle);
            handle = tasks.AddThreadedTask(_taskVelocitySolverApply, _indexerVelocitySolverTasks + i * CollisionSolverHjgsTasksCount, handle);
          }
        }
        handle = tasks.AddSingletonTask(_taskPenetrationCorrection, scene, handle);
        handle = tasks.AddSingletonTask(_taskIntegrateVelocity, scene, handle);
        for (var i = 0; i < settings->PositionSolverIterations; i++) {
          handle = tasks.AddSingletonTask(_taskPosSolverCompute, scene, handle);
          handle = tasks.AddSingletonTask(_taskPosSolverAggregate, scene, handle);
          handle = tasks.AddThreadedTask(_taskPosSolverApply, _indexerPositionSolverTasks + i * CollisionSolverHjgsTasksCount, handle);
        }
        // Per-entry sleep time has to be gathered before the island pass compares it with the
        // sleep time.
        if (settings->AllowSleeping) {
          handle = tasks.AddSingletonTask(_taskSleepDetectionEntries, scene, handle);
          handle = tasks.AddThreadedTask(_taskSleepDetectionIslands, scene, handle);
        }
        // Queries resolve last, and the returned handle lets the caller chain further work.
        return tasks.AddThreadedTask(_taskQueryResolve, scene, handle);
      }
    }
  }
}
