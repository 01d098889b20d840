namespace Quantum {
  using Quantum.Core;
  using Photon.Deterministic;
  using Physics2D;
  using Collections;
  
  public unsafe partial struct NavMeshAvoidanceAgent {
    // Set members from NavMeshAgentConfig,
    // if "overwrite" is false, only members that were not set yet will be replaced
    internal void SetConfig(FrameBase f, NavMeshAgentConfig config, bool overwrite) {
      // A null config falls back to the simulation's default agent config, and a missing default
      // fails the assert.
      if (config.IsNull()) {
        config = f.FindAsset<NavMeshAgentConfig>(f.Context.Navigation.NavigationConfig.DefaultNavMeshAgent.Id);
        Assert.Always(config.IsNotNull(), "Default NavMeshAgentConfig was not found, check the SimulationConfig.Navigation.DefaultNavMeshAgent");
      }

      // Each member is replaced when its bit is clear or overwrite is true; the property setter
      // then sets the bit.
      if ((_membersInitialized & (byte)Members.Priority) == 0 || overwrite) {
        Priority = config.Priority;
      }

      if ((_membersInitialized & (byte)Members.AvoidanceLayer) == 0 || overwrite) {
        // The config layer is narrowed to a byte, so values above 255 keep only their low eight
        // bits.
        AvoidanceLayer = (byte)config.AvoidanceLayer;
      }

      if ((_membersInitialized & (byte)Members.AvoidanceMask) == 0 || overwrite) {
        AvoidanceMask = config.AvoidanceMask.BitMask;
      }
    }
    
    // Called when removed from the entity
    internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
    }
  }
}
