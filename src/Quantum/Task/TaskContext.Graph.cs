namespace Quantum.Task {
  using System;
  using System.Threading;
  using Profiling;

  /// <summary>
  /// The task graph of a frame: tasks added between BeginFrame and EndFrame, each split into slices, run
  /// by every thread once all the tasks it depends on are done (main thread tasks only on thread 0).
  /// </summary>
  public unsafe partial class TaskContext {
    TaskHandle AddTask(TaskDelegateHandle taskHandle, void* taskArg, int taskSize, int maxSlices, bool mainThread = false, bool root = false) {
      if (_tasksCount >= MAX_TASK_DELEGATES) {
        throw new InvalidOperationException("Out of task slots");
      }
      TaskStruct* task = _tasks + _tasksCount++;
      int id = task->Id;
      *task = default;
      task->Id = id;
      task->Callback = taskHandle.Id;
      task->Arg = taskArg;
      task->MainThread = mainThread;
      task->Root = root;

      // taskSize items in at most maxSlices slices whose sizes differ by one at most: (start, count) pairs.
      int slices = Math.Min(Math.Min(maxSlices, TaskStruct.MAX_SLICES), taskSize);
      int start = 0;
      for (int i = 0; i < slices; ++i) {
        int count = taskSize / slices + (i < taskSize % slices ? 1 : 0);
        task->Slices[i * 2] = start;
        task->Slices[i * 2 + 1] = count;
        start += count;
      }
      task->SlicesCount = Math.Max(0, slices);
      return new TaskHandle(task, false);
    }

    bool IsDone(TaskStruct* task) {
      fixed (int* done = _tasksDone.Tasks) {
        return (Volatile.Read(ref done[task->Id / TaskStruct.DEPS_WORD_BIT_SIZE]) & (1 << (task->Id % TaskStruct.DEPS_WORD_BIT_SIZE))) != 0;
      }
    }

    bool IsReady(TaskStruct* task) {
      fixed (int* done = _tasksDone.Tasks) {
        for (int i = 0; i < TaskStruct.DEPS_WORD_COUNT; ++i) {
          int dependencies = task->Dependencies[i];
          if ((Volatile.Read(ref done[i]) & dependencies) != dependencies) {
            return false;
          }
        }
      }
      return true;
    }

    void CompleteTask(TaskStruct* task) {
      fixed (int* done = _tasksDone.Tasks) {
        Interlocked.Or(ref done[task->Id / TaskStruct.DEPS_WORD_BIT_SIZE], 1 << (task->Id % TaskStruct.DEPS_WORD_BIT_SIZE));
      }
    }

    /// <summary>
    /// Drops the slices of the task and of every task depending on it, and marks them all done.
    /// </summary>
    void ClearAndCompleteTaskRecursive(int index) {
      TaskStruct* task = _tasks + index;
      task->SlicesCount = 0;
      CompleteTask(task);
      for (int i = 0; i < task->ChildrenCount; ++i) {
        ClearAndCompleteTaskRecursive(task->Children[i]);
      }
    }

    private partial class WorkerThread {
      /// <summary>
      /// Runs slices of ready tasks until every task of the frame is done. A task's slices are taken one
      /// at a time, so several threads share it; the thread completing its last slice completes the task.
      /// </summary>
      internal static void TaskExecuteGraph(TaskContext context, int threadIndex, in Profiler profiler) {
        var frame = new FrameThreadSafe(context._frame, threadIndex);
        while (context._running) {
          bool allDone = true;
          bool ran = false;
          for (int i = 0; i < context._tasksCount; ++i) {
            TaskStruct* task = context._tasks + i;
            if (context.IsDone(task)) {
              continue;
            }
            allDone = false;
            if ((task->MainThread && threadIndex != 0) || !context.IsReady(task)) {
              continue;
            }
            int slice;
            while ((slice = task->SlicesTaken.IncrementPre() - 1) < task->SlicesCount) {
              var callback = context._taskDelegates[task->Callback];
              profiler.Start(callback.Sample);
              try {
                using (callback.Marker.Start()) {
                  callback.Delegate(frame, task->Slices[slice * 2], task->Slices[slice * 2 + 1], task->Arg);
                }
              } catch (Exception ex) {
                // Logged and counted as done, so the other threads still see the graph finish.
                InternalLogStreams.LogException?.Log(ex);
              }
              profiler.End();
              ran = true;
              if (TaskStruct.CompleteSlice(task)) {
                context.CompleteTask(task);
              }
            }
          }
          if (allDone) {
            return;
          }
          if (!ran) {
            Thread.Yield();
          }
        }
      }
    }
  }
}
