/*
 * Records timestamped samples for each task thread and gathers them into reports. ProfilerContext
 * holds one ProfilerInternal per thread slot, created the first time Reset turns profiling on.
 * Threads receive a Profiler ref struct that wraps either that slot's profiler or null, so every
 * call is a no-op while profiling is disabled. Each ProfilerInternal appends Begin, End and Event
 * samples with Stopwatch timestamps into a growing array, and its Reset only rewinds the count.
 * CreateReport turns the per-thread samples into serializable ProfilerContextData, and
 * StoreFrameTime keeps the longest per-thread span in milliseconds for GetFrameTimeAverage.
 */
namespace Quantum.Profiling {
  using System.Threading;
  using Core;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Runtime.CompilerServices;
  using System;

  /// <summary>
  /// As a ref struct it can't be kept in class fields or boxed, so callers fetch a fresh one from
  /// ProfilerContext; the wrapped profiler may be null.
  /// </summary>
  public readonly ref struct Profiler {
    readonly ProfilerInternal _profiler;

    internal Profiler(ProfilerInternal profiler) {
      _profiler = profiler;
    }

    public bool IsValid {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _profiler != null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Event(string name) {
      _profiler?.Event(name);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Start(string name) {
      _profiler?.Start(name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void End() {
      _profiler?.End();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Reset() {
      _profiler?.Reset();
    }

    /// <summary>
    /// Starts the sample in the constructor and ends it in Dispose, and with a null profiler both
    /// steps do nothing.
    /// </summary>
    public readonly struct ProfilerScope : IDisposable {
      readonly ProfilerInternal _profiler;

      internal ProfilerScope(ProfilerInternal profiler, string name) {
        _profiler = profiler;
        _profiler?.Start(name);
      }

      public void Dispose() {
        _profiler?.End();
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ProfilerScope Scope(string name) {
      return new ProfilerScope(_profiler, name);
    }
  }

  public class ProfilerContext {

    /// <summary>
    /// Stopwatch ticks per second; TicksToMS uses it and CreateReport copies it into the report.
    /// </summary>
    long _frequency;
    /// <summary>
    /// Increased atomically by SimulationBegin and reported as SimulationId.
    /// </summary>
    int _simulationCounter;
    bool _enabled;
    /// <summary>
    /// Taken by Reset and CreateReport so they don't interleave; the other members don't lock it.
    /// </summary>
    object _lock;

    ProfilerInternal[] _taskThreadProfilers;
    List<double> _frameTimes;

    public ProfilerContext(int threadCount) {
      _lock = new object();
      _frequency = Stopwatch.Frequency;
      _frameTimes = new List<double>();
      // Slots stay null until Reset(true); slot 0 is the main thread.
      _taskThreadProfilers = new ProfilerInternal[threadCount];
      _enabled = false;
    }

    public double GetFrameTimeAverage() {
      if (_frameTimes.Count == 0)
        return 0.0;

      // Averages every value StoreFrameTime has added; nothing in this class removes entries.
      return _frameTimes.Average();
    }

    public void SimulationBegin() {
      Interlocked.Increment(ref _simulationCounter);
    }

    public void Reset(bool enabled) {
      lock (_lock) {
        _frequency = Stopwatch.Frequency;
        // New profilers are created only when switching from disabled to enabled, and only for
        // empty slots, so existing ones are reused after disabling and enabling again.
        if (enabled && !_enabled) {
          for (int i = 0; i < _taskThreadProfilers.Length; ++i) {
            ref var item = ref _taskThreadProfilers[i];
            if (item == null) {
              // For example, slot 0 is named "Main Thread" and slot 2 "Worker Thread #2".
              item = new ProfilerInternal(i == 0 ? "Main Thread" : $"Worker Thread #{i}");
            }
          }
        }

        _enabled = enabled;

        // Runs whether enabling or disabling, so the next report starts from empty sample lists.
        foreach (var it in _taskThreadProfilers) {
          it?.Reset();
        }
      }
    }

    public void StoreFrameTime() {
      // Takes the longest span across threads: spans of 5000 and 8000 ticks give 8000.
      long maxTime = 0;
      foreach (var it in _taskThreadProfilers) {
        if (it != null) {
          maxTime = Math.Max(maxTime, it.Time);
        }
      }
      // Zero means no thread has samples, and skipping that case keeps empty frames from pulling
      // the average toward zero.
      if (maxTime != 0)
        _frameTimes.Add(TicksToMS(maxTime));
    }

    public double TicksToMS(long ticks) {
      // For example, 20000 ticks at a frequency of 10,000,000 gives 20000 / 10,000,000 * 1000 =
      // 2.0 ms.
      return (double)ticks / _frequency * 1000.0;
    }

    public ProfilerContextData CreateReport(int frame, bool isVerified) {
      lock (_lock) {
        // When disabled the report is default, with Profilers null and Frame 0.
        if (!_enabled) {
          return default;
        }

        return new ProfilerContextData {
          Frame        = frame,
          Frequency    = _frequency,
          Profilers    = ArrayUtils.Map<ProfilerInternal, ProfilerData>(_taskThreadProfilers, x => x?.Report() ?? default),
          IsVerified   = isVerified,
          SimulationId = _simulationCounter,
        };
      }
    }

    public Profiler GetProfilerForTaskThread(int taskThreadIndex) {
      // While disabled the array isn't indexed and the wrapper holds null; while enabled the index
      // must be below the thread count passed to the constructor.
      return new Profiler(
        _enabled ? _taskThreadProfilers[taskThreadIndex] : null
      );
    }

    public Profiler GetProfilerForTaskThread(FrameThreadSafe frame) {
      // Uses the frame's Thread value as the slot index.
      return GetProfilerForTaskThread(frame.Thread);
    }

    public bool IsEnabled {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _enabled;
    }
  }

  [Serializable]
  public struct ProfilerContextData {
    public int Frame;
    public long Frequency;
    public ProfilerData[] Profilers;
    public bool IsVerified;
    public int SimulationId;

    public ProfilerContextData Clone() {
      var clone = this;
      // Replaces Profilers with a mapped array whose elements come from ProfilerData.Clone, so the
      // clone doesn't share the original array field.
      clone.Profilers = ArrayUtils.Map<ProfilerData, ProfilerData>(clone.Profilers, x => x.Clone());
      return clone;
    }
  }

  [Serializable]
  public struct ProfilerData {
    public string Name;
    public Sample[] Samples;

    public ProfilerData Clone() {
      var clone = this;
      clone.Samples = ArrayUtils.Clone(Samples);
      return clone;
    }
  }

  /// <summary>
  /// Collects the samples of one thread. Appends use plain writes to the count, while Reset and
  /// Report use Volatile on it.
  /// </summary>
  internal sealed class ProfilerInternal {

    Sample[] _samples;
    int _samplesCount;

    string _name;

    /// <summary>
    /// Min, Max and Time assume samples are appended in timestamp order, so the first sample is the
    /// earliest and the last the latest.
    /// </summary>
    public long Min => (_samplesCount > 0) ? _samples[0].Time : 0;
    public long Max => (_samplesCount > 0) ? _samples[_samplesCount - 1].Time : 0;
    public long Time => (_samplesCount > 0) ? _samples[_samplesCount - 1].Time - _samples[0].Time : 0;

    internal ProfilerInternal(string name) {
      _name = name;
      // Starts with room for 1024 samples, and ExpandSamples doubles it as needed: 1024, 2048,
      // 4096.
      _samples = new Sample[1024];
      _samplesCount = 0;
    }

    internal void Reset() {
      // Only the count is rewound; old entries stay in the array until new samples overwrite them.
      Volatile.Write(ref _samplesCount, 0);
    }

    internal ProfilerData Report() {
      return new ProfilerData {
        Name = _name,
        Samples = ArrayUtils.Slice(_samples, Volatile.Read(ref _samplesCount)),
      };
    }

    public void Event(string name) {
      // Growing before the write keeps the index _samplesCount++ within the array.
      if (_samplesCount == _samples.Length) {
        ExpandSamples();
      }

      Sample sample;
      sample.Name = name;
      sample.Time = Stopwatch.GetTimestamp();
      sample.Type = SampleType.Event;
      _samples[_samplesCount++] = sample;
    }
    public void Start(string name) {
      if (_samplesCount == _samples.Length) {
        ExpandSamples();
      }

      Sample sample;
      sample.Name = name;
      sample.Time = Stopwatch.GetTimestamp();
      sample.Type = SampleType.Begin;
      _samples[_samplesCount++] = sample;
    }

    public void End() {
      if (_samplesCount == _samples.Length) {
        ExpandSamples();
      }

      Sample sample;
      // End samples carry no name; they match the latest open Begin by nesting order.
      sample.Name = null;
      sample.Type = SampleType.End;
      sample.Time = Stopwatch.GetTimestamp();
      _samples[_samplesCount++] = sample;
    }

    void ExpandSamples() {
      Array.Resize(ref _samples, _samples.Length * 2);
    }
  }

  [Serializable]
  public struct Sample {

    public SampleType Type;
    public long Time;
    public string Name;

    /// <summary>
    /// Builds an Event sample with Time 0, which the caller must set.
    /// </summary>
    public Sample(string name) {
      this.Name = name;
      Type = SampleType.Event;
      Time = default;
    }
  }
}
