/*
 * Holds an agent's avoidance priority, layer and mask, plus a desired direction and speed, in a
 * fixed 40-byte layout. It also records in a bitmask which of the first three values have been
 * assigned. Each public setter writes its field and sets the matching bit. SetConfig in the
 * partial struct reads those bits, so a call without overwrite fills only the members not set yet.
 */
namespace Quantum {
  using Photon.Deterministic;
  using Byte = System.Byte;
  using Int32 = System.Int32;
  
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe partial struct NavMeshAvoidanceAgent : Quantum.IComponent {
    public const Int32 SIZE = 40;
    [System.Runtime.InteropServices.FieldOffset(0)]
    internal Byte _priority;
    [System.Runtime.InteropServices.FieldOffset(1)]
    internal Byte _avoidanceLayer;
    /// <summary>
    /// Holds Members flags as one byte. Bits 1, 2 and 4 mark Priority, AvoidanceLayer and
    /// AvoidanceMask as set, so setting Priority and then AvoidanceMask leaves 5.
    /// </summary>
    [System.Runtime.InteropServices.FieldOffset(2)]
    internal Byte _membersInitialized;
    [System.Runtime.InteropServices.FieldOffset(4)]
    internal Int32 _avoidanceMask;
    [System.Runtime.InteropServices.FieldOffset(16)]
    internal FPVector2 _desiredDirection;
    [System.Runtime.InteropServices.FieldOffset(32)]
    internal FP _desiredSpeed;
    public Int32 AvoidanceMask {
      readonly get {
        fixed (NavMeshAvoidanceAgent* p = &this) {
          return p->_avoidanceMask;
        }
      }
      // The bit is set even when the value written equals the config's, so later non-overwriting
      // SetConfig calls skip it.
      set {
        fixed (NavMeshAvoidanceAgent* p = &this) {
          p->_avoidanceMask = value;
          p->_membersInitialized |= (Byte)(NavMeshAvoidanceAgent.Members.AvoidanceMask);
        }
      }
    }
    public Byte AvoidanceLayer {
      readonly get {
        fixed (NavMeshAvoidanceAgent* p = &this) {
          return p->_avoidanceLayer;
        }
      }
      set {
        fixed (NavMeshAvoidanceAgent* p = &this) {
          p->_avoidanceLayer = value;
          p->_membersInitialized |= (Byte)(NavMeshAvoidanceAgent.Members.AvoidanceLayer);
        }
      }
    }
    public Byte Priority {
      readonly get {
        fixed (NavMeshAvoidanceAgent* p = &this) {
          return p->_priority;
        }
      }
      set {
        fixed (NavMeshAvoidanceAgent* p = &this) {
          p->_priority = value;
          p->_membersInitialized |= (Byte)(NavMeshAvoidanceAgent.Members.Priority);
        }
      }
    }
    /// <summary>
    /// Each value is a distinct power of two, so all three fit together in _membersInitialized.
    /// </summary>
    private enum Members : Int32 {
      Priority = 1, 
      AvoidanceLayer = 2, 
      AvoidanceMask = 4, 
    }
  }
}
