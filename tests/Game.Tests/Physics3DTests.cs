/*
 * Tests for the deterministic 3D physics. Most tests build a frame through Start, which runs
 * PhysicsSystem3D plus one extra system and loads assets such as the floor map. They then create
 * entities, step frames, and assert on recorded signals, query results or transforms. Listener
 * records signal names in call order, and Walker pushes a character controller every update. Body
 * creates a dynamic body of mass 1 with the requested callback flags.
 */
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum;
using Quantum.Physics3D;
using Quantum.Physics3D.Systems;
using Xunit;
using Assert = Xunit.Assert;

namespace Game.Tests {
  public unsafe class Physics3DTests {
    /// <summary>
    /// Each signal appends one string, so tests compare the exact sequence, and a repeated signal
    /// would show up as a duplicate entry.
    /// </summary>
    class Listener : SystemSignalsOnly, ISignalOnCollisionEnter3D, ISignalOnTriggerEnter3D, ISignalOnTriggerExit3D {
      public readonly List<string> Heard = new List<string>();
      public void OnCollisionEnter3D(Frame f, CollisionInfo3D info) => Heard.Add("collision enter");
      public void OnTriggerEnter3D(Frame f, TriggerInfo3D info) => Heard.Add("trigger enter");
      public void OnTriggerExit3D(Frame f, ExitInfo3D info) => Heard.Add("trigger exit");
    }

    class Walker : SystemMainThread {
      public EntityRef Entity;
      /// <summary>
      /// Entity must be set and carry a CharacterController3D before the first Step, because
      /// GetPointer is called on it every update.
      /// </summary>
      public override void Update(Frame f) => f.Unsafe.GetPointer<CharacterController3D>(Entity)->Move(f, Entity, FPVector3.Right);
    }

    // A map whose one static collider is a floor box 10 by 10 with its top at y = 0.
    static Map Floor() => new Map {
      Guid = 300,
      StaticColliders3D = new[] {
        new MapStaticCollider3D { Position = new FPVector3(0, -FP._0_50, 0), Rotation = FPQuaternion.Identity, ShapeType = Shape3DType.Box, BoxExtents = new FPVector3(5, FP._0_50, 5) },
      },
    };

    /// <summary>
    /// Gravity keeps the config's default unless gravity is false. The extra system runs alongside
    /// PhysicsSystem3D in the same frame.
    /// </summary>
    static TestFrame Start(bool gravity, SystemBase system, params AssetObject[] assets) {
      var simulation = new SimulationConfig { Guid = 301 };
      simulation.Physics.Layers = new[] { "Default" };
      // Layer masks are bit sets, so the value 1 sets bit 0 and lets the single Default layer
      // collide with itself.
      simulation.Physics.LayerMatrix = new[] { 1 };
      if (!gravity) {
        simulation.Physics.Gravity = FPVector3.Zero;
      }
      return new TestFrame(simulation, assets, new PhysicsSystem3D(), system);
    }

    /// <summary>
    /// A collider alone produces no signals for this body; the callback flags passed here decide
    /// which signals reach the Listener.
    /// </summary>
    static EntityRef Body(Frame f, FPVector3 position, Shape3D shape, CallbackFlags callbacks = CallbackFlags.None) {
      var e = f.Create();
      f.Set(e, Transform3D.Create(position, FPQuaternion.Identity));
      f.Set(e, PhysicsCollider3D.Create(f, shape));
      f.Set(e, PhysicsBody3D.CreateDynamic(1));
      f.Physics3D.SetCallbacks(e, callbacks);
      return e;
    }

    [Fact]
    public void BodyFallingOnAStaticBoxEntersOnceAndRestsOnIt() {
      var listener = new Listener();
      var t = Start(true, listener, Floor());
      // The box has half extents 0.5 and starts at y = 2, so its bottom falls 1.5 before touching
      // the floor top at y = 0. When resting, its centre should be at y = 0.5.
      var body = Body(t.F, new FPVector3(0, 2, 0), Shape3D.CreateBox(FPVector3.One * FP._0_50), CallbackFlags.OnStaticCollisionEnter);
      t.Step(90);
      // A single entry shows that the enter signal fires once, even though the body stays in
      // contact for the remaining steps.
      Assert.Equal(new[] { "collision enter" }, listener.Heard);
      var y = t.F.Get<Transform3D>(body).Position.Y;
      Assert.True(FPMath.Abs(y - FP._0_50) < FP._0_05, $"rests at {y}");
    }

