/*
 * Exercises three low-level pieces of the deterministic engine: the bit stream that serializes
 * values, the seeded random session and the native allocator. The round-trip test writes and then
 * reads through the same RoundTrip helper, so the write order and the read order match by
 * construction. The other tests check how bits are packed and that reads stop at the end of the
 * buffer. They also check that random draws repeat for a seed and that allocations keep their
 * alignment.
 */
using System;
using Photon.Deterministic;
using Xunit;

namespace Game.Tests {
  public unsafe class DeterministicTests {
    /// <summary>
    /// One method serves both directions: each Serialize call writes the ref when the stream is
    /// writing and fills it when reading, which is what the test's later comparison relies on.
    /// </summary>
    static void RoundTrip(BitStream s, ref bool b, ref byte u8, ref short i16, ref ushort u16, ref int i32, ref uint u32,
      ref long i64, ref ulong u64, ref FP fp, ref string str, ref string nullStr, ref byte[] bytes, ref int[] ints) {
      s.Serialize(ref b);
      s.Serialize(ref u8);
      s.Serialize(ref i16);
      s.Serialize(ref u16);
      s.Serialize(ref i32);
      s.Serialize(ref u32);
      s.Serialize(ref i64);
      s.Serialize(ref u64);
      s.Serialize(ref fp);
      s.Serialize(ref str);
      s.Serialize(ref nullStr);
      s.Serialize(ref bytes);
      s.SerializeArray(ref ints, (ref int e) => s.Serialize(ref e));
    }

    [Fact]
    public void BitStreamRoundTripsEveryKindOfValueThroughTheSameCalls() {
      // Values sit near type edges, such as int.MinValue + 7 and ulong.MaxValue - 5, next to a
      // non-ASCII string and a negative raw FP, so lost bits or a lost sign would show.
      bool b = true; byte u8 = 0xAB; short i16 = -12345; ushort u16 = 54321; int i32 = int.MinValue + 7; uint u32 = 0xDEADBEEF;
      long i64 = -1234567890123L; ulong u64 = ulong.MaxValue - 5; FP fp = FP.FromRaw(-98765);
      string str = "héllo", nullStr = null; byte[] bytes = { 1, 2, 255 }; int[] ints = { -1, 0, 42 };
      var writer = new BitStream(4) { Writing = true };
      RoundTrip(writer, ref b, ref u8, ref i16, ref u16, ref i32, ref u32, ref i64, ref u64, ref fp, ref str, ref nullStr, ref bytes, ref ints);

      // A stream built over a byte array starts in reading mode, which the next assert checks.
      var reader = new BitStream(writer.ToArray());
      Assert.True(reader.Reading);
      bool rb = false; byte ru8 = 0; short ri16 = 0; ushort ru16 = 0; int ri32 = 0; uint ru32 = 0; long ri64 = 0; ulong ru64 = 0;
      // Every read target starts out different from what was written, rnull included as "x", so a
      // read that leaves a target untouched fails the comparison.
      FP rfp = default; string rstr = null, rnull = "x"; byte[] rbytes = null; int[] rints = null;
      RoundTrip(reader, ref rb, ref ru8, ref ri16, ref ru16, ref ri32, ref ru32, ref ri64, ref ru64, ref rfp, ref rstr, ref rnull, ref rbytes, ref rints);

      Assert.Equal((b, u8, i16, u16, i32, u32, i64, u64, fp, str, nullStr), (rb, ru8, ri16, ru16, ri32, ru32, ri64, ru64, rfp, rstr, rnull));
      // The arrays are checked by their own asserts, element by element.
      Assert.Equal(bytes, rbytes);
      Assert.Equal(ints, rints);
    }

    [Fact]
    public void BitStreamPacksBoolsAsBitsAndRefusesToReadPastTheEnd() {
      var writer = new BitStream(1);
      writer.WriteBool(true);
      writer.WriteBool(false);
      writer.WriteBool(true);
      writer.WriteBits(0b101, 3);
      // The six bits, 1,0,1 from the bools and 1,0,1 from WriteBits, fit in one byte. The pattern
      // 101101 reads the same from either end.
      Assert.Equal(new byte[] { 0b101101 }, writer.ToArray());

      var reader = new BitStream(writer.ToArray());
      Assert.Equal(0b101101UL, reader.ReadBits(6));
      // These two bits finish the byte (6 + 2 = 8), so the next read has nothing left and must
      // throw.
      reader.ReadBits(2);
      Assert.Throws<InvalidOperationException>(() => reader.ReadBool());
    }

    [Fact]
    public void RngSessionRepeatsItsSequenceForASeedAndStaysInZeroToOne() {
      // Both sessions on seed 1234 must agree on all 1000 draws, and every draw's raw value must
      // lie below FP._1's. Seed 1235 only has to differ on at least one draw.
      var a = new RNGSession(1234);
      var b = new RNGSession(1234);
      var c = new RNGSession(1235);
      var differs = false;
      for (var i = 0; i < 1000; ++i) {
        var v = a.Next();
        Assert.Equal(v, b.Next());
        Assert.InRange(v.RawValue, 0, FP._1.RawValue - 1);
        differs |= v != c.Next();
      }
      Assert.True(differs);
    }

    [Fact]
    public void AllocatorKeepsAlignmentAndContentsAcrossReallocation() {
      using var allocator = new Native.Allocator();
      // Asks for 100 cleared bytes on a 4096 alignment; the address modulo 4096 must be zero.
      var page = allocator.AllocAndClear(100, 4096);
      Assert.Equal(0, (long)page % 4096);
      allocator.Free(page);

      var ints = (int*)allocator.AllocAndClear(4 * sizeof(int));
      for (var i = 0; i < 4; ++i) {
        ints[i] = i * 11;
      }
      // Growing from 4 to 1000 ints must keep 0, 11, 22, 33 and, as the assert shows, leave the
      // new slots 4 and 5 at zero, at the default alignment.
      ints = allocator.ExpandArray(ints, 4, 1000);
      Assert.Equal(0, (long)ints % Native.Allocator.DefaultAlignment);
      Assert.Equal(new[] { 0, 11, 22, 33, 0, 0 }, new Span<int>(ints, 6).ToArray());
      allocator.Free(ints);
    }
  }
}
