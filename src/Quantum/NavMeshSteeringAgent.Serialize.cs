namespace Quantum {
  using Quantum.Core;

  public unsafe partial struct NavMeshSteeringAgent {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (NavMeshSteeringAgent*)ptr;
      serializer.Stream.Serialize(ref p->_maxSpeed._rawPlusOne);
      serializer.Stream.Serialize(ref p->_acceleration._rawPlusOne);
      serializer.Stream.Serialize(ref p->_velocity.X);
      serializer.Stream.Serialize(ref p->_velocity.Y);
    }

    // Called when added to the entity: an agent added after the pathfinder takes the pathfinder's
    // config for the values not set yet
    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
      if (f.Unsafe.TryGetPointer<NavMeshPathfinder>(entity, out var pathfinder)) {
        ((NavMeshSteeringAgent*)component)->SetConfig(f, f.FindAsset<NavMeshAgentConfig>(pathfinder->ConfigId), false);
      }
    }
  }
}
