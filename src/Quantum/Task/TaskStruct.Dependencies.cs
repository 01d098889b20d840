namespace Quantum.Task {
  internal unsafe partial struct TaskStruct {
    /// <summary>
    /// Makes task wait for parent: parent's bit in task's Dependencies, and each in the other's links.
    /// </summary>
    public static void AddDependancy(TaskStruct* task, TaskStruct* parent) {
      if (task->ParentsCount >= MAX_PARENTS || parent->ChildrenCount >= MAX_CHILDREN) {
        throw new System.InvalidOperationException($"Task {task->Id} or {parent->Id} has too many dependencies");
      }
      task->Parents[task->ParentsCount++] = parent->Id;
      parent->Children[parent->ChildrenCount++] = task->Id;
      task->Dependencies[parent->Id / DEPS_WORD_BIT_SIZE] |= 1 << (parent->Id % DEPS_WORD_BIT_SIZE);
    }
  }
}
