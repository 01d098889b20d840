/*
 * Owns the services that every frame of one simulation shares: the native allocator and heap
 * group, physics engines, navigation, task and profiler contexts, event pools, scratch allocations
 * and the prediction culling area. The constructor wires them from Args, creating the heap,
 * events, physics and navigation only when the heap config asks for at least one heap. The session
 * drives it through OnGameStart, OnSimulationBegin/End and OnFrameSimulationBegin/End. Scratch
 * memory from TempAllocate lives until the next OnFrameSimulationEnd or Dispose, and Dispose frees
 * the heap group before disposing the allocator it came from.
 */
using System;
using System.Collections.Generic;
using Photon.Deterministic;
using System.Runtime.CompilerServices;
using Quantum.Allocator;
using Quantum.Profiling;
using Quantum.Task;
using Quantum.Physics2D;
using Quantum.Physics3D;

namespace Quantum.Core {

  public class FrameContext : IDisposable {
    internal Func<PlayerRef, bool>              _isLocalPlayer;
    internal DynamicAssetDB                     _initialDynamicDB;
    internal AssetObjectCache                   _assetObjectCache;
    internal AssetObjectDisposingDelegate       _assetObjectDisposing;
    /// <summary>
    /// Raw fixed-point copy of the prediction area, filled by SetPredictionArea and read by both
    /// InPredictionArea overloads.
    /// </summary>
    private  CullingArea                        _cullingArea;
    private  unsafe Heap.Group*                 _heapGroup;
    private  DeterministicCommandSerializer     _commandSerializer;
    private  FrameBase.Culling                  _culling;
    internal PhysicsCommon.Config                        _physicsConfig;
    private  LayerInfo                          _layers;
    private  PhysicsEngine2D                    _physics2D;
    private  PhysicsEngine3D                    _physics3D;
    private  Navigation                         _navigation;
    private  TaskContext                        _taskContext;
    private  ProfilerContext                    _profilerContext;
    /// <summary>
    /// One free list per event id: each slot heads a chain of released instances linked through
    /// EventBase.Next.
    /// </summary>
    private  EventBase[]                        _eventPools;
    /// <summary>
    /// Scratch blocks handed out by TempAllocate, all freed together by FreeTempAllocations.
    /// </summary>
    private  List<TempAllocation>               _tempAllocations;
    private  EventList                          _events;
    private  DeterministicPlatformInfo          _platformInfo;
    private  Photon.Deterministic.Native.Allocator _allocator;
    private  IDeterministicPlatformTaskRunner   _taskRunner;
    private  IAssetSerializer                   _assetSerializer;
    internal IResourceManager                   _resourceManager;
    /// <summary>
    /// Built once in the constructor in serialize mode over a FrameChecksumerBitStream, whatever
    /// the UseSharedChecksumSerializer flag says.
    /// </summary>
    private FrameSerializer                     _sharedChecksumSerializer;
    
    private readonly HeapTrackingMode           _heapTrackingMode;
    private readonly IHeapAllocationTracker          _heapTracker;

    public Quantum.Physics2D.PhysicsEngine2D    Physics2D         { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _physics2D; }
    public Quantum.Physics3D.PhysicsEngine3D             Physics3D         { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _physics3D; }
    internal LayerInfo                          Layers            => _layers;
    internal Navigation                         Navigation        => _navigation;
    public Photon.Deterministic.Native.Allocator  Allocator         => _allocator;
    internal IDeterministicPlatformTaskRunner   TaskRunner        => _taskRunner;
    public TaskContext                          TaskContext       => _taskContext;
    public ProfilerContext                      ProfilerContext   => _profilerContext;
    public EventList                            Events            => _events;
    public FrameBase.Culling                    Culling           => _culling;
    public DeterministicCommandSerializer       CommandSerializer => _commandSerializer;
    public IAssetSerializer                     AssetSerializer   { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _assetSerializer; }
    public IResourceManager                     ResourceManager   { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _resourceManager; }
    [Obsolete("Use ResourceManager instead")]
    [LastSupportedVersion("3.0")]
    public AssetDB                              AssetDB           => new AssetDB(_resourceManager);
    public bool                                 UseSharedChecksumSerializer { get; }
    public FrameSerializer                      SharedChecksumSerializer { get => _sharedChecksumSerializer; }
    public HeapTrackingMode                        HeapTrackingMode { get => _heapTrackingMode; }
    public IHeapAllocationTracker                       HeapTracker { get => _heapTracker; }
    public PhysicsCommon.Config                  PhysicsConfig { get => _physicsConfig; }
    internal DeterministicPlatformInfo          PlatformInfo { get => _platformInfo; }

