/*
 * Turns inspector settings into a distance-type Joint3D. The context overload resolves the
 * ConnectedEntity map id to an EntityRef and hands off to the explicit overload. That overload
 * builds the joint from the min and max distance and the two anchors, then applies the start state
 * and user tag. Both CreateJoint overloads start from a default joint and route through
 * Materialize.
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
  public class DistanceJoint3DConfig : StructPrototype, IJointConfig3D {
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
    [InlineHelp, DrawIf("AutoConfigureDistance", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public FP                      MinDistance;
    [InlineHelp, DrawIf("AutoConfigureDistance", 0L, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public FP                      MaxDistance;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref Joint3D joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out EntityRef connectedAnchorEntityRef);
      Materialize(frame, ref joint, context.Entity, connectedAnchorEntityRef);
    }

    public void Materialize(FrameBase frame, ref Joint3D joint, EntityRef jointEntityRef, EntityRef connectedAnchorEntityRef) {
      joint = DistanceJoint3D.CreateJoint(MinDistance, MaxDistance, connectedAnchorEntityRef, Anchor, ConnectedAnchor);
      // Set after CreateJoint because that call replaces the whole joint, which would drop any
      // flag written before it.
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }

    public Joint3D CreateJoint(FrameBase f) {
      var joint = default(Joint3D);
      // With three arguments the lone default binds to the context overload, so an empty
      // materialization context supplies both the joint entity and the connected entity lookup.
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
