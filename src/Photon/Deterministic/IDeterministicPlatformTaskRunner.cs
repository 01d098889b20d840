namespace Photon.Deterministic {
  using System;

  /// <summary>
  /// Runs the simulation's worker actions on the platform's threads.
  /// </summary>
  public interface IDeterministicPlatformTaskRunner : IDisposable {
    /// <summary>
    /// Starts every action; returns without waiting for them.
    /// </summary>
    void Schedule(Action[] delegates);

    /// <summary>
    /// True once every action of the last <see cref="Schedule"/> has finished.
    /// </summary>
    bool PollForComplete();
  }
}
