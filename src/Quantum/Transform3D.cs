namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// Position and rotation of an entity in 3D.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct Transform3D : IComponent {
    public const Int32 SIZE      = 56;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public FPVector3 Position;
    [FieldOffset(24)]
    public FPQuaternion Rotation;

    public static Transform3D Create(FPVector3 position, FPQuaternion rotation) {
      return new Transform3D { Position = position, Rotation = rotation };
    }

    /// <summary>
    /// A point given in the transform's local space, in world space.
    /// </summary>
    public readonly FPVector3 TransformPoint(FPVector3 point) => Position + Rotation * point;

    /// <summary>
    /// A direction given in the transform's local space, in world space (the position does not
    /// apply).
    /// </summary>
    public readonly FPVector3 TransformDirection(FPVector3 direction) => Rotation * direction;

    /// <summary>
    /// A world space direction in the transform's local space.
    /// </summary>
    public readonly FPVector3 InverseTransformDirection(FPVector3 direction) => FPQuaternion.Inverse(Rotation) * direction;

    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 9341;
        hashCode = hashCode * 31 + Position.GetHashCode();
        hashCode = hashCode * 31 + Rotation.GetHashCode();
        return hashCode;
      }
    }

    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (Transform3D*)ptr;
      serializer.Stream.Serialize(ref p->Position.X);
      serializer.Stream.Serialize(ref p->Position.Y);
      serializer.Stream.Serialize(ref p->Position.Z);
      serializer.Stream.Serialize(ref p->Rotation.X);
      serializer.Stream.Serialize(ref p->Rotation.Y);
      serializer.Stream.Serialize(ref p->Rotation.Z);
      serializer.Stream.Serialize(ref p->Rotation.W);
    }
  }
}
