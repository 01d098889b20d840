namespace Quantum {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Added to each entity created from a map's entity prototypes: the index of its prototype in the
  /// map's entity list (-1 for entities of a dynamic map).
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct MapEntityLink : IComponent {
    public const Int32 SIZE      = 4;
    public const Int32 ALIGNMENT = 4;
    [FieldOffset(0)]
    public Int32 Index;

    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 2143;
        hashCode = hashCode * 31 + Index.GetHashCode();
        return hashCode;
      }
    }

    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (MapEntityLink*)ptr;
      serializer.Stream.Serialize(ref p->Index);
    }
  }
}
