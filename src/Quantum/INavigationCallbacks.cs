namespace Quantum {
  using Photon.Deterministic;

  /// <summary>
  /// Receives the navigation agents' events. Setting resetAgent to true clears the agent's path
  /// (by default a failed search clears it and a reached waypoint keeps it).
  /// </summary>
  public interface INavigationCallbacks {
    void OnSearchFailed(EntityRef entity, ref bool resetAgent);
    void OnWaypointReached(EntityRef entity, FPVector3 waypoint, Navigation.WaypointFlag waypointFlags, ref bool resetAgent);
    void OnMoveAgent(EntityRef entity, FPVector2 desiredDirection);
  }
}
