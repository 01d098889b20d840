namespace Quantum {
  /// <summary>
  /// Marks an unmanaged struct that the frame stores in its component buffers. Each type gets an id
  /// from <see cref="ComponentTypeId"/> when it is registered.
  /// </summary>
  public interface IComponent {
  }

  /// <summary>
  /// A component of which a frame holds at most one instance, reached through the frame's
  /// singleton methods (GetSingleton, SetSingleton, ...).
  /// </summary>
  public interface IComponentSingleton : IComponent {
  }
}
