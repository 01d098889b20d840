/*
 * Converts runtime configs, runtime players, game results and asset objects to and from bytes by
 * running an IAssetSerializer over a MemoryStream. Configs and players can be embedded in a
 * BitStream as a length-prefixed byte array, copied by a serialize-then-deserialize round trip, or
 * turned into standalone byte arrays with optional compression. Results support only the
 * byte-array form, and assets only uncompressed arrays. Each FromByteArray call must get the same
 * compression flag the matching ToByteArray call used, since that flag alone decides whether a
 * decompression stream wraps the input.
 */
namespace Quantum {
  using System.IO;
  using Photon.Deterministic;

  public static class IAssetSerializerExtensions {
     public static void SerializeConfig<T>(this IAssetSerializer serializer, BitStream bitStream, T config) where T : IRuntimeConfig {
      // A null config writes a single false bool in place of a byte array; otherwise the
      // serialized bytes go out with a length prefix.
      if (config != null) {
        using var stream = new MemoryStream();
        serializer.SerializeConfig(stream, config);
        bitStream.WriteByteArrayLengthPrefixed(stream.ToArray());
      } else {
        bitStream.WriteBool(false);
      }
    }

    public static T DeserializeConfig<T>(this IAssetSerializer serializer, BitStream bitStream) where T : IRuntimeConfig {
      // A null array read from the bit stream yields default for T, which is null for reference
      // types, and the serializer is not called.
      var raw = bitStream.ReadByteArrayLengthPrefixed();
      if (raw != null) {
        using var stream = new MemoryStream(raw);
        return (T)serializer.DeserializeConfig(stream);
      } else {
        return default;
      }
    }

    public static T CloneConfig<T>(this IAssetSerializer serializer, T obj) where T : IRuntimeConfig {
      using (var m = new MemoryStream()) {
        serializer.SerializeConfig(m, obj);
        // Rewinds after writing; left at the end, the deserializer would start reading where the
        // serialized data stops.
        m.Position = 0;
        return (T)serializer.DeserializeConfig(m);
      }
    }

    public static byte[] ConfigToByteArray<T>(this IAssetSerializer serializer, T obj, bool compress = false) where T : IRuntimeConfig {
      using (var stream = new MemoryStream()) {
        if (compress) {
          // The compressing stream is disposed at the end of its using block, before ToArray runs,
          // so the bytes read back include everything it wrote. Passing leaveOpen: true keeps the
          // MemoryStream from being closed along with it.
          using (var cstream = Compression.CreateCompressingStream(stream, leaveOpen:true)) {
            serializer.SerializeConfig(cstream, obj);
          }
        } else {
          serializer.SerializeConfig(stream, obj);
        }

        return stream.ToArray();
      }
    }

    public static T ConfigFromByteArray<T>(this IAssetSerializer serializer, byte[] data, bool compressed = false) where T : IRuntimeConfig {
      // Covers the whole array; null data throws NullReferenceException at data.Length before any
      // stream is created.
      return serializer.ConfigFromByteArray<T>(data, 0, data.Length, compressed);
    }

    public static T ConfigFromByteArray<T>(this IAssetSerializer serializer, byte[] data, int offset, int length, bool compressed = false) where T : IRuntimeConfig {
      // The MemoryStream exposes only the slice of length bytes starting at offset, so data
      // outside it is never read.
      using (var stream = new MemoryStream(data, offset, length)) {
        if (compressed) {
          using (var cstream = Compression.CreateDecompressionStream(stream, leaveOpen:true)) {
            return (T)serializer.DeserializeConfig(cstream);
          }
        }

        return (T)serializer.DeserializeConfig(stream);
      }
    }

    // PLAYER

    public static void SerializePlayer<T>(this IAssetSerializer serializer, BitStream bitStream, T player) where T : IRuntimePlayer {
      // Mirrors SerializeConfig for players, including the single false bool written for null.
      if (player != null) {
        using var stream = new MemoryStream();
        serializer.SerializePlayer(stream, player);
        bitStream.WriteByteArrayLengthPrefixed(stream.ToArray());
      } else {
        bitStream.WriteBool(false);
      }
    }

