/*
 * Per-entity ground data in an explicit 8-byte layout: an integer sortingOrder at offset 0,
 * followed by the isPlatform flag at offset 4.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Collections;
  
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct GroundComponent : Quantum.IComponent {
    public const Int32 SIZE      = 8;
    public const Int32 ALIGNMENT = 4;
    [FieldOffset(4)]
    public QBoolean isPlatform;
    [FieldOffset(0)]
    public Int32 sortingOrder;
    
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 12713;
        // The flag is hashed first, even though it sits after sortingOrder in memory.
        hashCode = hashCode * 31 + isPlatform.GetHashCode();
        hashCode = hashCode * 31 + sortingOrder.GetHashCode();
        return hashCode;
      }
    }

  }

}
