namespace Quantum {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// The entity view asset that shows the entity; the host creates a view for each entity that has
  /// one.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct View : IComponent {
    public const Int32 SIZE      = 8;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public AssetRef<EntityView> Current;

    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 4721;
        hashCode = hashCode * 31 + Current.GetHashCode();
        return hashCode;
      }
    }

    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (View*)ptr;
      serializer.Stream.Serialize(ref p->Current.Id.Value);
    }
  }
}
