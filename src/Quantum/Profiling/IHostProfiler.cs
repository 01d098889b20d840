namespace Quantum.Profiling {
  /// <summary>
  /// The host's profiler, given to HostProfiler.Init. Markers are created once by name and then started
  /// and ended around the code they measure; named markers nest and end innermost first.
  /// </summary>
  public interface IHostProfiler {
    HostProfilerMarker CreateMarker(string name);
    void StartMarker(HostProfilerMarker marker);
    void EndMarker(HostProfilerMarker marker);
    void StartNamedMarker(string name);
    void EndLastNamedMarker();
  }
}
