namespace Quantum.Prototypes {
  using System;
  using Quantum.Core;

  /// <summary>
  /// Prototype for <see cref="Quantum.TutorComponent"/>: its Input starts empty; Tutorial_AI writes it at run time.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.TutorComponent))]
  public unsafe class TutorComponentPrototype : ComponentPrototype<Quantum.TutorComponent> {
    public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      return f.Set(entity, new Quantum.TutorComponent()) == SetResult.ComponentAdded;
    }
  }
}
