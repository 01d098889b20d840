/*
 * Bakes small navmeshes from hand-made triangles and checks path search, random point lookup and
 * agents moved by NavigationSystem. Start sets up a TestFrame with the baked floor, an agent
 * config of speed 2 and a Listener system. The Listener records which entities reached their
 * target and which failed their search. Agent positions are 2D (X, Y), while the navmesh lies on
 * the 3D XZ plane, so a 2D Y is compared against a 3D Z.
 */
using System;
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum;
using Quantum.Systems;
using Xunit;
using Assert = Xunit.Assert;

namespace Game.Tests {
  public unsafe class NavigationTests {
    // A 6 x 6 floor of unit cells around the origin (two triangles each) with a 4 x 2 hole in the
    // middle, and a separate 1 x 1 island at (5, 5).
    static NavMesh Bake() {
      var vertices = new List<FPVector3>();
      var triangles = new List<int>();
      // Adds one unit square at (x, z) as four new vertices and two triangles that share the
      // diagonal from its first corner to its third.
      void Cell(int x, int z) {
        var i = vertices.Count;
        vertices.AddRange(new[] { new FPVector3(x, 0, z), new FPVector3(x + 1, 0, z), new FPVector3(x + 1, 0, z + 1), new FPVector3(x, 0, z + 1) });
        triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
      }
      for (int x = -3; x < 3; ++x) {
        for (int z = -3; z < 3; ++z) {
          // Keeps only cells outside x in [-2, 2) and z in [-1, 1), so 8 of the 36 cells are left
          // out as the hole and 28 remain.
          if (x < -2 || x >= 2 || z < -1 || z >= 1) Cell(x, z);
        }
      }
      // The island at (5, 5) to (6, 6) lies apart from the floor, which ends at 3.
      Cell(5, 5);
      var navmesh = new NavMesh { Guid = 100, Name = "Floor" };
      NavMeshBaker.BakeIntoExistingNavMesh(new NavMeshBakeData { Vertices = vertices.ToArray(), Triangles = triangles.ToArray() }, navmesh);
      return navmesh;
    }

    /// <summary>
    /// The hole is shrunk by FP.EN2 on each side, so points on its edge itself don't count as
    /// inside.
    /// </summary>
    static bool InHole(FPVector3 p) => FPMath.Abs(p.X) < FP._1 * 2 - FP.EN2 && FPMath.Abs(p.Z) < FP._1 - FP.EN2;

    class Listener : SystemSignalsOnly, ISignalOnNavMeshWaypointReached, ISignalOnNavMeshSearchFailed {
      public readonly List<EntityRef> Reached = new List<EntityRef>(), Failed = new List<EntityRef>();
      public void OnNavMeshWaypointReached(Frame f, EntityRef entity, FPVector3 waypoint, Navigation.WaypointFlag flags, ref bool resetAgent) {
        // Only the waypoint flagged Target counts as arrival, and then the listener asks for the
        // agent to be reset.
        if ((flags & Navigation.WaypointFlag.Target) != 0) {
          Reached.Add(entity);
          resetAgent = true;
        }
      }
      /// <summary>
      /// Failures are recorded, and resetAgent is left as it came.
      /// </summary>
      public void OnNavMeshSearchFailed(Frame f, EntityRef entity, ref bool resetAgent) => Failed.Add(entity);
    }

    static (TestFrame, NavMesh, Listener) Start() {
      var navmesh = Bake();
      // The Guids 100 to 102 are set by hand, so that DefaultNavMeshAgent's reference 101 resolves
      // to this config.
      var agent = new NavMeshAgentConfig { Guid = 101, Speed = 2, Acceleration = 0, AngularSpeed = 0 };
      var sim = new SimulationConfig { Guid = 102 };
      sim.Physics.Layers = new[] { "Default" };
      sim.Physics.LayerMatrix = new[] { 1 };
      sim.Navigation.EnableNavigationCallbacks = true;
      sim.Navigation.DefaultNavMeshAgent = new AssetRef<NavMeshAgentConfig>(101);
      var listener = new Listener();
      return (new TestFrame(sim, new AssetObject[] { navmesh, agent }, new NavigationSystem(), listener), navmesh, listener);
    }

    static EntityRef Agent(Frame f, NavMesh navmesh, FP x, FP z, FP toX, FP toZ, bool avoid = false) {
      var e = f.Create();
      f.Set(e, new Transform2D { Position = new FPVector2(x, z) });
      f.Set(e, NavMeshPathfinder.Create(f, e, null));
      f.Set(e, new NavMeshSteeringAgent());
      if (avoid) f.Set(e, new NavMeshAvoidanceAgent());
      // The target is given in 3D with Y 0, with toX and toZ as the floor's X and Z.
      f.Unsafe.GetPointer<NavMeshPathfinder>(e)->SetTarget(f, new FPVector3(toX, 0, toZ), navmesh);
      return e;
    }

