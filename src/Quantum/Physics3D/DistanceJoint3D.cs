using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics3D {
  [StructLayout(LayoutKind.Explicit)]
  public struct DistanceJoint3D {
    /// <summary>
    /// Layout is fixed by explicit offsets: two 24-byte vectors, an 8-byte entity ref and two
    /// 8-byte FP values give 72 bytes, which must stay in step with the offsets below.
    /// </summary>
    public const Int32 SIZE = 24 + 24 + 8 + 8 + 8;
    [FieldOffset(0)]  public FPVector3 Anchor;
    [FieldOffset(24)] public FPVector3 ConnectedAnchor;
    [FieldOffset(48)] public EntityRef ConnectedEntity;
    [FieldOffset(56)] internal FP   _minDistance;
    [FieldOffset(64)] internal FP   _maxDistance;
    /// <summary>
    /// Raising the minimum above the current maximum drags the maximum up with it, so min &lt;= max
    /// holds after every assignment.
    /// </summary>
    public FP MinDistance { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _minDistance; [MethodImpl(MethodImplOptions.AggressiveInlining)] set { if (_maxDistance.RawValue < value.RawValue) { _maxDistance = value; } _minDistance = value; } }
    /// <summary>
    /// Lowering the maximum below the current minimum drags the minimum down, keeping min &lt;=
    /// max.
    /// </summary>
    public FP MaxDistance { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _maxDistance; [MethodImpl(MethodImplOptions.AggressiveInlining)] set { if (_minDistance.RawValue > value.RawValue) { _minDistance = value; } _maxDistance = value; } }

    /// <summary>
    /// Creates a distance joint.
    /// </summary>
    /// <param name="minDistance">The minimal allowed distance of the distance joint.</param>
    /// <param name="maxDistance">The maximum allowed distance of the distance joint.</param>
    /// <param name="connectedEntity">The second entity to be constrained with the distance joint. If an EntityRef of 0 is passed in then no connected entity is used.</param>
    /// <param name="anchor">The point to be used as the origin of the joint. This position corresponds to the Transform3D of the joint-entity and is given in only world space.</param>
    /// <param name="connectedAnchor">The point referenced as origin by the connected entity. This position is given in only world space.</param>
    public DistanceJoint3D(FP minDistance, FP maxDistance, EntityRef connectedEntity, FPVector3 anchor, FPVector3 connectedAnchor) {
      this.Anchor          = anchor;
      this.ConnectedAnchor = connectedAnchor;
      this.ConnectedEntity = connectedEntity;
      // Arguments are sorted rather than trusted, so swapped min and max still yield a valid
      // range.
      this._minDistance    = FPMath.Min(minDistance, maxDistance);
      this._maxDistance    = FPMath.Max(minDistance, maxDistance);
    }

    /// <summary>
    /// Creates a distance joint.
    /// </summary>
    /// <param name="minDistance">The minimal allowed distance of the distance joint.</param>
    /// <param name="maxDistance">The maximum allowed distance of the distance joint.</param>
    /// <param name="connectedEntity">The second entity to be constrained with the distance joint. If an EntityRef of 0 is passed in then no connected entity is used.</param>
    /// <param name="anchor">The point to be used as the origin of the joint. This position corresponds to the Transform3D of the joint-entity and is given in only world space.</param>
    /// <param name="connectedAnchor">The point referenced as origin by the connected entity. This position is given in only world space.</param>
    public unsafe static Joint3D CreateJoint(FP minDistance, FP maxDistance, EntityRef connectedEntity = default, FPVector3 anchor = default, FPVector3 connectedAnchor = default) {
      // ReSharper disable once UnassignedReadonlyField
      var joint = new Joint3D {
        _type = JointType3D.DistanceJoint,
        DistanceJoint = new DistanceJoint3D(minDistance, maxDistance, connectedEntity, anchor, connectedAnchor)
      };
      return joint;
    }

    /// <summary>
    /// Hashes the backing fields directly, combining with the usual 17/31 scheme; unchecked lets
    /// the multiply wrap instead of throwing.
    /// </summary>
    public readonly override Int32 GetHashCode() {
      unchecked {
        var hashCode = 17;
        hashCode = hashCode * 31 + Anchor.GetHashCode();
        hashCode = hashCode * 31 + ConnectedAnchor.GetHashCode();
        hashCode = hashCode * 31 + ConnectedEntity.GetHashCode();
        hashCode = hashCode * 31 + _minDistance.GetHashCode();
        hashCode = hashCode * 31 + _maxDistance.GetHashCode();
        return hashCode;
      }
    }
  }
}
