/*
 * Runs 2D bodies, triggers, joints and a character controller through PhysicsSystem2D on a frame
 * whose map has a floor. The tests then check positions, velocities and the signals a Listener
 * records. Start puts the physics system before the test's own system, so Walker's move happens
 * after each physics step. Body gives each dynamic body mass 1 and sets the callback flags the
 * test passes, which select the collision and trigger signals that body raises.
 */
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum;
using Quantum.Physics2D;
using Quantum.Physics2D.Systems;
using Xunit;
using Assert = Xunit.Assert;

namespace Game.Tests {
  public unsafe class Physics2DTests {
    /// <summary>
    /// Records each signal as a string in the order it is heard, so a test can compare the whole
    /// sequence and catch a repeated enter.
    /// </summary>
    class Listener : SystemSignalsOnly, ISignalOnCollisionEnter2D, ISignalOnCollisionExit2D, ISignalOnTriggerEnter2D, ISignalOnTriggerExit2D {
      public readonly List<string> Heard = new List<string>();
      public void OnCollisionEnter2D(Frame f, CollisionInfo2D info) => Heard.Add("collision enter");
      public void OnCollisionExit2D(Frame f, ExitInfo2D info) => Heard.Add("collision exit");
      public void OnTriggerEnter2D(Frame f, TriggerInfo2D info) => Heard.Add("trigger enter");
      public void OnTriggerExit2D(Frame f, ExitInfo2D info) => Heard.Add("trigger exit");
    }

    class Walker : SystemMainThread {
      public EntityRef Entity;
      public override void Update(Frame f) => f.Unsafe.GetPointer<CharacterController2D>(Entity)->Move(f, Entity, FPVector2.Right);
    }

    // A map whose one static collider is a floor 10 wide with its top at y = 0.
    static Map Floor() => new Map {
      Guid = 200,
      StaticColliders2D = new[] {
        new MapStaticCollider2D { Position = new FPVector2(0, -FP._0_50), ShapeType = Shape2DType.Box, BoxExtents = new FPVector2(5, FP._0_50) },
      },
    };

    /// <summary>
    /// When gravity is false it is set to zero; when true the config's gravity stays as it is. The
    /// single-entry matrix makes the one Default layer collide with itself.
    /// </summary>
    static TestFrame Start(bool gravity, SystemBase system, params AssetObject[] assets) {
      var simulation = new SimulationConfig { Guid = 201 };
      simulation.Physics.Layers = new[] { "Default" };
      simulation.Physics.LayerMatrix = new[] { 1 };
      if (!gravity) {
        simulation.Physics.Gravity = FPVector3.Zero;
      }
      return new TestFrame(simulation, assets, new PhysicsSystem2D(), system);
    }

    static EntityRef Body(Frame f, FP x, FP y, Shape2D shape, CallbackFlags callbacks = CallbackFlags.None) {
      var e = f.Create();
      f.Set(e, new Transform2D { Position = new FPVector2(x, y) });
      f.Set(e, PhysicsCollider2D.Create(f, shape));
      f.Set(e, PhysicsBody2D.CreateDynamic(1));
      f.Physics2D.SetCallbacks(e, callbacks);
      return e;
    }

    [Fact]
    public void BodyFallingOnTheMapsFloorEntersOnceAndExitsWhenItJumpsOff() {
      var listener = new Listener();
      var t = Start(true, listener, Floor());
      // The box with half size 0.5 starts at y = 2 above the floor top at y = 0. After 90 ticks at
      // 60 a second (1.5 s) it should rest with its centre near y = 0.5, having entered the floor
      // once.
      var body = Body(t.F, 0, 2, Shape2D.CreateBox(new FPVector2(FP._0_50, FP._0_50)), CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit);
      t.Step(90);
      Assert.Equal(new[] { "collision enter" }, listener.Heard);
      var y = t.F.Get<Transform2D>(body).Position.Y;
      Assert.True(FPMath.Abs(y - FP._0_50) < FP._0_05, $"rests at {y}");

      // Writing the velocity through the pointer launches the box upward at 5 per second, so
      // within 10 ticks it leaves the floor and one exit follows the single enter.
      t.F.Unsafe.GetPointer<PhysicsBody2D>(body)->Velocity = new FPVector2(0, 5);
      t.Step(10);
      Assert.Equal(new[] { "collision enter", "collision exit" }, listener.Heard);
    }

