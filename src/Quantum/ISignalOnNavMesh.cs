namespace Quantum {
  using Photon.Deterministic;

  // The navigation signals: the navigation system raises them from the agents' callbacks.

  /// <summary>
  /// An agent's path search failed; resetAgent (true by default) clears the agent.
  /// </summary>
  public interface ISignalOnNavMeshSearchFailed : ISignal {
    void OnNavMeshSearchFailed(Frame f, EntityRef entity, ref bool resetAgent);
  }

  /// <summary>
  /// An agent reached a waypoint (its flags include Target at the target); setting resetAgent
  /// clears the agent's path.
  /// </summary>
  public interface ISignalOnNavMeshWaypointReached : ISignal {
    void OnNavMeshWaypointReached(Frame f, EntityRef entity, FPVector3 waypoint, Navigation.WaypointFlag waypointFlags, ref bool resetAgent);
  }

  /// <summary>
  /// An agent whose config moves it by callback is to move in the desired direction.
  /// </summary>
  public interface ISignalOnNavMeshMoveAgent : ISignal {
    void OnNavMeshMoveAgent(Frame f, EntityRef entity, FPVector2 desiredDirection);
  }
}
