using System;

namespace Quantum {
  /// <summary>
  /// Per component type flags, kept by <see cref="ComponentTypeId"/> and in each component buffer.
  /// </summary>
  [Flags]
  public enum ComponentFlags {
    None      = 0,
    /// <summary>
    /// At most one instance of the type exists in a frame.
    /// </summary>
    Singleton = 1 << 0,
  }
}
