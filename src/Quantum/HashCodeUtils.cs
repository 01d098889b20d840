/*
 * Combines and folds integer hash codes: each combining step multiplies the running hash by 33
 * with a shift-and-add, then XORs in the next value.
 */
using System.Runtime.CompilerServices;
namespace Quantum {
  public partial class HashCodeUtils {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int CombineHashCodes(int a, int b) {
      return ((a << 5) + a) ^ b;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int CombineHashCodes(int a, int b, int c) {
      int hash = ((a << 5) + a) ^ b;
      hash = ((hash << 5) + hash) ^ c;
      return hash;
    }

    public static int Int64HashCode(long value) {
      // Folds 64 bits into 32 by XORing the high half into the low half before the cast keeps the
      // low 32 bits.
      return (int)(value ^ (value >> 32));
    }

    public static int UInt64HashCode(ulong value) {
      return (int)value ^ (int)(value >> 32);
    }
  }
}
