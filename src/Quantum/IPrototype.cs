namespace Quantum {
  /// <summary>
  /// Marks the serializable data types that entity prototypes are made of.
  /// </summary>
  public interface IPrototype {
  }
}
