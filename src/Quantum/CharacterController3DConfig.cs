/*
 * Asset holding tuning values for a 3D character controller, with defaults set inline. Loaded
 * derives GravityStrength and GravityNormalized from Gravity and clamps PenetrationCorrection in
 * place. Both derived properties have private setters and are set only in Loaded, so they hold
 * their default values until it runs. They are not updated if Gravity changes afterwards.
 */
namespace Quantum {
  using System;
  using Core;
  using Photon.Deterministic;
  using Physics3D;

  /// <summary>
  /// Character controller configuration for 3D games.
  /// </summary>
  [Serializable]
  [Migration.IgnoreInAssetObjectCheck]
  public class CharacterController3DConfig : AssetObject {
    [Obsolete("Use the default asset that is set inside the SimulationConfig.")]
    public const Int64 DEFAULT_ID = 4;

    /// <summary>
    /// Up scaled by 0.5, so by default the shape sits half a unit above the origin.
    /// </summary>
    public FPVector3        Offset                 = FPVector3.Up * FP._0_50;
    public FP               Radius                 = FP._0_50;
    public FP               MaxPenetration         = FP._0_05;
    public FP               PenetrationCorrection  = FP._0_50;
    public FP               Extent                 = FP._0_10;
    public Boolean          UseManifoldNormal      = false;
    public Int32            MaxContacts            = 8;
    /// <summary>
    /// -1 has every bit set, giving a mask that covers all layers.
    /// </summary>
    public LayerMask        LayerMask              = (LayerMask)(-1);
    public Boolean          AirControl             = true;
    public FP               Acceleration           = (FP)25;
    public FP               Braking                = FP._10;
    public FP               BaseJumpImpulse        = (FP)4;
    public FP               MaxSpeed               = (FP)3;
    /// <summary>
    /// Default gravity points straight down the Y axis with length 10.
    /// </summary>
    public FPVector3        Gravity                = new FPVector3(FP._0, -FP._10, FP._0);
    public FP               MaxSlope               = (FP)60;
    public FP               MaxSlopeSpeed          = FP._5;

    [Obsolete("No longer needed, access asset properties directly.")]
    public new CharacterController3DConfig Settings => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public CharacterController3DConfig AssetObjectT => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public CharacterController3DConfig GetUnityAsset() {
      return this;
    }

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static CharacterController3DConfig Create() {
      return AssetObject.Create<CharacterController3DConfig>();
    }

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static CharacterController3DConfig Create(Action<CharacterController3DConfig> initializer) {
      return AssetObject.Create<CharacterController3DConfig>(initializer);
    }

    /// <summary>
    /// Gravity strength.
    /// </summary>
    public FP GravityStrength { get; private set; }

    /// <summary>
    /// Gravity normalized.
    /// </summary>
    public FPVector3 GravityNormalized { get; private set; }

    public override void Loaded(IResourceManager assets, Native.Allocator allocator) {
      // With the default Gravity of (0, -10, 0), GravityStrength becomes 10 and GravityNormalized
      // becomes (0, -1, 0).
      GravityStrength     = Gravity.Magnitude;
      GravityNormalized   = Gravity.Normalized;
      // Clamp01 keeps the factor within 0 to 1: a configured 1.5 becomes 1 and -0.2 becomes 0.
      // This overwrites the serialized field itself.
      PenetrationCorrection = FPMath.Clamp01(PenetrationCorrection);
    }
  }
}
