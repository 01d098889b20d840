namespace Quantum {
  using Quantum.Core;
  using Photon.Deterministic;
  
  public unsafe partial struct NavMeshSteeringAgent {
    // Set members from NavMeshAgentConfig,
    // if "overwrite" is false, only members that were not set yet will be replaced
    internal void SetConfig(FrameBase f, NavMeshAgentConfig config, bool overwrite) {
      if (config.IsNull()) {
        config = f.FindAsset<NavMeshAgentConfig>(f.Context.Navigation.NavigationConfig.DefaultNavMeshAgent.Id);
        Assert.Always(config.IsNotNull(), "Default NavMeshAgentConfig was not found, check the SimulationConfig.Navigation.DefaultNavMeshAgent");
      }

      // An unset value, or overwrite set to true, takes the config speed.
      if (!_maxSpeed.HasValue || overwrite) {
        MaxSpeed = config.Speed;
      }

      if (!_acceleration.HasValue || overwrite) {
        Acceleration = config.Acceleration;
      }
    }

    internal void Clear(FrameBase f, Navigation.Entry* e) {
      // Only the velocity is cleared, so speed and acceleration settings stay in place.
      _velocity = default;
    }

    // Called when removed from the entity
    internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
    }
  }
}
