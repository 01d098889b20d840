/*
 * Holds instant replay settings: a snapshot rate and a length in seconds. The default is 3 seconds
 * at 1 snapshot per second, and FromLength builds the settings from both values.
 */
using System;
using Photon.Deterministic;

namespace Quantum
{
  [Serializable]
  public struct InstantReplaySettings
  {
    public Int32 SnapshotsPerSecond;
    public FP    LengthSeconds;
    
    /// <summary>
    /// Forwards reads and writes to LengthSeconds, so both names share one stored value.
    /// </summary>
    [Obsolete("Use LengthSeconds")]
    public FP    LenghtSeconds
    {
      readonly get => LengthSeconds;
      set => LengthSeconds = value;
    }

    public static InstantReplaySettings Default
    {
      get
      {
        return new InstantReplaySettings()
        {
          LengthSeconds = 3,
          SnapshotsPerSecond = 1,
        };
      }
    }

    public static InstantReplaySettings FromLength(FP length, Int32 snapshotsPerSecond)
    {
      return new InstantReplaySettings()
      {
        LengthSeconds = length,
        SnapshotsPerSecond = snapshotsPerSecond,
      };
    }

    public override readonly string ToString()
    {
      return $"({nameof(SnapshotsPerSecond)}: {SnapshotsPerSecond}, {nameof(LengthSeconds)}: {LengthSeconds})";
    }
  }
}
