/*
 * Checks the fixed-point type FP and its math helpers, with 16 fractional bits (one is raw 65536),
 * against exact results and against double math. F builds an FP from a double by scaling by 65536
 * and rounding, so F(1.5) has raw value 98304. Near accepts an FP whose raw value is within the
 * given number of raw units of the rounded expected value.
 */
using System;
using Photon.Deterministic;
using Xunit;

namespace Game.Tests {
  public class FPTests {
    static FP F(double v) => FP.FromRaw((long)Math.Round(v * 65536));

    /// <summary>
    /// The tolerance is counted in raw units of 1/65536, so 2 allows about 0.00003.
    /// </summary>
    static void Near(double expected, FP actual, long rawTolerance) =>
      Assert.InRange(actual.RawValue, (long)Math.Round(expected * 65536) - rawTolerance, (long)Math.Round(expected * 65536) + rawTolerance);

    [Fact]
    public void ArithmeticIsExactOnRepresentableValues() {
      // Operands and results are all multiples of 1/65536, so exact equality is expected; for
      // example 1.5 * -2.25 = -3.375.
      Assert.Equal(F(-3.375), F(1.5) * F(-2.25));
      Assert.Equal(F(3.75), F(1.5) + F(2.25));
      Assert.Equal(F(0.75), F(3) / 4);
      // 7.5 % 2 = 1.5, and 1.5 - 0.5 = 1.
      Assert.Equal(F(1), F(7.5) % 2 - F(0.5));
    }

    [Fact]
    public void NegativeDivisionTruncatesAndRoundingFollowsItsRule() {
      // 65536 / -3 = -21845.33, which truncates toward zero to -21845 rather than going down to
      // -21846.
      Assert.Equal(-21845, (FP._1 / -3).RawValue);
      Assert.Equal(F(-3.5), FP.FromRaw(-7 * 65536) / 2);
      // RoundToInt sends -1.5 to -1 but -1.6 to -2, while AsInt sends -1.5 to -2, so AsInt floors
      // instead of truncating.
      Assert.Equal(-1, FPMath.RoundToInt(F(-1.5)));
      Assert.Equal(-2, FPMath.RoundToInt(F(-1.6)));
      Assert.Equal(-1, FPMath.CeilToInt(F(-1.5)));
      // 1.01 is not exact in FP, but its raw value is above 65536, so the ceiling is 2.
      Assert.Equal(2, FPMath.CeilToInt(F(1.01)));
      Assert.Equal(-2, F(-1.5).AsInt);
    }

    [Fact]
    public void SqrtMatchesDoubleMath() {
      foreach (var v in new[] { 0.0001, 0.5, 2, 3, 100, 12345.678, 30000 }) {
        // The expected root comes from F(v) converted back to double, so F's own rounding of v is
        // not charged against the 1-unit tolerance.
        Near(Math.Sqrt(F(v).AsDouble), FPMath.Sqrt(F(v)), 1);
      }
      Assert.Equal(0, FPMath.Sqrt(FP._0).RawValue);
    }

    [Fact]
    public void SinCosAndAtan2MatchDoubleMath() {
      // Angles from -10 to about 10 radians in steps of 0.37 cover several full turns of both
      // signs.
      for (double a = -10; a <= 10; a += 0.37) {
        var angle = F(a);
        FPMath.SinCos(angle, out var sin, out var cos);
        Near(Math.Sin(angle.AsDouble), sin, 2);
        Near(Math.Cos(angle.AsDouble), cos, 2);
        // Points on a circle of radius 3 at angle a put atan2 in every quadrant; the expected
        // angle uses the rounded FP coordinates.
        var y = F(Math.Sin(a) * 3);
        var x = F(Math.Cos(a) * 3);
        Near(Math.Atan2(y.AsDouble, x.AsDouble), FPMath.Atan2(y, x), 2);
      }
    }

    [Fact]
    public void NormalizingZeroVectorGivesZero() {
      Assert.Equal(FPVector2.Zero, FPVector2.Zero.Normalized);
      Assert.Equal(FPVector3.Zero, FPVector3.Normalize(FPVector3.Zero));
      // (3, 4, 12) has magnitude 13, so the normalized vector's length must be 1 within 2 raw
      // units.
      Near(1, new FPVector3(3, 4, 12).Normalized.Magnitude, 2);
    }

    [Fact]
    public void QuaternionRotatesVector() {
      // A 90-degree turn about Up must take Forward onto the unit X axis, and a 90-degree turn
      // about X must take Up onto the unit Z axis.
      var v = FPQuaternion.AngleAxis(90, FPVector3.Up) * FPVector3.Forward;
      Near(1, v.X, 3);
      Near(0, v.Y, 3);
      Near(0, v.Z, 3);
      var e = FPQuaternion.Euler(90, 0, 0) * FPVector3.Up;
      Near(1, e.Z, 3);
      Near(0, e.Y, 3);
    }

    [Fact]
    public void QuaternionTimesItsInverseIsIdentity() {
      // Arbitrary angles that are not multiples of 90; q times its inverse must come out as (0, 0,
      // 0, 1) within 3 raw units per component.
      var q = FPQuaternion.Euler(30, -70, 145);
      var p = q * FPQuaternion.Inverse(q);
      Near(0, p.X, 3);
      Near(0, p.Y, 3);
      Near(0, p.Z, 3);
      Near(1, p.W, 3);
    }
  }
}
