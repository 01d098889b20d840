using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics2D {

  [StructLayout(LayoutKind.Explicit)]
  public struct Joint {
    /// <summary>
    /// The size of the <see cref="Joint"/> struct.
    /// </summary>
    public const int SIZE = 88;

    [FieldOffset(0)] public int UserTag;

    [FieldOffset(4)] internal JointType _type;
    /// <summary>
    /// Stored as "disabled" so that a zero-filled joint comes out enabled.
    /// </summary>
    [FieldOffset(6)] private ushort _disabled;

    const int OverlapStart = 8;

    [Quantum.Core.FieldOverlap(OverlapStart)]
    [FieldOffset(OverlapStart + 0)] public FPVector2 Anchor;
    [Quantum.Core.FieldOverlap(OverlapStart)]
    [FieldOffset(OverlapStart + 16)] public FPVector2 ConnectedAnchor;
    [Quantum.Core.FieldOverlap(OverlapStart)]
    [FieldOffset(OverlapStart + 32)] public EntityRef ConnectedEntity;

    [Quantum.Core.FieldOverlap(OverlapStart)]
    [FieldOffset(OverlapStart)] public SpringJoint SpringJoint;
    [Quantum.Core.FieldOverlap(OverlapStart)]
    [FieldOffset(OverlapStart)] public DistanceJoint DistanceJoint;
    [Quantum.Core.FieldOverlap(OverlapStart)]
    [FieldOffset(OverlapStart)] public HingeJoint HingeJoint;

    /// <summary>
    /// Gets the type of the joint.
    /// </summary>
    public JointType Type {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _type;
    }

    /// <summary>
    /// Gets or sets enabled state of the joint.
    /// </summary>
    public bool Enabled {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _disabled == 0;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _disabled = (ushort)(value ? 0 : 1);
    }
    /// <summary>
    /// Only the active kind is hashed, because the other overlapping views read bytes that do not
    /// belong to them.
    /// </summary>
    public override readonly int GetHashCode() {
      unchecked {
        int hash = 17;
        hash = hash * 31 + UserTag.GetHashCode();
        hash = hash * 31 + _disabled.GetHashCode();
        hash = hash * 31 + _type.GetHashCode();
        switch (_type) {
          case JointType.DistanceJoint:
            hash = hash * 31 + DistanceJoint.GetHashCode();
            break;
          case JointType.SpringJoint:
            hash = hash * 31 + SpringJoint.GetHashCode();
            break;
          case JointType.HingeJoint:
            hash = hash * 31 + HingeJoint.GetHashCode();
            break;
        }
        return hash;
      }
    }
  }

  [StructLayout(LayoutKind.Explicit)]
  public struct DistanceJoint {
    public const int SIZE = 56;

    [FieldOffset(0)] public FPVector2 Anchor;
    [FieldOffset(16)] public FPVector2 ConnectedAnchor;
    [FieldOffset(32)] public EntityRef ConnectedEntity;
    [FieldOffset(40)] internal FP _minDistance;
    [FieldOffset(48)] internal FP _maxDistance;

    /// <summary>
    /// Gets or sets the minimum distance value of the joint.
    /// </summary>
    public FP MinDistance {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _minDistance;
      // Setting a minimum above the maximum raises the maximum to match, so min <= max always
      // holds.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        // Try to avoid exceptions from inverted values.
        if (_maxDistance.RawValue < value.RawValue) {
          _maxDistance = value;
        }
        _minDistance = value;
      }
    }

    /// <summary>
    /// Gets or sets the maximum distance value of the joint.
    /// </summary>
    public FP MaxDistance {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _maxDistance;
      // Setting a maximum below the minimum lowers the minimum to match; e.g. min 3 then max 2
      // gives min 2, max 2.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        // Try to avoid exceptions from inverted values.
        if (_minDistance.RawValue > value.RawValue) {
          _minDistance = value;
        }
        _maxDistance = value;
      }
    }

    public DistanceJoint(FP minDistance, FP maxDistance, EntityRef connectedEntity, FPVector2 anchor, FPVector2 connectedAnchor) {
      Anchor = anchor;
      ConnectedAnchor = connectedAnchor;
      ConnectedEntity = connectedEntity;
      // Swapped arguments are put in order here, e.g. (5, 2) gives min 2, max 5.
      _minDistance = FPMath.Min(minDistance, maxDistance);
      _maxDistance = FPMath.Max(minDistance, maxDistance);
    }

    /// <summary>
    /// Creates a distance joint quantum object.
    /// </summary>
    /// <param name="minDistance">The joint minimum distance</param>
    /// <param name="maxDistance">The joint maximum distance</param>
    /// <param name="connectedEntity">The entity connected to this joint</param>
    /// <param name="anchor">The anchor of this entity</param>
    /// <param name="connectedAnchor">The anchor of the entity connected to this joint</param>
    /// <returns>A <see cref="Joint"/> object to be used such as attaching to an entity through component filter</returns>
    public static Joint CreateJoint(FP minDistance, FP maxDistance, EntityRef connectedEntity = default, FPVector2 anchor = default, FPVector2 connectedAnchor = default) {
      return new Joint() {
        _type = JointType.DistanceJoint,
        DistanceJoint = new DistanceJoint(minDistance, maxDistance, connectedEntity, anchor, connectedAnchor)
      };
    }

    public override readonly int GetHashCode() {
      unchecked {
        int hash = 17;
        hash = hash * 31 + Anchor.GetHashCode();
        hash = hash * 31 + ConnectedAnchor.GetHashCode();
        hash = hash * 31 + ConnectedEntity.GetHashCode();
        hash = hash * 31 + _minDistance.GetHashCode();
        hash = hash * 31 + _maxDistance.GetHashCode();
        return hash;
      }
    }
  }
}
