/*
 * Checks 2D physics queries on a frame where PhysicsSystem2D runs between two Run systems, so a
 * test can act right before and right after the physics step. Each test places colliders with
 * Collider and steps once so the physics state includes them. It then queries overlaps, rays,
 * lines or compound shapes and compares the hits, points, normals and fractions with values worked
 * out by hand.
 */
using System;
using Photon.Deterministic;
using Quantum;
using Quantum.Physics2D;
using Quantum.Physics2D.Systems;
using Xunit;
using Assert = Xunit.Assert;

namespace Game.Tests {
  public unsafe class Physics2DQueryTests {
    /// <summary>
    /// A main-thread system that runs whatever delegate the test assigns; the default delegate does
    /// nothing, so an unused Run changes nothing in the step.
    /// </summary>
    class Run : SystemMainThread {
      public Action<Frame> Action = f => { };
      public override void Update(Frame f) => Action(f);
    }

    // Without gravity, with a map whose one static collider lies far away; layer 1 is "Player".
    static TestFrame Start(Run before, Run after) {
      var simulation = new SimulationConfig { Guid = 301 };
      simulation.Physics.Layers = new[] { "Default", "Player" };
      simulation.Physics.LayerMatrix = new[] { 3, 3 };
      simulation.Physics.Gravity = FPVector3.Zero;
      var map = new Map {
        Guid = 300,
        StaticColliders2D = new[] { new MapStaticCollider2D { Position = new FPVector2(0, -20), ShapeType = Shape2DType.Box, BoxExtents = new FPVector2(5, 1) } },
      };
      return new TestFrame(simulation, new AssetObject[] { map }, before, new PhysicsSystem2D(), after);
    }

    /// <summary>
    /// Creates a collider with no PhysicsBody2D at (x, y) on the given layer index and returns it
    /// so assertions can compare hit entities.
    /// </summary>
    static EntityRef Collider(Frame f, FP x, FP y, Shape2D shape, int layer) {
      var e = f.Create();
      f.Set(e, new Transform2D { Position = new FPVector2(x, y) });
      f.Set(e, PhysicsCollider2D.Create(f, shape, layer: layer));
      return e;
    }

    [Fact]
    public void OverlapOnThePlayerLayerFindsOnlyTheBodyInsideTheShape() {
      Run before = new Run(), after = new Run();
      var t = Start(before, after);
      // The radius-2 circle at the origin reaches this body at x = 1 but not the one at x = 5,
      // whose near edge is at 4.5; the body at (0, -1) lies inside but on layer 0, so the Player
      // mask leaves it out.
      var inside = Collider(t.F, 1, 0, Shape2D.CreateCircle(FP._0_50), 1);
      Collider(t.F, 5, 0, Shape2D.CreateCircle(FP._0_50), 1);
      Collider(t.F, 0, -1, Shape2D.CreateCircle(FP._0_50), 0);
      var circle = Shape2D.CreateCircle(2);
      PhysicsQueryRef deferred = default;
      Hit[] immediate = null, resolved = null;
      // One query is added before the physics step and resolved by it, the other runs after it.
      before.Action = f => deferred = f.Physics2D.AddOverlapShapeQuery(FPVector2.Zero, 0, circle, f.Layers.GetLayerMask("Player"));
      after.Action = f => {
        immediate = f.Physics2D.OverlapShape(FPVector2.Zero, 0, circle, f.Layers.GetLayerMask("Player")).ToArray();
        // A failed lookup leaves resolved null, which makes the single-hit assertion below fail.
        resolved = f.Physics2D.TryGetQueryHits(deferred, out var hits) ? hits.ToArray() : null;
      };
      t.Step();
      // Both query paths must return exactly one hit, and that hit must be the inside body.
      foreach (var hits in new[] { immediate, resolved }) {
        Assert.Equal(inside, Assert.Single(hits).Entity);
      }
    }