    public static T DeserializePlayer<T>(this IAssetSerializer serializer, BitStream bitStream) where T : IRuntimePlayer {
      var raw = bitStream.ReadByteArrayLengthPrefixed();
      if (raw != null) {
        using var stream = new MemoryStream(raw);
        return (T)serializer.DeserializePlayer(stream);
      } else {
        return default;
      }
    }

    public static T ClonePlayer<T>(this IAssetSerializer serializer, T obj) where T : IRuntimePlayer {
      using (var m = new MemoryStream()) {
        serializer.SerializePlayer(m, obj);
        m.Position = 0;
        return (T)serializer.DeserializePlayer(m);
      }
    }

    public static byte[] PlayerToByteArray<T>(this IAssetSerializer serializer, T obj, bool compress = false) where T : IRuntimePlayer {
      using (var stream = new MemoryStream()) {
        if (compress) {
          using (var cstream = Compression.CreateCompressingStream(stream, leaveOpen: true)) {
            serializer.SerializePlayer(cstream, obj);
          }
        } else {
          serializer.SerializePlayer(stream, obj);
        }
        return stream.ToArray();
      }
    }

    public static T PlayerFromByteArray<T>(this IAssetSerializer serializer, byte[] data, bool compressed = false) where T : IRuntimePlayer {
      return serializer.PlayerFromByteArray<T>(data, 0, data.Length, compressed);
    }

    public static T PlayerFromByteArray<T>(this IAssetSerializer serializer, byte[] data, int offset, int length, bool compressed = false) where T : IRuntimePlayer {
      using (var stream = new MemoryStream(data, offset, length)) {
        if (compressed) {
          using (var cstream = Compression.CreateDecompressionStream(stream, leaveOpen:true)) {
            return (T)serializer.DeserializePlayer(cstream);
          }
        }
        return (T)serializer.DeserializePlayer(stream);
      }
    }

    // RESULT

    public static byte[] ResultToByteArray<T>(this IAssetSerializer serializer, T obj, bool compress = false) where T : IGameResult {
      // Results have no BitStream or clone helpers, only this byte-array pair with the same
      // optional compression as configs and players.
      using (var stream = new MemoryStream()) {
        if (compress) {
          using (var cstream = Compression.CreateCompressingStream(stream, leaveOpen: true)) {
            serializer.SerializeResult(cstream, obj);
          }
        } else {
          serializer.SerializeResult(stream, obj);
        }
        return stream.ToArray();
      }
    }

    public static T ResultFromByteArray<T>(this IAssetSerializer serializer, byte[] data, bool compressed = false) where T : IGameResult {
      return serializer.ResultFromByteArray<T>(data, 0, data.Length, compressed);
    }

    public static T ResultFromByteArray<T>(this IAssetSerializer serializer, byte[] data, int offset, int length, bool compressed = false) where T : IGameResult {
      using (var stream = new MemoryStream(data, offset, length)) {
        if (compressed) {
          using (var cstream = Compression.CreateDecompressionStream(stream, leaveOpen:true)) {
            return (T)serializer.DeserializeResult(cstream);
          }
        }
        return (T)serializer.DeserializeResult(stream);
      }
    }

    // ASSETS

    public static AssetObject[] AssetsFromByteArray(this IAssetSerializer serializer, byte[] data) {
      using (var stream = new MemoryStream(data)) {
        return serializer.DeserializeAssets(stream);
      }
    }

    public static byte[] AssetsToByteArray(this IAssetSerializer serializer, AssetObject[] assets) {
      using (var stream = new MemoryStream()) {
        serializer.SerializeAssets(stream, assets);
        return stream.ToArray();
      }
    }

    public static T AssetFromByteArray<T>(this IAssetSerializer serializer, byte[] data) where T : AssetObject {
      using (var stream = new MemoryStream(data)) {
        // Only the first deserialized asset is returned. An empty array throws
        // IndexOutOfRangeException, and an asset of another type throws InvalidCastException.
        var res = serializer.DeserializeAssets(stream);
        return (T)res[0];
      }
    }

    public static byte[] AssetToByteArray(this IAssetSerializer serializer, AssetObject asset) {
      using (var stream = new MemoryStream()) {
        // Wraps the single asset in a one-element array, the shape AssetFromByteArray reads its
        // first element from.
        serializer.SerializeAssets(stream, new AssetObject[] { asset });
        return stream.ToArray();
      }
    }
  }
}
