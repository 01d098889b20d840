/*
 * Does the same sizing and comparison work for UTF-8 string structs, where a string's byte length
 * depends on its content. CanHold and GetFittingCharacterCount first try cheap bounds from the
 * char count: one byte per char at best, and the encoder's maximum at worst. They ask the encoder
 * for an exact count only when the limit falls between those two bounds. Comparison encodes as
 * much of the managed string as fits the stored byte count into a stack buffer, then compares
 * bytes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using static Photon.Deterministic.Native;

namespace Quantum
{
  public static partial class QStringUtf8
  {
    public const string ByteCountFieldName = "byteCount";
    public const string BytesFieldName = "bytes";

    /// <summary>
    /// Null or empty strings always fit. A 20-char string against a limit of 10 fails the best case
    /// outright, because even one byte per char would need 20 bytes.
    /// </summary>
    public static bool CanHold(string str, int maxByteCount)
    {
      if (string.IsNullOrEmpty(str))
      {
        return true;
      }

      // Avoid calling GetByteCount when it's unnecessary, it's a potentially expensive operation.
      if (CanHoldWorstCase(str, maxByteCount))
      {
        return true;
      }

      if (CanHoldBestCase(str, maxByteCount) == false)
      {
        return false;
      }

      // Reached only when the limit lies between the best-case and worst-case bounds.
      return Encoding.UTF8.GetByteCount(str) <= maxByteCount;
    }

    public static void ConstructFrom<T>(string str, int maxByteCount, out T qstr) where T : unmanaged, IQStringUtf8
    {
      if (CanHold(str, maxByteCount) == false)
      {
        throw new ArgumentException("String is too long", nameof(str));
      }

      ConstructNoByteCountCheck(str, str?.Length ?? 0, maxByteCount, out qstr);
    }

    [StructLayout(LayoutKind.Explicit)]
    private unsafe struct QStringCommonLayout
    {
      [FieldOffset(0)]
      public ushort byteCount;
      [FieldOffset(2)]
      public fixed byte bytes[1];
    }

    public static unsafe int GetFittingCharacterCount(string str, int maxByteCount)
    {
      return GetFittingCharacterCount(str, maxByteCount, null);
    }

    public static unsafe int GetFittingCharacterCount(string str, int maxByteCount, out int actualByteCount)
    {
      fixed (int* actualByteCountPtr = &actualByteCount)
      {
        return GetFittingCharacterCount(str, maxByteCount, actualByteCountPtr);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool CanHoldBestCase(string str, int maxByteCount)
    {
      return str.Length <= maxByteCount;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool CanHoldWorstCase(string str, int maxByteCount)
    {
      return Encoding.UTF8.GetMaxByteCount(str.Length) <= maxByteCount;
    }

    private static unsafe int CompareOrdinal(byte* bytes, ushort byteCount, string s)
    {
      if (byteCount == 0 || s.Length == 0)
      {
        return byteCount - s.Length;
      }
 
      // Encodes only the prefix of s that fits in byteCount bytes, so the stack buffer is bounded
      // by that ushort.
      var sCount = GetFittingCharacterCount(s, byteCount, out var sByteCount);
      
      var sBytes = stackalloc byte[sByteCount];
      
      fixed(char* sPtr = s)
      {
        Encoding.UTF8.GetBytes(sPtr, sCount, sBytes, sByteCount);
        
        var ret = CompareOrdinal(bytes, byteCount, sBytes, (ushort)sByteCount);
      
        // If the bytes match but s was truncated, sCount minus s.Length is negative, so the stored
        // string sorts before the longer managed string.
        if (ret == 0)
        {
          return sCount - s.Length;
        }

        return ret;
      }
    }

    private static unsafe int CompareOrdinal(byte* a, ushort aCount, byte* b, ushort bCount)
    {
      // Compares the shared prefix of bytes; if it matches, the shorter byte run sorts first
      // through the count difference.
      var ret = Utils.Compare(a, b, Math.Min(aCount, bCount));

      if (ret == 0)
      {
        return aCount - bCount;
      }

      return ret;
    }
    
    /// <summary>
    /// Finds the longest char prefix whose UTF-8 encoding fits in maxByteCount, returning its char
    /// count and, if asked for, its byte count. For example, with "aé€" and a limit of 4, the
    /// result is 2 chars and 3 bytes.
    /// </summary>
    private static unsafe int GetFittingCharacterCount(string str, int maxByteCount, int* actualByteCount)
    {
      if (string.IsNullOrEmpty(str))
      {
        if (actualByteCount != null)
        {
          *actualByteCount = 0;
        }
        return 0;
      }
      
      // Avoid calling GetByteCount when it's unnecessary, it's a potentially expensive operation.
      if (CanHoldWorstCase(str, maxByteCount))
      {
        if (actualByteCount != null)
        {
          *actualByteCount = Encoding.UTF8.GetByteCount(str);
        }
        return str.Length;
      }

      fixed (char* strPtr = str)
      {
        var encoding = (UTF8Encoding)Encoding.UTF8;

        // Binary search over the chars not yet counted. Each probe encodes the segment from
        // startSearch to searchIndex and keeps it only if the running byteCount stays within the
        // limit. Reaching the limit exactly ends the search early.
        var startSearch = 0;
        var endSearch   = str.Length - 1;
        
        var byteCount = 0;

        while (true)
        {
          while (startSearch <= endSearch)
          {
            var searchIndex = startSearch + ((endSearch - startSearch) >> 1);
            // In the "aé€" example, the first probe covers "aé" for 3 bytes and is kept; the next
            // probe covers "€", and 3 + 3 exceeds 4, so it is rejected.
            var searchByteCount = encoding.GetByteCount(strPtr + startSearch, searchIndex - startSearch + 1);

            if (byteCount + searchByteCount > maxByteCount)
            {
              endSearch = searchIndex - 1;
            }
            else
            {
              byteCount += searchByteCount;
              startSearch = searchIndex + 1;

              if (byteCount == maxByteCount)
              {
                break;
              }
            }
          }

          // Checks one more char by encoding the whole prefix up to and including it in a single
          // call. If that fits, the exact prefix count replaces byteCount and the search resumes
          // past it; otherwise startSearch is the answer. For "aé€", encoding all 3 chars needs 6
          // bytes, so the result stays at 2 chars.
          if (startSearch < str.Length)
          {
            var nextByteCount = encoding.GetByteCount(strPtr, startSearch + 1);

            if (nextByteCount <= maxByteCount)
            {
              byteCount = nextByteCount;
              ++startSearch;
              endSearch = str.Length - 1;
              continue;
            }
          }

          break;
        }

        if (actualByteCount != null)
        {
          *actualByteCount = byteCount;
        }

        return startSearch;
      }
    }
  }
}
