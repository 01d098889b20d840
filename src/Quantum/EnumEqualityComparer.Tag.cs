namespace Quantum {
  public static partial class EnumEqualityComparer {
    /// <summary>
    /// An unused optional parameter of this type gives the enum overload of a method a signature
    /// distinct from the <see cref="System.IEquatable{T}"/> one.
    /// </summary>
    public struct Tag {
    }
  }
}
