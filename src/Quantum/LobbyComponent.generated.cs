/*
 * Lobby singleton of 16 bytes, pairing a player reference at offset 0 with an interactable entity
 * reference at offset 8.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Collections;
  
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct LobbyComponent : Quantum.IComponentSingleton {
    public const Int32 SIZE      = 16;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public PlayerRef playerRef;
    /// <summary>
    /// Offset 8 keeps this reference on the struct's 8-byte alignment.
    /// </summary>
    [FieldOffset(8)]
    public EntityRef interactableEntity;
    
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 1601;
        hashCode = hashCode * 31 + playerRef.GetHashCode();
        hashCode = hashCode * 31 + interactableEntity.GetHashCode();
        return hashCode;
      }
    }

  }

}
