/*
 * Component carrying a target position and a viewCenter flag. The flag sits at offset 0 and the
 * 16-byte vector at 8, giving 24 bytes.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Collections;
  
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct PlayerForceMove : Quantum.IComponent {
    public const Int32 SIZE      = 24;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(8)]
    public FPVector2 position;
    [FieldOffset(0)]
    public QBoolean viewCenter;
    
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 4261;
        // position is hashed before viewCenter, the opposite of their memory order.
        hashCode = hashCode * 31 + position.GetHashCode();
        hashCode = hashCode * 31 + viewCenter.GetHashCode();
        return hashCode;
      }
    }

  }

}
