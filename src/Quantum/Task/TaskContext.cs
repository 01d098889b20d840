/*
 * Schedules a per-frame graph of tasks over worker threads. The constructor zero-allocates a fixed
 * pool of TaskStruct entries and creates one WorkerThread per reported core. Thread 0 runs on the
 * calling thread, and the ExecuteGraph actions of the others are given to the frame's task runner.
 * Each frame, BeginFrame clears the counts and done bits, callers add tasks through the Add*Task
 * methods and link them with TaskHandle.AddDependency, and EndFrame collects root tasks, completes
 * tasks that are already ready, schedules the workers, runs the graph on thread 0, then polls
 * until the runner finishes. Delegates are registered once and get handle ids that index the
 * _taskDelegates table.
 */
namespace Quantum.Task {
  using System;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Threading;
  using static Photon.Deterministic.Native;
  using Photon.Deterministic;
  using Profiling;
  using Quantum.Core;

  public partial class TaskContext {
    private partial class WorkerThread {
      /// <summary>
      /// A circular queue of task pointers over storage that the caller provides. Push writes at
      /// _head and Pop advances _tail; neither checks _count against _capacity, so callers must
      /// keep the count within bounds.
      /// </summary>
      private struct TaskRingBuffer {
        public unsafe TaskStruct** _items;
        public int _head;
        public int _tail;
        public int _count;
        public int _capacity;

        public unsafe TaskRingBuffer(TaskStruct** items, int capacity) {
          _items = items;
          _head = 0;
          _tail = 0;
          _count = 0;
          _capacity = capacity;
        }

        public unsafe void Push(TaskStruct* item) {
          _items[_head] = item;
          // Wraps around by modulo: with capacity 4, a head of 3 becomes 0.
          _head = (_head + 1) % _capacity;
          _count += 1;
        }

        /// <summary>
        /// Returns nothing; the entry at _tail before the call is the one removed.
        /// </summary>
        public void Pop() {
          _tail = (_tail + 1) % _capacity;
          _count -= 1;
        }
      }
      private readonly TaskContext _context;
      private readonly int _threadIndex;

      public WorkerThread(TaskContext context, bool isMainThread, int threadIndex, DeterministicPlatformInfo platformInfo) {
        _context = context;
        _threadIndex = threadIndex;
      }

      public void ExecuteGraph() {
        // The returned wrapper does nothing while profiling is disabled.
        var profiler = _context._profilerContext.GetProfilerForTaskThread(_threadIndex);

        // Clears this thread's samples at the start of each run, so a report holds the current
        // frame only.
        profiler.Reset();

        TaskExecuteGraph(_context, _threadIndex, in profiler);
      }
    }

    const int TASK_CAN_NOT_RUN = 0;
    const int TASK_CAN_RUN     = 1;
    const int TASK_DONE        = 2;
    /// <summary>
    /// The delegate table is the same size as the task pool.
    /// </summary>
    const int MAX_TASK_DELEGATES = TaskStruct.MAX_TASKS;

    struct TaskDelegateReference {
      public string Name;
      public string Sample;
      public TaskDelegate Delegate;
      public HostProfilerMarker Marker;
    }

    unsafe TaskStruct* _tasks;
    int _tasksCount;

    /// <summary>
    /// Sized to hold one bit for each task id: 1024 / 32 = 32 words.
    /// </summary>
    TasksDone _tasksDone;
    unsafe TaskStruct*[] _taskRoots;
    int _taskRootsCount;

    /// <summary>
    /// Set true by the constructor and false by Dispose through Volatile.Write.
    /// </summary>
    volatile bool _running = false;

    /// <summary>
    /// Slot 0 is never filled because ids start at 1, so an id of 0 means unregistered.
    /// </summary>
    TaskDelegateReference[] _taskDelegates = new TaskDelegateReference[MAX_TASK_DELEGATES];
    int _taskDelegatesCount;

    WorkerThread[] _threads;
    Action[] _threadsActions;

    ProfilerContext _profilerContext;
    FrameBase _frame;
    FrameContext _frameContext;

