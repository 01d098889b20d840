/*
 * GZip helpers that wrap any stream or work on whole byte arrays in memory.
 */
namespace Quantum {
  using System.IO;
  using System.IO.Compression;

  /// <summary>
  /// GZip compression of byte arrays and streams.
  /// </summary>
  public static class Compression {
    public static Stream CreateCompressingStream(Stream stream, bool leaveOpen = false) {
      return new GZipStream(stream, CompressionLevel.Optimal, leaveOpen);
    }

    public static Stream CreateDecompressionStream(Stream stream, bool leaveOpen = false) {
      return new GZipStream(stream, CompressionMode.Decompress, leaveOpen);
    }

    public static byte[] CompressBytes(byte[] data) {
      using (var result = new MemoryStream()) {
        // Disposing the GZip stream writes its final block. leaveOpen keeps the memory stream
        // usable, so ToArray must run after this inner using ends.
        using (var gzip = CreateCompressingStream(result, true)) {
          gzip.Write(data, 0, data.Length);
        }
        return result.ToArray();
      }
    }

    public static byte[] DecompressBytes(byte[] data) {
      using (var result = new MemoryStream())
      using (var gzip = CreateDecompressionStream(new MemoryStream(data))) {
        // The source MemoryStream is closed along with the GZip stream, since leaveOpen defaults
        // to false.
        gzip.CopyTo(result);
        return result.ToArray();
      }
    }
  }
}
