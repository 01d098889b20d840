/*
 * Asset holding tuning values for a 2D character controller, with defaults set inline. Loaded
 * derives GravityStrength and GravityNormalized from Gravity and clamps PenetrationCorrection in
 * place. Both derived properties have private setters and are set only in Loaded, so they hold
 * their default values until it runs. They are not updated if Gravity changes afterwards.
 */
namespace Quantum {
  using System;
  using Core;
  using Photon.Deterministic;
  using Physics2D;

  /// <summary>
  /// Character controller configuration for 2D games.
  /// </summary>
  [Migration.IgnoreInAssetObjectCheck]
  [Serializable]
  public class CharacterController2DConfig : AssetObject {
    [Obsolete("Use the default asset that is set inside the SimulationConfig.")]
    public const Int64 DEFAULT_ID = 3;

    public FPVector2        Offset                 = FPVector2.Zero;
    /// <summary>
    /// 0.5 + 0.2, so the default radius is 0.7.
    /// </summary>
    public FP               Radius                 = FP._0_50 + FP._0_20;
    public FP               MaxPenetration         = FP._0_01;
    public FP               PenetrationCorrection  = FP._0_50;
    public FP               Extent                 = FP._0_20;
    public Boolean          UseManifoldNormal      = false;
    public Int32            MaxContacts            = 4;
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
    /// Default gravity points straight down with length 10.
    /// </summary>
    public FPVector2        Gravity                = new FPVector2(FP._0, -FP._10);
    public FP               MaxSlope               = (FP)60;
    public FP               MaxSlopeSpeed          = FP._5;

    [Obsolete("No longer needed, access asset properties directly.")]
    public new CharacterController2DConfig Settings => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public CharacterController2DConfig AssetObjectT => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public CharacterController2DConfig GetUnityAsset() {
      return this;
    }

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static CharacterController2DConfig Create() {
      return AssetObject.Create<CharacterController2DConfig>();
    }

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static CharacterController2DConfig Create(Action<CharacterController2DConfig> initializer) {
      return AssetObject.Create<CharacterController2DConfig>(initializer);
    }

    /// <summary>
    /// Gravity strength.
    /// </summary>
    public FP GravityStrength { get; private set; }

    /// <summary>
    /// Gravity normalized.
    /// </summary>
    public FPVector2 GravityNormalized { get; private set; }

    public override void Loaded(IResourceManager assets, Native.Allocator allocator) {
      // With the default Gravity of (0, -10), GravityStrength becomes 10 and GravityNormalized
      // becomes (0, -1).
      GravityStrength    = Gravity.Magnitude;
      GravityNormalized  = Gravity.Normalized;
      // Clamp01 keeps the factor within 0 to 1: a configured 1.5 becomes 1 and -0.2 becomes 0.
      // This overwrites the serialized field itself, not a copy.
      PenetrationCorrection = FPMath.Clamp01(PenetrationCorrection);
    }
  }
}
