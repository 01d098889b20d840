/*
 * Holds an obstacle's active state, avoidance layer, radius and velocity in a fixed 32-byte layout
 * behind plain accessors. OnAdded in the partial struct asserts that the entity has no
 * NavMeshAvoidanceAgent, so an entity carries an obstacle or an agent but not both.
 */
namespace Quantum {
  using Photon.Deterministic;
  using Byte = System.Byte;
  using Int32 = System.Int32;
  using Boolean = System.Boolean;
  
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe partial struct NavMeshAvoidanceObstacle : Quantum.IComponent {
    public const Int32 SIZE = 32;
    [System.Runtime.InteropServices.FieldOffset(0)]
    internal Byte _disabled;
    [System.Runtime.InteropServices.FieldOffset(1)]
    internal Byte _avoidanceLayer;
    [System.Runtime.InteropServices.FieldOffset(8)]
    internal FP _radius;
    [System.Runtime.InteropServices.FieldOffset(16)]
    internal FPVector2 _velocity;
    public Boolean IsActive {
      readonly get {
        fixed (NavMeshAvoidanceObstacle* p = &this) {
          return p->_disabled == 0;
        }
      }
      // Writes 0 for true and 1 for false. The getter treats any nonzero byte as inactive.
      set {
        fixed (NavMeshAvoidanceObstacle* p = &this) {
          p->_disabled = (Byte)(value ? 0 : 1);
        }
      }
    }
    public Byte AvoidanceLayer {
      readonly get {
        fixed (NavMeshAvoidanceObstacle* p = &this) {
          return p->_avoidanceLayer;
        }
      }
      set {
        fixed (NavMeshAvoidanceObstacle* p = &this) {
          p->_avoidanceLayer = value;
        }
      }
    }
    public FP Radius {
      readonly get {
        fixed (NavMeshAvoidanceObstacle* p = &this) {
          return p->_radius;
        }
      }
      set {
        fixed (NavMeshAvoidanceObstacle* p = &this) {
          p->_radius = value;
        }
      }
    }
    /// <summary>
    /// Stored as given; unlike the agent, nothing here marks it as set.
    /// </summary>
    public FPVector2 Velocity {
      readonly get {
        fixed (NavMeshAvoidanceObstacle* p = &this) {
          return p->_velocity;
        }
      }
      set {
        fixed (NavMeshAvoidanceObstacle* p = &this) {
          p->_velocity = value;
        }
      }
    }
  }
}
