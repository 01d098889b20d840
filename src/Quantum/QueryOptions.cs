namespace Quantum {
  /// <summary>
  /// What a physics query reports. Two bytes, as it sits at offset 2 of a query.
  /// </summary>
  [System.Flags]
  public enum QueryOptions : ushort {
    HitStatics = 1 << 0,
    HitKinematics = 1 << 1,
    HitDynamics = 1 << 2,
    HitTriggers = 1 << 3,
    ComputeDetailedInfo = 1 << 4,
    DetectOverlapsAtCastOrigin = 1 << 5,
    HitAll = HitStatics | HitKinematics | HitDynamics | HitTriggers,
  }
}
