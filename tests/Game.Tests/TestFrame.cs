using System;
using System.Collections.Generic;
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
  public sealed unsafe class TestFrame : IDisposable {
    public readonly FrameContextUser Context;
    public readonly Frame F;

    public TestFrame(SimulationConfig simulation, AssetObject[] assets, params SystemBase[] systems)
      : this(simulation, assets, null, systems) { }

    /// <summary>
    /// The game as the runner starts a session of it: GameData's assets and runtime config, the
    /// system list of SystemSetup, and the map's entities made before the systems start.
    /// </summary>
    public static TestFrame Game() {
      var assets = GameData.CreateAssets();
      var config = GameData.CreateRuntimeConfig();
      var simulation = assets.OfType<SimulationConfig>().Single();
      return new TestFrame(simulation, assets.Where(a => a != simulation).ToArray(), config,
        SystemSetup.CreateSystems(config, simulation).ToArray());
    }

    TestFrame(SimulationConfig simulation, AssetObject[] assets, RuntimeConfig game, SystemBase[] systems) {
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
      var config = game ?? new RuntimeConfig {
        SimulationConfig = new AssetRef<SimulationConfig>(simulation.Guid),
        Map = map == null ? default : new AssetRef<Map>(map.Guid),
      };
      F = new Frame(Context, config, 1, 60) { IsVerified = true };
      Context.OnGameStart(F);
      if (game != null) F.Create(F.Map.MapEntities, F.Map);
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

    /// <summary>
    /// Steps with player 0 holding the buttons of <paramref name="input"/>; a plain Step keeps
    /// the input given last.
    /// </summary>
    public void Step(Input input, int ticks = 1) {
      for (var i = 0; i < ticks; i++) {
        F.SetRawInput(0, 0, (byte*)&input);
        Step();
      }
    }

    /// <summary>
    /// The events raised since the last call, taken out as the runner hands them out.
    /// </summary>
    public List<EventBase> TakeEvents() {
      var taken = new List<EventBase>();
      for (var e = Context.Events.Head; e != null; e = Context.Events.Head) {
        Context.Events.Remove(e);
        taken.Add(e);
      }
      return taken;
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
