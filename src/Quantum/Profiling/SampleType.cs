namespace Quantum.Profiling {
  /// <summary>
  /// Kind of a profiler sample: a single point in time, or the begin or end of a measured span.
  /// </summary>
  public enum SampleType : byte {
    Event,
    Begin,
    End,
  }
}
