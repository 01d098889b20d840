/*
 * Extension helpers that read a 32-bit integer after an optional relative skip, and that seek with
 * a check that the stream landed where expected. They throw instead of returning short or
 * misplaced results.
 */
using System;
using System.IO;

namespace Quantum.Core {
  public static class StreamUtils {
    
    /// <summary>
    /// offset is a relative skip from the current position before reading. A short read throws
    /// rather than returning partial data, and BitConverter uses the machine's byte order.
    /// </summary>
    public static Int32 ReadInt(this BinaryReader reader, Int32 offset = 0) {
      if (reader == null) {
        throw new ArgumentNullException("Reader is null");
      }

      Byte[] bytes = new byte[4];
      if (offset != 0) {
        reader.BaseStream.Seek(offset, SeekOrigin.Current);
      }
      var bytesRead = reader.Read(bytes, 0, 4);

      if (bytesRead != 4) {
        throw new Exception($"Failed to read 4 bytes (bytesRead {bytesRead})");
      }
      
      return BitConverter.ToInt32(bytes, 0);
    }
    
    public static Int32 ReadInt(this Stream stream, Int32 offset = 0) {
      if (stream == null) {
        throw new ArgumentNullException("Stream is null");
      }

      if (stream.CanRead == false) {
        throw new Exception("Stream is not readable");
      }

      // Bounds check before seeking: with length 10 and position 6, offset 0 passes and offset 1
      // throws, since 6+1 > 10-4.
      if (stream.Position + offset > stream.Length - 4) {
        throw new Exception("End of stream, cannot read 4 bytes.");
      }
      
      Byte[] bytes = new byte[4];
      if (offset != 0) {
        stream.Seek(offset, SeekOrigin.Current);
      }
      var bytesRead = stream.Read(bytes, 0, 4);

      if (bytesRead != 4) {
        throw new Exception($"Failed to read 4 bytes (bytesRead {bytesRead})");
      }
      
      return BitConverter.ToInt32(bytes, 0);
    }
    
    public static Int64 SeekOrThrow(this Stream stream, Int64 offset, SeekOrigin seekOrigin) {
      if (stream == null) {
        throw new ArgumentNullException("Stream is null");
      }
      
      if (stream.CanSeek == false) {
        throw new Exception("Stream is not seek-able");
      }
      
      // The target is computed from the position and length as they were before the seek, then
      // compared with what Seek returns.
      var expected = 0L;

      switch (seekOrigin) {
        case SeekOrigin.Begin:
          expected = offset;
          break;
        case SeekOrigin.Current:
          expected = stream.Position + offset;
          break;
        case SeekOrigin.End:
          expected = stream.Length + offset;
          break;
      }

      var position = stream.Seek(offset, seekOrigin);
      
      if (position != expected) {
        throw new Exception($"Seeking the stream failed with {position} (expected {expected}, position {stream.Position})");
      }

      return position;
    }
  }
}
