namespace Photon.Deterministic {
  using System;
  using System.Linq;

  /// <summary>
  /// Streams commands of any type: each goes as its type's index among all command types of the
  /// game (ordered by full name, so every peer maps indices to the same types) followed by its
  /// length-prefixed data, so a reader can skip a command it does not know.
  /// </summary>
  public class DeterministicCommandSerializer {
    readonly Type[] _types = typeof(DeterministicCommand).Assembly.GetTypes()
      .Where(t => t.IsSubclassOf(typeof(DeterministicCommand)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
      .OrderBy(t => t.FullName, StringComparer.Ordinal)
      .ToArray();

    public void PackNext(BitStream stream, DeterministicCommand cmd) {
      var index = Array.IndexOf(_types, cmd.GetType());
      if (index < 0) {
        throw new ArgumentException($"{cmd.GetType()} is not a command type with a parameterless constructor", nameof(cmd));
      }
      var data = new BitStream(64);
      cmd.Serialize(data, this);
      stream.WriteInt(index);
      stream.WriteByteArrayLengthPrefixed(data.ToArray());
    }

    /// <summary>
    /// False, with <paramref name="cmd"/> null, when the stream names no known command type; its
    /// data is skipped.
    /// </summary>
    public bool ReadNext(BitStream stream, out DeterministicCommand cmd) {
      var index = stream.ReadInt();
      var data = stream.ReadByteArrayLengthPrefixed();
      if (index < 0 || index >= _types.Length || data == null) {
        cmd = null;
        return false;
      }
      cmd = (DeterministicCommand)Activator.CreateInstance(_types[index]);
      cmd.Serialize(new BitStream(data), this);
      return true;
    }
  }
}
