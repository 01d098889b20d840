namespace Quantum {
  /// <summary>
  /// Marks a signal interface. A signal is raised on every system implementing it that is enabled in
  /// hierarchy, in system order.
  /// </summary>
  public interface ISignal { }

  /// <summary>
  /// Raised when a component of type T is added to an entity.
  /// </summary>
  public unsafe interface ISignalOnComponentAdded<T> : ISignal where T : unmanaged, IComponent {
    void OnAdded(Frame f, EntityRef entity, T* component);
  }

  /// <summary>
  /// Raised when a component of type T is removed from an entity, before its data is gone.
  /// </summary>
  public unsafe interface ISignalOnComponentRemoved<T> : ISignal where T : unmanaged, IComponent {
    void OnRemoved(Frame f, EntityRef entity, T* component);
  }
}
