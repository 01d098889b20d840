namespace Quantum.Systems {
  using Photon.Deterministic;

  /// <summary>
  /// The navigation step: every tick it runs the frame's navigation (path searches, steering,
  /// avoidance) and raises the agents' callbacks as the navigation signals on the systems enabled in
  /// hierarchy.
  /// </summary>
  public class NavigationSystem : SystemMainThread, INavigationCallbacks {
    Frame _f;

    /// <summary>
    /// Readies the navigation's buffers for the navmeshes the map names.
    /// </summary>
    public override void OnInit(Frame f) {
      if (f.Map != null) {
        foreach (var navmesh in f.Map.NavMeshes.Values) {
          f.Navigation.Load(navmesh);
        }
      }
    }

    public override void Update(Frame f) {
      var tasks = f.Context.TaskContext;
      _f = f;
      tasks.BeginFrame(f);
      f.Navigation.Update(f, f.DeltaTime, this, tasks.AddRootTask());
      tasks.EndFrame();
      _f = null;
    }

    void INavigationCallbacks.OnSearchFailed(EntityRef entity, ref bool resetAgent) {
      foreach (var s in _f.SignalSystems<ISignalOnNavMeshSearchFailed>()) {
        if (_f.SystemIsEnabledInHierarchy((SystemBase)s)) s.OnNavMeshSearchFailed(_f, entity, ref resetAgent);
      }
    }

    void INavigationCallbacks.OnWaypointReached(EntityRef entity, FPVector3 waypoint, Navigation.WaypointFlag waypointFlags, ref bool resetAgent) {
      foreach (var s in _f.SignalSystems<ISignalOnNavMeshWaypointReached>()) {
        if (_f.SystemIsEnabledInHierarchy((SystemBase)s)) s.OnNavMeshWaypointReached(_f, entity, waypoint, waypointFlags, ref resetAgent);
      }
    }

    void INavigationCallbacks.OnMoveAgent(EntityRef entity, FPVector2 desiredDirection) {
      foreach (var s in _f.SignalSystems<ISignalOnNavMeshMoveAgent>()) {
        if (_f.SystemIsEnabledInHierarchy((SystemBase)s)) s.OnNavMeshMoveAgent(_f, entity, desiredDirection);
      }
    }
  }
}
