namespace Quantum {
  /// <summary>
  /// When a frame applies the component removals and entity destructions queued during a tick.
  /// </summary>
  public enum CommitCommandsModes {
    /// <summary>
    /// When the frame's simulation ends.
    /// </summary>
    OnFrameSimulationEnd   = 0,
    /// <summary>
    /// When the next simulation of the frame begins.
    /// </summary>
    OnFrameSimulationBegin = 1,
  }
}
