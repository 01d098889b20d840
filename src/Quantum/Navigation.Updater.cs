namespace Quantum {
  using Photon.Deterministic;
  using Quantum.Core;

  public partial class Navigation {
    /// <summary>
    /// Sizes every thread's search buffers for a navmesh, so agent updates find them ready.
    /// </summary>
    internal void Load(NavMesh navmesh) {
      foreach (var threadLocal in _updater.ThreadLocals) {
        threadLocal.AllocateMailboxBuffer(navmesh);
        threadLocal.PathFinder.SetNavMesh(navmesh);
      }
    }

    unsafe partial class Updater {
      /// <summary>
      /// This tick's entries: one per entity with a pathfinder (and a transform and a config), then
      /// one per entity with an avoidance obstacle and no pathfinder. Avoidance agents and active
      /// obstacles put their interval on Z into the sweep of the avoidance broadphase.
      /// </summary>
      void CreateEntries(FrameBase f, Config config) {
        foreach (var pair in f.Unsafe.GetComponentBlockIterator<NavMeshPathfinder>()) {
          var agentConfig = f.FindAsset<NavMeshAgentConfig>(pair.Component->_configId);
          Entry* e;
          if (agentConfig.IsNull() || (e = AddEntry(f, pair.Entity)) == null) {
            continue;
          }
          e->PathfinderAgent = pair.Component;
          f.Unsafe.TryGetPointer(pair.Entity, out e->SteeringAgent);
          f.Unsafe.TryGetPointer(pair.Entity, out e->AvoidanceAgent);
          e->RegionMask = pair.Component->RegionMask;
          e->AvoidanceRadius = (int)agentConfig.AvoidanceRadius.RawValue;
          // Agents update every UpdateInterval ticks, spread over the ticks by entity index.
          var flags = default(Entry.AgentFlags);
          if (agentConfig.UpdateInterval <= 1 || (f.Number + pair.Entity.Index) % agentConfig.UpdateInterval == 0) {
            flags |= Entry.AgentFlags.UpdateThisTick;
          }
          if (e->AvoidanceAgent != null && agentConfig.AvoidanceType == AvoidanceType.Internal) {
            flags |= Entry.AgentFlags.IsAvoidanceInternal;
          }
          if (agentConfig.ShowDebugAvoidance) {
            flags |= Entry.AgentFlags.ShowDebugAvoidance;
          }
          if (pair.Component->IsOnLink(f)) {
            flags |= Entry.AgentFlags.IsOnLink;
          }
          // The target counts as reached within the stopping distance, or within the last tick's
          // step (which would otherwise step over it); the pre-update leaves this flag as it is for
          // the target waypoint.
          if (pair.Component->CurrentWaypointHasFlag(f, WaypointFlag.Target)) {
            var d = pair.Component->_internalTarget - e->Position;
            var dd = d.X * d.X + d.Z * d.Z + (pair.Component->CurrentWaypointHasFlag(f, WaypointFlag.LinkEnd) ? d.Y * d.Y : FP._0);
            if (FPMath.Abs(d.Y) < config.HeightThresholdForWaypoints && dd.RawValue <= System.Math.Max(agentConfig.StoppingDistanceSqrRaw, pair.Component->_waypointDetectionDistanceSqr.RawValue)) {
              flags |= Entry.AgentFlags.WaypointReached;
            }
          }
          e->Flags = flags;
          if (e->AvoidanceAgent != null && config.EnableAvoidance) {
            AddEndPoints(f, e, config);
          }
        }

        foreach (var pair in f.Unsafe.GetComponentBlockIterator<NavMeshAvoidanceObstacle>()) {
          Entry* e;
          if (f.Has<NavMeshPathfinder>(pair.Entity) || (e = AddEntry(f, pair.Entity)) == null) {
            continue;
          }
          e->AvoidanceObstacle = pair.Component;
          e->AvoidanceRadius = (int)pair.Component->_radius.RawValue;
          e->DesiredVelocity = pair.Component->_velocity;
          e->DesiredDirection = FPVector2.Normalize(pair.Component->_velocity, out e->DesiredSpeed);
          if (pair.Component->_disabled == 0 && config.EnableAvoidance) {
            AddEndPoints(f, e, config);
          }
        }
      }

      /// <summary>
      /// A cleared entry for the entity at its transform's position (a 2D transform's Y is Z, its
      /// height Y), or null for an entity without a transform.
      /// </summary>
      Entry* AddEntry(FrameBase f, EntityRef entity) {
        f.Unsafe.TryGetPointer(entity, out Transform2D* t2);
        f.Unsafe.TryGetPointer(entity, out Transform3D* t3);
        if (t2 == null && t3 == null) {
          return null;
        }
        if (_entriesCount == _entriesCapacity) {
          _entries = f.Context.Allocator.ExpandArray(_entries, _entriesCapacity, _entriesCapacity * 2);
          _entriesCapacity *= 2;
        }
        var e = _entries + _entriesCount;
        *e = default;
        e->EntryIndex = _entriesCount++;
        e->Entity = entity;
        e->Transform2D = t2;
        e->Transform3D = t3;
        if (t2 != null) {
          e->Position = new FPVector3(t2->Position.X, f.Unsafe.TryGetPointer(entity, out Transform2DVertical* v) ? v->Position : FP._0, t2->Position.Y);
          e->Rotation = t2->Rotation;
        } else {
          e->Position = t3->Position;
          var facing = (t3->Rotation * FPVector3.Forward).XZ;
          e->Rotation = facing.SqrMagnitude.RawValue > 0 ? FPVector2.RadiansSigned(FPVector2.Up, facing) : FP._0;
        }
        e->CurrentWaypoint = e->Position;
        return e;
      }

      /// <summary>
      /// The entry's start and end on Z, computed as the broadphase computes them; the start carries
      /// the sign bit.
      /// </summary>
      void AddEndPoints(FrameBase f, Entry* e, Config config) {
        var position = System.Math.Clamp(e->Position.Z.RawValue, FP.UseableMin.RawValue, FP.UseableMax.RawValue) + (1 << 30) - 1;
        long range = e->AvoidanceRadius + e->AvoidanceRadius + config.AvoidanceRange.RawValue;
        var min = System.Math.Clamp(position - range, 0, int.MaxValue - 1);
        var max = System.Math.Clamp(position + range, 1, int.MaxValue);
        if (min == max) {
          max = min + 1;
        }
        var start = GetNextRadixEndPoint(f);
        start->Value = (int)min;
        start->Index = e->EntryIndex | int.MinValue;
        var end = GetNextRadixEndPoint(f);
        end->Value = (int)max;
        end->Index = e->EntryIndex;
      }

      /// <summary>
      /// Puts each pair's velocity obstacles into the lists of the agents that avoid them.
      /// </summary>
      void IntegrateAvoidanceData() {
        for (int i = 0; i < _pairsCount; ++i) {
          var pair = _pairs + i;
          if (pair->VoA.IsValid) {
            pair->VoA.Next = pair->A->VoStart;
            pair->A->VoStart = &pair->VoA;
          }
          if (pair->VoB.IsValid) {
            pair->VoB.Next = pair->B->VoStart;
            pair->B->VoStart = &pair->VoB;
          }
        }
      }
    }
  }
}
