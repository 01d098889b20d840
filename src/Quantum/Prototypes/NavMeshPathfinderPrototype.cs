/*
 * Adds a NavMeshPathfinder built from an agent config asset and can give it an initial target. The
 * target navmesh is taken from the asset reference if it is valid, and otherwise looked up by name
 * in the map. If the chosen navmesh is not found, an error is logged and no target is set. The
 * component is still added in that case.
 */
namespace Quantum.Prototypes {
  using Quantum.Core;
  using Photon.Deterministic;
  using System;
  using System.Runtime.CompilerServices;
  using static Quantum.CustomViewAttribute;

  [Serializable]
  [PrototypeAttribute(typeof(NavMeshPathfinder))]
  public class NavMeshPathfinderPrototype : ComponentPrototype<NavMeshPathfinder> {
    public AssetRef<NavMeshAgentConfig> AgentConfig;
    public NullableFPVector3 InitialTarget;
    public AssetRef<NavMesh> InitialTargetNavMesh;

    [DrawIf("InitialTargetNavMesh.Id.Value", 0, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public string InitialTargetNavMeshName;

    /// <summary>
    /// Create needs the entity and the resolved config. Materialize runs before Set, so any initial
    /// target is already in the component when it is added.
    /// </summary>
    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var component = NavMeshPathfinder.Create(f, entity, f.FindAsset<NavMeshAgentConfig>(AgentConfig));
      Materialize(f, entity, ref component);
      return f.Set(entity, component) == SetResult.ComponentAdded;
    }

    public void Materialize(FrameBase frame, EntityRef entity, ref NavMeshPathfinder result) {
      if (InitialTarget.HasValue) {
        NavMesh navMesh = null;

        // A valid asset id takes priority, and InitialTargetNavMeshName is then not consulted.
        if (InitialTargetNavMesh.Id.IsValid) {
          navMesh = frame.FindAsset<NavMesh>(InitialTargetNavMesh);
          if (navMesh.IsNull()) {
            InternalLogStreams.LogError?.Log($"NavMesh with id {InitialTargetNavMesh}" + " not found");
          }
        }
        else if (!string.IsNullOrEmpty(InitialTargetNavMeshName)) {
          navMesh = frame.Map.GetNavMesh(InitialTargetNavMeshName);
          if (navMesh.IsNull()) {
            InternalLogStreams.LogError?.Log("NavMesh with name " + InitialTargetNavMeshName + " not found");
          }
        }

        // When neither an id nor a name is given, navMesh stays null and the target is skipped
        // without any log.
        if (navMesh.IsNotNull()) {
          result.SetTarget(frame, InitialTarget.Value, navMesh);
        }
      }
    }
  }
}