    [Fact]
    public void DetailedOverlapReportsTheContactPointAndTheNormalOutOfTheHitCollider() {
      var t = Start(new Run(), new Run());
      // The box with half extents 0.5 at x = 1 spans x 0.5 to 1.5, and the unit circle at the
      // origin reaches x = 1, so they overlap by 0.5 along x.
      var box = Collider(t.F, 1, 0, Shape2D.CreateBox(new FPVector2(FP._0_50, FP._0_50)), 0);
      t.Step();
      var hits = t.F.Physics2D.OverlapShape(FPVector2.Zero, 0, Shape2D.CreateCircle(1), options: QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo);
      Assert.Equal(1, hits.Count);
      Assert.Equal(box, hits[0].Entity);
      // The contact lies on the box's near face, and the normal points out of that face back
      // toward the query circle.
      Assert.Equal(new FPVector2(FP._0_50, 0), hits[0].Point);
      Assert.Equal(new FPVector2(-1, 0), hits[0].Normal);
      Assert.Equal(FP._0_50, hits[0].OverlapPenetration);
    }

    [Fact]
    public void RaycastReportsTheNearestHitPointAndNormal() {
      var t = Start(new Run(), new Run());
      // The box's near face is at x = 2.5 and the circle's near edge is at x = 5; both lie within
      // the ray's length of 10, so the test checks that the nearer one is reported.
      var box = Collider(t.F, 3, 0, Shape2D.CreateBox(new FPVector2(FP._0_50, FP._0_50)), 0);
      Collider(t.F, 6, 0, Shape2D.CreateCircle(1), 0);
      t.Step();
      // Value throws if the ray hits nothing.
      var hit = t.F.Physics2D.Raycast(FPVector2.Zero, FPVector2.Right, 10, options: QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo).Value;
      Assert.Equal(box, hit.Entity);
      Assert.Equal(new FPVector2(FP._2 + FP._0_50, 0), hit.Point);
      Assert.Equal(new FPVector2(-1, 0), hit.Normal);
    }

    [Fact]
    public void LinecastsAlongACapsulesAxisHitItsNearCapOrTheirEndOnIt() {
      var t = Start(new Run(), new Run());
      // The capsule stands on the y axis, centred at the origin; the expected contact at y = -1.5
      // is the lowest point of its lower cap.
      Collider(t.F, 0, 0, Shape2D.CreateCapsule(FP._0_50, 1), 0);
      t.Step();
      var options = QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo;
      var hit = t.F.Physics2D.Linecast(new FPVector2(0, -5), new FPVector2(0, 5), options: options).Value;
      // The line is 10 long from y = -5, so reaching y = -1.5 after 3.5 units gives a fraction of
      // 0.35; both checks allow an error of 0.001.
      Assert.True((hit.Point - new FPVector2(0, -FP._1 - FP._0_50)).Magnitude < FP.EN3, $"point {hit.Point}");
      Assert.True(FPMath.Abs(hit.CastDistanceNormalized - FP._0_25 - FP._0_10) < FP.EN3, $"fraction {hit.CastDistanceNormalized}");
      // This line ends exactly on the cap's lowest point, so the hit sits at the line's end and
      // the fraction is exactly 1.
      hit = t.F.Physics2D.Linecast(new FPVector2(0, -5), new FPVector2(0, -FP._1 - FP._0_50), options: options).Value;
      Assert.Equal(FP._1, hit.CastDistanceNormalized);
      Assert.Equal(new FPVector2(0, -FP._1 - FP._0_50), hit.Point);
    }

    [Fact]
    public void ACompoundsCentroidWeighsACapsuleByItsAreaAndItsBroadRadiusCoversANestedCompound() {
      var t = Start(new Run(), new Run());
      var compound = Shape2D.CreatePersistentCompound();
      var capsule = Shape2D.CreateCapsule(1, 1);
      var circle = Shape2D.CreateCircle(1, new FPVector2(4, 0));
      compound.Compound.AddShape(t.F, ref capsule);
      compound.Compound.AddShape(t.F, ref circle);
      // Areas pi + 4 and pi: x = 4 pi / (2 pi + 4) = 1.222.
      Assert.True(FPMath.Abs(compound.Centroid.X - FP.FromRaw(80085)) < FP.EN2, $"centroid {compound.Centroid}");
      // The inner compound's circle has radius 1 and is centred at x = 3, so it reaches 4 from the
      // origin; the outer broad radius must cover that nested offset shape.
      var inner = Shape2D.CreatePersistentCompound();
      var far = Shape2D.CreateCircle(1, new FPVector2(3, 0));
      inner.Compound.AddShape(t.F, ref far);
      var outer = Shape2D.CreatePersistentCompound();
      outer.Compound.AddShape(t.F, ref inner);
      Assert.Equal(FP._4, outer.BroadRadius);
    }
  }
}
