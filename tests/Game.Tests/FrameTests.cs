/*
 * Each test builds a TestFrame through Game and calls the frame's API directly. It steps a tick
 * only where a change needs one, such as a destroyed entity going away or a heap list being read
 * back. The nested Logged, DamageListener and Jumper systems record what the frame calls on them,
 * so a test can compare that record with the expected calls and their order.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace Game.Tests {
  /// <summary>
  /// The game's Frame over the game's own data (GameData): entities, components, singletons,
  /// filters, frame-heap lists, systems, signals, events, assets and serialization.
  /// </summary>
  public unsafe class FrameTests {
    /// <summary>
    /// Takes a fresh asset set from GameData on each call.
    /// </summary>
    static TestFrame Game(params SystemBase[] systems) => Game(GameData.CreateAssets(), systems);

    /// <summary>
    /// Single throws unless there is exactly one SimulationConfig among the assets; TestFrame takes
    /// it on its own and gets every other asset as a separate array.
    /// </summary>
    static TestFrame Game(AssetObject[] assets, params SystemBase[] systems) =>
      new TestFrame(assets.OfType<SimulationConfig>().Single(), assets.Where(a => !(a is SimulationConfig)).ToArray(), systems);

    /// <summary>
    /// Appends "name on" or "name off" to a log it shares with the other Logged systems, so a group
    /// and its children write into one list in call order.
    /// </summary>
    class Logged : SystemMainThreadGroup {
      readonly List<string> _log;
      public Logged(string name, List<string> log, params SystemMainThread[] children) : base(name, children) => _log = log;
      public override void OnEnabled(Frame f) => _log.Add(Name + " on");
      public override void OnDisabled(Frame f) => _log.Add(Name + " off");
    }

    class DamageListener : SystemSignalsOnly, ISignalDamage {
      public readonly List<(EntityRef, EntityRef)> Heard = new List<(EntityRef, EntityRef)>();
      public void Damage(Frame f, EntityRef attacker, EntityRef target) => Heard.Add((attacker, target));
    }

    /// <summary>
    /// Raises a PlayerJump event for Entity on every update; the test sets Entity after the frame
    /// exists.
    /// </summary>
    class Jumper : SystemMainThread {
      public EntityRef Entity;
      public override void Update(Frame f) => f.Events.PlayerJump(Entity);
    }

    [Fact]
    public void EntityFromAPrototypeGetsItsComponents() {
      using var t = Game();
      // A tutor made from the player config's prototype must carry the transform, physics, player
      // and tutor components but no sword, with collider layer 1 and the Views/Player view.
      var tutor = t.F.Create(t.F.FindAsset<PlayerConfig>("PlayerConfig").tutorPrototype);
      Assert.True(t.F.Has<Transform2D>(tutor) && t.F.Has<PhysicsBody2D>(tutor) && t.F.Has<PhysicsCallbacks2D>(tutor));
      Assert.True(t.F.Has<PlayerComponent>(tutor) && t.F.Has<TutorComponent>(tutor));
      Assert.False(t.F.Has<SwordComponent>(tutor));
      Assert.Equal(1, t.F.Get<PhysicsCollider2D>(tutor).Layer);
      Assert.Equal("Views/Player", t.F.FindAsset(t.F.Get<View>(tutor).Current).Path);
    }

    [Fact]
    public void AddGetSetAndRemoveReportTheirResults() {
      using var t = Game();
      var f = t.F;
      var e = f.Create();
      Assert.Equal(AddResult.ComponentAdded, f.Add(e, new PlayerForceMove { position = new FPVector2(1, 2) }));
      // Add does not replace an existing component: it reports ComponentAlreadyExists and the
      // first value (1, 2) stays.
      Assert.Equal(AddResult.ComponentAlreadyExists, f.Add(e, new PlayerForceMove()));
      Assert.Equal(new FPVector2(1, 2), f.Get<PlayerForceMove>(e).position);
      // Set replaces a present component (ComponentUpdated) and adds a missing one
      // (ComponentAdded).
      Assert.Equal(SetResult.ComponentUpdated, f.Set(e, new PlayerForceMove { position = new FPVector2(3, 4) }));
      Assert.Equal(new FPVector2(3, 4), f.Get<PlayerForceMove>(e).position);
      Assert.Equal(SetResult.ComponentAdded, f.Set(e, new WallComponent { layer = WallLayer.Trap }));
      // Remove returns true once and false when there is nothing left to remove.
      Assert.True(f.Remove<PlayerForceMove>(e));
      Assert.False(f.Remove<PlayerForceMove>(e));
      Assert.False(f.TryGet<PlayerForceMove>(e, out _));
      Assert.True(f.Has<WallComponent>(e));
      Assert.True(f.Destroy(e));
      // Exists is checked only after a tick. Add and Set on the gone entity then return
      // EntityDoesNotExist instead of throwing.
      t.Step();
      Assert.False(f.Exists(e));
      Assert.Equal(AddResult.EntityDoesNotExist, f.Add(e, new PlayerForceMove()));
      Assert.Equal(SetResult.EntityDoesNotExist, f.Set(e, new PlayerForceMove()));
    }

    [Fact]
    public void ASingletonIsSetOnceAndFoundByType() {
      using var t = Game();
      var f = t.F;
      Assert.False(f.TryGetSingleton<RoomComponent>(out _));
      f.SetSingleton(new RoomComponent { level = 1 });
      var holder = f.GetSingletonEntityRef<RoomComponent>();
      // A second SetSingleton overwrites the value on the same holder entity instead of making
      // another, so the count stays 1 and the level reads 2.
      f.SetSingleton(new RoomComponent { level = 2 });
      Assert.Equal(holder, f.GetSingletonEntityRef<RoomComponent>());
      Assert.Equal(2, f.GetSingleton<RoomComponent>().level);
      Assert.Equal(1, f.ComponentCount<RoomComponent>());
      Assert.True(f.RemoveSingleton<RoomComponent>());
      Assert.False(f.TryGetSingleton<RoomComponent>(out _));
    }

    [Fact]
    public void AFilterOverTwoComponentsYieldsOnlyEntitiesWithBoth() {
      using var t = Game();
      var f = t.F;
      var both = f.Create();
      // Only this entity has both components; the next two each have just one and must not come
      // out of the filter.
      f.Add(both, new WallComponent { layer = WallLayer.Trap });
      f.Add(both, new PlayerForceMove { position = FPVector2.One });
      f.Add(f.Create(), new WallComponent());
      f.Add(f.Create(), new PlayerForceMove());
      var found = new List<(EntityRef, WallLayer, FPVector2)>();
      var filter = f.Filter<WallComponent, PlayerForceMove>();
      // Next hands out each match's entity and both components' values and returns false after the
      // last match.
      while (filter.Next(out var e, out var wall, out var move)) {
        found.Add((e, wall.layer, move.position));
      }
      Assert.Equal(new[] { (both, WallLayer.Trap, FPVector2.One) }, found);
    }

    [Fact]
    public void AFrameHeapListKeptInAComponentHoldsItsItemsAcrossTicks() {
      using var t = Game();
      var f = t.F;
      // The singleton comes back as a struct value, so the list handle written into game only
      // sticks because SetSingleton stores game back below.
      var game = f.GetOrAddSingleton<GameComponent>();
      // Twenty entries go into a list allocated with 2. After a tick, all of them must come back
      // in order through the handle stored in the singleton.
      var list = f.AllocateList(out game.ingameEntityList, 2);
      var players = Enumerable.Range(0, 20).Select(_ => f.Create()).ToArray();
      foreach (var p in players) {
        list.Add(new IngameEntity { playerEntity = p });
      }
      f.SetSingleton(game);
      t.Step();
      var kept = f.ResolveList(f.GetSingleton<GameComponent>().ingameEntityList);
      Assert.Equal(players, Enumerable.Range(0, kept.Count).Select(i => kept[i].playerEntity));
    }

    [Fact]
    public void EnablingAndDisablingAGroupRunsOnEnabledAndOnDisabledOnItAndItsChildren() {
      var log = new List<string>();
      // StartEnabled = false keeps the whole group off, so nothing is logged until SystemEnable.
      var group = new Logged("group", log, new Logged("a", log), new Logged("b", log)) { StartEnabled = false };
      using var t = Game(group);
      Assert.Empty(log);
      t.F.SystemEnable(group);
      // Enabling runs the group's OnEnabled before its children's. Disabling runs the children
      // first and the group last.
      Assert.Equal(new[] { "group on", "a on", "b on" }, log);
      log.Clear();
      t.F.SystemDisable(group);
      Assert.Equal(new[] { "a off", "b off", "group off" }, log);
    }

    [Fact]
    public void ASignalReachesTheSystemImplementingIt() {
      var listener = new DamageListener();
      using var t = Game(listener);
      var attacker = t.F.Create();
      var target = t.F.Create();
      // The signal reaches the listener during the call itself; no Step is needed before checking.
      t.F.Signals.Damage(attacker, target);
      Assert.Equal(new[] { (attacker, target) }, listener.Heard);
    }

    [Fact]
    public void AnEventRaisedInATickReachesItsSubscriber() {
      var jumper = new Jumper();
      using var t = Game(jumper);
      jumper.Entity = t.F.Create();
      // The dispatcher is keyed by the frame's event type ids; the subscription records each
      // PlayerJump's entity and tick.
      var dispatcher = new EventDispatcher(Frame.FrameEvents.TypeToId);
      var heard = new List<(EntityRef, int)>();
      dispatcher.SubscribeManual<EventPlayerJump>(e => heard.Add((e.entityRef, e.Tick)));
      t.Step();
      // As the runner hands a tick's events out.
      var events = t.Context.Events;
      // Each head event is unlinked before it is published and released after, so the loop ends
      // once the list is empty.
      for (var e = events.Head; e != null; e = events.Head) {
        events.Remove(e);
        dispatcher.Publish(e);
        t.Context.ReleaseEvent(e);
      }
      // A single jump was heard, stamped with the stepped frame's number.
      Assert.Equal(new[] { (jumper.Entity, t.F.Number) }, heard);
    }

    [Fact]
    public void AnAssetIsFoundByReferencePathAndGuid() {
      var assets = GameData.CreateAssets();
      using var t = Game(assets);
      var config = assets.OfType<PlayerConfig>().Single();
      // The same PlayerConfig instance must be found through the runtime config's reference,
      // through its path "PlayerConfig" and through its Guid.
      Assert.Same(config, t.F.FindAsset(GameData.CreateRuntimeConfig().playerConfig));
      Assert.Same(config, t.F.FindAsset<PlayerConfig>("PlayerConfig"));
      Assert.Same(config, t.F.FindAsset<PlayerConfig>(config.Guid));
    }

    [Fact]
    public void AFrameSerializedAndReadIntoAnotherHasTheSameChecksum() {
      using var t = Game();
      using var other = Game();
      var f = t.F;
      // Builds state worth comparing: a player made from its prototype and kept in a frame-heap
      // list on the singleton, then three ticks.
      var e = f.Create(f.FindAsset<PlayerConfig>("PlayerConfig").playerPrototype);
      var game = f.GetOrAddSingleton<GameComponent>();
      f.AllocateList(out game.ingameEntityList).Add(new IngameEntity { playerEntity = e });
      f.SetSingleton(game);
      t.Step(3);
      var write = new FrameSerializer(DeterministicFrameSerializeMode.Serialize, f, 1024) { Writing = true };
      f.Serialize(write);
      // The reader runs over the written bytes and fills the other game's frame in place.
      other.F.Serialize(new FrameSerializer(DeterministicFrameSerializeMode.Serialize, other.F, write.ToArray()) { Reading = true });
      Assert.Equal(f.CalculateChecksum(), other.F.CalculateChecksum());
      // The entity inside the heap list comes back equal, so the list's contents travel with the
      // frame.
      Assert.Equal(e, other.F.ResolveList(other.F.GetSingleton<GameComponent>().ingameEntityList)[0].playerEntity);
      // The checksum covers the entities' state.
      other.F.Set(e, new PlayerForceMove());
      // Setting one component on one side is enough to make the checksums differ.
      Assert.NotEqual(f.CalculateChecksum(), other.F.CalculateChecksum());
    }

    [Fact]
    public void AHeapBlockThatTwoPointersShareIsWrittenOnce() {
      using var t = Game();
      var block = t.F.Heap.AllocateAndClear(16);
      var write = new FrameSerializer(DeterministicFrameSerializeMode.Serialize, t.F, 64) { Writing = true };
      // The first PointerSerializeVoid on a block returns true and a second one on the same block
      // returns false.
      Assert.True(write.PointerSerializeVoid(block));
      Assert.False(write.PointerSerializeVoid(block));
    }
  }
}
