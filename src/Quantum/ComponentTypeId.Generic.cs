using System;

namespace Quantum {
  /// <summary>
  /// Registration of one component type, filled by <see cref="ComponentTypeId.Builder.Add{T}"/>.
  /// Id 0 means the type was not registered.
  /// </summary>
  public static class ComponentTypeId<T> where T : unmanaged, IComponent {
    public static Int32              Id;
    public static Int32              Size;
    public static ComponentFlags     Flags;
    public static ComponentCallbacks Callbacks;
  }
}
