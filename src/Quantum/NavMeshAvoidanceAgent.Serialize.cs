/*
 * Writes or reads an avoidance agent field by field in this fixed order. When the component is
 * added, it asserts the entity has no avoidance obstacle and, if a pathfinder is present, copies
 * that pathfinder's config.
 */
namespace Quantum {
  using Quantum.Core;

  public unsafe partial struct NavMeshAvoidanceAgent {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (NavMeshAvoidanceAgent*)ptr;
      serializer.Stream.Serialize(ref p->_priority);
      serializer.Stream.Serialize(ref p->_avoidanceLayer);
      serializer.Stream.Serialize(ref p->_membersInitialized);
      serializer.Stream.Serialize(ref p->_avoidanceMask);
      // The desired direction goes to the stream as its two components, X then Y.
      serializer.Stream.Serialize(ref p->_desiredDirection.X);
      serializer.Stream.Serialize(ref p->_desiredDirection.Y);
      serializer.Stream.Serialize(ref p->_desiredSpeed);
    }

    // Called when added to the entity: an agent added after the pathfinder takes the pathfinder's
    // config for the members not set yet
    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
      // Because of this assert, an entity can hold an agent or an obstacle but never both.
      Assert.Always(!f.Has<NavMeshAvoidanceObstacle>(entity), "An entity can only have a NavMeshAvoidanceObstacle or a NavMeshAvoidanceAgent component not both.");
      if (f.Unsafe.TryGetPointer<NavMeshPathfinder>(entity, out var pathfinder)) {
        ((NavMeshAvoidanceAgent*)component)->SetConfig(f, f.FindAsset<NavMeshAgentConfig>(pathfinder->ConfigId), false);
      }
    }
  }
}
