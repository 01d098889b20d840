namespace Quantum.Prototypes {
  /// <summary>
  /// Whether a <see cref="FrameTimerPrototype"/> is given in frames or in seconds.
  /// </summary>
  public enum FrameTimerPrototypeMode {
    Frames,
    Seconds,
  }
}
