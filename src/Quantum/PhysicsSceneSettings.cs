/*
 * Stores a frame's physics settings in a fixed-size struct with explicit field offsets, built from
 * a PhysicsCommon.Config. The constructor copies each plain setting, builds the GJK and CCD
 * sub-settings from the same config, and packs the four on/off options into one flags field
 * through the bool properties. GetHashCode folds every stored field, the packed flags included,
 * into one value.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// The physics settings a frame simulates with, copied from <see cref="PhysicsCommon.Config"/>
  /// into the frame's globals. Fixed at SIZE bytes, the room the globals give it.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = SIZE)]
  public struct PhysicsSceneSettings {
    /// <summary>
    /// Every offset below must fit under this size: the FP fields sit 8 bytes apart (40, 48, … 96),
    /// and the FPVector3 fills the 24 bytes before _flags.
    /// </summary>
    public const int SIZE = 296;

    /// <summary>
    /// Each option is its own power of two, so the options can be set and cleared independently
    /// inside _flags.
    /// </summary>
    [Flags]
    public enum PhysicsSceneSettingsFlags {
      UseJoints = 1 << 0,
      UseAngularVelocity = 1 << 1,
      UseVerticalTransform = 1 << 2,
      AllowSleeping = 1 << 3,
    }

    [FieldOffset(0)] public FPVector3 Gravity;
    /// <summary>
    /// Backs the four bool properties with one bit each; a bit that is not set reads as false.
    /// </summary>
    [FieldOffset(24)] internal PhysicsSceneSettingsFlags _flags;
    [FieldOffset(28)] public int SolverIterations;
    [FieldOffset(32)] public int PositionSolverIterations;
    [FieldOffset(36)] public PhysicsCommon.ConstraintsSolverType SolverType;
    [FieldOffset(40)] public FP PenetrationAllowance;
    [FieldOffset(48)] public FP PenetrationCorrection;
    [FieldOffset(56)] public FP MinLinearIntegration;
    [FieldOffset(64)] public FP MinAngularIntegration;
    [FieldOffset(72)] public FP MinContactInverseMass;
    [FieldOffset(80)] public FP SleepTimeSec;
    [FieldOffset(88)] public FP LinearSleepTolerance;
    [FieldOffset(96)] public FP AngularSleepToleranceInRad;
    /// <summary>
    /// GJK starts at 104 and CCD at 136, which leaves 32 bytes for GJK.
    /// </summary>
    [FieldOffset(104)] public GJKSettings GJK;
    [FieldOffset(136)] public CCDSettings CCD;

    public PhysicsSceneSettings(PhysicsCommon.Config config) {
      // Zeroes every field, the flag bits and any bytes no field covers, so the struct may call
      // its property setters before each field is assigned and the Set calls below start from no
      // flags.
      this = default;
      Gravity = config.Gravity;
      SolverIterations = config.SolverIterations;
      PositionSolverIterations = config.PositionSolverIterations;
      SolverType = config.SolverType;
      PenetrationAllowance = config.PenetrationAllowance;
      PenetrationCorrection = config.PenetrationCorrection;
      MinLinearIntegration = config.MinLinearIntegration;
      MinAngularIntegration = config.MinAngularIntegration;
      MinContactInverseMass = config.MinContactInverseMass;
      SleepTimeSec = config.SleepTimeSec;
      LinearSleepTolerance = config.LinearSleepTolerance;
      AngularSleepToleranceInRad = config.AngularSleepToleranceInRad;
      // Both sub-settings are built from the whole config by their own constructors, not copied
      // field by field here.
      GJK = new GJKSettings(config);
      CCD = new CCDSettings(config);
      // Must follow the reset above, because each setter ORs into or masks the current _flags
      // value.
      UseJoints = config.UseJoints;
      UseAngularVelocity = config.UseAngularVelocity;
      UseVerticalTransform = config.UseVerticalTransform;
      AllowSleeping = config.AllowSleeping;
    }

    public bool UseJoints { readonly get => Has(PhysicsSceneSettingsFlags.UseJoints); set => Set(PhysicsSceneSettingsFlags.UseJoints, value); }
    public bool UseAngularVelocity { readonly get => Has(PhysicsSceneSettingsFlags.UseAngularVelocity); set => Set(PhysicsSceneSettingsFlags.UseAngularVelocity, value); }
    public bool UseVerticalTransform { readonly get => Has(PhysicsSceneSettingsFlags.UseVerticalTransform); set => Set(PhysicsSceneSettingsFlags.UseVerticalTransform, value); }
    public bool AllowSleeping { readonly get => Has(PhysicsSceneSettingsFlags.AllowSleeping); set => Set(PhysicsSceneSettingsFlags.AllowSleeping, value); }

    /// <summary>
    /// True only when every bit of flag is set: with _flags 6 (0b110) and UseAngularVelocity (2), 6
    /// &amp; 2 == 2 gives true.
    /// </summary>
    readonly bool Has(PhysicsSceneSettingsFlags flag) => (_flags & flag) == flag;
    /// <summary>
    /// Changes only the given bits: clearing UseAngularVelocity from 6 gives 6 &amp; ~2 = 4, so
    /// UseVerticalTransform stays set.
    /// </summary>
    void Set(PhysicsSceneSettingsFlags flag, bool value) => _flags = value ? _flags | flag : _flags & ~flag;

    public override int GetHashCode() {
      // unchecked makes the multiply-and-add wrap on overflow instead of throwing, whatever the
      // project's overflow setting is.
      unchecked {
        var hash = 151;
        hash = hash * 31 + Gravity.GetHashCode();
        // The flags go in as one int, so all four bool options affect the hash through this single
        // term.
        hash = hash * 31 + (int)_flags;
        hash = hash * 31 + SolverIterations;
        hash = hash * 31 + PositionSolverIterations;
        hash = hash * 31 + (int)SolverType;
        hash = hash * 31 + PenetrationAllowance.GetHashCode();
        hash = hash * 31 + PenetrationCorrection.GetHashCode();
        hash = hash * 31 + MinLinearIntegration.GetHashCode();
        hash = hash * 31 + MinAngularIntegration.GetHashCode();
        hash = hash * 31 + MinContactInverseMass.GetHashCode();
        hash = hash * 31 + SleepTimeSec.GetHashCode();
        hash = hash * 31 + LinearSleepTolerance.GetHashCode();
        hash = hash * 31 + AngularSleepToleranceInRad.GetHashCode();
        hash = hash * 31 + GJK.GetHashCode();
        hash = hash * 31 + CCD.GetHashCode();
        return hash;
      }
    }
  }
}
