namespace Quantum.Prototypes {
  using System;
  using Quantum.Core;

  /// <summary>
  /// Prototype for <see cref="Quantum.WallComponent"/>: the layer the wall is switched with.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.WallComponent))]
  public unsafe class WallComponentPrototype : ComponentPrototype<Quantum.WallComponent> {
    public WallLayer layer;

    public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      return f.Set(entity, new Quantum.WallComponent { layer = layer }) == SetResult.ComponentAdded;
    }
  }
}
