/*
 * Per-player state block of 104 bytes covering control, movement, sword, attack, block, parry and
 * death status. Fields are placed by size rather than declaration order: byte-sized enums come
 * first, then 4-byte operation values, frame counters and booleans, and last the 8-byte entity
 * reference and the 16-byte velocity.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Collections;
  
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct PlayerComponent : Quantum.IComponent {
    public const Int32 SIZE      = 104;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(52)]
    public PlayerRef playerRef;
    [FieldOffset(80)]
    public EntityRef entityRef;
    [FieldOffset(1)]
    public Quantum.PlayerIndex index;
    /// <summary>
    /// controlMode, index, status and visiableMode share bytes 0 to 3, one byte each; their
    /// prototypes hold them as 8-bit enums.
    /// </summary>
    [FieldOffset(0)]
    public Quantum.ControlMode controlMode;
    [FieldOffset(3)]
    public Quantum.VisiableMode visiableMode;
    [FieldOffset(2)]
    public Quantum.Status status;
    /// <summary>
    /// The five Int32 frame fields fill bytes 12 to 31 in this order: attackEndFrame, attackFrame,
    /// blockBeginFrame, parryingFrame, recoveryFrame.
    /// </summary>
    [FieldOffset(28)]
    public Int32 recoveryFrame;
    [FieldOffset(44)]
    public Quantum.OperationType moveOperation;
    [FieldOffset(40)]
    public Quantum.OperationType jumpOperation;
    [FieldOffset(72)]
    public QBoolean isGrounded;
    [FieldOffset(68)]
    public QBoolean isFlip;
    /// <summary>
    /// velocity is a 16-byte FPVector2 at 88, which fills the block exactly to SIZE 104.
    /// </summary>
    [FieldOffset(88)]
    public FPVector2 velocity;
    [FieldOffset(48)]
    public Quantum.OperationType pickupOperation;
    /// <summary>
    /// Each QBoolean takes 4 bytes; the six flags run from 56 to 79 in alphabetical order.
    /// </summary>
    [FieldOffset(56)]
    public QBoolean hasSword;
    /// <summary>
    /// The five OperationType fields fill 32 to 51 in alphabetical order: attack, dead, jump, move,
    /// pickup.
    /// </summary>
    [FieldOffset(32)]
    public Quantum.OperationType attackOperation;
    [FieldOffset(60)]
    public QBoolean isAttack;
    [FieldOffset(16)]
    public Int32 attackFrame;
    [FieldOffset(12)]
    public Int32 attackEndFrame;
    /// <summary>
    /// blockOperation and parryOperation take 4 bytes each, at 4 and 8, between the byte enums and
    /// the counters.
    /// </summary>
    [FieldOffset(4)]
    public Quantum.AutoOperationType blockOperation;
    [FieldOffset(64)]
    public QBoolean isBlock;
    [FieldOffset(8)]
    public Quantum.AutoOperationType parryOperation;
    [FieldOffset(76)]
    public QBoolean isParrying;
    [FieldOffset(24)]
    public Int32 parryingFrame;
    [FieldOffset(20)]
    public Int32 blockBeginFrame;
    [FieldOffset(36)]
    public Quantum.OperationType deadOperation;
    
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 3631;
        // Hashing follows declaration order, not memory order; enum fields enter as their Int32
        // value.
        hashCode = hashCode * 31 + playerRef.GetHashCode();
        hashCode = hashCode * 31 + entityRef.GetHashCode();
        hashCode = hashCode * 31 + (Int32) index;
        hashCode = hashCode * 31 + (Int32) controlMode;
        hashCode = hashCode * 31 + (Int32) visiableMode;
        hashCode = hashCode * 31 + (Int32) status;
        hashCode = hashCode * 31 + recoveryFrame.GetHashCode();
        hashCode = hashCode * 31 + (Int32) moveOperation;
        hashCode = hashCode * 31 + (Int32) jumpOperation;
        hashCode = hashCode * 31 + isGrounded.GetHashCode();
        hashCode = hashCode * 31 + isFlip.GetHashCode();
        hashCode = hashCode * 31 + velocity.GetHashCode();
        hashCode = hashCode * 31 + (Int32) pickupOperation;
        hashCode = hashCode * 31 + hasSword.GetHashCode();
        hashCode = hashCode * 31 + (Int32) attackOperation;
        hashCode = hashCode * 31 + isAttack.GetHashCode();
        hashCode = hashCode * 31 + attackFrame.GetHashCode();
        hashCode = hashCode * 31 + attackEndFrame.GetHashCode();
        hashCode = hashCode * 31 + (Int32) blockOperation;
        hashCode = hashCode * 31 + isBlock.GetHashCode();
        hashCode = hashCode * 31 + (Int32) parryOperation;
        hashCode = hashCode * 31 + isParrying.GetHashCode();
        hashCode = hashCode * 31 + parryingFrame.GetHashCode();
        hashCode = hashCode * 31 + blockBeginFrame.GetHashCode();
        hashCode = hashCode * 31 + (Int32) deadOperation;
        return hashCode;
      }
    }

  }

}
