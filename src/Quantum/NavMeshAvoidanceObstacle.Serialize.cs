/*
 * Writes or reads an avoidance obstacle's fields in this fixed order, with the velocity as X then
 * Y.
 */
namespace Quantum {
  public unsafe partial struct NavMeshAvoidanceObstacle {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (NavMeshAvoidanceObstacle*)ptr;
      serializer.Stream.Serialize(ref p->_disabled);
      serializer.Stream.Serialize(ref p->_avoidanceLayer);
      serializer.Stream.Serialize(ref p->_radius);
      serializer.Stream.Serialize(ref p->_velocity.X);
      serializer.Stream.Serialize(ref p->_velocity.Y);
    }
  }
}
