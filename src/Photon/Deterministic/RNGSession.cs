namespace Photon.Deterministic {
  using System.Runtime.InteropServices;

  /// <summary>
  /// A deterministic random number generator (PCG32) kept in frame state: the same seed gives the
  /// same sequence on every machine, and copying the struct copies the position in it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct RNGSession {
    public const int SIZE = 16;

    ulong _state;
    ulong _increment;

    public RNGSession(int seed) {
      _state = 0;
      _increment = ((ulong)(uint)seed << 1) | 1;
      NextUInt();
      _state += (uint)seed;
      NextUInt();
    }

    public uint NextUInt() {
      var old = _state;
      _state = old * 6364136223846793005UL + _increment;
      var xorShifted = (uint)(((old >> 18) ^ old) >> 27);
      var rotation = (int)(old >> 59);
      return (xorShifted >> rotation) | (xorShifted << (-rotation & 31));
    }

    /// <summary>
    /// A value in [0, 1): the fraction bits of the result are random and the integer part is 0.
    /// </summary>
    public FP Next() {
      return FP.FromRaw(NextUInt() >> (32 - FP.FRACTIONAL_BITS));
    }
  }
}
