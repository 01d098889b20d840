using System;

namespace Quantum {
  /// <summary>
  /// Where an event may be raised, and whether it is raised only for verified frames.
  /// </summary>
  [Flags]
  public enum EventFlags {
    Server = 1 << 0,
    Client = 1 << 1,
    Synced = 1 << 2,
  }
}
