/*
 * Runs the game's own systems on TestFrame.Game and judges outcomes by position, by player
 * component fields and by raised events. Player places a player at coordinates given in tenths, U
 * turns tenths into FP, and Near accepts a difference under 0.1. Duel discards the setup's events
 * with TakeEvents, so later checks only see what the hit raised. LobbySessionTests instead drives
 * the host loop, and it shares the Host collection with GameTests so that the two never run at the
 * same time.
 */
using System.IO;
using System.Linq;
using Photon.Deterministic;
using Quantum;
using UnityEngine;
using Xunit;
using Assert = Xunit.Assert;
using Input = Quantum.Input;

namespace Game.Tests {
  /// <summary>
  /// The game's systems (SystemSetup) over its data (GameData) on the map's scenery: players move,
  /// jump, land, arm and take hits; walls switch.
  /// </summary>
  [Collection("Host")]
  public unsafe class GameTests {
    /// <summary>
    /// The default Input has every button off.
    /// </summary>
    static readonly Input Idle = default, Right = new Input { right = true }, Left = new Input { left = true }, Jump = new Input { jump = true };

    /// <summary>
    /// Coordinates are in tenths; (0, -35) puts a player at y = -3.5, the ground height the landing
    /// tests end at.
    /// </summary>
    static EntityRef Player(TestFrame t, int x10, int y10, bool isFlip = false) =>
      PlayerSystem.CreatePlayer(t.F, 0, new FPVector2(U(x10), U(y10)), isFlip);

    static FPVector2 Position(TestFrame t, EntityRef e) => t.F.Get<Transform2D>(e).Position;

    static PlayerComponent* Component(TestFrame t, EntityRef e) => t.F.Unsafe.GetPointer<PlayerComponent>(e);

    /// <summary>
    /// The division is done in FP, so U(-35) = -35 / 10 = -3.5 exactly as FP gives it.
    /// </summary>
    static FP U(int tenths) => (FP)tenths / 10;

    static bool Near(FP value, FP expected) => FPMath.Abs(value - expected) < FP._0_10;

    // Movement.

    [Fact]
    public void APlayerWalksWhereItsInputPointsAndFacesThatWay() {
      using var t = TestFrame.Game();
      var p = Player(t, 0, -35);
      // Half a second at 4 units a second.
      t.Step(Right, 30);
      // Half a second at 4 units a second is 2 units; the range allows the player to fall up to
      // 0.2 short of that.
      Assert.InRange(Position(t, p).X.AsFloat, 1.8f, 2f);
      Assert.False(Component(t, p)->isFlip);
      // A second back to the left from about x = 2 ends near -2, and isFlip turns true to face
      // left.
      t.Step(Left, 60);
      Assert.InRange(Position(t, p).X.AsFloat, -2.2f, -1.8f);
      Assert.True(Component(t, p)->isFlip);
    }

    [Fact]
    public void AForcedMoveEndsAtTheTargetsXEvenWhenTheTargetIsOffTheGround() {
      using var t = TestFrame.Game();
      var p = Player(t, 0, -35);
      // The target (2, 0) lies 3.5 above the ground. After a second, the force-move component must
      // be gone and x must be near 2.
      t.F.Signals.ForceMove(p, new FPVector2(2, 0), false);
      t.Step(Idle, 60);
      Assert.False(t.F.Has<PlayerForceMove>(p));
      Assert.True(Near(Position(t, p).X, 2));
    }

    [Fact]
    public void AFallingPlayerLandsOnTheGround() {
      using var t = TestFrame.Game();
      // Spawned at y = 0, the player must fall 3.5 units within 60 ticks and end grounded.
      var p = Player(t, 0, 0);
      t.Step(Idle, 60);
      Assert.True(Near(Position(t, p).Y, U(-35)));
      Assert.True(Component(t, p)->isGrounded);
    }

    [Fact]
    public void APlayerJumpsOnlyWhenGrounded() {
      using var t = TestFrame.Game();
      var p = Player(t, 0, 0);
      // This Jump comes while the player is still in the air at y = 0, so no jump event may be
      // raised.
      t.Step(Jump);
      Assert.DoesNotContain(t.TakeEvents(), e => e is EventPlayerJump);
      t.Step(Idle, 60);
      // After a second of falling the player is grounded, so this Jump must raise EventPlayerJump
      // for it.
      t.Step(Jump);
      Assert.Contains(t.TakeEvents(), e => e is EventPlayerJump j && j.entityRef == p);
      t.Step(Idle, 20);
      // Twenty ticks after the jump the player is above -2, over 1.5 clear of the ground, and not
      // grounded.
      Assert.True(Position(t, p).Y > -2);
      Assert.False(Component(t, p)->isGrounded);
    }