    public int ThreadCount => _threads.Length;
    public bool SingleThreaded => _threads.Length == 1;
    /// <summary>
    /// Two slices per thread is the most SlicePerThread writes, so this bounds the slices buffer a
    /// caller must pass.
    /// </summary>
    public int SlicePerThreadMaxCount => ThreadCount * 2;
    public int TaskCount => _tasksCount;

    unsafe struct TasksDone {
      public fixed int Tasks[TaskStruct.DEPS_WORD_COUNT];
    }

    //============================================================================================
    // Lifecycle

    public unsafe TaskContext(Allocator allocator, DeterministicPlatformInfo platformInfo, ProfilerContext profilerContext, FrameContext frameContext) {
      // Raises the priority of the thread that builds the context.
      Thread.CurrentThread.Priority = ThreadPriority.Highest;

      _profilerContext = profilerContext;
      _frameContext = frameContext;

      _running = true;

      _tasksDone = default;
      _taskRoots = new TaskStruct*[MAX_TASK_DELEGATES];

      // AllocAndClear zeroes the pool, and each entry gets its index as Id, so _tasks + i is task
      // i.
      _tasks = (TaskStruct*)allocator.AllocAndClear(sizeof(TaskStruct) * MAX_TASK_DELEGATES);
      for (int i = 0; i < MAX_TASK_DELEGATES; ++i) {
        _tasks[i].Id = i;
      }

      // Ensures at least one thread even when CoreCount is 0 or negative.
      _threads = new WorkerThread[Math.Max(1, platformInfo.CoreCount)];
      var actions = new List<Action>();
      for (int i = 0; i < _threads.Length; ++i) {
        _threads[i] = new WorkerThread(this, i == 0, i, platformInfo);
        // Thread 0 is left out because EndFrame runs it directly on the calling thread: 4 cores
        // give 3 scheduled actions.
        if (i > 0) {
          actions.Add(_threads[i].ExecuteGraph);
        }
      }
      _threadsActions = actions.ToArray();
    }

    public unsafe TaskSlicer SlicePerThread(int arrayCount, TaskSlice* slices) {
      return SlicePerThread(null, arrayCount, slices);
    }

    public unsafe TaskSlicer SlicePerThread(AtomicInt* arrayIndexer, int arrayCount, TaskSlice* slices) {
      // Create slice for each thread.
      int slicesCount = ThreadCount == 1 ? 1 : ThreadCount * 2;
      // For example, 10 elements on 2 threads give 4 slices, 2 per slice and 2 left over, so sizes
      // 3, 3, 2, 2 and ranges [0,3), [3,6), [6,8), [8,10).
      int countPerSlice  = arrayCount / slicesCount;
      int remainingCount = arrayCount % slicesCount;

      // This is the extreme case where the array has less elements than the thread count. This is not a common
      // case since each thread should have a handlefull of elements to process. But fooling around with toy configs
      // or as part of playing around with Quantum it might become important.
      if (countPerSlice == 0) {

        // Set the slices to be run count to only use as many as we need and hopefully skipping the
        // worker threads.
        slicesCount = remainingCount;

        // We do not care about the actual division between slices and threads
        // or even how many threads run the slices
        for (int i = 0; i < remainingCount; ++i) {
          slices[i].StartInclusive = i;
          slices[i].EndExclusive = i + 1;
        }

      } else {
        int start = 0;
        for (int i = 0; i < slicesCount; ++i) {
          int extra = i < remainingCount ? countPerSlice + 1 : countPerSlice;
          slices[i].StartInclusive = start;
          slices[i].EndExclusive = start + extra;
          start += extra;
        }
      }

      // With the overload that passes a null indexer, only Next(int, out) is usable, since
      // Next(out) reads through the indexer.
      return new TaskSlicer(arrayIndexer, slices, slicesCount);
    }

    public void BeginFrame(FrameBase frame) {
      // Only counts are reset; pool entries aren't cleared here.
      _tasksCount   = 0;
      _taskRootsCount = 0;
      _frame = frame;

      // Saved in a struct to easily clear.
      _tasksDone = default;
    }

