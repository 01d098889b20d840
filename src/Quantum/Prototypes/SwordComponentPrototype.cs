namespace Quantum.Prototypes {
  using System;
  using Quantum.Core;

  /// <summary>
  /// Prototype for <see cref="Quantum.SwordComponent"/>: marks a sword pickup; its fields start at zero.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.SwordComponent))]
  public unsafe class SwordComponentPrototype : ComponentPrototype<Quantum.SwordComponent> {
    public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      return f.Set(entity, new Quantum.SwordComponent()) == SetResult.ComponentAdded;
    }
  }
}
