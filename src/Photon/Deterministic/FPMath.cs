namespace Photon.Deterministic {
  using System;

  /// <summary>
  /// Fixed-point math in integer arithmetic: square roots bit by bit, sine and cosine from a Taylor
  /// series in 2^-30 units, atan2 by CORDIC over a table of atan(2^-i) built at start-up.
  /// </summary>
  public static class FPMath {
    const int HP = 30;                       // fractional bits of the internal precision
    const long HALF_PI_HP = 1686629713L;     // pi/2 * 2^30
    const long PI_HP = 3373259426L;          // pi * 2^30
    static readonly long[] _atanTable = BuildAtanTable();

    static long[] BuildAtanTable() {
      var t = new long[HP + 2];
      for (int i = 0; i < t.Length; i++) {
        t[i] = (long)Math.Round(Math.Atan(Math.Pow(2, -i)) * (1L << HP));
      }
      return t;
    }

    public static FP Abs(FP v) => FP.FromRaw(v.RawValue < 0 ? -v.RawValue : v.RawValue);
    public static FP Min(FP a, FP b) => a.RawValue < b.RawValue ? a : b;
    public static FP Max(FP a, FP b) => a.RawValue > b.RawValue ? a : b;
    public static FP Max(FP a, FP b, FP c) => Max(Max(a, b), c);
    public static int Sign(FP v) => v.RawValue < 0 ? -1 : v.RawValue > 0 ? 1 : 0;
    public static FP Clamp(FP v, FP min, FP max) => v.RawValue < min.RawValue ? min : v.RawValue > max.RawValue ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static long Clamp(long v, long min, long max) => v < min ? min : v > max ? max : v;
    public static FP Clamp01(FP v) => Clamp(v, FP._0, FP._1);
    public static FP ClampUseable(FP v) => Clamp(v, FP.UseableMin, FP.UseableMax);
    /// <summary>Linear blend with t clamped to [0, 1].</summary>
    public static FP Lerp(FP a, FP b, FP t) => a + (b - a) * Clamp01(t);
    /// <summary>Degrees to radians with pi / 180 at 2^-32 precision (FP.Deg2Rad alone is off by 1.5e-4).</summary>
    public static FP Deg2Rad(FP degrees) => FP.FromRaw(degrees.RawValue * 74961321L + (1L << 31) >> 32);

    /// <summary>Nearest integer; halves round up (toward positive infinity), so -1.5 gives -1.</summary>
    public static int RoundToInt(FP v) => (int)((v.RawValue + (FP._1.RawValue >> 1)) >> FP.FRACTIONAL_BITS);
    /// <summary>Smallest integer not below v; -1.5 gives -1.</summary>
    public static int CeilToInt(FP v) => (int)((v.RawValue + FP._1.RawValue - 1) >> FP.FRACTIONAL_BITS);

    public static int NextPowerOfTwo(int v) {
      int p = 1;
      while (p < v) p <<= 1;
      return p;
    }

    /// <summary>Signed difference b - a of two raw angles, wrapped into (-pi, pi].</summary>
    public static long AngleBetweenRadiansRaw(long a, long b) {
      long d = (b - a) % FP.PiTimes2.RawValue;
      if (d > FP.Pi.RawValue) d -= FP.PiTimes2.RawValue;
      else if (d <= -FP.Pi.RawValue) d += FP.PiTimes2.RawValue;
      return d;
    }

    public static FP Sqrt(FP v) => FP.FromRaw(SqrtRaw(v.RawValue));

    /// <summary>Raw square root of a raw value, rounded to nearest; 0 for values not above 0.</summary>
    public static long SqrtRaw(long raw) {
      if (raw <= 0) return 0;
      // sqrt(raw * 2^16); very large values shift in fewer bits and scale the root back up.
      int e = FP.FRACTIONAL_BITS;
      while (e > 0 && raw >> (62 - e) != 0) e -= 2;
      return (long)ISqrt((ulong)raw << e) << ((FP.FRACTIONAL_BITS - e) / 2);
    }

    static ulong ISqrt(ulong n) {
      ulong r = 0, bit = 1UL << 62;
      while (bit > n) bit >>= 2;
      while (bit != 0) {
        if (n >= r + bit) {
          n -= r + bit;
          r = (r >> 1) + bit;
        } else {
          r >>= 1;
        }
        bit >>= 2;
      }
      return n > r ? r + 1 : r; // remainder above r means the root is nearer to r + 1
    }

    public static FP Sin(FP angle) {
      SinCosRaw(angle, out long s, out _);
      return FP.FromRaw(s);
    }

    public static FP Cos(FP angle) {
      SinCosRaw(angle, out _, out long c);
      return FP.FromRaw(c);
    }

    public static void SinCos(FP angle, out FP sin, out FP cos) {
      SinCosRaw(angle, out long s, out long c);
      sin = FP.FromRaw(s);
      cos = FP.FromRaw(c);
    }

    public static void SinCosRaw(FP angle, out long sinRaw, out long cosRaw) {
      long a = angle.RawValue << (HP - FP.FRACTIONAL_BITS);
      long k = (a + (a >= 0 ? HALF_PI_HP / 2 : -HALF_PI_HP / 2)) / HALF_PI_HP;
      long r = a - k * HALF_PI_HP;      // |r| <= pi/4
      long r2 = Mul(r, r);
      // Taylor series with Horner's scheme: sin r = r(1 - r²/6(1 - r²/20(1 - ...))).
      long ts = 1L << HP, tc = 1L << HP;
      for (int n = 13; n >= 3; n -= 2) {
        ts = (1L << HP) - Mul(r2, ts) / (n * (n - 1));
      }
      for (int n = 14; n >= 2; n -= 2) {
        tc = (1L << HP) - Mul(r2, tc) / (n * (n - 1));
      }
      long s = Mul(r, ts), c = tc;
      switch ((int)(k & 3)) {
        case 1: (s, c) = (c, -s); break;
        case 2: (s, c) = (-s, -c); break;
        case 3: (s, c) = (-c, s); break;
      }
      sinRaw = Round(s);
      cosRaw = Round(c);
    }

    /// <summary>Angle of (x, y) in (-pi, pi]; 0 for (0, 0).</summary>
    public static FP Atan2(FP y, FP x) => FP.FromRaw(Round(Atan2Hp(y.RawValue, x.RawValue)));

    internal static long Atan2Hp(long y, long x) {
      if (y == 0) return x < 0 ? PI_HP : 0;
      long angle = 0;
      if (x < 0) {
        // Turn by pi first so the CORDIC loop starts in the right half plane.
        angle = y >= 0 ? PI_HP : -PI_HP;
        x = -x;
        y = -y;
      }
      // Scale both into 2^40 so the gain of about 1.65 cannot overflow and small inputs keep bits.
      while (Math.Abs(x) >= 1L << 40 || Math.Abs(y) >= 1L << 40) {
        x >>= 1;
        y >>= 1;
      }
      while (Math.Abs(x) < 1L << 39 && Math.Abs(y) < 1L << 39) {
        x <<= 1;
        y <<= 1;
      }
      for (int i = 0; i < _atanTable.Length; i++) {
        long nx, ny;
        if (y > 0) {
          nx = x + (y >> i);
          ny = y - (x >> i);
          angle += _atanTable[i];
        } else {
          nx = x - (y >> i);
          ny = y + (x >> i);
          angle -= _atanTable[i];
        }
        x = nx;
        y = ny;
      }
      if (angle > PI_HP) angle -= 2 * PI_HP;
      return angle;
    }

    internal static FP Acos(FP v) {
      v = Clamp(v, -FP._1, FP._1);
      return FP.FromRaw(Round(Atan2Hp(SqrtRaw(FP._1.RawValue - (v.RawValue * v.RawValue + (1L << 15) >> 16)), v.RawValue)));
    }

    static long Mul(long a, long b) => a * b + (1L << (HP - 1)) >> HP;
    static long Round(long hp) => hp + (1L << (HP - FP.FRACTIONAL_BITS - 1)) >> (HP - FP.FRACTIONAL_BITS);
  }
}