    public unsafe void EndFrame() {
      // With no tasks it returns before any scheduling, leaving _frame as BeginFrame set it.
      if (_tasksCount == 0) {
        // Nothing to do.
        return;
      }

      using var marker = HostProfiler.Markers.TaskContextEndFrame.Start();

      using (HostProfiler.Markers.TaskContextPrepareTaskGraph.Start()) {
        for (int i = 0; i < _tasksCount; ++i) {
          TaskStruct* task = _tasks + i;

          // A task without parents is either a root that starts the graph or a task that nothing
          // can reach, which is dropped with its children. A task with parents but no slices has
          // no work and is completed at once.
          if (task->ParentsCount == 0) {
            if (task->Root) {
              // Root task.
              _taskRoots[_taskRootsCount++] = task;
              CompleteTask(task);
            }
            else {
              ClearAndCompleteTaskRecursive(i);
              InternalLogStreams.LogError?.Log("Task " + _taskDelegates[task->Callback].Name +
                                               " scheduled with no dependency. The task and all it's children will not execute.");
            }
          }
          else if (task->SlicesCount == 0) {
            CompleteTask(task);
          }
        }
      }

      // Thread 0's profiler is also passed to the resource manager while waiting.
      var profiler = _profilerContext.GetProfilerForTaskThread(taskThreadIndex: 0);


      using (HostProfiler.Markers.TaskContextScheduleTaskRunner.Start()) {
        // Workers are scheduled before thread 0 starts, so they run at the same time.
        _frameContext.TaskRunner.Schedule(_threadsActions);
      }
      try {
        using (HostProfiler.Markers.TaskContextTaskExecuteGraph.Start()) {
          WorkerThread.TaskExecuteGraph(this, threadIndex: 0, profiler);
        }
      }
      catch (Exception ex) {
        InternalLogStreams.LogException?.Log(ex);
      }

      // Wait so we don't modify anything. We could potentially run updateview in parallel.
      var resourceManager = _frameContext.ResourceManager;
      // Keeps updating the resource manager, waiting for pending catalog operations, until the
      // runner reports that all scheduled actions are done.
      while (!_frameContext.TaskRunner.PollForComplete()) {
        resourceManager.Update(waitForPendingCatalogOperations: true, profiler);
      }

      // Drops the frame reference once the graph is finished.
      _frame = null;
    }

    internal void SimulationBegin() {

    }

    internal void SimulationEnd() {
      // Updates the resource manager without waiting for pending catalog operations and without a
      // profiler.
      this._frameContext.ResourceManager.Update(waitForPendingCatalogOperations: false, profiler: default);
    }

    internal unsafe void Dispose() {
      // The volatile write makes the cleared flag visible to other threads; the pool is freed
      // through the frame context's allocator.
      Volatile.Write(ref _running, false);

      _frameContext.Allocator.Free(_tasks);
    }

    public void RegisterDelegate(TaskDelegate taskDelegate, ref TaskDelegateHandle taskDelegateHandle) {
      // An id other than 0 means the handle is already registered, so a second call does nothing;
      // the delegate's method name is used as the name.
      if (taskDelegateHandle.Id == 0) {
        RegisterDelegate(taskDelegate, taskDelegate.Method.Name, ref taskDelegateHandle);
      }
    }

    public void RegisterDelegate(TaskDelegate taskDelegate, string name, ref TaskDelegateHandle taskDelegateHandle) {
      if (taskDelegateHandle.Id == 0) {
        // In cases where the task delegate param appears two time, we risk overflowing
        if (_taskDelegatesCount + 1 >= MAX_TASK_DELEGATES)
          throw new InvalidOperationException("Out of Task Delegate slots");

        taskDelegateHandle = new TaskDelegateHandle(++_taskDelegatesCount);
        if (_taskDelegates[taskDelegateHandle.Id].Delegate != null)
          throw new InvalidOperationException();

        _taskDelegates[taskDelegateHandle.Id].Delegate = taskDelegate;
        // Sample stores the name with a fixed suffix, while Name keeps the bare name used by
        // EndFrame's error log.
        _taskDelegates[taskDelegateHandle.Id].Sample = name + " #13a0cf";
        _taskDelegates[taskDelegateHandle.Id].Name = name;
        // The marker comes from whichever host is installed at registration; with none it is zero,
        // and a host installed later doesn't give markers to delegates registered before it.
        _taskDelegates[taskDelegateHandle.Id].Marker = HostProfiler.CreateMarker(name);
      }
    }

