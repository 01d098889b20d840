/*
 * Component holding an Input struct at offset 0, filling all 72 bytes, with a hash built only from
 * that Input's own hash.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Collections;
  
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct TutorComponent : Quantum.IComponent {
    public const Int32 SIZE      = 72;
    public const Int32 ALIGNMENT = 4;
    [FieldOffset(0)]
    public Input Input;
    
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 14939;
        hashCode = hashCode * 31 + Input.GetHashCode();
        return hashCode;
      }
    }

  }

}
