namespace Quantum {
  /// <summary>
  /// A typed reference to a component prototype; it shares the layout of <see cref="ComponentPrototypeRef"/>.
  /// </summary>
  public interface IComponentPrototypeRef<T> where T : ComponentPrototype {
  }
}
