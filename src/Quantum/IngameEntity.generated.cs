/*
 * Plain struct, not a component, used as the element type of GameComponent's ingameEntityList. It
 * packs three 8-byte entity references into 24 bytes.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Collections;
  
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct IngameEntity {
    public const Int32 SIZE      = 24;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public EntityRef playerEntity;
    [FieldOffset(8)]
    public EntityRef readyOtherEntity;
    [FieldOffset(16)]
    public EntityRef readySelfEntity;
    
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 13873;
        hashCode = hashCode * 31 + playerEntity.GetHashCode();
        // readySelfEntity is mixed before readyOtherEntity, the reverse of their offsets 16 and 8.
        hashCode = hashCode * 31 + readySelfEntity.GetHashCode();
        hashCode = hashCode * 31 + readyOtherEntity.GetHashCode();
        return hashCode;
      }
    }

  }

}
