/*
 * Room singleton of three Int32 values in 12 bytes: attackFrame at offset 0, then gameStartTick at
 * 4 and level at 8.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Collections;
  
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct RoomComponent : Quantum.IComponentSingleton {
    public const Int32 SIZE      = 12;
    public const Int32 ALIGNMENT = 4;
    [FieldOffset(4)]
    public Int32 gameStartTick;
    [FieldOffset(8)]
    public Int32 level;
    [FieldOffset(0)]
    public Int32 attackFrame;
    
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 5851;
        // Hash order is gameStartTick, level, attackFrame, which differs from memory order, where
        // attackFrame comes first.
        hashCode = hashCode * 31 + gameStartTick.GetHashCode();
        hashCode = hashCode * 31 + level.GetHashCode();
        hashCode = hashCode * 31 + attackFrame.GetHashCode();
        return hashCode;
      }
    }

  }

}
