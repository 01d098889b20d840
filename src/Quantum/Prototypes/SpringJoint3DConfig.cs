/*
 * Turns inspector settings into a spring-type Joint3D. The context overload resolves
 * ConnectedEntity and delegates to the explicit overload. That overload reads both entities'
 * PhysicsBody3D, derives stiffness and damping from Frequency and DampingRatio, and builds the
 * joint with the rest distance and anchors. It then applies the start state and user tag. The
 * CreateJoint overloads wrap Materialize around a default joint.
 */
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics3D;
using System;
using System.Runtime.CompilerServices;

namespace Quantum.Prototypes {
  [Serializable]
  [Prototype(typeof(Joint3D))]
  [Obsolete("This type will be removed in future versions. Use a Joint3DConfig instead and pass in this config in its constructor.")]
  public class SpringJoint3DConfig : StructPrototype, IJointConfig3D {
    [InlineHelp]
    public Boolean                 StartDisabled;
    [InlineHelp]
    public Int32                   UserTag;
    [InlineHelp]
    public MapEntityId             ConnectedEntity;
    [InlineHelp]
    public FPVector3               ConnectedAnchor;
    [InlineHelp]
    public FPVector3               Anchor;
    [InlineHelp]
    public Boolean                 AutoConfigureDistance = true;
    [InlineHelp]
    public FP                      Frequency;
    [InlineHelp]
    public FP                      DampingRatio;
    [InlineHelp, DrawIf("AutoConfigureDistance", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public FP                      Distance;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref Joint3D joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out EntityRef connectedAnchorEntityRef);
      Materialize(frame, ref joint, context.Entity, connectedAnchorEntityRef);
    }

    public unsafe void Materialize(FrameBase frame, ref Joint3D joint, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef) {
      // Both lookups feed ComputeStiffness directly, with no branch on whether a body was found,
      // unlike Joint3DConfig's spring case, which falls back to zero stiffness and damping.
      frame.Unsafe.TryGetPointer(jointEntityRef, out PhysicsBody3D* jointBody);
      frame.Unsafe.TryGetPointer(connectedAnchorEntityRef, out PhysicsBody3D* connectedBody);
      SpringJoint3D.ComputeStiffness(Frequency, DampingRatio, jointBody, connectedBody, out FP stiffness, out FP damping);
      joint = SpringJoint3D.CreateJoint(stiffness, damping, Distance, connectedAnchorEntityRef, Anchor, ConnectedAnchor);
      // Set after CreateJoint, which replaces the whole joint.
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }

    public Joint3D CreateJoint(FrameBase f) {
      var joint = default(Joint3D);
      // The lone default binds to the context overload, so an empty materialization context
      // supplies both entities.
      Materialize(f, ref joint, default);
      return joint;
    }

    public Joint3D CreateJoint(FrameBase f, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef = default) {
      var joint = default(Joint3D);
      Materialize(f, ref joint, jointEntityRef, connectedAnchorEntityRef);
      return joint;
    }
  }
}