    public unsafe FrameContext(Args args) {
      
      // Without platform info, the allocator and task runner stay null and the profiler below is
      // sized for 32 cores.
      if (args.PlatformInfo != null) {
        _platformInfo = args.PlatformInfo;
        
        _allocator    = args.PlatformInfo.Allocator;
        _taskRunner   = args.PlatformInfo.TaskRunner;
      }

      _assetObjectCache     = new AssetObjectCache();
      // Kept in a field so Dispose can unsubscribe the same delegate instance. The subscription
      // makes assets disposed by the resource manager drop out of the local cache.
      _assetObjectDisposing = _assetObjectCache.RemoveFromCache;
      _initialDynamicDB     = args.InitialDynamicAssets;
      _assetSerializer      = args.AssetSerializer;
      _resourceManager      = args.ResourceManager;
      _commandSerializer    = args.CommandSerializer;
      _profilerContext      = new ProfilerContext(_platformInfo?.CoreCount ?? 32);

      args.ResourceManager.AssetObjectDisposing += _assetObjectDisposing;

      // With HEAP_COUNT at 0, none of the services in this block are created, so events, heap
      // group, task context, physics, culling, navigation, event pools and the temp allocation
      // list all remain null.
      if (args.HeapConfig.HEAP_COUNT > 0) {
        _events         = new EventList();
        _heapGroup      = Heap.Group.Allocate(args.HeapConfig, Allocator);
        _heapTrackingMode = args.HeapTrackingMode;
        // The tracker chosen here is handed to each frame's heap in OnGameStart.
        _heapTracker      = FrameHeap.GetAllocationTrackerForMode(_heapTrackingMode);
        _taskContext    = new TaskContext(Allocator, args.PlatformInfo, _profilerContext, this);
        _physicsConfig  = args.PhysicsConfig;
        // Built before the physics engines below, which are constructed with this context.
        _layers         = new LayerInfo(_physicsConfig.Layers, _physicsConfig.LayerMatrix);

        if (args.UsePhysics2D) {
          _physics2D = new PhysicsEngine2D(this);
        }

        if (args.UsePhysics3D) {
          _physics3D = new PhysicsEngine3D(this);
        }

        if (args.UseCullingArea) {
          _culling = new FrameBase.Culling(this);
        }

        if (args.UseNavigation) {
          _navigation = new Navigation(args.NavigationConfig, this);
        }

        // Starts with 1024 slots. AcquireEvent and ReleaseEvent grow it when an id is larger.
        _eventPools      = new EventBase[1024];
        _tempAllocations = new List<TempAllocation>();
      }

      // Default area is the origin with radius FP.UseableMax, so until a caller narrows it nearly
      // every position tests inside.
      SetPredictionArea(FPVector3.Zero, FP.UseableMax);

      _isLocalPlayer                 = args.IsLocalPlayer;
      IsServer                       = args.IsServer;
      UseSharedChecksumSerializer    = args.UseSharedChecksumSerialized;

      _sharedChecksumSerializer = new FrameSerializer(DeterministicFrameSerializeMode.Serialize, null, new FrameChecksumerBitStream());
    }

    public bool IsLocalPlayer(PlayerRef player) {
      return _isLocalPlayer(player);
    }
    
    public bool IsServer { get; }

    /// <summary>
    /// GameStart hook for quantum - called by <see cref="DeterministicSession"/> OnGameStart
    /// </summary>
    public void OnGameStart(DeterministicFrame f) {
      // Only FrameBase frames get the heap tracker; any other DeterministicFrame is left
      // untouched.
      var frame = f as FrameBase;
      if (frame != null)
        frame.Heap._tracker = _heapTracker;
    }

    /// <summary>
    /// The simulation is about the start the first tick, triggered by <see cref="DeterministicSession"/>.
    /// </summary>
    public void OnSimulationBegin() {
      _profilerContext.SimulationBegin();
      _taskContext.SimulationBegin();
    }
    
    /// <summary>
    /// The simulation has finished the first tick and all other schedulet ticks, triggered by <see cref="DeterministicSession"/>.
    /// </summary>
    public void OnSimulationEnd() {
      _taskContext.SimulationEnd();
    }
    
    /// <summary>
    /// The current frame of QuantumGame is about to simulate for the current tick. OnFrameSimulationBegin is not triggered for resimulation of older ticks.
    /// </summary>
    /// <param name="f">Frame that the simulation should now begin for</param>
    public void OnFrameSimulationBegin(FrameBase f) {
      // The null-conditional calls let a context built without a physics engine skip the hook.
      _physics2D?.OnFrameSimulationBegin(f);
      _physics3D?.OnFrameSimulationBegin(f);
    }
    
