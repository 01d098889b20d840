/*
 * Bundles continuous-collision and GJK shape-cast tuning into two fixed-layout structs filled from
 * a PhysicsCommon.Config. Each struct stores flags as ints and some values in a derived form, and
 * exposes them through properties whose setters clamp or transform the input. The constructors
 * route config values through those setters, so the order of assignment matters wherever one clamp
 * reads another field. Explicit offsets fix each struct's byte size to its SIZE constant, and
 * GetHashCode folds the stored fields, not the property views, into a deterministic value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum
{
  /// <summary>
  /// Continuous collision detection settings
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct CCDSettings {
    /// <summary>
    /// Matches the layout: the last field starts at offset 32 and an FP takes 8 bytes, giving 40.
    /// </summary>
    public const int SIZE = 40;

    /// <summary>
    /// Stored as an int rather than a bool so the explicit layout holds a fixed 4-byte slot; only
    /// the value 1 reads as true.
    /// </summary>
    [FieldOffset(0)] private int _allowCCD;
    [FieldOffset(4)] public int MaxTimeOfImpactIterations;
    [FieldOffset(8)] public int MaxRootFindingIterations;
    [FieldOffset(12)] private int _invokeSpeculativeCallbacks;
    [FieldOffset(16)] public FP CCDDistanceTolerance;
    /// <summary>
    /// Holds the square of the threshold, not the threshold itself; the property getter takes the
    /// square root to give it back.
    /// </summary>
    [FieldOffset(24)] internal FP _linearVelocityThresholdSqr;
    [FieldOffset(32)] internal FP _angularVelocityThresholdSqr;

    public CCDSettings(PhysicsCommon.Config config) {
      // A struct constructor must assign every field before it may call property setters on this,
      // so the squared fields are zeroed first and then overwritten through the threshold setters
      // below.
      _linearVelocityThresholdSqr = default;
      _angularVelocityThresholdSqr = default;

      _allowCCD                   = config.AllowCCD ? 1 : 0;
      _invokeSpeculativeCallbacks = config.InvokeSpeculativeCallbacks ? 1 : 0;
      MaxTimeOfImpactIterations   = config.MaxTimeOfImpactIterations;
      MaxRootFindingIterations    = config.MaxRootFindingIterations;
      CCDDistanceTolerance        = config.CCDDistanceTolerance;
      // Goes through the setter, so the stored field becomes the clamped, squared value.
      LinearVelocityThreshold     = config.CCDLinearVelocityThreshold;
      AngularVelocityThreshold    = config.CCDAngularVelocityThreshold;
    }

    /// <summary>
    /// Check if CCD is enabled
    /// </summary>
    public bool AllowCCD {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _allowCCD == 1;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _allowCCD = value ? 1 : 0;
    }

    /// <summary>
    /// Check if callbacks are invoked on speculative CCD collisions
    /// </summary>
    public bool InvokeSpeculativeCallbacks {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _invokeSpeculativeCallbacks == 1;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _invokeSpeculativeCallbacks = value ? 1 : 0;
    }

    /// <summary>
    /// The linear velocity threshold to activate the CCD.
    /// </summary>
    public FP LinearVelocityThreshold {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => FPMath.Sqrt(_linearVelocityThresholdSqr);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        // Negative raw values are clamped to zero first, so the squared value and the getter's
        // square root both stay defined.
        _linearVelocityThresholdSqr.RawValue = System.Math.Max(0, value.RawValue);
        // Fixed-point square with rounding: the raw product carries twice the fractional bits, and
        // adding half of one in raw units rounds before the shift drops the extra bits. For a
        // threshold of 2 the product is 4 in doubled-precision raw units, the shift leaves 4, and
        // the getter returns 2.
        _linearVelocityThresholdSqr.RawValue = (_linearVelocityThresholdSqr.RawValue * _linearVelocityThresholdSqr.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      }
    }

    /// <summary>
    /// The angular velocity threshold to activate the CCD.
    /// </summary>
    public FP AngularVelocityThreshold {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => FPMath.Sqrt(_angularVelocityThresholdSqr);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        _angularVelocityThresholdSqr.RawValue = System.Math.Max(0, value.RawValue);
        // Same rounded fixed-point square as the linear threshold.
        _angularVelocityThresholdSqr.RawValue = (_angularVelocityThresholdSqr.RawValue * _angularVelocityThresholdSqr.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      }
    }

    /// <summary>
    /// Generates a hash code from CCD settings in a determisistic way.
    /// </summary>
    public override readonly int GetHashCode() {
      // Wrapping arithmetic lets the multiply-and-add chain overflow silently instead of throwing
      // in a checked context; seed and field order are fixed, so equal settings give equal hashes
      // on every machine.
      unchecked {
        var hash = 151;

        hash = hash * 31 + _allowCCD;
        hash = hash * 31 + _invokeSpeculativeCallbacks;
        hash = hash * 31 + MaxTimeOfImpactIterations;
        hash = hash * 31 + MaxRootFindingIterations;
        hash = hash * 31 + CCDDistanceTolerance.GetHashCode();
        // Hashes the stored squared value, so two thresholds that round to the same square hash
        // equally.
        hash = hash * 31 + _linearVelocityThresholdSqr.GetHashCode();
        hash = hash * 31 + _angularVelocityThresholdSqr.GetHashCode();

        return hash;
      }
    }
  }

  /// <summary>
  /// Shape-cast iteration and tolerance limits plus simplex bit-shift bounds; every property setter
  /// clamps its input, and two of the clamps depend on other fields.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct GJKSettings {
    /// <summary>
    /// Offsets end with an 8-byte FP at 24, giving 32.
    /// </summary>
    public const int SIZE = 32;

    [FieldOffset(0)] internal short _simplexMinBitShift;
    [FieldOffset(2)] internal short _simplexMaxBitShift;
    [FieldOffset(4)] private int _shapeCastMaxIterations;
    [FieldOffset(8)] private int _shapeCastMinIterations;
    /// <summary>
    /// Fills offsets 12 to 15 so the first FP starts on an 8-byte boundary at 16.
    /// </summary>
    [FieldOffset(12)] private int _padding;
    [FieldOffset(16)] internal FP _shapeCastHardTolerance;
    [FieldOffset(24)] internal FP _shapeCastSoftTolerance;

    public GJKSettings(PhysicsCommon.Config config) {
      // All fields are zeroed first because the constructor calls property setters, which the
      // language allows only once every field is assigned.
      _shapeCastMaxIterations  = 0;
      _shapeCastMinIterations  = 0;
      _shapeCastHardTolerance  = default;
      _shapeCastSoftTolerance  = default;
      _simplexMinBitShift      = 0;
      _simplexMaxBitShift      = 0;
      _padding                 = 0;

      ShapeCastMaxIterations   = config.ShapeCastMaxIterations;
      // The config minimum is capped by the config maximum before the setter floors it at zero;
      // with config min 10 and max 2 this stores 2, while the maximum setter has already raised
      // its own field to 4.
      ShapeCastMinIterations   = System.Math.Min(config.ShapeCastMinIterations, config.ShapeCastMaxIterations);
      // Hard tolerance is set before soft tolerance because the soft setter clamps against the
      // stored hard value.
      ShapeCastHardTolerance   = config.ShapeCastHardTolerance;
      ShapeCastSoftTolerance   = config.ShapeCastSoftTolerance;
      // Minimum is set before maximum because the maximum setter clamps against the stored
      // minimum; reversed, it would compare against zero.
      SimplexMinBitShift       = config.SimplexMinBitShift;
      SimplexMaxBitShift       = config.SimplexMaxBitShift;
    }

    public int SimplexMinBitShift {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _simplexMinBitShift;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _simplexMinBitShift = (short)System.Math.Max(value, 0);
    }

    public int SimplexMaxBitShift {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _simplexMaxBitShift;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _simplexMaxBitShift = System.Math.Max((short)value, _simplexMinBitShift);
    }

    public int ShapeCastMaxIterations {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _shapeCastMaxIterations;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _shapeCastMaxIterations = System.Math.Max(4, value);
    }

    public int ShapeCastMinIterations {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _shapeCastMinIterations;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _shapeCastMinIterations = System.Math.Max(0, value);
    }

    public FP ShapeCastHardTolerance {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _shapeCastHardTolerance;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _shapeCastHardTolerance.RawValue = System.Math.Max(7L, value.RawValue);
    }

    public FP ShapeCastSoftTolerance {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _shapeCastSoftTolerance;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _shapeCastSoftTolerance.RawValue = System.Math.Max(_shapeCastHardTolerance.RawValue, value.RawValue);
    }

    /// <summary>
    /// Generates a hash code from GJK settings in a determisistic way.
    /// </summary>
    public override readonly int GetHashCode() {
      unchecked {
        var hash = 151;

        // The short fields widen to int before being mixed in.
        hash = hash * 31 + _simplexMinBitShift;
        hash = hash * 31 + _simplexMaxBitShift;
        hash = hash * 31 + _shapeCastMaxIterations;
        hash = hash * 31 + _shapeCastMinIterations;
        hash = hash * 31 + _shapeCastHardTolerance.GetHashCode();
        hash = hash * 31 + _shapeCastSoftTolerance.GetHashCode();

        return hash;
      }
    }
  }
}
