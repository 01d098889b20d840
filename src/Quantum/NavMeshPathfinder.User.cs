/*
 * Tracks an entity's path state: the requested target, an active flag, and a waypoint buffer of
 * points, flags and link ids held in one frame-heap block whose size comes from the agent config.
 * SetConfig resolves a config, falling back to the default asset, resizes the buffer and forwards
 * the config to the steering and avoidance components. SetTarget records a goal and empties the
 * waypoints; AddWaypoint appends entries; the index and count bytes track progress. Stop and Clear
 * deactivate the path, and OnRemoved frees the heap block by shrinking capacity to zero.
 */
namespace Quantum {
  using Photon.Deterministic;
  using Quantum.Core;
  
  public unsafe partial struct NavMeshPathfinder {
    public bool IsOnLink(FrameBase f) {
      return CurrentWaypointHasFlag(f, Navigation.WaypointFlag.LinkEnd);
    }

    /// <summary>
    /// Returns -1 when inactive or past the last filled waypoint, the same -1 that AddWaypoint
    /// stores for "no link".
    /// </summary>
    public int CurrentLink(FrameBase f) {
      if (_active == 1 && _waypointIndex < _waypointCount) {
        return GetWaypointLink(f, _waypointIndex);
      }
      return -1;
    }

    /// <summary>
    /// The check against _waypointCount keeps a stale index from reading flags beyond the filled
    /// entries.
    /// </summary>
    public bool CurrentWaypointHasFlag(FrameBase f, Navigation.WaypointFlag waypointFlag) {
      return _active == 1 && _waypointIndex < _waypointCount && ((byte)GetWaypointFlags(f, _waypointIndex) & (byte)waypointFlag) > 0;
    }

    public FPVector3 GetWaypoint(FrameBase f, int index) {
      var waypoints = GetWaypoints(f);
      // Indexes at or past the filled count yield the zero vector. With zero capacity GetWaypoints
      // returns default with Count 0, so every lookup takes this fallback.
      if (index < waypoints.Count) {
        return waypoints.Points[index];
      }
      return FPVector3.Zero;
    }

    public Navigation.WaypointFlag GetWaypointFlags(FrameBase f, int index) {
      var waypoints = GetWaypoints(f);
      if (index < waypoints.Count) {
        return (Navigation.WaypointFlag)waypoints.Flags[index];
      }
      return default;
    }

    public int GetWaypointLink(FrameBase f, int index) {
      var waypoints = GetWaypoints(f);
      if (index < waypoints.Count) {
        return waypoints.Links[index];
      }
      return -1;
    }

    // Set the config and forward it to the steering and avoidance agents of the entity
    public void SetConfig(FrameBase f, EntityRef entity, NavMeshAgentConfig config, bool overwrite = true) {
      if (config.IsNull()) {
        config = f.FindAsset<NavMeshAgentConfig>(f.Context.Navigation.NavigationConfig.DefaultNavMeshAgent.Id);
        Assert.Always(config.IsNotNull(), "Default NavMeshAgentConfig was not found, check the SimulationConfig.Navigation.DefaultNavMeshAgent");
      }

      _configId = config.Guid;

      // A capacity change frees and reallocates the buffer and zeroes the count, so the index must
      // restart as well. An unchanged capacity keeps the current path.
      if (SetWaypointsCapacity(f, config.CachedWaypointCount)) {
        _waypointIndex = 0;
      }

      if (f.Has<NavMeshSteeringAgent>(entity)) {
        f.Unsafe.GetPointer<NavMeshSteeringAgent>(entity)->SetConfig(f, config, overwrite);
      }

      if (f.Has<NavMeshAvoidanceAgent>(entity)) {
        f.Unsafe.GetPointer<NavMeshAvoidanceAgent>(entity)->SetConfig(f, config, overwrite);
      }
    }

    public void SetConfig(FrameBase f, EntityRef entity, AssetRef<NavMeshAgentConfig> configAssetRef, bool overwrite = true) {
      var config = f.FindAsset<NavMeshAgentConfig>(configAssetRef);
      SetConfig(f, entity, config, overwrite);
    }