    /// <summary>
    /// The current frame (of <see cref="OnFrameSimulationBegin(FrameBase)"/>) has finished simulating and will be checksummed by <see cref="DeterministicSession"/>. 
    /// </summary>
    public void OnFrameSimulationEnd() {
      _physics2D?.OnFrameSimulationEnd();
      _physics3D?.OnFrameSimulationEnd();

      // Scratch memory from TempAllocate is released here, so pointers to it must not be kept past
      // the end of the frame's simulation.
      FreeTempAllocations();
    }

    /// <summary>
    /// Allocates from the platform allocator and records the pointer under a lock on the list, so
    /// concurrent callers can add entries. The caller does not free the memory; FreeTempAllocations
    /// does.
    /// </summary>
    public unsafe void* TempAllocate(int size, int alignment = 8) {
      var ptr = Allocator.Alloc(size, alignment);
      lock (_tempAllocations) {
        _tempAllocations.Add(new TempAllocation() {
          Ptr = ptr,
        });
      }

      return ptr;
    }

    /// <summary>
    /// Same as TempAllocate, but the memory comes back zeroed.
    /// </summary>
    public unsafe void* TempAllocateAndClear(int size, int alignment = 8) {
      var ptr = Allocator.AllocAndClear(size, alignment);
      lock (_tempAllocations) {
        _tempAllocations.Add(new TempAllocation() {
          Ptr = ptr,
        });
      }

      return ptr;
    }

    public virtual unsafe void Dispose() {
      // Scratch blocks are freed first, while the allocator they came from is still alive.
      FreeTempAllocations();
      
      _initialDynamicDB?.Dispose();
      _initialDynamicDB = null;

      _culling?.Dispose(this);
      _culling = null;

      _navigation?.Dispose();
      _navigation = null;

      _physics2D?.Dispose();
      _physics2D = null;

      _physics3D?.Dispose();
      _physics3D = null;

      // Undoes the subscription made in the constructor. Nulling the delegate afterwards keeps it
      // from being removed twice.
      if (_resourceManager != null && _assetObjectDisposing != null) {
        _resourceManager.AssetObjectDisposing -= _assetObjectDisposing;
        _assetObjectDisposing = null;
      }

      _assetObjectCache = null;
      _taskContext?.Dispose();
      _taskContext      = null;

      // The heap group is freed through Allocator before Allocator itself is disposed below.
      // Reversing these would free into a disposed allocator.
      Heap.Group.Free(_heapGroup, Allocator);
      _heapGroup = null;

      Allocator?.Dispose();

      _taskRunner?.Dispose();
    }

    /// <summary>
    /// Hands a heap back to the shared group and is paired with ReserveHeap. Both need the heap
    /// group, which exists only when HEAP_COUNT was above 0.
    /// </summary>
    internal unsafe void ReleaseHeap(Heap* heap) {
      (*_heapGroup).Release(heap);
    }

    internal unsafe Heap* ReserveHeap() {
      return (*_heapGroup).Reserve();
    }

    /// <summary>
    /// Internal method that creates new event instances if none already exist.
    /// </summary>
    /// <typeparam name="T"> Event type must be derived from EventBase</typeparam>
    /// <param name="id"> Unique id that is allocated to the concrete event derived from EventBase. Registered and generated by <see cref="QuantumCodeGenerator"/>.</param>
    public T AcquireEvent<T>(int id) where T : EventBase, new() {
      // An id past the end doubles it: id 1500 with 1024 slots resizes to 3000, leaving room for
      // later ids.
      if (id >= _eventPools.Length) {
        Array.Resize(ref _eventPools, id * 2);
      }
      
      // Pops the head of this id's free list and clears its Next, so the returned event carries no
      // link into the pool. An empty list falls through to a new instance.
      if (_eventPools[id] != null) {
        var top = _eventPools[id];
        _eventPools[id] = top.Next;
        top.Next        = null;
        return (T)top;
      }

      return new T();
    }

    /// <summary>
    /// Internal api. Only used in conjunction with <see cref="EventList"/>.
    /// </summary>
    public void ReleaseEvent(EventBase evnt) {
      // OnReleased runs before the event goes back into the pool. The event is then pushed as the
      // new head for its Id, so the next AcquireEvent for that id returns it first.
      evnt.OnReleased();
      
      int id = evnt.Id;
      
      if (id >= _eventPools.Length) {
        Array.Resize(ref _eventPools, id * 2);
      }

      evnt.Next = _eventPools[id];
      _eventPools[id] = evnt;
    }
    
