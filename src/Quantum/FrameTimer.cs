using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum {
  /// <summary>
  /// <para>Use <c>FrameTimer</c> instead of storing <c>FP</c> fields for countdown timers.</para>
  /// <para>Small, fixed-point-based timing utility that stores the "target frame" number.<br />
  ///   Much safer than storing in milliseconds and avoids the hidden pitfalls of subtracting delta from floating point fields.</para>
  /// <para>Counters in Quantum are always deterministic and are expressed in terms of frames or seconds.
  ///   Thus, it isn’t possible to use the real time clock (or stop watch) for measuring time or creating countdowns.<br />
  ///   Instead, any time-based measurement needs to be made by counting frames.
  ///   Those frames can then be converted to seconds, if needed, by comparing them to game's delta time using <c>Deltatime</c> property.</para>
  /// <para>Using <c>FP</c> fields to manually keep track of when a timer started/expired is possible, but is more error-prone than it might appear at first.</para>
  /// <para>Example:</para>
  /// <code>
  /// // some component
  /// FP _ticksTimer;
  /// 
  /// // update
  /// _ticksTimer -= frame.DeltaTime;
  /// if (_ticksTimer > 0) {
  ///   // do something while timer is running
  /// }
  /// </code>
  /// <para>Prefer to use <c>FrameTimer</c> in the example above:</para>
  /// <code>
  /// // some component
  /// FrameTimer _ticksTimer;
  /// 
  /// // update
  /// if (_ticksTimer.IsRunning(frame)) {
  ///   // do something while timer is running
  /// }
  /// </code>
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct FrameTimer {
    /// <summary>
    /// Size in bytes of the explicit layout: two 4-byte frame numbers at offsets 0 and 4.
    /// </summary>
    public const int SIZE = 8;

    /// <summary>A constant for not running timer.</summary>
    public static FrameTimer None;

    /// <summary>The frame number when this timer teminates.</summary>
    [FieldOffset(0)] public int TargetFrame;

    /// <summary>The frame number when this timer was started.</summary>
    [FieldOffset(4)] public int StartFrame;

    /// <summary>    
    /// Test if this timer has ever been set.
    /// </summary>
    public readonly bool IsSet => TargetFrame >= StartFrame && StartFrame > 0;

    /// <summary>
    /// Tests whether this timer is set and has not yet reached its target frame.
    /// </summary>
    /// <param name="frame"></param>
    public readonly bool IsRunning(Quantum.Core.FrameBase frame) => IsSet && TargetFrame > frame.Number;

    /// <summary>
    /// Tests if the timer was running in the current frame but stopped in the update. This is a convenience method
    /// for writing HandleFinished callbacks, as these are called when a countdown finishes in the current frame.
    /// </summary>
    public readonly bool HasStoppedThisFrame(Quantum.Core.FrameBase frame) => !IsRunning(frame) && frame.Number == TargetFrame;

    /// <summary>
    /// Get total remaining frame counts, or 0 if there are no remaining frames left.
    /// </summary>
    /// <param name="frame"></param>
    public readonly int RemainingFrames(Quantum.Core.FrameBase frame) => Math.Max(0, TargetFrame - frame.Number);

    /// <summary>
    /// Converts remaining frame count to seconds using <c>deltaTime</c> from frame instance if possible.
    /// </summary>
    /// <param name="frame"></param>
    public readonly FP RemainingSeconds(Quantum.Core.FrameBase frame) => RemainingFrames(frame) * frame.DeltaTime;

    /// <summary>
    /// Total elapsed frame times since start. 
    /// </summary>
    /// <param name="frame"></param>
    public readonly int ElapsedFrames(Quantum.Core.FrameBase frame) => Math.Max(0, frame.Number - StartFrame);

    /// <summary>
    /// Converts elapsed frame count to seconds using <c>deltaTime</c> from frame instance.
    /// </summary>
    /// <param name="frame"></param>
    public readonly FP ElapsedSeconds(Quantum.Core.FrameBase frame) => ElapsedFrames(frame) * frame.DeltaTime;

    /// <summary>
    /// Restarts the timer from scratch using the original countdown duration since it was initially created.
    /// </summary>
    /// <param name="frame">used to advance the <c>TargetFrame</c> field based on the <c>StartFrame</c></param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Restart(Quantum.Core.FrameBase frame) {
      // Keeps the original duration but rebases it on the current frame, e.g. start 100, target
      // 160, restart at frame 300 gives start 300, target 360. An unset timer restarts with
      // duration 0.
      this = FromFrames(frame, TargetFrame - StartFrame);
    }

    /// <summary>
    /// Create new timer. Instead of constructors <c>From</c> helper methods should be used.
    /// </summary>
    /// <param name="frame">current frame as a base for the new timer</param>
    /// <param name="durationInSeconds">countdown in seconds; will be converted to frames.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FrameTimer FromSeconds(Quantum.Core.FrameBase frame, FP durationInSeconds) {
      // Negative durations count as zero, and the result rounds up so the timer never ends early,
      // e.g. 0.1 s at a delta of 1/60 gives 6 frames.
      return FromFrames(frame, FPMath.CeilToInt(FPMath.Max(FP._0, durationInSeconds) / frame.DeltaTime));
    }

    /// <summary>
    /// Create new timer.
    /// </summary>
    /// /// <param name="frame">current frame as a base for the new timer</param>
    /// <param name="durationInFrames">timer duration in fixed-point frame count</param>
    public static FrameTimer FromFrames(Quantum.Core.FrameBase frame, Int32 durationInFrames) {
      // A negative frame count is clamped to 0, so TargetFrame is never below StartFrame. A timer
      // created on frame 0 still reports IsSet false, because IsSet needs StartFrame above 0.
      return new FrameTimer() {
        TargetFrame = frame.Number + Math.Max(0, durationInFrames),
        StartFrame  = frame.Number,
      };
    }

    /// <summary>
    /// Multiplies by a prime before the XOR so that swapping the two frame numbers changes the
    /// hash.
    /// </summary>
    public override readonly int GetHashCode() {
      return TargetFrame * 397 ^ StartFrame;
    }

    #region DEBUG AND OBSOLETE

    [Obsolete("Use TargetFrame field")]
    public Int32 Value {
      readonly get => TargetFrame;
      set => TargetFrame = value;
    }

    [Obsolete("Use IsSet")]
    public readonly bool IsValid => IsSet;

    [Obsolete("Use IsRunning(FrameBase) == false instead")]
    public bool IsExpired(Quantum.Core.FrameBase frame) => !IsRunning(frame);

    [Obsolete("Use HasStoppedThisFrame(FrameBase) instead")]
    public bool IsExpiredThisFrame(Quantum.Core.FrameBase frame) => HasStoppedThisFrame(frame);

    [Obsolete("Removed API because it was too verbose and confusing")]
    public bool IsExpiredOrNotValid(Quantum.Core.FrameBase frame) => !IsSet || !IsRunning(frame);

    [Obsolete("Use RemainingSeconds(FrameBase)")]
    public FP? RemainingTime(FrameBase frame) => IsSet ? (FP?)Math.Max(0, TargetFrame - frame.Number) * frame.DeltaTime : null;

    [Obsolete("Use ElapsedFrames(FrameBase)")]
    public Int32? TimeInFramesSinceStart(FrameBase frame) {
      var num = frame.Number;
      // Returns null when the current frame is before StartFrame, where ElapsedFrames returns 0.
      return num >= StartFrame ? num - StartFrame : null;
    }

    [Obsolete("Use ElapsedSeconds(FrameBase)")]
    public FP? TimeInSecondsSinceStart(FrameBase frame) {
      var frames = TimeInFramesSinceStart(frame);
      return frames != null ? frames.Value * frame.DeltaTime : null;
    }

    #endregion
  }
}
