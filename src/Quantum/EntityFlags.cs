using System;

namespace Quantum {
  /// <summary>
  /// State bits of an entity slot, kept in <see cref="EntityInfo"/>.
  /// </summary>
  [Flags]
  public enum EntityFlags {
    /// <summary>
    /// Prediction culling never marks the entity.
    /// </summary>
    NotCullable    = 1 << 0,
    /// <summary>
    /// Destroy was called; the entity goes away when the frame commits its commands.
    /// </summary>
    DestroyPending = 1 << 1,
  }
}
