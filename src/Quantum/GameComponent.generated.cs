/*
 * Lays out the game singleton in a 24-byte block at fixed offsets, holding a list handle at 0 and
 * two entity references at 8 and 16.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Collections;
  
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct GameComponent : Quantum.IComponentSingleton {
    public const Int32 SIZE      = 24;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public QListPtr<Quantum.IngameEntity> ingameEntityList;
    [FieldOffset(16)]
    public EntityRef winnerEntity;
    [FieldOffset(8)]
    public EntityRef loserEntity;
    
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 5743;
        hashCode = hashCode * 31 + ingameEntityList.GetHashCode();
        // Fields are mixed in declaration order, not memory order, so winnerEntity enters before
        // loserEntity even though it sits later, at offset 16.
        hashCode = hashCode * 31 + winnerEntity.GetHashCode();
        hashCode = hashCode * 31 + loserEntity.GetHashCode();
        return hashCode;
      }
    }

  }

}
