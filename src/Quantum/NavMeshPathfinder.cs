/*
 * Defines the pathfinder component's 152-byte layout and its read views. Waypoint index, count and
 * capacity are single bytes, so each ranges from 0 to 255. _waypoints refers to the shared heap
 * block that GetWaypoints splits into points, flags and links, and the frame-printer attributes
 * describe those three sub-buffers in the same order. Create builds a component with placeholder
 * targets, applies a config and sets the default region mask.
 */
namespace Quantum {
  using Photon.Deterministic;
  using Quantum.Core;
  using Byte = System.Byte;
  using Int32 = System.Int32;
  using Boolean = System.Boolean;
  
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe partial struct NavMeshPathfinder : Quantum.IComponent {
    public const Int32 SIZE = 152;
    [System.Runtime.InteropServices.FieldOffset(0)]
    internal Byte _active;
    [System.Runtime.InteropServices.FieldOffset(1)]
    internal Byte _waypointIndex;
    [System.Runtime.InteropServices.FieldOffset(2)]
    internal Byte _waypointCount;
    [System.Runtime.InteropServices.FieldOffset(3)]
    internal Byte _waypointCapacity;
    /// <summary>
    /// Printer order 0, 1 and 2 matches the points, flags and links order inside the heap block.
    /// </summary>
    [System.Runtime.InteropServices.FieldOffset(4)]
    [FramePrinter.PtrBufferAttribute(typeof(FPVector3), "_waypointCount", CapacityFieldName = "_waypointCapacity")]
    [FramePrinter.PtrBufferAttribute(typeof(byte), "_waypointCount", CapacityFieldName = "_waypointCapacity", Label = "_waypointFlags", Order = 1)]
    [FramePrinter.PtrBufferAttribute(typeof(short), "_waypointCount", Label = "_waypointLinks", Order = 2)]
    private Ptr _waypoints;
    [System.Runtime.InteropServices.FieldOffset(8)]
    internal FP _waypointDetectionDistanceSqr;
    [System.Runtime.InteropServices.FieldOffset(16)]
    internal FP _ttl;
    [System.Runtime.InteropServices.FieldOffset(24)]
    internal AssetGuid _configId;
    [System.Runtime.InteropServices.FieldOffset(32)]
    internal AssetGuid _navMeshID;
    [System.Runtime.InteropServices.FieldOffset(40)]
    public NavMeshRegionMask RegionMask;
    [System.Runtime.InteropServices.FieldOffset(104)]
    internal FPVector3 _inputTarget;
    [System.Runtime.InteropServices.FieldOffset(128)]
    internal FPVector3 _internalTarget;
    public AssetGuid ConfigId {
      get {
        fixed (NavMeshPathfinder* p = &this) {
          return p->_configId;
        }
      }
    }
    public FPVector3 InternalTarget {
      get {
        fixed (NavMeshPathfinder* p = &this) {
          return p->_internalTarget;
        }
      }
    }
    /// <summary>
    /// Reads true only when _active is exactly 1.
    /// </summary>
    public Boolean IsActive {
      readonly get {
        fixed (NavMeshPathfinder* p = &this) {
          return p->_active == 1;
        }
      }
      set {
        fixed (NavMeshPathfinder* p = &this) {
          // Normalizes any bool to 0 or 1, keeping the `_active == 1` tests elsewhere consistent.
          p->_active = (Byte)(value != false ? 1 : 0);
        }
      }
    }
    public AssetGuid NavMeshGuid {
      get {
        fixed (NavMeshPathfinder* p = &this) {
          return p->_navMeshID;
        }
      }
    }
    /// <summary>
    /// Returns the requested point; InternalTarget returns the grid-clamped copy.
    /// </summary>
    public FPVector3 Target {
      get {
        fixed (NavMeshPathfinder* p = &this) {
          return p->_inputTarget;
        }
      }
    }
    /// <summary>
    /// Widened from the stored byte, so it never exceeds 255.
    /// </summary>
    public Int32 WaypointIndex {
      get {
        fixed (NavMeshPathfinder* p = &this) {
          return p->_waypointIndex;
        }
      }
    }
    public Int32 WaypointCount {
      get {
        fixed (NavMeshPathfinder* p = &this) {
          return p->_waypointCount;
        }
      }
    }
    public Int32 WaypointMaxCount {
      get {
        fixed (NavMeshPathfinder* p = &this) {
          return p->_waypointCapacity;
        }
      }
    }
    public FP WaypointDetectionDistanceSqr {
      readonly get {
        fixed (NavMeshPathfinder* p = &this) {
          return p->_waypointDetectionDistanceSqr;
        }
      }
      set {
        fixed (NavMeshPathfinder* p = &this) {
          p->_waypointDetectionDistanceSqr = value;
        }
      }
    }
    /// <summary>
    /// The returned copy carries the heap pointer allocated by SetConfig, which OnRemoved frees
    /// once the component is removed.
    /// </summary>
    public static NavMeshPathfinder Create(FrameBase f, EntityRef entity, NavMeshAgentConfig config) {
      var result = new NavMeshPathfinder();
      // Both targets start at FP.UseableMin on every axis until SetTarget or Clear assigns them.
      result._inputTarget = new FPVector3(FP.UseableMin, FP.UseableMin, FP.UseableMin);
      result._internalTarget = result._inputTarget;
      // Runs on the local copy. It allocates the waypoint buffer on the frame heap and configures
      // the entity's steering and avoidance components if they already exist.
      result.SetConfig(f, entity, config);
      result.RegionMask = NavMeshRegionMask.Default;
      return result;
    }
  }
}
