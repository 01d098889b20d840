/*
 * Compares and hashes enum values by reading their bytes as an unsigned or signed integer of the
 * same width, so no value is boxed.
 */
using System;

namespace Quantum {
  /// <summary>
  /// Equality comparer specifically for enums to avoid boxing during compare operations
  /// </summary>
  public static partial class EnumEqualityComparer {

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static unsafe Boolean Equals<T>(T x, T y) where T: unmanaged, Enum {
      // Enum underlying types are 1, 2, 4 or 8 bytes wide, so the default branch handles the
      // 8-byte long and ulong cases.
      switch (sizeof(T)) {
        case 1:
          return *(Byte*)&x == *(Byte*)&y;
        case 2:
          return *(UInt16*)&x == *(UInt16*)&y;
        case 4:
          return *(UInt32*)&x == *(UInt32*)&y;
        default:
          return *(Int64*)&x == *(Int64*)&y;
      }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static unsafe int GetHashCode<T>(T obj) where T: unmanaged, Enum {
      int size = sizeof(T);
      switch (size) {
        case 1:
          return *(Byte*)&obj;
        case 2:
          return *(UInt16*)&obj;
        case 4:
          return *(int*)&obj;
        default:
          var value = *(UInt64*)&obj;
          // The high 32 bits are XORed into the low 32 bits, so 0x1_00000002 hashes to 2 ^ 1 = 3.
          return unchecked((int)value) ^ (int)(value >> 32);
      }
    }
  }
}