    [Fact]
    public void APlayerJumpsThroughAPlatformFromBelowAndLandsOnIt() {
      using var t = TestFrame.Game();
      // Starts on the ground at x = -4.5, settles for 30 ticks, then jumps.
      var p = Player(t, -45, -35);
      t.Step(Idle, 30);
      t.Step(Jump);
      t.Step(Idle, 90);
      // The platform at y = -1.5 is 0.1 thick.
      Assert.True(Near(Position(t, p).Y, U(-14)));
      Assert.True(Component(t, p)->isGrounded);
    }

    // Arms and hits.

    [Fact]
    public void PickingUpASwordRaisesTheRoomLevel() {
      using var t = TestFrame.Game();
      // The room level starts at 2 so the test can see it go up by one.
      t.F.SetSingleton(new RoomComponent { level = 2 });
      var p = Player(t, 0, -35);
      var sword = t.F.Create(t.F.FindAsset<PlayerConfig>("PlayerConfig").swordPrototype);
      // The sword is placed at (0, -3), just above the player standing at -3.5; a single tick must
      // be enough for the pickup.
      t.F.Unsafe.GetPointer<Transform2D>(sword)->Position = new FPVector2(0, -3);
      t.Step();
      Assert.True(Component(t, p)->hasSword);
      Assert.False(t.F.Exists(sword));
      Assert.Equal(3, t.F.GetSingleton<RoomComponent>().level);
      // The arm event carries the new level, 3.
      Assert.Contains(t.TakeEvents(), e => e is EventPlayerArm a && a.entityRef == p && a.level == 3);
    }

    /// <summary>
    /// An armed attacker at x = -1 facing right and a target at x = 0 facing it.
    /// </summary>
    static (TestFrame, EntityRef, EntityRef) Duel() {
      var t = TestFrame.Game();
      var attacker = Player(t, -10, -35);
      var target = Player(t, 0, -35, isFlip: true);
      // The attacker is armed directly through the component pointer.
      Component(t, attacker)->hasSword = true;
      Component(t, target)->controlMode = ControlMode.None;
      // Ten idle ticks let both players settle before any hit.
      t.Step(Idle, 10);
      t.TakeEvents();
      return (t, attacker, target);
    }

    /// <summary>
    /// True when the taken events include one that sets e to the given status.
    /// </summary>
    static bool StatusEvent(TestFrame t, EntityRef e, Status status) =>
      t.TakeEvents().Any(ev => ev is EventPlayerSetStatus s && s.entityRef == e && s.status == status);

    [Fact]
    public void AParriedHitDisarmsTheAttacker() {
      var (t, attacker, target) = Duel();
      using var _ = t;
      // A hit on a parrying target disarms the attacker instead: status Disarmed, no sword, one
      // SwordComponent now in the world where there was none, and the target's parry flag cleared.
      Component(t, target)->isParrying = true;
      t.F.Signals.Damage(attacker, target);
      Assert.Equal(Status.Disarmed, Component(t, attacker)->status);
      Assert.False(Component(t, attacker)->hasSword);
      Assert.Equal(1, t.F.ComponentCount<SwordComponent>());
      Assert.False(Component(t, target)->isParrying);
      var events = t.TakeEvents();
      Assert.Contains(events, e => e is EventPlayerSetStatus s && s.entityRef == attacker && s.status == Status.Disarmed);
      Assert.Contains(events, e => e is EventPlayerParrying pe && pe.entityRef == target);
    }

    [Fact]
    public void AFrontalHitOnABlockingPlayerIsBlocked() {
      var (t, attacker, target) = Duel();
      using var _ = t;
      // The target faces left (isFlip) toward the attacker at x = -1 and blocks, so the hit only
      // sets Block.
      Component(t, target)->isBlock = true;
      t.F.Signals.Damage(attacker, target);
      Assert.Equal(Status.Block, Component(t, target)->status);
      Assert.True(StatusEvent(t, target, Status.Block));
      // From behind a block does not hold.
      Component(t, target)->isFlip = false;
      t.F.Signals.Damage(attacker, target);
      Assert.Equal(Status.Dead, Component(t, target)->status);
    }

    [Fact]
    public void AHitThatMayNotKillDisarmsTheTarget() {
      var (t, attacker, target) = Duel();
      using var _ = t;
      // With deadOperation Disabled, the hit must leave the target disarmed rather than dead.
      Component(t, target)->deadOperation = OperationType.Disabled;
      t.F.Signals.Damage(attacker, target);
      Assert.Equal(Status.Disarmed, Component(t, target)->status);
      Assert.True(StatusEvent(t, target, Status.Disarmed));
    }

