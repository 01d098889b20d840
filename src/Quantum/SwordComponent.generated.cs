/*
 * Per-sword state: an isInit flag at offset 0 and two fixed-point values, idleTime and power, at 8
 * and 16, for 24 bytes in total.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Collections;
  
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct SwordComponent : Quantum.IComponent {
    public const Int32 SIZE      = 24;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public QBoolean isInit;
    /// <summary>
    /// idleTime starts at 8 rather than 4, so the FP value sits on the struct's 8-byte alignment.
    /// </summary>
    [FieldOffset(8)]
    public FP idleTime;
    [FieldOffset(16)]
    public FP power;
    
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 18859;
        hashCode = hashCode * 31 + isInit.GetHashCode();
        hashCode = hashCode * 31 + idleTime.GetHashCode();
        hashCode = hashCode * 31 + power.GetHashCode();
        return hashCode;
      }
    }

  }

}
