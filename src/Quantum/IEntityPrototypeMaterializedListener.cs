namespace Quantum {
  using Quantum.Core;

  /// <summary>
  /// A component prototype that is told once every component of its entity prototype was created.
  /// </summary>
  public interface IEntityPrototypeMaterializedListener {
    void OnEntityPrototypeMaterialized(FrameBase f, EntityRef entity, EntityPrototypeRef prototypeRef);
  }
}
