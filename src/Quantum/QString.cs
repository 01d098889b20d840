/*
 * Sizes, measures and compares fixed-capacity string structs that store UTF-16 characters as raw
 * bytes behind a 16-bit byte count. Byte counts are two per char, so capacity checks are a
 * multiplication and truncation is rounding down to an even byte count. GetLength and the
 * comparers read any IQString through a shared layout, with the count at offset 0 and the bytes at
 * offset 2. ConstructFrom rejects strings that are too long before handing off to
 * ConstructNoByteCountCheck.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quantum
{
  public static partial class QString
  {
    public const string ByteCountFieldName = "byteCount";
    public const string BytesFieldName = "bytes";

    /// <summary>
    /// A null string counts as zero bytes, so it fits any non-negative limit.
    /// </summary>
    public static bool CanHold(string str, int maxByteCount)
    {
      return GetByteCount(str) <= maxByteCount;
    }

    public static void ConstructFrom<T>(string str, int maxByteCount, out T qstr) where T : unmanaged, IQString
    {
      if (CanHold(str, maxByteCount) == false)
      {
        throw new ArgumentException("String is too long", nameof(str));
      }
      
      // Passes the full char length, because the check above has already shown that it fits.
      ConstructNoByteCountCheck(str, str?.Length ?? 0, maxByteCount, out qstr);
    }

    /// <summary>
    /// GetLength and the comparers read any T through this layout; the one-byte fixed array only
    /// marks where the character bytes start.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private unsafe struct QStringCommonLayout
    {
      [FieldOffset(0)]
      public ushort byteCount;
      [FieldOffset(2)]
      public fixed byte bytes[1];
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe int GetLength<T>(in T qstr) where T : unmanaged, IQString
    {
      // Pins qstr so that its address can be reinterpreted as the common layout.
      fixed(T* qstrPtr = &qstr)
      {
        var qstrCommon = (QStringCommonLayout*)qstrPtr;
        
        return GetCharCount(qstrCommon->byteCount);
      }
    }
    
    public static unsafe int GetFittingCharacterCount(string str, int maxByteCount)
    {
      return GetFittingCharacterCount(str, maxByteCount, null);
    }
    
    public static unsafe int GetFittingCharacterCount(string str, int maxByteCount, out int actualByteCount)
    {
      fixed(int* actualByteCountPtr = &actualByteCount)
      {
        return GetFittingCharacterCount(str, maxByteCount, actualByteCountPtr);
      }
    }
    
    private static unsafe int CompareOrdinal(byte* bytes, ushort byteCount, string s)
    {
      // With one side empty, the result is byteCount minus s.Length; for example, 4 stored bytes
      // against an empty string gives 4, and no stored bytes against "ab" gives -2.
      if (byteCount == 0 || s.Length == 0)
      {
        return byteCount - s.Length;
      }
      
      fixed(char* sPtr = s)
      {
        // Treats the stored bytes as UTF-16 units and compares them char by char against the
        // managed string.
        return CompareOridinalNot4ByteAligned((char*)bytes, GetCharCount(byteCount), sPtr, s.Length);
      }
    }
    
    private static unsafe int CompareOrdinal(byte* a, ushort aCount, byte* b, ushort bCount)
    {
      int ret = CompareOridinalNot4ByteAligned((char*)a, GetCharCount(aCount), (char*)b, GetCharCount(bCount));
      
      // When chars compare equal, the raw byte count difference decides; for example, counts of 5
      // and 4 both give 2 chars, so the result is 1.
      if (ret == 0)
      {
        return aCount - bCount;
      }

      return ret;
    }

    /// <summary>
    /// Returns -1, 0 or 1. The first differing code unit decides; otherwise the shorter run sorts
    /// first, so "ab" against "abc" gives -1.
    /// </summary>
    private static unsafe int CompareOridinalNot4ByteAligned(char* a, int aa, char* b, int bb)
    {
      int l = aa < bb ? aa : bb;
      for (int i = 0; i < l; ++i)
      {
        if (a[i] < b[i])
        {
          return -1;
        }
        else if (a[i] > b[i])
        {
          return 1;
        }
      }

      if (aa < bb)
      {
        return -1;
      }
      else if (aa > bb)
      {
        return 1;
      }

      return 0;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int GetByteCount(string str)
    {
      return (str?.Length ?? 0) * sizeof(char);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int GetCharCount(int byteCount)
    {
      return byteCount / sizeof(char);
    }

    private static unsafe int GetFittingCharacterCount(string str, int maxByteCount, int* actualByteCount)
    {
      var requestedByteCount = GetByteCount(str);
      // Rounds the limit down to an even byte count so no char is split; a 5-char string (10
      // bytes) with a limit of 7 gives 6 bytes, which is 3 chars.
      var truncatedByteCount = Math.Min(requestedByteCount, maxByteCount & ~(sizeof(char) - 1));

      // A null pointer means the caller did not ask for the byte count.
      if (actualByteCount != null)
      {
        *actualByteCount = truncatedByteCount;
      }

      return GetCharCount(truncatedByteCount);
    }
  }
}
