namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// Position and rotation (radians, counter-clockwise) of an entity in 2D.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct Transform2D : IComponent {
    public const Int32 SIZE      = 24;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public FPVector2 Position;
    [FieldOffset(16)]
    public FP Rotation;

    /// <summary>
    /// The local up axis (0, 1) turned by the rotation.
    /// </summary>
    public readonly FPVector2 Up => FPVector2.Rotate(FPVector2.Up, Rotation);

    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 7687;
        hashCode = hashCode * 31 + Position.GetHashCode();
        hashCode = hashCode * 31 + Rotation.GetHashCode();
        return hashCode;
      }
    }

    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (Transform2D*)ptr;
      serializer.Stream.Serialize(ref p->Position.X);
      serializer.Stream.Serialize(ref p->Position.Y);
      serializer.Stream.Serialize(ref p->Rotation);
    }
  }
}
