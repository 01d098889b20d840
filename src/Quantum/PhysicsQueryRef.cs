namespace Quantum {
  using System.Runtime.InteropServices;

  /// <summary>
  /// Names the hit collection of a query added this frame: its index and the frame's query
  /// version, so a ref kept from an earlier frame no longer matches.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public readonly struct PhysicsQueryRef {
    public const int SIZE = 8;

    [FieldOffset(0)] public readonly int Index;
    [FieldOffset(4)] public readonly int Version;

    public PhysicsQueryRef(int index, int version) {
      Index = index;
      Version = version;
    }

    public override string ToString() => $"[PhysicsQueryRef: Index={Index}, Version={Version}]";
  }
}
