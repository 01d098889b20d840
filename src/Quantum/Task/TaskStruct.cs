/*
 * Defines a fixed-size unmanaged task record with inline dependency bits, parent and child index
 * lists and slice ranges. TaskSlicer hands precomputed slices to threads either through a shared
 * atomic counter or by an explicit index.
 */
using Photon.Deterministic;

namespace Quantum.Task {
  internal unsafe partial struct TaskStruct {
    public const int MAX_SLICES   = 32;
    public const int MAX_TASKS    = 1024;
    public const int MAX_CHILDREN = 8;
    public const int MAX_PARENTS  = 8;

    /// <summary>
    /// 1024 / 32 gives 32 words, so Dependencies has one bit for each task id.
    /// </summary>
    public const int DEPS_WORD_BIT_SIZE = sizeof(int) * 8; // 32 bit
    public const int DEPS_WORD_COUNT    = MAX_TASKS / DEPS_WORD_BIT_SIZE;

    public int                  Id;
    public int                  Callback;
    public fixed int            Dependencies[DEPS_WORD_COUNT];
    public fixed int            Parents[MAX_PARENTS];
    public int                  ParentsCount;
    public fixed int            Children[MAX_CHILDREN];
    public int                  ChildrenCount;
    public void*                Arg;
    public int                  SlicesCount;
    public bool                 MainThread;
    public bool                 Root;
    public AtomicInt            SlicesTaken;
    public AtomicInt            SlicesCompleted;

    // Passing pointers around the codegen and what not would be very cumbersome so instead
    // we use fixed https://learn.microsoft.com/en-us/dotnet/csharp/language-reference/operators/fixed-size-buffers
    public fixed int            Slices[MAX_SLICES * 2];

    public static bool CompleteSlice(TaskStruct* task) {
      // Returns true only for the call whose count reaches SlicesCount: with 4 slices the fourth
      // completion returns true and a fifth throws. The uint cast turns a negative count into a
      // large value, so that throws too.
      var prev = task->SlicesCompleted.IncrementPre();
      if ((uint)prev > task->SlicesCount)
        throw new System.InvalidOperationException();
      return prev == task->SlicesCount;
    }
  }

  public struct TaskSlicer {

    unsafe AtomicInt* _indexer;
    unsafe TaskSlice* _slices;
    int _slicesCount;

    public unsafe TaskSlicer(AtomicInt* indexer, TaskSlice* slices, int slicesCount) {
      _indexer = indexer;
      _slices = slices;
      _slicesCount = slicesCount;
    }

    public unsafe bool Next(out TaskSlice slice) {
      // Each call claims the next index from the shared counter: starting from 0, the first call
      // gets slice 0, and calls past the last slice return false.
      var sliceIndex = (_indexer->IncrementPre() - 1);
      if (sliceIndex < _slicesCount) {
        slice = _slices[sliceIndex];
        return true;
      }

      slice = default;
      return false;
    }

    /// <summary>
    /// Uses no counter; the caller picks the index, and an index out of range returns false.
    /// </summary>
    public unsafe bool Next(int index, out TaskSlice slice) {
      if (index < _slicesCount) {
        slice = _slices[index];
        return true;
      }

      slice = default;
      return false;
    }
  }

  public struct TaskSlice {
    public int StartInclusive;
    public int EndExclusive;
    /// <summary>
    /// For example, [3,6) gives 3.
    /// </summary>
    public readonly int Count => EndExclusive - StartInclusive;
  }
}
