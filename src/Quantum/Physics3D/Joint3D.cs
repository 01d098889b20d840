/*
 * A fixed-size 144-byte joint record. It has a header with a user tag, a joint type and a disabled
 * flag, then a union at byte 8 where the anchors, the connected entity and each joint-type struct
 * share storage. The type selects which union member is meaningful, and GetHashCode hashes only
 * that member.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Physics3D {
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct Joint3D {
    public const int SIZE = 144;

    [FieldOffset(0)]
    public int                UserTag;
    [FieldOffset(4)]
    internal JointType3D      _type;
    [FieldOffset(6)]
    private ushort         _disabled;

    private const int OverlapStart = 8;
    [FieldOffset(OverlapStart + 000)][FieldOverlap(OverlapStart)]
    public FPVector3       Anchor;
    [FieldOffset(OverlapStart + 024)][FieldOverlap(OverlapStart)]
    public FPVector3       ConnectedAnchor;
    [FieldOffset(OverlapStart + 048)][FieldOverlap(OverlapStart)]
    public EntityRef       ConnectedEntity;

    [FieldOffset(OverlapStart + 000)][FieldOverlap(OverlapStart)]
    public SpringJoint3D   SpringJoint;
    [FieldOffset(OverlapStart + 000)][FieldOverlap(OverlapStart)]
    public DistanceJoint3D DistanceJoint;
    [FieldOffset(OverlapStart + 000)][FieldOverlap(OverlapStart)]
    public HingeJoint3D    HingeJoint;

    public readonly JointType3D Type {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _type;
    }

    public bool Enabled {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _disabled == 0u;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _disabled = (ushort)(value ? 0u : 1u);
    }

    public readonly override int GetHashCode() {
      int result = 17;
      result = result * 31 + UserTag.GetHashCode();
      result = result * 31 + _disabled.GetHashCode();
      result = result * 31 + _type.GetHashCode();
      // Only the variant matching _type is mixed in, so bytes left over from another variant do
      // not change the hash. An unrecognised type hashes only the header fields.
      switch (_type) {
        case JointType3D.DistanceJoint: result = result * 31 + DistanceJoint.GetHashCode(); break;
        case JointType3D.SpringJoint: result = result * 31 + SpringJoint.GetHashCode(); break;
        case JointType3D.HingeJoint: result = result * 31 + HingeJoint.GetHashCode(); break;
      }
      return result;
    }
  }
}
