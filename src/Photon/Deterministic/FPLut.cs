namespace Photon.Deterministic {
  /// <summary>
  /// Lookup tables built once at start-up from the integer math in FPMath.
  /// </summary>
  public static class FPLut {
    /// <summary>
    /// Raw asin of (i - 65536) / 65536 for i in 0..131072, so index raw + 65536 gives asin(raw).
    /// </summary>
    public static readonly long[] asin_lut = BuildAsin();

    static long[] BuildAsin() {
      long one = FP._1.RawValue;
      var t = new long[2 * one + 1];
      for (long i = 0; i < t.Length; i++) {
        long x = i - one;
        t[i] = FPMath.Atan2(FP.FromRaw(x), FP.FromRaw(FPMath.SqrtRaw(one - (x * x + (one >> 1) >> FP.FRACTIONAL_BITS)))).RawValue;
      }
      return t;
    }
  }
}
