/*
 * Unity-side serializable adapters for the 2D and 3D physics-joint prototypes. Each holds an
 * editable array of joint configs and builds the matching simulation prototype by converting every
 * entry through the supplied converter.
 */
using System;
using Photon.Deterministic;
namespace Quantum.Prototypes.Unity {
  [Serializable()]
  [PrototypeAttribute(typeof(Quantum.PhysicsJoints2D))]
  public class PhysicsJoints2DPrototype : QuantumUnityPrototypeAdapter<Quantum.Prototypes.PhysicsJoints2DPrototype> {
    [DynamicCollectionAttribute()]
    public Joint2DConfig[] JointConfigs = Array.Empty<Joint2DConfig>();
    /// <summary>
    /// Builds a new prototype whose array has the same length and order as JointConfigs. The
    /// default empty array yields an empty result. A null element would throw a
    /// NullReferenceException when its Convert is called inside ConvertAll.
    /// </summary>
    public sealed override Quantum.Prototypes.PhysicsJoints2DPrototype Convert(QuantumEntityPrototypeConverter converter) {
      return new Quantum.Prototypes.PhysicsJoints2DPrototype {
        JointConfigs = Array.ConvertAll(JointConfigs, x => x.Convert(converter))
      };
    }
  }
  [Serializable()]
  [PrototypeAttribute(typeof(Quantum.PhysicsJoints3D))]
  public class PhysicsJoints3DPrototype : QuantumUnityPrototypeAdapter<Quantum.Prototypes.PhysicsJoints3DPrototype> {
    [DynamicCollectionAttribute()]
    public Joint3DConfig[] JointConfigs = Array.Empty<Joint3DConfig>();
    /// <summary>
    /// Mirrors the 2D version element for element, so a change to one conversion usually belongs in
    /// both.
    /// </summary>
    public sealed override Quantum.Prototypes.PhysicsJoints3DPrototype Convert(QuantumEntityPrototypeConverter converter) {
      return new Quantum.Prototypes.PhysicsJoints3DPrototype {
        JointConfigs = Array.ConvertAll(JointConfigs, x => x.Convert(converter))
      };
    }
  }
}
