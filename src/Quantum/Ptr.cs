/*
 * Offset-based pointers wrapping a 32-bit offset, in untyped and typed forms. Offset 0 is the null
 * pointer: Null returns default, and the bool conversion is false only for 0. Equality and hashing
 * use the offset alone, so the typed form's T affects only ToString.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quantum {
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public partial struct Ptr : IEquatable<Ptr> {
    /// <summary>
    /// Matches the single 4-byte Int32 field at offset 0.
    /// </summary>
    public const int SIZE = 4;

    [FieldOffset(0)]
    public Int32 Offset;

    public static Ptr Null {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return default; }
    }

    public Ptr(int offset) {
      Offset = offset;
    }

    public readonly bool Equals(Ptr other) {
      return Offset == other.Offset;
    }

    public override readonly bool Equals(object obj) {
      if (obj is Ptr compareTo) {
        return Equals(compareTo);
      }
      return false;
    }

    /// <summary>
    /// The hash is the offset itself, so equal pointers always hash alike.
    /// </summary>
    public override readonly int GetHashCode() {
      return Offset;
    }

    public override readonly string ToString() {
      return string.Format("<{0}>", Offset);
    }

    public static implicit operator bool(Ptr a) {
      return a.Offset != 0;
    }

    public static bool operator ==(Ptr a, Ptr b) {
      return a.Offset == b.Offset;
    }

    public static bool operator !=(Ptr a, Ptr b) {
      return a.Offset != b.Offset;
    }

    /// <summary>
    /// Adds plain units to the offset, not scaled by any element size: &lt;8&gt; + 4 gives
    /// &lt;12&gt;.
    /// </summary>
    public static Ptr operator +(Ptr p, int v) {
      return new Ptr(p.Offset + v);
    }

    public static Ptr operator -(Ptr p, int v) {
      return new Ptr(p.Offset - v);
    }
  }

  /// <summary>
  /// Typed counterpart with the same null and equality rules; T constrains usage but is not stored
  /// in the value.
  /// </summary>
  public struct Ptr<T> : IEquatable<Ptr<T>> where T : unmanaged {

    public Int32 Offset;

    public static Ptr<T> Null {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return default; }
    }

    public readonly bool Equals(Ptr<T> other) {
      return Offset == other.Offset;
    }

    public override readonly bool Equals(object obj) {
      if (obj is Ptr<T> compareTo) {
        return Equals(compareTo);
      }
      return false;
    }

    public override readonly int GetHashCode() {
      return Offset;
    }

    public override readonly string ToString() {
      // For example, Offset 16 with T as int prints <16:Int32>.
      return string.Format("<{0}:{1}>", Offset, typeof(T).Name);
    }

    public static implicit operator bool(Ptr<T> a) {
      return a.Offset != 0;
    }

    public static bool operator ==(Ptr<T> a, Ptr<T> b) {
      return a.Offset == b.Offset;
    }

    public static bool operator !=(Ptr<T> a, Ptr<T> b) {
      return a.Offset != b.Offset;
    }
  }
}
