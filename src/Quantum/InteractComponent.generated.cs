/*
 * Empty marker component with no data, only four padding bytes that give it a 4-byte size; its
 * hash is a fixed constant.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Collections;
  
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct InteractComponent : Quantum.IComponent {
    public const Int32 SIZE      = 4;
    public const Int32 ALIGNMENT = 4;
    [FieldOffset(0)]
    private fixed Byte _alignment_padding_[4];
    
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 16187;
        return hashCode;
      }
    }

    /// <summary>
    /// Serialization does nothing because there is no state.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (InteractComponent*)ptr;
    }

  }

}
