using System;
using System.Linq;
using Photon.Deterministic;
using Quantum;
using Quantum.Allocator;
using Quantum.Core;

namespace Game.Tests {
  /// <summary>
  /// A game frame made the way the runner makes it (stubs/Runner/QuantumGame.cs): a frame context
  /// with the given systems over a static asset database, the simulation config's physics and
  /// navigation, one simulation thread, one player at 60 ticks a second. The first map among the
  /// assets is the frame's map. Step simulates ticks as the runner does.
  /// </summary>
  public sealed class TestFrame : IDisposable {
    public readonly FrameContextUser Context;
    public readonly Frame F;

    public TestFrame(SimulationConfig simulation, AssetObject[] assets, params SystemBase[] systems) {
      var allocator = new Native.Allocator();
      var resources = new ResourceManagerStatic(assets.Append(simulation).ToArray(), allocator);
      Context = new FrameContextUser(new FrameContext.Args {
        PlatformInfo = new DeterministicPlatformInfo { Allocator = allocator, TaskRunner = new NoWorkers(), CoreCount = 1 },
        IsLocalPlayer = player => true,
        ResourceManager = resources,
        HeapConfig = new Heap.Config(15, 128, 1),
        PhysicsConfig = simulation.Physics,
        NavigationConfig = simulation.Navigation,
        UsePhysics2D = true,
        UsePhysics3D = true,
        UseNavigation = true,
      }, systems);
      var map = assets.OfType<Map>().FirstOrDefault();
      var config = new RuntimeConfig {
        SimulationConfig = new AssetRef<SimulationConfig>(simulation.Guid),
        Map = map == null ? default : new AssetRef<Map>(map.Guid),
      };
      F = new Frame(Context, config, 1, 60) { IsVerified = true };
      Context.OnGameStart(F);
      F.InitSystems();
    }

    public void Step(int ticks = 1) {
      for (var i = 0; i < ticks; i++) {
        F.Number++;
        Context.OnSimulationBegin();
        Context.OnFrameSimulationBegin(F);
        F.UpdateSystems();
        Context.OnFrameSimulationEnd();
        Context.OnSimulationEnd();
      }
    }

    public void Dispose() {
      F.Free();
      Context.Dispose();
    }

    /// <summary>
    /// With one core the frame's tasks all run on the calling thread.
    /// </summary>
    sealed class NoWorkers : IDeterministicPlatformTaskRunner {
      public void Schedule(Action[] delegates) {
        foreach (var work in delegates) work();
      }

      public bool PollForComplete() => true;

      public void Dispose() { }
    }
  }
}