    /// <summary>
    /// Caches raw fixed-point values so the InPredictionArea checks work on longs. The squared
    /// radius is computed once here with a fixed-point multiply.
    /// </summary>
    public void SetPredictionArea(FPVector3 center, FP radius) {
      _cullingArea.Center         = center;
      _cullingArea.Radius         = radius;
      _cullingArea.RawRadius      = radius.RawValue;
      _cullingArea.RawRadiusSqr   = (radius * radius).RawValue;
      _cullingArea.RawCenterX     = center.X.RawValue;
      _cullingArea.RawCenterY     = center.Y.RawValue;
      _cullingArea.RawCenterZ     = center.Z.RawValue;
    }
    
    public FPVector3 PredictionAreaCenter => _cullingArea.Center;
    
    public FP        PredictionAreaRadius => _cullingArea.Radius;
    
    public virtual bool InPredictionArea(DeterministicFrame frame, FPVector3 position) {
      // Everything counts as inside when no culling object exists or the frame is verified, so
      // culling only affects predicted frames.
      if (_culling == null || frame.IsVerified) {
        return true;
      }

      long v1dx = position.X.RawValue - _cullingArea.RawCenterX;
      long v1dy = position.Y.RawValue - _cullingArea.RawCenterY;
      long v1dz = position.Z.RawValue - _cullingArea.RawCenterZ;
      
      // Each squared raw difference carries twice the fraction bits, so adding the raw half and
      // shifting right by 16 rounds it back to FP scale. For example, a 2.0 offset is raw 131072,
      // squared 17179869184, shifted 262144, which is raw 4.0.
      long v1m = ((v1dx * v1dx + FP._0_50.RawValue) >> 16) + ((v1dy * v1dy + FP._0_50.RawValue) >> 16) + ((v1dz * v1dz + FP._0_50.RawValue) >> 16);

      // The comparison is strict, so a point exactly on the radius counts as outside.
      return _cullingArea.RawRadiusSqr > v1m;
    }
    
    public bool InPredictionArea(DeterministicFrame frame, FPVector2 position) {
      if (_culling == null || frame.IsVerified) {
        return true;
      }
      
      long v1dx = position.X.RawValue - _cullingArea.RawCenterX;
      // The 2D Y coordinate is measured against the center's Z, which treats the 2D plane as the
      // 3D XZ plane.
      long v1dy = position.Y.RawValue - _cullingArea.RawCenterZ;
      
      long v1m = ((v1dx * v1dx + FP._0_50.RawValue) >> 16) + ((v1dy * v1dy + FP._0_50.RawValue) >> 16);

      return _cullingArea.RawRadiusSqr > v1m;
    }

    /// <summary>
    /// Each free is wrapped on its own, so a failure is logged and the remaining blocks are still
    /// freed. The finally empties the list even if something escapes, so no recorded pointer is
    /// freed a second time later.
    /// </summary>
    private unsafe void FreeTempAllocations() {
      try {
        lock (_tempAllocations) {
          for (int i = 0; i < _tempAllocations.Count; ++i) {
            try {
              Allocator.Free(_tempAllocations[i].Ptr);
            } catch (Exception ex) {
              InternalLogStreams.LogException?.Log(ex);
            }
          }
        }
      } finally {
        lock (_tempAllocations) {
          _tempAllocations.Clear();
        }
      }
    }
    
    /// <summary>
    /// Construction options. The Use flags decide which optional services the constructor creates,
    /// and they only take effect when HeapConfig.HEAP_COUNT is above 0.
    /// </summary>
    public struct Args {
      public DeterministicPlatformInfo PlatformInfo;
      public Func<PlayerRef, bool> IsLocalPlayer;
      public bool IsServer;
      public Navigation.Config NavigationConfig;
      public PhysicsCommon.Config PhysicsConfig;
      public DeterministicCommandSerializer CommandSerializer;
      public IAssetSerializer AssetSerializer;
      public IResourceManager ResourceManager;
      public DynamicAssetDB InitialDynamicAssets;
      public Heap.Config HeapConfig;
      public HeapTrackingMode HeapTrackingMode;
      public Boolean UseCullingArea;
      public Boolean UsePhysics2D;
      public Boolean UsePhysics3D;
      public Boolean UseNavigation;
      public Boolean UseSharedChecksumSerialized;
    }
    
    /// <summary>
    /// Center and Radius keep the FP values for the getters; the raw longs feed the distance
    /// checks.
    /// </summary>
    struct CullingArea {
      public long RawRadius;
      public long RawRadiusSqr;
      public long RawCenterX;
      public long RawCenterY;
      public long RawCenterZ;
      public FPVector3 Center;
      public FP Radius;
    }
    
    private struct TempAllocation {
      public unsafe void* Ptr;
    }
  }
}