    [Fact]
    public void BodyMovingThroughATriggerEntersAndThenExitsIt() {
      var listener = new Listener();
      // Gravity is off, so the sphere keeps y = 3 and its path runs through the trigger centred at
      // (3, 3, 0).
      var t = Start(false, listener, Floor());
      var trigger = t.F.Create();
      t.F.Set(trigger, Transform3D.Create(new FPVector3(3, 3, 0), FPQuaternion.Identity));
      // The trigger spans x from 2.5 to 3.5. With radius 0.5, the sphere starts overlapping at
      // centre x = 2 and leaves after centre x = 4.
      t.F.Set(trigger, PhysicsCollider3D.Create(t.F, Shape3D.CreateBox(FPVector3.One * FP._0_50), isTrigger: true));
      var body = Body(t.F, new FPVector3(0, 3, 0), Shape3D.CreateSphere(FP._0_50), CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit);
      t.F.Unsafe.GetPointer<PhysicsBody3D>(body)->Velocity = new FPVector3(5, 0, 0);
      t.Step(36);
      Assert.Equal(new[] { "trigger enter" }, listener.Heard);
      t.Step(36);
      Assert.Equal(new[] { "trigger enter", "trigger exit" }, listener.Heard);
    }

    [Fact]
    public void RaycastHitsAMeshColliderTriangleWithItsNormal() {
      var map = new DynamicMap { Guid = 302 };
      var t = Start(false, new Listener(), map);
      var vertices = new[] { new FPVector3(-5, 0, -5), new FPVector3(5, 0, -5), new FPVector3(5, 0, 5), new FPVector3(-5, 0, 5) };
      // The indices form two triangles that cover the 10 by 10 square at y = 0. The ray from (1,
      // 5, 2) pointing down should meet it at (1, 0, 2), 5 units along a ray of length 10.
      map.AddMeshCollider(t.F, vertices, new[] { 0, 2, 3, 0, 1, 2 });
      var hit = t.F.Physics3D.Raycast(new FPVector3(1, 5, 2), FPVector3.Down, 10, options: QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo);
      Assert.True(hit.HasValue);
      Assert.True(hit.Value.IsStatic && hit.Value.TriangleIndex >= 0);
      Assert.Equal(FPVector3.Up, hit.Value.Normal);
      Assert.True((hit.Value.Point - new FPVector3(1, 0, 2)).Magnitude < FP.EN2, $"hit at {hit.Value.Point}");
    }

    [Fact]
    public void AMeshColliderIgnoresATrailingVertexThatMakesNoTriangle() {
      var map = new DynamicMap { Guid = 302 };
      var t = Start(false, new Listener(), map);
      var vertices = new[] { new FPVector3(-5, 0, -5), new FPVector3(5, 0, 5), new FPVector3(-5, 0, 5), new FPVector3(9, 9, 9) };
      // No index list is passed, so the first three vertices are expected to form the triangle.
      // Point (-1, 2) in x and z lies inside that triangle.
      map.AddMeshCollider(t.F, vertices);
      Assert.True(t.F.Physics3D.Raycast(new FPVector3(-1, 5, 2), FPVector3.Down, 10).HasValue);
    }

    [Fact]
    public void AMeshColliderThatStartsOffStaysOutOfTheSceneMeshWhenItsMapIsLoadedAgain() {
      var map = new DynamicMap { Guid = 304 };
      var t = Start(false, new Listener(), map, Floor());
      var vertices = new[] { new FPVector3(-5, 0, -5), new FPVector3(5, 0, 5), new FPVector3(-5, 0, 5) };
      map.AddMeshCollider(t.F, vertices);
      // The mode is changed after the collider is added, as the entry at index 0. The map then
      // switches to the floor map (asset 300), steps, and switches back, so this flag takes effect
      // on the reload.
      map.StaticColliders3D[0].StaticData.MutableMode = PhysicsCommon.StaticColliderMutableMode.ToggleableStartOff;
      t.F.Map = t.F.FindAsset<Map>(300);
      t.Step();
      t.F.Map = map;
      // resetPhysics false adds a second collider at index 1 without rebuilding. The asserts
      // expect index 0 to have no triangle reference and index 1 to have one.
      map.AddMeshCollider(t.F, vertices, resetPhysics: false);
      t.Step();
      Assert.False(t.F.Physics3D.SceneMesh.GetTriangleReferenceForStaticCollider(0)->IsValid);
      Assert.True(t.F.Physics3D.SceneMesh.GetTriangleReferenceForStaticCollider(1)->IsValid);
    }

    [Fact]
    public void LinecastsOnACapsuleHitItsSideWithAHorizontalNormalAndStopAtTheirEnd() {
      // No map asset is loaded, so the capsule is the only collider in the scene.
      var t = Start(false, new Listener());
      var capsule = t.F.Create();
      t.F.Set(capsule, Transform3D.Create(FPVector3.Zero, FPQuaternion.Identity));
      t.F.Set(capsule, PhysicsCollider3D.Create(t.F, Shape3D.CreateCapsule(FP._0_50, 1)));
      var hit = t.F.Physics3D.Linecast(new FPVector3(-5, FP._0_50, 0), new FPVector3(5, FP._0_50, 0), options: QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo);
      Assert.True(hit.HasValue);
      Assert.True((hit.Value.Normal - FPVector3.Left).Magnitude < FP.EN2, $"normal {hit.Value.Normal}");
      // This line ends at x = -1, short of the capsule's side at x = -0.5, so nothing is hit.
      Assert.False(t.F.Physics3D.Linecast(new FPVector3(-5, FP._0_50, 0), new FPVector3(-1, FP._0_50, 0)).HasValue);
    }

