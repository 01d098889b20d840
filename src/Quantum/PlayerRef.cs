using System;
using System.Runtime.InteropServices;

namespace Quantum {
  /// <summary>
  /// A player slot of the session. The slot index is stored plus one, so the default value is
  /// <see cref="None"/>. Converts to and from the slot index (None converts to -1).
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct PlayerRef : IEquatable<PlayerRef> {
    public const int SIZE = 4;

    [FieldOffset(0)]
    internal Int32 _index;

    public static PlayerRef None => default;

    public static implicit operator PlayerRef(Int32 index) => new PlayerRef { _index = index + 1 };

    public static implicit operator Int32(PlayerRef player) => player._index - 1;

    public readonly bool Equals(PlayerRef other) => _index == other._index;

    public override readonly bool Equals(object obj) => obj is PlayerRef other && Equals(other);

    public override readonly int GetHashCode() => _index;

    public override readonly string ToString() => _index > 0 ? $"[Player {_index - 1}]" : "[Player None]";
  }
}
