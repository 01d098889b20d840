/*
 * Builds navigation avoidance components. The agent prototype adds a NavMeshAvoidanceAgent left at
 * its default values. The obstacle prototype copies radius, active flag and layer onto a
 * NavMeshAvoidanceObstacle. Both build a default struct, fill it in Materialize and add it with
 * Set.
 */
namespace Quantum.Prototypes {
  using Quantum.Core;
  using Photon.Deterministic;
  using System;
  using System.Runtime.CompilerServices;
  using static Quantum.CustomViewAttribute;

  // Avoidance agent
  [Serializable]
  [PrototypeAttribute(typeof(NavMeshAvoidanceAgent))]
  public class NavMeshAvoidanceAgentPrototype : ComponentPrototype<NavMeshAvoidanceAgent> {
    /// <summary>
    /// True only when the component was newly added.
    /// </summary>
    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var c = default(NavMeshAvoidanceAgent);
      Materialize(f, ref c, in context);
      return f.Set(entity, c) == SetResult.ComponentAdded;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref NavMeshAvoidanceAgent component) {
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    /// <summary>
    /// The component keeps the default values it had when passed in.
    /// </summary>
    public void Materialize(FrameBase frame, ref NavMeshAvoidanceAgent component, in PrototypeMaterializationContext context) {
      // Agent does not need any additional setup.
    }
  }

  // Avoidance obstacle
  [Serializable]
  [PrototypeAttribute(typeof(NavMeshAvoidanceObstacle))]
  public class NavMeshAvoidanceObstaclePrototype : ComponentPrototype<NavMeshAvoidanceObstacle> {
    /// <summary>
    /// The obstacle radius defaults to 0.25 unless changed in the editor.
    /// </summary>
    public FP Radius = FP._0_25;
    public Boolean IsActive = true;
    /// <summary>
    /// Copied as a raw byte into the obstacle.
    /// </summary>
    [Layer]
    public byte AvoidanceLayer;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var c = default(NavMeshAvoidanceObstacle);
      Materialize(f, ref c, in context);
      return f.Set(entity, c) == SetResult.ComponentAdded;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref NavMeshAvoidanceObstacle component) {
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    /// <summary>
    /// All three fields are written, so values already in result are replaced.
    /// </summary>
    public void Materialize(FrameBase frame, ref NavMeshAvoidanceObstacle result, in PrototypeMaterializationContext context) {
      result.Radius = Radius;
      result.IsActive = IsActive;
      result.AvoidanceLayer = AvoidanceLayer;
    }
  }
}
