namespace Quantum.Task {
  /// <summary>
  /// The work of a task: items [start, start + count) of its slice, with the argument given when the task
  /// was added.
  /// </summary>
  public unsafe delegate void TaskDelegate(FrameThreadSafe frame, int start, int count, void* arg);
}
