/*
 * Asset holding a byte array that may be stored compressed, with IsCompressed recording which form
 * Data is in. SetData writes both fields together so the flag and the bytes agree.
 * CreateByteStream and Store decompress on the way out when the flag is set, so callers receive
 * the raw bytes either way. Compress and Decompress switch the stored form and return false when
 * it is already in the requested form.
 */
namespace Quantum {
  using System;
  using System.IO;

  [Migration.IgnoreInAssetObjectCheck]
  [Serializable]
  public class BinaryData : AssetObject {
    /// <summary>
    /// Starts as an empty array rather than null, so Store and CreateByteStream have bytes to read
    /// on a fresh asset.
    /// </summary>
    [BinaryDataAttribute]
    [ReadOnly]
    [InlineHelp]
    public Byte[] Data = new Byte[0];
    [ReadOnly]
    [InlineHelp]
    public Boolean IsCompressed;

    [Obsolete("No longer needed, access asset properties directly.")]
    public new BinaryData Settings => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public BinaryData AssetObjectT => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public BinaryData GetUnityAsset() {
      return this;
    }

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static BinaryData Create() {
      return AssetObject.Create<BinaryData>();
    }

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static BinaryData Create(Action<BinaryData> initializer) {
      return AssetObject.Create<BinaryData>(initializer);
    }

    /// <summary>
    /// Returns a <see cref="ByteStream"/>, decompress data if needed.
    /// </summary>
    /// <returns>A newly created ByteStream.</returns>
    public Photon.Deterministic.ByteStream CreateByteStream() {
      if (IsCompressed) {
        return new Photon.Deterministic.ByteStream(Compression.DecompressBytes(Data));
      } else {
        return new Photon.Deterministic.ByteStream(Data);
      }
    }

    /// <summary>
    /// Set binary data.
    /// </summary>
    public void SetData(Byte[] data, bool compress) {
      // When compress is false the caller's array is kept by reference, so later changes to it
      // show up in Data.
      IsCompressed = compress;
      if (compress) {
        Data = Compression.CompressBytes(data);
      } else {
        Data = data;
      }
    }

    /// <summary>
    /// Writes data to <see cref="Stream"/>, decompress data if needed.
    /// </summary>
    public void Store(Stream stream) {
      var data = Data;
      if (IsCompressed) {
        data = Compression.DecompressBytes(data);
      }
      // Writes at the stream's current position and neither rewinds nor flushes it.
      stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Compress data.
    /// </summary>
    /// <returns>True if IsCompressed state changed.</returns>
    [EditorButton("Compress", visibility: EditorButtonVisibility.Always, DirtyObject = true)]
    [DrawIf(nameof(IsCompressed), false, mode: DrawIfMode.ReadOnly)]
    public bool Compress() {
      if (IsCompressed == true) {
        return false;
      }

      // Feeds the current raw Data back through SetData, which compresses it and sets the flag in
      // one step.
      SetData(Data, true);
      return true;
    }

    /// <summary>
    /// Decompress data.
    /// </summary>
    /// <returns>True if IsCompressed state changed.</returns>
    [EditorButton("Decompress", visibility: EditorButtonVisibility.Always, DirtyObject = true)]
    [DrawIf(nameof(IsCompressed), true, mode: DrawIfMode.ReadOnly)]
    public bool Decompress() {
      if (IsCompressed == false) {
        return false;
      }

      // Store does the decompression into the memory stream, and its bytes are then written back
      // through SetData as uncompressed data.
      using (var ms = new MemoryStream()) {
        ms.SetLength(0);
        Store(ms);
        SetData(ms.ToArray(), false);
        return true;
      }
    }
  }
}
