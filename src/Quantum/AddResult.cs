namespace Quantum {
  /// <summary>
  /// Outcome of adding a component to an entity.
  /// </summary>
  public enum AddResult {
    EntityDoesNotExist     = 0,
    ComponentAlreadyExists = 1,
    ComponentAdded         = 2,
  }
}