    public unsafe TaskHandle AddArrayTask(TaskDelegateHandle taskHandle, void* taskArg,
                                          int taskSize,
                                          int maxSlices = TaskStruct.MAX_SLICES) {
      // Takes taskSize items split into at most maxSlices slices.
      return AddTask(taskHandle, taskArg, taskSize, maxSlices);
    }

    public unsafe TaskHandle AddArrayTask(TaskDelegateHandle taskHandle, void* taskArg,
                                          int taskSize, TaskHandle dependancy,
                                          int maxSlices = TaskStruct.MAX_SLICES) {
      var handle = AddArrayTask(taskHandle, taskArg, taskSize, maxSlices);
      // The dependency is added through the returned handle after the task is created.
      handle.AddDependency(dependancy);
      return handle;
    }

    public unsafe TaskHandle AddSingletonTask(TaskDelegateHandle taskHandle, void* taskArg) {
      // One item in one slice.
      return AddTask(taskHandle, taskArg, 1, 1);
    }

    public unsafe TaskHandle AddSingletonTask(TaskDelegateHandle taskHandle, void* taskArg, TaskHandle dependancy) {
      var handle = AddSingletonTask(taskHandle, taskArg);
      handle.AddDependency(dependancy);
      return handle;
    }

    public unsafe TaskHandle AddThreadedTask(TaskDelegateHandle taskHandle, void* taskArg) {
      // One slice per thread, capped at MAX_SLICES: 48 threads give 32.
      int count = Math.Min(TaskStruct.MAX_SLICES, _threads.Length);
      return AddTask(taskHandle, taskArg, count, count);
    }

    public unsafe TaskHandle AddThreadedTask(TaskDelegateHandle taskHandle, void* taskArg, TaskHandle dependancy) {
      var handle = AddThreadedTask(taskHandle, taskArg);
      handle.AddDependency(dependancy);
      return handle;
    }

    public unsafe TaskHandle AddMainThreadTask(TaskDelegateHandle taskHandle, void* taskArg) {
      // The mainThread flag pins the task to the main thread.
      return AddTask(taskHandle, taskArg, 1, 1, mainThread: true);
    }

    public unsafe TaskHandle AddMainThreadTask(TaskDelegateHandle taskHandle, void* taskArg,
                                               TaskHandle dependancy) {
      var task = AddTask(taskHandle, taskArg, 1, 1, mainThread: true);
      task.AddDependency(dependancy);
      return task;
    }

    public unsafe TaskHandle AddRootTask() {
      // Has no delegate (handle id 0), no argument and no slices; EndFrame starts the graph from
      // parentless roots.
      return AddTask(new TaskDelegateHandle(), null, 0, 0, mainThread: true, root: true);
    }
  }

  //============================================================================================
  // Helper classes.

  public struct TaskDelegateHandle {
    /// <summary>
    /// The default value 0 means unregistered.
    /// </summary>
    internal readonly int Id;
    public readonly bool IsValid => Id > 0;

    internal TaskDelegateHandle(int id) {
      Id = id;
    }
  }

  public struct TaskHandle {
    readonly unsafe TaskStruct* _task;
    readonly bool _isRoot;

    /// <summary>
    /// Has no task pointer but still reports IsValid through the root flag.
    /// </summary>
    public static unsafe TaskHandle Root => new TaskHandle(null, true);

    public readonly unsafe bool IsValid => (_isRoot || _task != null);

    internal unsafe TaskHandle(TaskStruct* task, bool isRoot) {
      _task = task;
      _isRoot = isRoot;
    }

    public unsafe void AddDependency(TaskHandle other) {
      //We're never going to add a dependency on root.
      if (other._isRoot) {
        return;
      }

      //No need to add dependency on root.
      if (_isRoot) {
        return;
      }

      //Add child to other task
      TaskStruct.AddDependancy(this._task, other._task);
    }
  }
}
