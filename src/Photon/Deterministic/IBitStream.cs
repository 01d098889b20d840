namespace Photon.Deterministic {
  /// <summary>
  /// A stream that frame state is serialized through: each Serialize call writes while
  /// <see cref="Writing"/> and reads while <see cref="Reading"/>.
  /// </summary>
  public unsafe interface IBitStream {
    bool Writing { get; set; }
    bool Reading { get; set; }

    void Reset();
    byte[] ToArray();
    void CopyFromArray(byte[] data);
    void CopyFromBuffer(byte* data, int length);

    bool WriteBoolean(bool v);
    bool ReadBoolean();
    void WriteInt(int v);
    int ReadInt();

    void Serialize(ref bool value);
    void Serialize(ref byte value);
    void Serialize(ref int value);
    void Serialize(ref uint value);
    void Serialize(ref long value);
    void Serialize(ref ulong value);
    void Serialize(ref FP value);
    void SerializeBuffer(byte* buffer, int length);
  }
}