    [Fact]
    public void PathOnABakedGridGoesAroundItsHole() {
      var (t, navmesh, _) = Start();
      // From (0, -2.5) to (0, 2.5), the straight line crosses the hole, so a successful path with
      // more than two points has to turn.
      var result = t.F.Navigation.FindPath((FrameThreadSafe)t.F, new FPVector3(0, 0, -FP._2 - FP._0_50), new FPVector3(0, 0, FP._2 + FP._0_50), navmesh, NavMeshRegionMask.Default);
      Assert.Equal(Navigation.FindPathResult.Code.Success, result.Result);
      Assert.True(result.PathSize > 2);
      // Samples each segment at 11 points, from 0 to 1 in tenths; none may lie inside the hole.
      for (int i = 1; i < result.PathSize; ++i) {
        var from = result.Path[i - 1].Point;
        for (int s = 0; s <= 10; ++s) {
          Assert.False(InHole(from + (result.Path[i].Point - from) * (FP._0_10 * s)));
        }
      }
    }

    [Fact]
    public void ARandomPointIsFoundOnAFloorAboveZeroWhenQueriedAtItsHeight() {
      // A 4 x 4 floor at height 5 is queried at that same height within radius 1, and the point
      // found must keep Y = 5.
      var navmesh = new NavMesh { Guid = 100, Name = "Raised" };
      var vertices = new[] { new FPVector3(-2, 5, -2), new FPVector3(2, 5, -2), new FPVector3(2, 5, 2), new FPVector3(-2, 5, 2) };
      NavMeshBaker.BakeIntoExistingNavMesh(new NavMeshBakeData { Vertices = vertices, Triangles = new[] { 0, 1, 2, 0, 2, 3 } }, navmesh);
      var rng = new RNGSession(1);
      Assert.True(navmesh.FindAnyRandomPointOnNavmesh(new FPVector3(0, 5, 0), FP._1, &rng, NavMeshRegionMask.Default, out var point));
      Assert.Equal(FP._5, point.Y);
    }

    [Fact]
    public void AgentWalksAroundTheHoleToItsTargetAndItsSystemHearsIt() {
      var (t, navmesh, listener) = Start();
      // From (-2.5, -2.5) to (2.5, 2.5), the diagonal passes through the origin, which lies in the
      // hole.
      var e = Agent(t.F, navmesh, -FP._2 - FP._0_50, -FP._2 - FP._0_50, FP._2 + FP._0_50, FP._2 + FP._0_50);
      for (int i = 0; i < 600 && listener.Reached.Count == 0; ++i) {
        t.Step();
        var p = t.F.Get<Transform2D>(e).Position;
        Assert.False(InHole(new FPVector3(p.X, 0, p.Y)));
      }
      Assert.Equal(new[] { e }, listener.Reached);
      // The agent must end within 0.1 of its target.
      Assert.True(FPVector2.Distance(t.F.Get<Transform2D>(e).Position, new FPVector2(FP._2 + FP._0_50, FP._2 + FP._0_50)) < FP._0_10);
    }

    [Fact]
    public void UnreachableTargetReportsSearchFailed() {
      var (t, navmesh, listener) = Start();
      // The target (5.5, 5.5) lies on the island, which the floor never reaches, so the search
      // must fail.
      var e = Agent(t.F, navmesh, -FP._2 - FP._0_50, -FP._2 - FP._0_50, FP._5 + FP._0_50, FP._5 + FP._0_50);
      // Two ticks are enough for the failure to arrive, leaving the pathfinder inactive and
      // nothing reached.
      t.Step(2);
      Assert.Contains(e, listener.Failed);
      Assert.False(t.F.Get<NavMeshPathfinder>(e).IsActive);
      Assert.Empty(listener.Reached);
    }

    [Fact]
    public void AvoidanceAgentsWalkingAtEachOtherPassWithoutOverlapping() {
      var (t, navmesh, listener) = Start();
      // Row z = 2 lies outside the hole (|z| < 1), so the straight way is clear and only the other
      // agent is in the way.
      var z = FP._2;
      var a = Agent(t.F, navmesh, -FP._2 - FP._0_50, z, FP._2 + FP._0_50, z, avoid: true);
      var b = Agent(t.F, navmesh, FP._2 + FP._0_50, z, -FP._2 - FP._0_50, z, avoid: true);
      // Tracks the smallest gap seen between the two agents, starting from FP.UseableMax.
      var closest = FP.UseableMax;
      for (int i = 0; i < 600 && listener.Reached.Count < 2; ++i) {
        t.Step();
        closest = FPMath.Min(closest, FPVector2.Distance(t.F.Get<Transform2D>(a).Position, t.F.Get<Transform2D>(b).Position));
      }
      Assert.Equal(2, listener.Reached.Count);
      // Both agents must reach their targets and never come closer than 1 - 0.1 = 0.9.
      Assert.True(closest >= FP._1 - FP._0_10, $"closest {closest}");
    }
  }
}
