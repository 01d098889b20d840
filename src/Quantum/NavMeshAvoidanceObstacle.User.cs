namespace Quantum {
  using System;
  using Core;
  using Byte = System.Byte;
  using Int32 = System.Int32;
  using Boolean = System.Boolean;
  
  public unsafe partial struct NavMeshAvoidanceObstacle {
    // Called when added to the entity
    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
      // An obstacle and an avoidance agent on the same entity fail this assert when the obstacle
      // is added.
      Assert.Always(!f.Has<NavMeshAvoidanceAgent>(entity), "An entity can only have a NavMeshAvoidanceObstacle or a NavMeshAvoidanceAgent component not both.");
    }
    
    // Called when removed from the entity
    internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
      
    }
  }
}