    public void SetTarget(FrameBase f, FPVector3 target, NavMesh navMesh) {
      if (_active == 1) {
        // Re-sending the same target while active only updates the navmesh id and keeps the
        // current path.
        if (target == _inputTarget) {
          _navMeshID = navMesh.Guid;
          return;
        }

        // Ignore targets that are within the stopping distance of the current one
        var distanceSqr = (_inputTarget - target).SqrMagnitude;
        // Compares raw fixed-point squared distances. With a stopping distance of 0.5 (squared
        // 0.25), a new target 0.4 away (0.16) is ignored and only the navmesh id changes.
        if (distanceSqr.RawValue <= f.FindAsset<NavMeshAgentConfig>(_configId).StoppingDistanceSqrRaw) {
          _navMeshID = navMesh.Guid;
          return;
        }
      }

      _inputTarget = target;
      _internalTarget = target;
      // Only the internal copy is clamped to the grid; Target still reports the requested point.
      navMesh.ClampToGrid(ref _internalTarget);
      _navMeshID = navMesh.Guid;

      // Re-syncs capacity with the config. If it changed, the count is now zero, so the link check
      // below finds no current waypoint.
      SetWaypointsCapacity(f, f.FindAsset<NavMeshAgentConfig>(_configId).CachedWaypointCount);
      var waypoints = GetWaypoints(f);

      // While traversing a link the path is recomputed once the link end is reached
      if (CurrentWaypointHasFlag(f, Navigation.WaypointFlag.LinkEnd)) {
        // While on a link, the existing path and active state are kept and the link-end waypoint
        // is tagged RepathWhenReached.
        waypoints.Flags[_waypointIndex] |= (byte)Navigation.WaypointFlag.RepathWhenReached;
        return;
      }

      // Otherwise the waypoints are emptied and the pathfinder is marked active with a count of
      // zero.
      ResetWaypoints(f);
      _active = 1;
    }

    public void ForceRepath(FrameBase f) {
      ResetWaypoints(f);
    }

    /// <summary>
    /// With resetVelocity, the steering agent's velocity is zeroed when the entity has one.
    /// </summary>
    public void Stop(FrameBase f, EntityRef entity, bool resetVelocity = true) {
      _active = 0;
      ResetWaypoints(f);

      if (resetVelocity && f.Has<NavMeshSteeringAgent>(entity)) {
        f.Unsafe.GetPointer<NavMeshSteeringAgent>(entity)->Velocity = FPVector2.Zero;
      }
    }

    internal void ResetWaypoints(FrameBase f) {
      _waypointIndex = 0;
      _waypointCount = 0;
    }

    internal void AddWaypoint(FrameBase f, FPVector3 position, Navigation.WaypointFlag flags = default, int link = -1) {
      var waypoints = GetWaypoints(f);
      // No bounds check here: the buffer must be allocated and _waypointCount must be below
      // _waypointCapacity before the call.
      waypoints.Points[_waypointCount] = position;
      waypoints.Flags[_waypointCount] = (byte)flags;
      waypoints.Links[_waypointCount] = (short)link;
      _waypointCount++;
    }

    /// <summary>
    /// Moves both targets to the entry's current position, deactivates, and zeroes the steering
    /// velocity through the entry when a steering agent is present.
    /// </summary>
    internal void Clear(FrameBase f, Navigation.Entry* e) {
      _inputTarget = e->Position;
      _internalTarget = e->Position;
      _active = 0;
      ResetWaypoints(f);

      if (e->SteeringAgent != null) {
        e->SteeringAgent->Clear(f, e);
      }
    }

    // Points, flags and links share one heap block
    private WaypointList GetWaypoints(FrameBase f) {
      if (_waypointCapacity == 0) {
        return default;
      }

      // The block holds capacity points, then capacity flag bytes, then capacity shorts. With
      // capacity 4 and 24-byte points, flags start at byte 96 and links at byte 100.
      var points = (FPVector3*)f.Heap.Void(_waypoints);
      return new WaypointList {
        Points = points,
        Flags = (byte*)points + _waypointCapacity * sizeof(FPVector3),
        Links = (short*)((byte*)points + _waypointCapacity * sizeof(FPVector3) + _waypointCapacity),
        Capacity = _waypointCapacity,
        Count = _waypointCount
      };
    }

    /// <summary>
    /// Returns true only when capacity changed. In that case the count is zeroed and the old block
    /// is freed before a cleared one is allocated; a capacity of 0 leaves _waypoints unallocated.
    /// </summary>
    private bool SetWaypointsCapacity(FrameBase f, byte newCapacity) {
      if (newCapacity != _waypointCapacity) {
        _waypointCount = 0;
        _waypointCapacity = newCapacity;

        if (_waypoints != Ptr.Null) {
          f.Heap.Free(_waypoints);
          _waypoints = default;
        }

        if (_waypointCapacity > 0) {
          int flagsSize = _waypointCapacity;
          int pointsSize = _waypointCapacity * sizeof(FPVector3);
          int linksSize = _waypointCapacity * sizeof(short);
          // The total for capacity 4 is 96 + 4 + 8 = 108 bytes.
          _waypoints = f.Heap.AllocateAndClearPtr(pointsSize + flagsSize + linksSize);
        }

        return true;
      }

      return false;
    }

    // Called when added to the entity
    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
    }

    // Called when removed from the entity
    internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
      var pathfinder = (NavMeshPathfinder*)component;
      // Shrinking to zero frees the heap block along with the component.
      pathfinder->SetWaypointsCapacity(f, 0);
    }

    /// <summary>
    /// Count and Capacity are byte snapshots of the component's fields taken when the list is
    /// built.
    /// </summary>
    private struct WaypointList {
      public byte Count;
      public byte Capacity;
      public byte* Flags;
      public FPVector3* Points;
      public short* Links;
    }
  }
}
