/*
 * Sends profiling markers from the simulation to a profiler that the host provides through
 * IHostProfiler. Init stores the host and builds a fixed set of named markers through it, and
 * Reset clears both. A marker is an opaque nint handle, and a zero value makes Start and End do
 * nothing, so code that runs before Init or after Reset records nothing. Marker Start returns a
 * scope struct whose Dispose ends that same marker, so a `using` block pairs each begin with its
 * end. Named markers use the static Start/End pair instead and pass no handle.
 */
using System;
using System.Runtime.CompilerServices;

namespace Quantum.Profiling {
  public static class HostProfiler {

    /// <summary>
    /// Null until Init, and every call site null-checks it, so profiling calls do nothing when no
    /// host is installed.
    /// </summary>
    internal static IHostProfiler Impl;

    /// <summary>
    /// Default until Init, so every marker has RawValue 0 and its Start and End return early.
    /// </summary>
    public static HostProfilerMarkers Markers;

    public static void Init(IHostProfiler hostProfiler) {
      // Rejects null so Init can never leave Impl unset, and stores the host before the marker set
      // is built.
      Impl = hostProfiler ?? throw new ArgumentNullException(nameof(hostProfiler));
      Markers = new HostProfilerMarkers(hostProfiler);
    }

    public static void Reset() {
      // After this, CreateMarker returns default markers, and the static Start and End no longer
      // reach any host.
      Impl  = default;
      Markers = default;
    }

    /// <summary>
    /// The returned scope is always default and carries nothing, so its Dispose simply calls End;
    /// each Start must be matched by exactly one Dispose or End.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static HostProfilerNamedMarkerScope Start(string sample) {
      Impl?.StartNamedMarker(sample);
      return default;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void End() {
      // No name is passed, so the host ends whichever named marker was started last, and nested
      // scopes must close in reverse order.
      Impl?.EndLastNamedMarker();
    }

    public static HostProfilerMarker CreateMarker(string name) {
      // Yields a default marker (RawValue 0, IsValid false) when no host is installed, and such a
      // marker ignores Start and End.
      return Impl?.CreateMarker(name) ?? default;
    }

    /// <summary>
    /// The true flag makes any call a compile error, and the body does nothing.
    /// </summary>
    [Obsolete("No longer functional. Use Init(IHostProfiler) instead.", true)]
    public static void Init(Action<string> start, Action end) { }

    [Obsolete("No longer functional. Use Init(IHostProfiler) instead.", true)]
    public static void InitThread(Action<string, string> start, Action end) { }

    [Obsolete("No longer functional. Use Start(string) instead.", true)]
    public static void StartDebug(string sample) { }

    [Obsolete("No longer functional. Use Dispose on the returned HostProfilerScope instead.", true)]
    public static void EndDebug() { }
  }