    [Fact]
    public void BodyMovingThroughATriggerEntersAndThenExitsIt() {
      var listener = new Listener();
      var t = Start(false, listener, Floor());
      var trigger = t.F.Create();
      t.F.Set(trigger, new Transform2D { Position = new FPVector2(3, 3) });
      t.F.Set(trigger, PhysicsCollider2D.Create(t.F, Shape2D.CreateBox(new FPVector2(FP._0_50, FP._0_50)), isTrigger: true));
      // With no gravity, this radius-0.5 circle moves right at 5 per second from x = 0. After 36
      // ticks (0.6 s) its centre is at x = 3, inside the trigger spanning 2.5 to 3.5; after 72
      // ticks it is at x = 6, clear of the trigger.
      var body = Body(t.F, 0, 3, Shape2D.CreateCircle(FP._0_50), CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit);
      t.F.Unsafe.GetPointer<PhysicsBody2D>(body)->Velocity = new FPVector2(5, 0);
      t.Step(36);
      Assert.Equal(new[] { "trigger enter" }, listener.Heard);
      t.Step(36);
      Assert.Equal(new[] { "trigger enter", "trigger exit" }, listener.Heard);
    }

    [Fact]
    public void HingeMotorOnAKinematicBodyTurnsTheConnectedBody() {
      var t = Start(false, new Listener(), Floor());
      var a = Body(t.F, 0, 3, Shape2D.CreateCircle(FP._0_25));
      // Replacing a's body with a kinematic one means the joint's forces don't move a, so the
      // motor drives only b.
      t.F.Set(a, PhysicsBody2D.CreateKinematic());
      var b = Body(t.F, 3, 3, Shape2D.CreateCircle(FP._0_25));
      // The anchor (3, 0) offset from a at (0, 3) lands on b's position, and the 2 passed here is
      // the spin rate the assertion expects for b.
      var joint = HingeJoint.CreateJoint(null, null, FP._2, FP._10 * 10, b, anchor: new FPVector2(3, 0));
      // The joints component must exist on a before AddJoint writes into it through a pointer.
      t.F.Set(a, new PhysicsJoints2D());
      t.F.Unsafe.GetPointer<PhysicsJoints2D>(a)->AddJoint(t.F, ref joint);
      t.Step(30);
      var spin = t.F.Get<PhysicsBody2D>(b).AngularVelocity;
      Assert.True(FPMath.Abs(spin - 2) < FP._0_10, $"spins at {spin}");
    }

    [Fact]
    public void DistanceJointKeepsTwoBodiesAtItsLength() {
      var t = Start(false, new Listener(), Floor());
      var a = Body(t.F, 0, 3, Shape2D.CreateCircle(FP._0_25));
      var b = Body(t.F, 2, 3, Shape2D.CreateCircle(FP._0_25));
      // The joint's length of 2 equals the bodies' starting gap, so the joint starts at rest.
      var joint = DistanceJoint.CreateJoint(2, 2, b);
      t.F.Set(a, new PhysicsJoints2D());
      t.F.Unsafe.GetPointer<PhysicsJoints2D>(a)->AddJoint(t.F, ref joint);
      // b is pushed diagonally, and the gap is checked every 10 ticks for one second, each time
      // within 0.05 of 2.
      t.F.Unsafe.GetPointer<PhysicsBody2D>(b)->Velocity = new FPVector2(3, 3);
      for (var i = 0; i < 6; i++) {
        t.Step(10);
        var distance = FPVector2.Distance(t.F.Get<Transform2D>(a).Position, t.F.Get<Transform2D>(b).Position);
        Assert.True(FPMath.Abs(distance - 2) < FP._0_05, $"distance {distance}");
      }
      // a started at x = 0, so ending past 0.1 shows the joint pulled a along as well as holding
      // b.
      Assert.True(t.F.Get<Transform2D>(a).Position.X > FP._0_10, "the pull moved the other body");
    }

    [Fact]
    public void CharacterControllerWalksOnTheFloorAndIsGrounded() {
      var walker = new Walker();
      var config = new CharacterController2DConfig { Guid = 202 };
      var t = Start(true, walker, Floor(), config);
      walker.Entity = t.F.Create();
      t.F.Set(walker.Entity, new Transform2D { Position = new FPVector2(0, 1) });
      // Init fills the controller from the config before it is set on the entity; Walker then
      // moves it right on every tick.
      var kcc = new CharacterController2D();
      kcc.Init(t.F, config);
      t.F.Set(walker.Entity, kcc);
      t.Step(60);
      Assert.True(t.F.Get<CharacterController2D>(walker.Entity).Grounded);
      var position = t.F.Get<Transform2D>(walker.Entity).Position;
      Assert.True(position.X > 1, $"walked to {position}");
      // Starting at y = 1 over the floor top at y = 0, the controller must settle between 0.5 and
      // 1 while walking more than 1 unit right in 60 ticks.
      Assert.True(position.Y > FP._0_50 && position.Y < 1, $"stands at {position}");
    }
  }
}