    [Fact]
    public void CapsulesWhoseAxesCrossArePushedApart() {
      var t = Start(false, new Listener(), Floor());
      var a = Body(t.F, new FPVector3(0, 3, 0), Shape3D.CreateCapsule(FP._0_50, 1));
      // b starts 0.5 above a. It is then turned 90 degrees about z, so the two capsule axes cross
      // where they overlap.
      var b = Body(t.F, new FPVector3(0, 3 + FP._0_50, 0), Shape3D.CreateCapsule(FP._0_50, 1));
      t.F.Unsafe.GetPointer<Transform3D>(b)->Rotation = FPQuaternion.Euler(0, 0, 90);
      t.Step(30);
      var gap = FPMath.Abs(t.F.Get<Transform3D>(a).Position.Z - t.F.Get<Transform3D>(b).Position.Z);
      Assert.True(gap > FP._0_50, $"axes {gap} apart");
    }

    [Fact]
    public void ATurnedLongBoxLandingOnItsEndDoesNotSpinUpUnderTheGaussSeidelSolver() {
      var simulation = new SimulationConfig { Guid = 301 };
      simulation.Physics.Layers = new[] { "Default" };
      simulation.Physics.LayerMatrix = new[] { 1 };
      // The frame is built directly here because the solver type must be set on the config;
      // gravity keeps its default.
      simulation.Physics.SolverType = PhysicsCommon.ConstraintsSolverType.LegacyGaussSeidel;
      var t = new TestFrame(simulation, new AssetObject[] { Floor() }, new PhysicsSystem3D());
      var body = Body(t.F, new FPVector3(0, 1, 0), Shape3D.CreateBox(new FPVector3(2, FP._0_25, FP._0_25)));
      t.F.Unsafe.GetPointer<Transform3D>(body)->Rotation = FPQuaternion.Euler(10, 90, 0);
      var fastest = FP._0;
      // Single steps let the largest angular speed over 60 frames be sampled, not just the final
      // value.
      for (var i = 0; i < 60; i++) {
        t.Step();
        fastest = FPMath.Max(fastest, t.F.Get<PhysicsBody3D>(body).AngularVelocity.Magnitude);
      }
      Assert.True(fastest < 5, $"spun at {fastest} rad/s");
    }

    [Fact]
    public void HingeJointKeepsItsAnchorWhileTheBodySwings() {
      var t = Start(true, new Listener(), Floor());
      var body = Body(t.F, new FPVector3(1, 5, 0), Shape3D.CreateBox(FPVector3.One * FP._0_25));
      // The local anchor (-1, 0, 0) on a body at (1, 5, 0) lies at world (0, 5, 0), which equals
      // connectedAnchor. The joint therefore starts satisfied.
      var joint = HingeJoint3D.CreateJoint(t.F, body, FPVector3.Forward, null, null, null, null, anchor: new FPVector3(-1, 0, 0), connectedAnchor: new FPVector3(0, 5, 0));
      t.F.Set(body, new PhysicsJoints3D());
      t.F.Unsafe.GetPointer<PhysicsJoints3D>(body)->AddJoint(t.F, ref joint);
      var lowest = FP._5;
      for (var i = 0; i < 12; i++) {
        t.Step(5);
        var transform = t.F.Get<Transform3D>(body);
        // The world anchor is recomputed from the current rotation every 5 steps and must stay
        // within 0.05 of the fixed point.
        var anchor = transform.Position + transform.Rotation * new FPVector3(-1, 0, 0);
        Assert.True((anchor - new FPVector3(0, 5, 0)).Magnitude < FP._0_05, $"anchor at {anchor}");
        lowest = FPMath.Min(lowest, transform.Position.Y);
      }
      // The body starts at y = 5 and hangs 1 from the pivot. Going below 4.1 means it swung close
      // to the bottom of its arc at y = 4.
      Assert.True(lowest < FP._4 + FP._0_10, $"the body swung down to {lowest}");
    }

    [Fact]
    public void CharacterControllerWalksAlongTheGroundAndIsGrounded() {
      var walker = new Walker();
      var config = new CharacterController3DConfig { Guid = 303 };
      var t = Start(true, walker, Floor(), config);
      walker.Entity = t.F.Create();
      t.F.Set(walker.Entity, Transform3D.Create(new FPVector3(0, FP._0_10, 0), FPQuaternion.Identity));
      var kcc = new CharacterController3D();
      // Init reads the config asset, so it runs before the component is stored on the entity.
      kcc.Init(t.F, config);
      t.F.Set(walker.Entity, kcc);
      t.Step(60);
      Assert.True(t.F.Get<CharacterController3D>(walker.Entity).Grounded);
      var position = t.F.Get<Transform3D>(walker.Entity).Position;
      Assert.True(position.X > 1, $"walked to {position}");
      // The controller starts at y = 0.1 and must stay within 0.15 of the floor top at y = 0 while
      // moving right.
      Assert.True(FPMath.Abs(position.Y) < FP._0_10 + FP._0_05, $"stands at {position}");
    }
  }
}
