/*
 * Builds a FrameTimer from a count of frames or of seconds, picked by Mode; a count of zero or
 * below gives FrameTimer.None instead of a running timer.
 */
using System;
using Quantum.Core;
using Quantum.Profiling;
using Photon.Deterministic;

namespace Quantum.Prototypes {
  [Serializable]
  [Prototype(typeof(FrameTimer))]
  public class FrameTimerPrototype : StructPrototype {
    public FrameTimerPrototypeMode Mode;
    [DrawIf("Mode", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    [Unit(Units.Frames)]
    public Int32 Frames;
    [DrawIf("Mode", 1L, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    [Unit(Units.Seconds)]
    public FP Seconds;

    public void Materialize(FrameBase frame, ref FrameTimer result, in PrototypeMaterializationContext context) {
      // A Mode outside the two handled cases leaves result unchanged.
      switch (Mode) {
        case FrameTimerPrototypeMode.Frames:
          // Frames = 0 and Frames = -5 both yield None; only a positive count reaches FromFrames.
          result = Frames > 0 ? FrameTimer.FromFrames(frame, Frames) : FrameTimer.None;
          break;
        case FrameTimerPrototypeMode.Seconds:
          result = Seconds > 0 ? FrameTimer.FromSeconds(frame, Seconds) : FrameTimer.None;
          break;
      }

    }
  }
}
