namespace Quantum {
  /// <summary>
  /// Called when a component is added to or removed from an entity, with a pointer to its data.
  /// </summary>
  public unsafe delegate void ComponentChangedDelegate(Core.FrameBase f, EntityRef entity, void* component);
}