  public readonly struct HostProfilerMarker {
    /// <summary>
    /// A handle whose meaning is up to the host; only the value 0 is treated as "no marker".
    /// </summary>
    public readonly nint RawValue;
    public HostProfilerMarker(nint rawValue) => RawValue = rawValue;
    public bool IsValid {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => RawValue != 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public HostProfilerMarkerScope Start() {
      // A zero marker returns a default scope, which holds a zero marker, so its Dispose also
      // returns early.
      if (RawValue == 0)
        return default;

      // Impl is null-checked here. A non-zero marker implies it came from a host. After Reset,
      // markers held elsewhere still point at the cleared Impl.
      HostProfiler.Impl?.StartMarker(this);
      // The scope keeps a copy of this marker, so Dispose ends the same handle that was started.
      return new HostProfilerMarkerScope(this);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void End() {
      // Mirrors the check in Start, so ending an invalid marker never reaches the host.
      if (RawValue == 0)
        return;

      HostProfiler.Impl?.EndMarker(this);
    }
  }

  /// <summary>
  /// Built once by Init; each field is a marker that the host creates for a display name, and the
  /// simulation starts and ends these by field.
  /// </summary>
  public readonly struct HostProfilerMarkers {

    public readonly HostProfilerMarker CopyEntityInfo;
    public readonly HostProfilerMarker CopyComponentData;
    public readonly HostProfilerMarker DynamicDBCopyFromIncrementAll;
    public readonly HostProfilerMarker DynamicDBCopyFromDisposeAll;
    public readonly HostProfilerMarker TaskContextEndFrame;
    public readonly HostProfilerMarker TaskContextPrepareTaskGraph;
    public readonly HostProfilerMarker TaskContextScheduleTaskRunner;
    public readonly HostProfilerMarker TaskContextTaskExecuteGraph;
    public readonly HostProfilerMarker CalculateChecksumInternal;
    public readonly HostProfilerMarker FrameCopy;
    public readonly HostProfilerMarker FrameCopyHeap;
    public readonly HostProfilerMarker FrameCopyGlobals;
    public readonly HostProfilerMarker FrameCopyUser;
    public readonly HostProfilerMarker InvokeEvents;
    public readonly HostProfilerMarker RaiseEvent;
    public readonly HostProfilerMarker RecordingSnapshots;
    public readonly HostProfilerMarker OnSimulate;
    public readonly HostProfilerMarker OnSimulateInitProfiler;
    public readonly HostProfilerMarker OnSimulateApplyInputs;
    public readonly HostProfilerMarker OnSimulateBegin;
    public readonly HostProfilerMarker OnSimulateUpdatePlayerData;
    public readonly HostProfilerMarker OnSimulateSchedulingTasks;
    public readonly HostProfilerMarker InvokeOnChecksumErrorFrameDump;
    public readonly HostProfilerMarker InvokeOnUpdateView;
    public readonly HostProfilerMarker InvokeOnSimulateFinished;
    public readonly HostProfilerMarker InvokeOnEvent;

    /// <summary>
    /// Calls CreateMarker on the profiler it is given rather than on HostProfiler.Impl, so it needs
    /// a non-null profiler and creates all 26 markers in field order.
    /// </summary>
    public HostProfilerMarkers(IHostProfiler profiler) {
      CopyEntityInfo = profiler.CreateMarker("Copy Entity Info");
      CopyComponentData = profiler.CreateMarker("Copy Component Data");
      DynamicDBCopyFromIncrementAll = profiler.CreateMarker("DynamicAssetDB.CopyFrom.IncrementAll");
      DynamicDBCopyFromDisposeAll = profiler.CreateMarker("DynamicAssetDB.CopyFrom.DisposeAll");
      TaskContextEndFrame = profiler.CreateMarker("Quantum.TaskContext.EndFrame");
      TaskContextPrepareTaskGraph = profiler.CreateMarker("Prepare Task Graph");
      TaskContextScheduleTaskRunner = profiler.CreateMarker("Schedule Task Runner");
      TaskContextTaskExecuteGraph = profiler.CreateMarker("WorkerThread.TaskExecuteGraph");
      CalculateChecksumInternal = profiler.CreateMarker("CalculateChecksumInternal");
      FrameCopy = profiler.CreateMarker("Frame Copy");
      FrameCopyHeap = profiler.CreateMarker("Copy Heap");
      FrameCopyGlobals = profiler.CreateMarker("Copy Globals");
      FrameCopyUser = profiler.CreateMarker("Copy User");
      InvokeEvents = profiler.CreateMarker("QuantumGame.InvokeEvents");
      RaiseEvent = profiler.CreateMarker("QuantumGame.RaiseEvent");
      RecordingSnapshots = profiler.CreateMarker("QuantumGame.RecordingSnapshots");
      OnSimulate = profiler.CreateMarker("QuantumGame.OnSimulate");
      OnSimulateInitProfiler = profiler.CreateMarker("Init Profiler");
      OnSimulateApplyInputs = profiler.CreateMarker("ApplyInputs");
      OnSimulateBegin = profiler.CreateMarker("OnSimulateBegin");
      OnSimulateUpdatePlayerData = profiler.CreateMarker("UpdatePlayerData");
      OnSimulateSchedulingTasks = profiler.CreateMarker("Scheduling Tasks");
      InvokeOnChecksumErrorFrameDump = profiler.CreateMarker("QuantumGame.InvokeOnChecksumErrorFrameDump");
      InvokeOnUpdateView = profiler.CreateMarker("QuantumGame.InvokeOnUpdateView");
      InvokeOnSimulateFinished = profiler.CreateMarker("QuantumGame.InvokeOnSimulateFinished");
      InvokeOnEvent = profiler.CreateMarker("QuantumGame.InvokeOnEvent");
    }
  }

  public readonly struct HostProfilerMarkerScope : IDisposable {
    /// <summary>
    /// The marker ended by Dispose.
    /// </summary>
    readonly HostProfilerMarker cb;

    public HostProfilerMarkerScope(HostProfilerMarker marker) {
      cb = marker;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose() {
      // A default scope holds a zero marker, so this End returns without touching the host.
      cb.End();
    }
  }

  /// <summary>
  /// Has no state; Dispose always calls HostProfiler.End, which itself does nothing when no host is
  /// installed.
  /// </summary>
  public struct HostProfilerNamedMarkerScope : IDisposable {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose() {
      HostProfiler.End();
    }
  }
}