    [Fact]
    public void ASwingThatHitsKillsTheTargetAndSlowsTheGame() {
      var (t, attacker, target) = Duel();
      using var _ = t;
      var action = new Input { action = true };
      // At room level 1 the swing lands a second after the button.
      t.Step(action, 59);
      Assert.Equal(Status.None, Component(t, target)->status);
      // Two more ticks pass the one-second mark and the swing kills.
      t.Step(action, 2);
      Assert.Equal(Status.Dead, Component(t, target)->status);
      Assert.True(StatusEvent(t, target, Status.Dead));
      // The kill sets the time scale to 0.25, so the step drops from 1/60 to 1/60 * 0.25 = 1/240.
      Assert.Equal(FP._0_25, t.F.GetSingleton<MainComponent>().timeScale);
      Assert.Equal(FP._1 / 240, t.F.DeltaTime);
    }

    // Walls.

    [Fact]
    public void AWallStopsAPlayerUntilItIsDisabled() {
      using var t = TestFrame.Game();
      // Walking right from x = 8, the wall keeps the player below 9.5 for a second. After
      // EnableWall(false), half a second more must carry it past 10.5.
      var p = Player(t, 80, -35);
      t.Step(Right, 60);
      Assert.True(Position(t, p).X < U(95));
      t.F.Signals.EnableWall(false);
      t.Step(Right, 30);
      Assert.True(Position(t, p).X > U(105));
    }
  }

  /// <summary>
  /// Tests that drive the host's static loop (or make the game's mode systems, which hear every
  /// session the host starts) run one at a time.
  /// </summary>
  [CollectionDefinition("Host", DisableParallelization = true)]
  public class HostCollection { }

  /// <summary>
  /// The start's scene on the host loop, with the session the runner runs.
  /// </summary>
  [Collection("Host")]
  public unsafe class LobbySessionTests {
    [Fact]
    public void TheLobbySpawnsItsPlayerWhoWalksToTheReadyMarkAndPlays() {
      // PlayerPrefs reads a temporary file that already holds tutorialDone set to 1 as a
      // tab-separated line.
      PlayerPrefs.FilePath = Path.GetTempFileName();
      File.WriteAllText(PlayerPrefs.FilePath, "tutorialDone\t1\n");
      // Builds the start scene. The finally block shuts the runners down and deletes the temporary
      // file even when an assert fails.
      SceneBuilder.Start();
      try {
        // The game manager starts the lobby (LobbySystem.Start) on its first frame.
        Host.Step(2);
        // The default runner's Id names the running system: LobbySystem here, and GameSystem once
        // the match begins.
        Assert.Equal(nameof(LobbySystem), QuantumRunner.Default.Id);
        var f = QuantumRunner.DefaultGame.Frames.Verified;
        Assert.Equal(1, f.ComponentCount<PlayerComponent>());
        var player = EntityRef.None;
        foreach (var p in f.GetComponentIterator<PlayerComponent>()) player = p.Entity;
        // Exactly one player must exist, standing within 0.1 of x = -11.
        Assert.True(FPMath.Abs(f.Get<Transform2D>(player).Position.X + FP._1 * 11) < FP._0_10);
        Assert.True(f.SystemIsEnabledSelf<LobbySystem_Ready>());
        // Six units at four a second.
        var frames = 0;
        // Steps until LobbySystem_Play turns on, capped at 300 frames. Six units at 4 a second is
        // 1.5 s, or 90 frames at 60 a second, so 80 to 100 frames is accepted.
        for (; frames < 300 && !f.SystemIsEnabledSelf<LobbySystem_Play>(); frames++) Host.Step();
        Assert.InRange(frames, 80, 100);
        Assert.True(FPMath.Abs(f.Get<Transform2D>(player).Position.X + FP._1 * 5) < FP._0_10);
        Assert.False(f.SystemIsEnabledSelf<LobbySystem_Ready>());
        // With Play on, Ready is off and the game manager accepts control.
        Assert.True(GameManager.instance.isControllerable);
        // The match stage walks the player to the match point (3.5 units) before the match starts.
        f.SystemEnable<LobbySystem_Match>();
        // After 30 frames the match stage is still running under LobbySystem; by 70 frames the
        // runner has switched to GameSystem.
        Host.Step(30);
        Assert.True(f.SystemIsEnabledSelf<LobbySystem_Match>());
        Assert.Equal(nameof(LobbySystem), QuantumRunner.Default.Id);
        Host.Step(40);
        Assert.Equal(nameof(GameSystem), QuantumRunner.Default.Id);
      } finally {
        QuantumRunner.ShutdownAll();
        File.Delete(PlayerPrefs.FilePath);
      }
    }
  }
}
