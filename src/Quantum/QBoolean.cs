/*
 * Stores a boolean as a 4-byte integer so it fits explicit-layout structs. Converting from bool
 * writes 1 or 0, and converting to bool treats any nonzero Value as true.
 */
using System;
using System.Runtime.InteropServices;

namespace Quantum {
  /// <summary>
  /// Struct representation of boolean
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct QBoolean : IEquatable<QBoolean> {
    public const int SIZE = 4;
    /// <summary>
    /// Actial integer value to store the boolean
    /// non-zero value is considered true
    /// </summary>
    [FieldOffset(0)]
    public Int32 Value;

    public static implicit operator bool(QBoolean b) => b.Value != 0;

    public static implicit operator QBoolean(bool b) => new QBoolean { Value = b ? 1 : 0 };

    /// <summary>
    /// Reads or writes the raw integer through the frame serializer's stream.
    /// </summary>
    public unsafe static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (QBoolean*)ptr;
      serializer.Stream.Serialize(ref p->Value);
    }

    public unsafe static void Print(QBoolean* ptr, FramePrinter printer) {
      printer.AddLine($"{(bool)(*ptr)}");
    }

    /// <summary>
    /// Prints True only when Value is exactly 1, while the bool conversion accepts any nonzero
    /// value.
    /// </summary>
    public readonly override string ToString() => $"{Value == 1}";

    /// <summary>
    /// Compares raw integers, so Value 1 and Value 2 are unequal even though both convert to true.
    /// </summary>
    public readonly bool Equals(QBoolean other) => Value == other.Value;

    public override readonly bool Equals(object obj) => obj is QBoolean qBoolean ? Equals(qBoolean) : false;

    public override readonly int GetHashCode() => Value;
  }
}
