namespace Quantum {
  using System;
  using System.Numerics;

  internal static class Maths {
    /// <summary>
    /// Index of the highest set bit, e.g. 12 gives 3. The value must not be zero.
    /// </summary>
    public static Int32 BitScanReverse(UInt32 value) {
      return BitOperations.Log2(value);
    }
  }
}
