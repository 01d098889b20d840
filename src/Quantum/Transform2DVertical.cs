namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// Gives a 2D entity an extent on the vertical axis: the height of its volume and the position
  /// of its center on that axis.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct Transform2DVertical : IComponent {
    public const Int32 SIZE      = 16;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public FP Height;
    [FieldOffset(8)]
    public FP Position;

    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 8389;
        hashCode = hashCode * 31 + Height.GetHashCode();
        hashCode = hashCode * 31 + Position.GetHashCode();
        return hashCode;
      }
    }

    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (Transform2DVertical*)ptr;
      serializer.Stream.Serialize(ref p->Height);
      serializer.Stream.Serialize(ref p->Position);
    }
  }
}
