/*
 * 2D counterpart of the spring config: it turns inspector settings into a spring-type Joint for
 * Physics2D. The context overload resolves ConnectedEntity and delegates to the explicit overload.
 * That overload looks up both entities' PhysicsBody2D, derives stiffness and damping from
 * Frequency and DampingRatio, and builds the joint from the rest distance and 2D anchors. It then
 * applies the start state and user tag. CreateJoint wraps Materialize around a default Joint.
 */
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics2D;
using System;
using System.Runtime.CompilerServices;

namespace Quantum.Prototypes {
  [Serializable]
  [Prototype(typeof(Joint))]
  [Obsolete("This type will be removed in future versions. Use a Joint2DConfig instead and pass in this config in its constructor.")]
  public class SpringJointConfig : StructPrototype, IJointConfig {
    [InlineHelp]
    public bool                 StartDisabled;
    [InlineHelp]
    public Int32                UserTag;
    [InlineHelp]
    public MapEntityId          ConnectedEntity;
    [InlineHelp]
    public FPVector2            ConnectedAnchor;
    [InlineHelp]
    public FPVector2            Anchor;
    [InlineHelp]
    public Boolean              AutoConfigureDistance = true;
    [InlineHelp]
    public FP                   Frequency;
    [InlineHelp]
    public FP                   DampingRatio;
    [InlineHelp, DrawIf("AutoConfigureDistance", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public FP                   Distance;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref Joint joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out EntityRef connectedAnchorEntityRef);
      Materialize(frame, ref joint, context.Entity, connectedAnchorEntityRef);
    }

    public unsafe void Materialize(FrameBase frame, ref Joint joint, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef) {
      // Both body pointers go straight to ComputeStiffness, with no branch on whether either
      // lookup found a body.
      frame.Unsafe.TryGetPointer(jointEntityRef, out PhysicsBody2D* jointBody);
      frame.Unsafe.TryGetPointer(connectedAnchorEntityRef, out PhysicsBody2D* connectedBody);
      SpringJoint.ComputeStiffness(Frequency, DampingRatio, jointBody, connectedBody, out FP stiffness, out FP damping);
      joint = SpringJoint.CreateJoint(stiffness, damping, Distance, connectedAnchorEntityRef, Anchor, ConnectedAnchor);
      // Applied last because CreateJoint overwrites the whole joint.
      joint.Enabled  = !StartDisabled;
      joint.UserTag  = UserTag;
    }

    public Joint CreateJoint(FrameBase f) {
      var joint = default(Joint);
      // Binds to the context overload through the lone default, so an empty context supplies the
      // entities.
      Materialize(f, ref joint, default);
      return joint;
    }

    public Joint CreateJoint(FrameBase f, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef = default) {
      var joint = default(Joint);
      Materialize(f, ref joint, jointEntityRef, connectedAnchorEntityRef);
      return joint;
    }
  }
}
