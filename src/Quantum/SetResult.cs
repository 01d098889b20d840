namespace Quantum {
  /// <summary>
  /// Outcome of setting a component on an entity.
  /// </summary>
  public enum SetResult {
    EntityDoesNotExist = 0,
    ComponentUpdated   = 1,
    ComponentAdded     = 2,
  }
}
