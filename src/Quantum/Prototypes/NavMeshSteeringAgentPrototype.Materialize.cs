/*
 * Adds a NavMeshSteeringAgent to an entity: AddToEntity starts from a zeroed component, lets
 * Materialize finish it through PostMaterialize, and returns true only when Set added the
 * component.
 */
namespace Quantum.Prototypes {
  using System;
  using Quantum.Core;

  public partial class NavMeshSteeringAgentPrototype {
    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var c = default(NavMeshSteeringAgent);
      Materialize(f, ref c, in context);
      return f.Set(entity, c) == SetResult.ComponentAdded;
    }

    public void Materialize(FrameBase frame, ref NavMeshSteeringAgent result, in PrototypeMaterializationContext context) {
      PostMaterialize(frame, ref result);
    }
  }
}
