/*
 * Sets, clears and tests single bits in bit sets stored as arrays of 64-bit words. BitSetRef does
 * this through a pointer to memory owned elsewhere, and BitSet1024 does it in an inline fixed
 * buffer. Both find a bit the same way: the word index is bit >> 6 and the position inside that
 * word is bit & 63.
 */
namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Native = Photon.Deterministic.Native;

  /// <summary>
  /// Does no bounds checks and owns nothing: callers must keep Bits valid and every bit index
  /// between 0 and BitsSize minus one.
  /// </summary>
  public readonly struct BitSetRef {
    unsafe public readonly UInt64* Bits;
    public readonly Int32 BitsSize;

    unsafe public BitSetRef(UInt64* bits, Int32 bitsSize) {
      this.Bits = bits;
      this.BitsSize = bitsSize;
    }

    public Int32 Length => this.BitsSize;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    unsafe public void Set(Int32 bit) {
      // For bit 70, bit >> 6 is 1 and bit & 63 is 6, so bit 6 of the second word is set.
      var ptr = &this.Bits[bit >> 6];
      *ptr = *ptr | (1UL << (bit & 63));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    unsafe public void Clear(Int32 bit) {
      var ptr = this.Bits + (bit >> 6);
      *ptr = *ptr & ~(1UL << (bit & 63));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    unsafe public void ClearAll() {
      // Rounds the bit count up to whole words before converting to bytes: BitsSize 100 gives (100
      // + 63) / 64 = 2 words, so 16 bytes are cleared.
      Native.Utils.Clear(this.Bits, ((this.BitsSize + 63) / 64) * sizeof(UInt64));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    unsafe public Boolean IsSet(Int32 bit) {
      return (this.Bits[bit >> 6] & (1UL << (bit & 63))) != 0;
    }
  }

  [StructLayout(LayoutKind.Explicit)] // Explicit because of buffer overlap
  public unsafe struct BitSet1024 {
    public const Int32 SIZE = 128;
    public const Int32 ALIGNMENT = 8;
    
    /// <summary>
    /// Sixteen 64-bit words hold 1024 bits, matching the 128 bytes of SIZE and the BitsSize
    /// constant.
    /// </summary>
    [FieldOffset(0)] public fixed UInt64 Bits[16];

    public const Int32 BitsSize = SIZE * 8;

    public readonly Int32 Length => BitsSize;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Set(Int32 bit) {
      fixed (UInt64* bits = this.Bits) {
        var ptr = &bits[bit >> 6];
        *ptr = *ptr | (1UL << (bit & 63));
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Clear(Int32 bit) {
      fixed (UInt64* bits = this.Bits) {
        var ptr = bits + (bit >> 6);
        *ptr = *ptr & ~(1UL << (bit & 63));
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void ClearAll() {
      fixed (UInt64* bits = this.Bits) {
        // The count passed here is SIZE, which is 128, a count of bytes like the one
        // BitSetRef.ClearAll passes.
        Native.Utils.Clear(bits, SIZE);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly unsafe Boolean IsSet(Int32 bit) {
      fixed (UInt64* bits = this.Bits) {
        return (bits[bit >> 6] & (1UL << (bit & 63))) != 0;
      }
    }

    public override readonly unsafe Int32 GetHashCode() {
      var hash = 37;
      fixed (UInt64* bits = this.Bits) {
        // Mixes the hash of all 16 words into a seed of 37 times 31.
        hash = hash * 31 + HashCodeUtils.GetArrayHashCode(bits, 16);
      }
      return hash;
    }
  }
}
