/*
 * Fixed-point scalar that the deterministic math builds on. Each value is an integer count of
 * 1/65536 steps held in RawValue, so arithmetic and comparisons are plain long operations. The
 * named constants are precomputed raw values. The float conversions are the only floating-point
 * entry, and equality, hashing and ordering compare RawValue alone.
 */
namespace Photon.Deterministic {
  using System;
  using System.Globalization;

  /// <summary>
  /// Fixed-point number: a 64-bit raw value with 16 fractional bits (65536 raw per unit).
  /// Products round to nearest, quotients truncate toward zero.
  /// </summary>
  [Serializable]
  public struct FP : IEquatable<FP> {
    public const int SIZE = 8;
    public const int FRACTIONAL_BITS = 16;
    const long ONE = 1L << FRACTIONAL_BITS;

    public long RawValue;

    public static readonly FP _0 = default;
    public static readonly FP _1 = FromRaw(ONE);
    public static readonly FP One = _1;
    public static readonly FP _2 = FromRaw(2 * ONE);
    public static readonly FP _3 = FromRaw(3 * ONE);
    public static readonly FP _4 = FromRaw(4 * ONE);
    public static readonly FP _5 = FromRaw(5 * ONE);
    public static readonly FP _8 = FromRaw(8 * ONE);
    public static readonly FP _10 = FromRaw(10 * ONE);
    public static readonly FP _100 = FromRaw(100 * ONE);
    public static readonly FP _0_50 = FromRaw(ONE / 2);
    public static readonly FP _0_25 = FromRaw(ONE / 4);
    public static readonly FP _0_33 = FromRaw(21627);
    public static readonly FP _0_20 = FromRaw(13107);
    public static readonly FP _0_10 = FromRaw(6554);
    public static readonly FP _0_05 = FromRaw(3277);
    public static readonly FP _0_02 = FromRaw(1311);
    public static readonly FP _0_01 = FromRaw(655);
    public static readonly FP EN1 = _0_10;
    public static readonly FP EN2 = _0_01;
    public static readonly FP EN3 = FromRaw(66);
    public static readonly FP EN4 = FromRaw(7);
    public static readonly FP Epsilon = FromRaw(1);
    public static readonly FP Pi = FromRaw(205887);
    public static readonly FP PiTimes2 = FromRaw(411775);
    public static readonly FP Deg2Rad = FromRaw(1144);
    public static readonly FP Rad2Deg = FromRaw(3754936);
    public static readonly FP MaxValue = FromRaw(long.MaxValue);
    public static readonly FP MinValue = FromRaw(long.MinValue);
    /// <summary>Largest magnitude (2^30 - 1 raw) whose products and sums stay well inside 64 bits.</summary>
    public static readonly FP UseableMax = FromRaw((1L << 30) - 1);
    public static readonly FP UseableMin = FromRaw(-((1L << 30) - 1));

    public static FP FromRaw(long raw) => new FP { RawValue = raw };
    /// <summary>
    /// The cast truncates toward zero: 0.1f yields raw 6553 here, while FromRoundedFloat_UNSAFE,
    /// which rounds halves away from zero in double precision, yields 6554.
    /// </summary>
    public static FP FromFloat_UNSAFE(float f) => FromRaw((long)(f * ONE));
    public static FP FromRoundedFloat_UNSAFE(float f) => FromRaw((long)Math.Round((double)f * ONE, MidpointRounding.AwayFromZero));

    /// <summary>Product truncated (floor of the raw product) instead of rounded.</summary>
    public static FP MulTruncate(FP a, FP b) => FromRaw(a.RawValue * b.RawValue >> FRACTIONAL_BITS);

    /// <summary>Whole part rounded down (-1.5 gives -2), so it is the cell index of a grid of unit cells.</summary>
    public readonly int AsInt => (int)(RawValue >> FRACTIONAL_BITS);
    /// <summary>
    /// Goes through double, which holds every raw value up to 2^53 exactly, then rounds once to
    /// float.
    /// </summary>
    public readonly float AsFloat => (float)AsDouble;
    public readonly double AsDouble => RawValue / (double)ONE;

    public static FP operator +(FP a, FP b) => FromRaw(a.RawValue + b.RawValue);
    public static FP operator -(FP a, FP b) => FromRaw(a.RawValue - b.RawValue);
    public static FP operator -(FP a) => FromRaw(-a.RawValue);
    /// <summary>
    /// Adding half of ONE before the shift rounds the raw product to nearest, halves upward:
    /// Epsilon * _0_50 is (1 * 32768 + 32768) &gt;&gt; 16 = 1, where MulTruncate gives 0. The raw
    /// product wraps silently past 2^63, which operands within UseableMax cannot reach.
    /// </summary>
    public static FP operator *(FP a, FP b) => FromRaw(a.RawValue * b.RawValue + (ONE >> 1) >> FRACTIONAL_BITS);
    /// <summary>
    /// Shifting the dividend left first keeps 16 fractional bits in the quotient, and long division
    /// then truncates toward zero: 1 / 3 gives 4294967296 / 196608 = raw 21845, and -1 / 3 gives
    /// -21845. A zero divisor throws DivideByZeroException.
    /// </summary>
    public static FP operator /(FP a, FP b) => FromRaw((a.RawValue << FRACTIONAL_BITS) / b.RawValue);
    /// <summary>
    /// The remainder takes the sign of the dividend, as C# % does on long.
    /// </summary>
    public static FP operator %(FP a, FP b) => FromRaw(a.RawValue % b.RawValue);
    public static bool operator ==(FP a, FP b) => a.RawValue == b.RawValue;
    public static bool operator !=(FP a, FP b) => a.RawValue != b.RawValue;
    public static bool operator <(FP a, FP b) => a.RawValue < b.RawValue;
    public static bool operator >(FP a, FP b) => a.RawValue > b.RawValue;
    public static bool operator <=(FP a, FP b) => a.RawValue <= b.RawValue;
    public static bool operator >=(FP a, FP b) => a.RawValue >= b.RawValue;

    /// <summary>
    /// A 32-bit int shifted by 16 always fits in 64 bits, so this conversion is exact.
    /// </summary>
    public static implicit operator FP(int v) => FromRaw((long)v << FRACTIONAL_BITS);
    public static explicit operator int(FP v) => v.AsInt;

    public readonly bool Equals(FP other) => RawValue == other.RawValue;
    public override readonly bool Equals(object obj) => obj is FP other && RawValue == other.RawValue;
    public override readonly int GetHashCode() => RawValue.GetHashCode();
    /// <summary>
    /// Invariant culture keeps the decimal separator a period whatever the thread's locale.
    /// </summary>
    public override readonly string ToString() => AsDouble.ToString(CultureInfo.InvariantCulture);
  }
}
