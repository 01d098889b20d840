using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Photon.Deterministic;
using Quantum.Allocator;
using Quantum.Collections;
using Quantum.Physics2D;
using Quantum.Physics3D;
using Quantum.Profiling;
using Quantum.Task;

namespace Quantum.Core {

  /// <summary>
  /// Base class for the ECS Frame. 
  /// </summary>
  public unsafe abstract partial class FrameBase : DeterministicFrame {

    [Serializable]
    public class EntitiesConfig {
      [InlineHelp]
      public CommitCommandsModes CommitCommandsMode;
      [InlineHelp]
      public int DefaultEntityCapacity = 1024;
      [InlineHelp]
      public int DefaultComponentBlockCapacity = 128;
      [InlineHelp]
      public ComponentBufferConfig[] ComponentTypeConfiguration;


      public int GetComponentBlockCapacity(Type type)
      {
        if (ComponentTypeConfiguration == null) {
          // The capacity is at least 1, even when it is configured as zero or negative.
          return Math.Max(1, DefaultComponentBlockCapacity);
        }

        // Entries are matched by the type's short name. When there is no match, FirstOrDefault
        // returns a default struct whose Name is null, which falls back to the default capacity.
        var configuration = ComponentTypeConfiguration.FirstOrDefault(x => x.Name == type.Name);

        if (configuration.Name == null) {
          return Math.Max(1, DefaultComponentBlockCapacity);
        }

        return Math.Max(1, configuration.ComponentBlockCapacity);
      }

      [Serializable]
      public struct ComponentBufferConfig {
        public string       Name;
        public int          ComponentBlockCapacity;
      }
    }

    public delegate void ComponentReactiveCallbackInvoker(EntityRef entity, void* componentData);
    protected internal ComponentReactiveCallbackInvoker[] _ComponentSignalsOnAdded;
    protected internal ComponentReactiveCallbackInvoker[] _ComponentSignalsOnRemoved;
    public delegate void EntityPrototypeMaterializedCallbackInvoker(EntityRef entity, EntityPrototypeRef entityPrototype);
    protected internal EntityPrototypeMaterializedCallbackInvoker _SignalOnEntityPrototypeMaterialized;

    private                        FrameContext _context;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected                      FrameHeap    _frameHeap;
    private readonly               DynamicAssetDB            _dynamicAssetDB;
    /// <summary>
    /// Frame specific implementation of IResourceManagerDynamic.
    /// </summary>
    public DynamicAssetDB DynamicAssetDB => _dynamicAssetDB;
    public                         FrameBaseUnsafe              Unsafe;
    /// <summary>
    /// General context for accessing navigation systems.
    /// </summary>
    public Navigation                          Navigation => _context.Navigation;
    /// <summary>
    /// General context for accessing the layer system.
    /// </summary>
    public LayerInfo                           Layers => _context.Layers;
    /// <summary>
    /// Context of the Frame.
    /// </summary>
    public                         FrameContext Context => _context;
    /// <summary>
    /// Deterministic heap with ability to track which prototype tracked data.
    /// </summary>
    public                                 FrameHeap Heap => _frameHeap;
    public Physics2D.PhysicsEngine2D.Api Physics2D;
    public Physics3D.PhysicsEngine3D.Api Physics3D;

    public bool IsPlayerVerifiedOrLocal(PlayerRef player)
    {
      // Verified frames accept any player, while predicted frames accept only local players.
      return IsVerified || _context.IsLocalPlayer(player);
    }

    /// <summary>
    /// Used for entity capacity default and internal collections.
    /// </summary>
    public const int                     DefaultInitialCollectionCapacity = 8;

    internal const int                COMPONENT_START_INDEX            =  1;
    internal const int                CULLED_WORD_BYTE_SIZE            =  sizeof(long)                 * 1;
    internal const int                CULLED_WORD_BIT_SIZE             =  (CULLED_WORD_BYTE_SIZE * 8);
    /// <summary>
    /// Entity Info Internals.
    /// </summary>
    internal const int                COMPONENT_MASK_WORD_BYTESIZE     =  sizeof(int);                
    internal const int                COMPONENT_MASK_WORD_BITSIZE      =  (COMPONENT_MASK_WORD_BYTESIZE * 8);
    
    private  int                      _usedCount;
    private  int                      _freeCount;
    private  int                      _freeHead;
    internal int                      _capacity;
    private  int                      _capacityActual;
    internal EntityInfo*                _info;
    internal long*                      _culled;
    private ushort*                     _sparse;
    internal ulong* _componentMasks;
    internal int      _componentMaskSize;
    internal int      _componentMaskIndexShift;
    internal int      _componentMaskBlockCount;
    internal const int ComponentMaskBitsPerBlock = 64;
    internal const int ComponentMaskMaxBlockCount = 8;
    private  ComponentDataBuffer*       _componentBuffers;
    private int                            _componentBuffersLength;

    public abstract int UpdateRate { get; }
    public abstract FP DeltaTime { get; set; }
    public abstract CommitCommandsModes CommitCommandsMode { get; }

    /// <summary>
    /// Filter for specific components.
    /// </summary>
    public ComponentFilter<T0> Filter<T0>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent {
      return new ComponentFilter<T0>(this, ComponentSet.Create<T0>(), any, without);
    }
    /// <summary>
    /// Filter for specific components.
    /// </summary>
    public ComponentFilter<T0,T1> Filter<T0, T1>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent {
      return new ComponentFilter<T0,T1>(this, ComponentSet.Create<T0,T1>(), any, without);
    }
    /// <summary>
    /// Filter for specific components.
    /// </summary>
    public ComponentFilter<T0,T1,T2> Filter<T0, T1, T2>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent {
      return new ComponentFilter<T0,T1,T2>(this, ComponentSet.Create<T0,T1,T2>(), any, without);
    }
    /// <summary>
    /// Filter for specific components.
    /// </summary>
    public ComponentFilter<T0,T1,T2,T3> Filter<T0, T1, T2, T3>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent {
      return new ComponentFilter<T0,T1,T2,T3>(this, ComponentSet.Create<T0,T1,T2,T3>(), any, without);
    }
    /// <summary>
    /// Filter for specific components.
    /// </summary>
    public ComponentFilter<T0,T1,T2,T3,T4> Filter<T0, T1, T2, T3, T4>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent{
      return new ComponentFilter<T0,T1,T2,T3,T4>(this, ComponentSet.Create<T0,T1,T2,T3,T4>(), any, without);
    }
    /// <summary>
    /// Filter for specific components.
    /// </summary>
    public ComponentFilter<T0,T1,T2,T3,T4,T5> Filter<T0, T1, T2, T3, T4, T5>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent {
      return new ComponentFilter<T0,T1,T2,T3,T4,T5>(this, ComponentSet.Create<T0,T1,T2,T3,T4,T5>(), any, without);
    }
    /// <summary>
    /// Filter for specific components.
    /// </summary>
    public ComponentFilter<T0,T1,T2,T3,T4,T5,T6> Filter<T0, T1, T2, T3, T4, T5, T6>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent where T6 : unmanaged, IComponent {
      return new ComponentFilter<T0,T1,T2,T3,T4,T5,T6>(this, ComponentSet.Create<T0,T1,T2,T3,T4,T5,T6>(), any, without);
    }
    /// <summary>
    /// Filter for specific components.
    /// </summary>
    public ComponentFilter<T0,T1,T2,T3,T4,T5,T6,T7> Filter<T0, T1, T2, T3, T4, T5, T6, T7>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent where T6 : unmanaged, IComponent where T7 : unmanaged, IComponent {
      return new ComponentFilter<T0,T1,T2,T3,T4,T5,T6,T7>(this, ComponentSet.Create<T0,T1,T2,T3,T4,T5,T6,T7>(), any, without);
    }

    internal PhysicsEngineState* _physicsStateInternal2D => _physicsState2D;
    internal PhysicsEngineState* _physicsStateInternal3D => _physicsState3D;

    public abstract PhysicsSceneSettings* PhysicsSceneSettings { get; }
    public abstract Map Map { get; set; }
    public abstract NavMeshRegionMask* NavMeshRegionMask { get; }
    public abstract FrameMetaData* FrameMetaData { get; }
    protected abstract PhysicsEngineState* _physicsState2D { get; }
    protected abstract PhysicsEngineState* _physicsState3D { get; }

    protected FrameBase(FrameContext context, int playerCount, int inputSize, bool enableHeapTrackerDuringInit = false) : base(playerCount, inputSize, context.Allocator) {
      _context       = context;
      var tracker = enableHeapTrackerDuringInit ? context.HeapTracker : new DisabledHeapAllocTracker();
      _frameHeap     = new FrameHeap(context.ReserveHeap(), tracker);
      var legacyMode = _context._initialDynamicDB?.IsLegacyModeEnabled ?? false;
      _dynamicAssetDB  = new DynamicAssetDB(context.Allocator, legacyMode);
      if (_context._initialDynamicDB != null) {
        _dynamicAssetDB.CopyFrom(_context._initialDynamicDB);
      }
      _dynamicAssetDB.StaticResourceManager = Context._resourceManager;
    }

    public override void Free() {
      Context.ReleaseHeap(_frameHeap.HeapUnsafe);
      _frameHeap = null;
      Context.Allocator.Free(_info);
      Context.Allocator.Free(_culled);
      Context.Allocator.Free(_sparse);
      Context.Allocator.Free(_componentMasks);
      // Index 0 is never a component buffer, so it is skipped here and everywhere the buffers are
      // walked.
      for (int i = COMPONENT_START_INDEX; i < _componentBuffersLength; ++i) {
        ComponentDataBuffer.Free(Context.Allocator, _componentBuffers + i);
      }
      Context.Allocator.Free(_componentBuffers);
      Unsafe.Dispose();
      _dynamicAssetDB.Dispose();
      base.Free(Context.Allocator);
    }

    public Stats GetMemoryStats() {
      int totalMemory = 0;
      for(int i = COMPONENT_START_INDEX; i < _componentBuffersLength; ++i) {
        ComponentDataBuffer* buffer = _componentBuffers + i;
        totalMemory += buffer->_blocksListCount * buffer->_blockCapacity * buffer->_stride;
      }

      totalMemory += _capacity * sizeof(EntityInfo);
      // Two bytes per entity, matching one ushort sparse entry.
      totalMemory += _capacity * 2;
      totalMemory += RoundToCulledByteSize(_capacity);

      var stats = new Stats() {
        HeapStats        = Quantum.Allocator.Heap.GetStats(_frameHeap.HeapUnsafe),
        EntityCount      = _usedCount - _freeCount,
        EntityTotalMemory = totalMemory
      };
      return stats;
    }

    public void OnFrameSimulateBegin() {
      // Tracked heap data is freed before commands are committed, and the culled bits are cleared
      // last, so every simulated frame starts with no entity culled.
      FrameMetaData->FreeAllTrackedInternal(this);
      if (CommitCommandsMode == CommitCommandsModes.OnFrameSimulationBegin) {
        CommitAllCommands();
      }
      ClearCulledState();
    }

    public void OnFrameSimulateEnd() {
      if (CommitCommandsMode == CommitCommandsModes.OnFrameSimulationEnd) {
        CommitAllCommands();
      }
    }

    /// <summary>
    /// When entities are created or destroyed during prediction they are marked as culled. 
    /// Use this function inside your systems to test if an entity should be ignored in prediction.
    /// </summary>
    /// <returns>True if the entity was culled.</returns>
    [Obsolete("Renamed to IsPredictionCulled, use it instead.")]
    public bool Culled(EntityRef entityRef) => IsPredictionCulled(entityRef);

    /// <summary>
    /// When entities are created or destroyed during prediction they are marked as culled. 
    /// Use this function inside your systems to test if an entity should be ignored in prediction.
    /// </summary>
    /// <returns>True if the entity was culled.</returns>
    public bool IsPredictionCulled(EntityRef entityRef) {
      // Culling only matters on predicted frames; verified frames always report false.
      return IsPredicted && IsCulled(entityRef);
    }

    /// <summary>
    /// Returns the amount of components of the type used specified by T.
    /// </summary> 
    /// <param name="includePendingRemoval">When true, the return value includes components marked for removal that have not yet been removed from the frame.</param>
    /// <typeparam name="T">Component type used to check the count.</typeparam>
    /// <returns>The amount of components of the specified type in the frame.</returns>
    public int ComponentCount<T>(bool includePendingRemoval = false) where T : unmanaged, IComponent {
      ComponentDataBuffer* componentBuffer = GetDataBuffer<T>();
      return !includePendingRemoval ? componentBuffer->UsedCount : componentBuffer->Count;
    }

    /// <summary>
    /// Returns the amount of components of the type specified by the ComponentTypeId.
    /// </summary> 
    /// <param name="includePendingRemoval">When true, the return value includes components marked for removal that have not yet been removed from the frame.</param>
    /// <param name="componentIndex">Component type index used to check the count, returned from the generated method (ComponentTypeId.GetComponentIndex &lt;YourComponentType&gt;()) </param>
    /// <returns>The amount of components of the specified type in the frame.</returns>
    public int ComponentCount(int componentIndex, bool includePendingRemoval = false) {
      ComponentDataBuffer* componentBuffer = _componentBuffers + componentIndex;
      return !includePendingRemoval ? componentBuffer->UsedCount : componentBuffer->Count;
    }

    /// <summary>
    /// Adds a component of type T to an entity.
    /// </summary>
    /// <param name="entity">Entity to add component to.</param>
    /// <typeparam name="T">Type of component.</typeparam>
    /// <returns>Success of adding component.</returns>
    public AddResult Add<T>(EntityRef entity) where T : unmanaged, IComponent {
      return Add<T>(entity, default);
    }

    /// <summary>
    /// Checks to see if entity contains components from the given set. This check
    /// will pass if there are more components in the entity than just those in the set.
    /// </summary>
    /// <param name="entityRef">Entity to check</param>
    public bool Has(EntityRef entityRef, ComponentSet set) {
      return GetComponentSet(entityRef).IsSupersetOf(in set);
    }

    /// <summary>
    /// Switches the frame to <see cref="DatabaseType.DynamicDB"/> if still set on <see cref="DatabaseType.AssetDB"/> 
    /// and adds the asset to the database. Dynamic IDs are automatically assigned, starting with 0x1 and then counting up.
    /// 
    /// Note: adding ALL assets dynamically could cause a full heap on all clients, it should always be done consciously and 
    /// never casually for all assets created at runtime.
    /// </summary>
    /// <returns> AssetGuid of the given asset.</returns>
    public AssetGuid AddAsset(AssetObject asset)
    {
      var guid = _dynamicAssetDB.AddAsset(asset);
      if (_dynamicAssetDB.IsLegacyModeEnabled)
      {
        asset.Loaded(_dynamicAssetDB, Context.Allocator);
      }

      return guid;
    }

    /// <summary>
    /// Alternate method for adding an asset to the dynamic database, using an already existing guid. Switches the frame to <see cref="DatabaseType.DynamicDB"/> 
    /// if still set on <see cref="DatabaseType.AssetDB"/> and adds the asset with the guid to the database.
    /// </summary>
    public void AddAsset(AssetObject asset, AssetGuid guid)
    {
      _dynamicAssetDB.AddAsset(asset, guid);
      if (_dynamicAssetDB.IsLegacyModeEnabled)
      {
        asset.Loaded(_dynamicAssetDB, Context.Allocator);
      }
    }

    /// <summary>
    /// Finds the given asset in the dynamic database and replaces its value.
    /// </summary>
    public void ReplaceAsset(AssetGuid guid, AssetObject asset)
    {
      if (AssetObjectUtils.IsNull(asset))
      {
        throw new ArgumentNullException(nameof(asset));
      }

      _dynamicAssetDB.ReplaceAsset(guid, asset);

      if (_dynamicAssetDB.IsLegacyModeEnabled)
      {
        asset.Loaded(_dynamicAssetDB, Context.Allocator);
      }
    }

    /// <returns>True if asset is already in the cache of the simulation, or has been loaded again from the CPU cache.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool LoadAsset(AssetGuid guid) => LoadAssetInternal(guid);

    /// <summary>
    /// Disposes a single asset based on the AssetGuid.
    /// </summary>
    /// <returns>True if the asset was found and completely disposeds</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool DisposeAsset(AssetGuid guid) => DisposeAssetInternal(guid);

    /// <summary>
    /// Disposes an asset based on the given path.
    /// </summary>
    public void DisposeAsset(string path, DatabaseType dbType = DatabaseType.AssetDB)
    {
      if ((dbType & DatabaseType.AssetDB) == DatabaseType.AssetDB)
      {
        Context._resourceManager.DisposeAsset(path);
      }

      if ((dbType & DatabaseType.DynamicDB) == DatabaseType.DynamicDB)
      {
        _dynamicAssetDB.DisposeAsset(path);
      }

    }

    /// <summary>
    /// Finds an asset based on the given AssetGuid. <see cref="AssetObject"/> are used to share global data between entities.
    /// </summary>
    /// <returns>The <see cref="AssetObject"/> with the corresponding guid.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(AssetGuid guid) where T : AssetObject => FindAssetInternal<T>(guid);

    /// <summary>
    /// Finds an asset based on the AssetGuid inside a <see cref="AssetRef"/>. <see cref="AssetObject"/> are used to share
    /// global data between entities.
    /// </summary>
    /// <returns>The <see cref="AssetObject"/> with the corresponding AssetGuid.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(AssetRef assetRef) where T : AssetObject => FindAssetInternal<T>(assetRef.Id);

    /// <summary>
    /// Finds an asset based on the AssetGuid inside a <see cref="AssetRef"/>. <see cref="AssetObject"/> are used to share
    /// global data between entities.
    /// </summary>
    [Obsolete("Use TryFindAsset<T>(AssetRef, out T) instead")]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool FindAsset<T>(AssetRef assetRef, out T asset) where T : AssetObject {
      asset = FindAssetInternal<T>(assetRef.Id);
      return AssetObjectUtils.IsNotNull(asset);
    }

    /// <summary>
    /// Finds typed an asset based on the AssetGuid inside a <see cref="AssetRef{T}"/>. <see cref="AssetObject"/> are used to share
    /// global data between entities.
    /// </summary>
    /// <returns>The <see cref="AssetObject"/> with the corresponding guid.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(AssetRef<T> assetRef) where T : AssetObject => FindAssetInternal<T>(assetRef.Id);

    /// <summary>
    /// Finds an asset based on the AssetGuid. <see cref="AssetObject"/> are used to share global data between entities.
    /// </summary>
    /// <returns>True if the given asset was found, false if otherwise.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryFindAsset<T>(AssetGuid guid, out T asset) where T : AssetObject => TryFindAssetInternal<T>(guid, out asset);

    /// <summary>
    /// Finds an asset based on the AssetGuid inside a <see cref="AssetRef"/>. <see cref="AssetObject"/> are used to share
    /// global data between entities.
    /// </summary>
    /// <returns>True if the given asset was found, false if otherwise.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryFindAsset<T>(AssetRef assetRef, out T asset) where T : AssetObject => TryFindAssetInternal<T>(assetRef.Id, out asset);

    /// <summary>
    /// Finds typed an asset based on the AssetGuid. <see cref="AssetObject"/> are used to share global data between entities.
    /// </summary>
    /// <returns>True if the given asset was found, false if otherwise.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryFindAsset<T>(AssetRef<T> assetRef, out T asset) where T : AssetObject => TryFindAssetInternal<T>(assetRef.Id, out asset);

    /// <summary>
    /// Finds an asset based on the given path.
    /// </summary>
    /// <param name="path">Path of asset.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(string path, DatabaseType dbType = DatabaseType.AssetDB) where T : AssetObject => FindAssetInternal<T>(path, dbType);

    /// <summary>
    /// Finds an asset based on the given path.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryFindAsset<T>(string path, out T asset, DatabaseType dbType = DatabaseType.AssetDB) where T : AssetObject => TryFindAssetInternal<T>(path, dbType, out asset);

    public ComponentPrototypeSet FindPrototype(EntityPrototypeRef prototypeRef) {
      // AssetRef master Id
      AssetObject asset = FindAsset<AssetObject>(prototypeRef.Asset.Id);
      if (AssetObjectUtils.IsNull(asset)) {
        return new ComponentPrototypeSet();
      }
      // use part of AssetRef to get internal index of the prototype
      if (prototypeRef.InnerAssetId < 0) {
        if (asset is EntityPrototype entityPrototype ) {
          return entityPrototype.Container;
        }
        throw new InvalidOperationException($"Expected prototype master asset (id: {prototypeRef.Asset}) type: {typeof(EntityPrototype)}, but was {asset.GetType()}");
      }
      
      if (asset is Map map) {
        // When MapEntities is null the comparison is false, so the call throws instead of
        // dereferencing null.
        if (prototypeRef.InnerAssetId < map.MapEntities?.Length) {
          return map.MapEntities[prototypeRef.InnerAssetId];
        }
        throw new InvalidOperationException($"Prototype index out of bounds in map {prototypeRef.Asset}: {prototypeRef.InnerAssetId} (max: {map.MapEntities?.Length})");
      }
      
      throw new InvalidOperationException($"Expected prototype master asset (id: {prototypeRef.Asset}) type: {typeof(Map)}, but was: {asset.GetType()}");
    }
    
    public ComponentPrototype FindPrototype(ComponentPrototypeRef prototypeRef) {
      var set = FindPrototype(prototypeRef.EntityPrototypeRef);
      return set.IsValid ? set.GetComponentPrototype(prototypeRef.ComponentTypeIndex) : null;
    }

    public T FindPrototype<T>(ComponentPrototypeRef prototypeRef) where T : ComponentPrototype {
      var prototype    = FindPrototype(prototypeRef);
      if (prototype is T result) {
        return result;
      }
      if (prototype != null) {
        throw new InvalidOperationException($"Component type mismatch: expected {typeof(T)}, got {prototype.GetType()})");
      }
      return null;
    }

    public TPrototype FindPrototype<TPrototypeRef, TPrototype>(TPrototypeRef prototypeRef)
      where TPrototypeRef : unmanaged, IComponentPrototypeRef<TPrototype>
      where TPrototype : ComponentPrototype
    {
      // This reinterprets the typed ref's bytes as a ComponentPrototypeRef, so TPrototypeRef must
      // share that layout.
      var copyAsComponentPrototypeRef = *(ComponentPrototypeRef*)&prototypeRef;
      return FindPrototype<TPrototype>(copyAsComponentPrototypeRef);
    }

    public bool FindPrototype<TPrototypeRef, TPrototype>(TPrototypeRef prototypeRef, out TPrototype prototype)
      where TPrototypeRef : unmanaged, IComponentPrototypeRef<TPrototype>
      where TPrototype : ComponentPrototype
    {
      prototype = FindPrototype<TPrototypeRef, TPrototype>(prototypeRef);
      return prototype != null;
    }

    /// <summary>
    /// Clear all defined navigation meshes.
    /// </summary>
    public void ClearAllNavMeshRegions() {
      if (NavMeshRegionMask != null) {
        NavMeshRegionMask->Clear();
      }
    }

    internal bool TryFindAssetInternal<T>(AssetGuid guid, out T asset) where T : AssetObject
    {
      if (!guid.IsValid)
      {
        asset = default;
        return false;
      }

      AssetObject assetObject;

      if (guid.IsDynamic)
      {
        assetObject = _dynamicAssetDB.FindAsset(guid);
      }
      else
      {
        if (!_context._assetObjectCache.TryGet(guid, out assetObject))
        {
          assetObject = Context._resourceManager.GetAsset(guid);
          if (AssetObjectUtils.IsNotNull(assetObject))
          {
            _context._assetObjectCache.AddToCache(assetObject);
          }
        }
      }

      asset = assetObject as T;
      return AssetObjectUtils.IsNotNull(asset);
    }

    internal T FindAssetInternal<T>(AssetGuid guid) where T : AssetObject
    {
      if (!guid.IsValid)
      {
        return default;
      }

      AssetObject assetObject;

      if (guid.IsDynamic)
      {
        assetObject = _dynamicAssetDB.FindAsset(guid);
      }
      else
      {
        if (!_context._assetObjectCache.TryGet(guid, out assetObject)) {
          assetObject = Context._resourceManager.GetAsset(guid);
          if (AssetObjectUtils.IsNotNull(assetObject)) {
            _context._assetObjectCache.AddToCache(assetObject);
          }
        }
      }
      
      if (AssetObjectUtils.IsNull(assetObject))
      {
        LogAssetNotFound(guid, typeof(T));
        return default;
      }

      if (assetObject is T result)
      {
        return result;
      }

      LogAssetTypeMismatch(guid, typeof(T), assetObject.GetType());
      return default;
    }

    internal bool TryFindAssetInternal<T>(string path, DatabaseType dbType, out T asset) where T : AssetObject
    {
      if ((dbType & DatabaseType.AssetDB) == DatabaseType.AssetDB)
      {
        if (!Context._assetObjectCache.TryGet(path, out AssetObject assetObject)) {
          assetObject = Context._resourceManager.GetAsset(path);
          if (AssetObjectUtils.IsNotNull(assetObject)) {
            Context._assetObjectCache.AddToCache(assetObject);
          }
        }
        if (assetObject is T result) {
          asset = result;
          return true;
        }
      }

      if ((dbType & DatabaseType.DynamicDB) == DatabaseType.DynamicDB)
      {
        AssetObject assetObject = _dynamicAssetDB.FindAsset(path);
        if (assetObject is T result) {
          asset = result;
          return true;
        }
      }

      asset = default;
      return false;
    }

    internal T FindAssetInternal<T>(string path, DatabaseType dbType) where T : AssetObject
    {
      AssetObject assetObjectAssetDb = null;
      AssetObject assetObjectDynamicDb = null;

      if ((dbType & DatabaseType.AssetDB) == DatabaseType.AssetDB)
      {
        if (!Context._assetObjectCache.TryGet(path, out assetObjectAssetDb)) {
          assetObjectAssetDb = Context._resourceManager.GetAsset(path);
          if (AssetObjectUtils.IsNotNull(assetObjectAssetDb)) {
            Context._assetObjectCache.AddToCache(assetObjectAssetDb);
          }
        }
        if (assetObjectAssetDb is T result)
        {
          return result;
        }
      }

      if ((dbType & DatabaseType.DynamicDB) == DatabaseType.DynamicDB)
      {
        assetObjectDynamicDb = _dynamicAssetDB.FindAsset(path);
        if (assetObjectDynamicDb is T result)
        {
          return result;
        }
      }

      if (AssetObjectUtils.IsNull(assetObjectAssetDb) && AssetObjectUtils.IsNull(assetObjectDynamicDb))
      {
        LogAssetNotFound(path, dbType, typeof(T));
      }
      else
      {
        if (AssetObjectUtils.IsNotNull(assetObjectAssetDb))
        {
          LogAssetTypeMismatch(path, DatabaseType.AssetDB, typeof(T), assetObjectAssetDb.GetType());
        }

        if (AssetObjectUtils.IsNotNull(assetObjectDynamicDb))
        {
          LogAssetTypeMismatch(path, DatabaseType.DynamicDB, typeof(T), assetObjectDynamicDb.GetType());
        }
      }

      return default;
    }

    private static void LogAssetNotFound(AssetGuid guid, Type assetType)
    {
      InternalLogStreams.LogWarn?.Log($"Unable to find asset {guid} ({assetType.FullName})");
    }

    private static void LogAssetNotFound(string path, DatabaseType databaseType, Type assetType)
    {
      InternalLogStreams.LogWarn?.Log($"Unable to find asset by path \"{path}\" ({databaseType}) ({assetType.FullName})");
    }

    private static void LogAssetTypeMismatch(AssetGuid guid, Type expectedType, Type assetType)
    {
      InternalLogStreams.LogWarn?.Log($"Asset {guid} type mismatch: expected {expectedType.FullName}, got {assetType.FullName}");
    }

    private static void LogAssetTypeMismatch(string path, DatabaseType databaseType, Type expectedType, Type assetType)
    {
      InternalLogStreams.LogWarn?.Log($"Asset \"{path}\" ({databaseType}) type mismatch: expected {expectedType.FullName}, got {assetType.FullName}");
    }

    internal bool LoadAssetInternal(AssetGuid guid)
    {
      if (!guid.IsValid || guid.IsDynamic)
      {
        return false;
      }

      if (Context._assetObjectCache.TryGet(guid, out _))
      { 
        return true;
      }
      
      if (Context._resourceManager.LoadAssetAsync(guid))
      {
        return true;
      }

      InternalLogStreams.LogWarn?.Log($"Unable to load asset {guid}");

      return false;
    }

    private bool DisposeAssetInternal(AssetGuid guid)
    {
      if (!guid.IsValid)
      {
        return false;
      }

      if (guid.IsDynamic)
      {
        if (_dynamicAssetDB.DisposeAsset(guid))
        {
          return true;
        }        
      }
      else
      {      
        if (Context._resourceManager.DisposeAsset(guid))
        {
          return true;
        }
      }
      

      InternalLogStreams.LogWarn?.Log($"Unable to dispose asset {guid}");

      return false;
    }

    /// <summary>
    /// Clears the given list and fills it with the refs of all active entities.
    /// </summary>
    public void GetAllEntityRefs(List<EntityRef> result) {
      result.Clear();
      for (var i = COMPONENT_START_INDEX; i < _usedCount; i++) {
        var entity = &_info[i];
        // Only slots whose version has the top bit set are live. Slots that are free or waiting to
        // be destroyed are skipped.
        if ((entity->Ref.Version & int.MinValue) == int.MinValue) {
          result.Add(entity->Ref);
        }
      }
    }

    public void ClearCulledState()
    {
      Native.Utils.Clear(_culled, RoundToCulledByteSize(_capacity));
    }

    public void Cull(EntityRef entityRef)
    {
      if (Exists(entityRef)) {
        var entityInfo = &_info[entityRef.Index];
        
        if ((entityInfo->Flags & EntityFlags.NotCullable) == 0) {
          // One bit per entity index in 64-bit words. For example, index 70 sets bit 6 of word 1.
          // Entities flagged NotCullable are never marked.
          _culled[entityRef.Index / CULLED_WORD_BIT_SIZE] |= (long) 1 << (entityRef.Index % CULLED_WORD_BIT_SIZE);
        }
      }
    }

    public bool IsCulled(EntityRef entityRef)
    {
      return !Exists(entityRef)
        || (_culled[entityRef.Index / CULLED_WORD_BIT_SIZE] & ((long) 1 << (entityRef.Index % CULLED_WORD_BIT_SIZE))) != 0;
    }

    public void SetCullable(EntityRef entityRef, bool cullable) {
      if (!Exists(entityRef)) {
        return;
      }
      
      var entityInfo = &_info[entityRef.Index];

      if (cullable) {
        entityInfo->Flags &= ~EntityFlags.NotCullable;
      } else  {
        entityInfo->Flags |= EntityFlags.NotCullable;
        // Making an entity non-cullable also clears any cull bit already set for it in this frame.
        _culled[entityRef.Index / CULLED_WORD_BIT_SIZE] &= ~((long) 1 << (entityRef.Index % CULLED_WORD_BIT_SIZE));
      }
    }

    public bool IsCullable(EntityRef entity) {
      if (!Exists(entity)) {
        return false;
      }

      return (_info[entity.Index].Flags & EntityFlags.NotCullable) == 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Exists(EntityRef entityRef) {
      return (uint)entityRef.Index < (uint)_capacity
             && _info[entityRef.Index].Ref.Version == entityRef.Version;
    }

    /// <summary>
    /// Returns a custom iterator for all Components with the given type. This iterator can be used to loop trough all components this frame that implement the provided type.
    /// The iterator also returns EntityRef objects that allow the user to find all related components of that type per entity.
    /// </summary>
    /// <returns>Iterator class for the provided component.</returns>
    public ComponentIterator<T> GetComponentIterator<T>() where T : unmanaged, IComponent
    {
      ComponentDataBuffer* componentBuffer = _componentBuffers + ComponentTypeId<T>.Id;
      return new ComponentIterator<T>(this, componentBuffer);
    }

    internal ComponentBlockIterator<T> GetComponentBlockIterator<T>() where T : unmanaged, IComponent {
      ComponentDataBuffer* componentBuffer = _componentBuffers + ComponentTypeId<T>.Id;
      return new ComponentBlockIterator<T>(this, componentBuffer);
    }

    internal ComponentBlockIterator<T> GetComponentBlockIterator<T>(int offset, int count) where T : unmanaged, IComponent {
      ComponentDataBuffer* componentBuffer = _componentBuffers + ComponentTypeId<T>.Id;
      return new ComponentBlockIterator<T>(this, componentBuffer, offset, count);
    }

    /// <summary>
    /// Adds a component of the specified type to the specified entity.
    /// </summary>
    /// <param name="entity">Entity to add component to.</param>
    /// <param name="value">Initial Value of component being added.</param>
    /// <typeparam name="T">Type of Component.</typeparam>
    /// <returns>Bool if component was successfully added to the entity.</returns>
    public AddResult Add<T>(EntityRef entity, T value) where T : unmanaged, IComponent {
      if ((uint)entity.Index < (uint)_capacity
      && _info[entity.Index].Ref.Version == entity.Version) {
        if (Has(entity, ComponentTypeId<T>.Id)) {
          return AddResult.ComponentAlreadyExists;
        } else {
          Set(entity, value);
          return AddResult.ComponentAdded;
        }
      } else {
        return AddResult.EntityDoesNotExist;
      }
    }

    /// <summary>
    /// Create a new component of type T on the given entity.
    /// </summary>
    /// <param name="entity">Target entity to add the component to.</param>
    /// <param name="result">A pointer to the created component data, if the call returns <see cref="AddResult.ComponentAdded"/>. Else null.</param>
    public AddResult Add<T>(EntityRef entity, out T* result) where T : unmanaged, IComponent {
      return Add(entity, default(T), out result);
    }

    /// <summary>
    /// Adds a new component of type T on the given entity.
    /// </summary>
    /// <param name="entity">Target entity to add the component to.</param>
    /// <param name="value">Initial component value.</param>
    /// <param name="result">A pointer to the created component data, if the call returns <see cref="AddResult.ComponentAdded"/>. Else null.</param>
    public AddResult Add<T>(EntityRef entity, T value, out T* result) where T : unmanaged, IComponent {
      if ((uint)entity.Index < (uint)_capacity
        && _info[entity.Index].Ref.Version == entity.Version) {
        if (Has(entity, ComponentTypeId<T>.Id)) {
            result = null;
            return AddResult.ComponentAlreadyExists;
        } else {
            Set(entity, value);
            result = (T*)_componentBuffers[ComponentTypeId<T>.Id].GetDataPointer(entity);
            return AddResult.ComponentAdded;
        }
      } else {
        result = null;
        return AddResult.EntityDoesNotExist;
      }
    }

    /// <summary>
    /// Create a new component with id <paramref name="componentIndex"/> on the given entity.
    /// </summary>
    /// <param name="entity">Entity to add the component to.</param>
    /// <param name="componentIndex">Component index used to add the component by. Use generated method (ComponentTypeId.GetComponentIndex &lt;YourComponentType&gt;()) </param>
    /// <param name="value">Initial value.</param>
    public AddResult Add(EntityRef entity, int componentIndex, void* value) {
      void* result;
      return Add(entity, componentIndex, value, out result);
    }

    /// <summary>
    /// Create a new component with id <paramref name="componentIndex"/> on the given entity.
    /// </summary>
    /// <param name="entity">Entity to add the component to.</param>
    /// <param name="componentIndex">Component index used to add the component by. Use generated method (ComponentTypeId.GetComponentIndex &lt;YourComponentType&gt;()) </param>
    /// <param name="result">A pointer to the created component data, if the call returns <see cref="AddResult.ComponentAdded"/>. Else null.</param>
    public AddResult Add(EntityRef entity, int componentIndex, out void* result) {
      return Add(entity, componentIndex, null, out result);
    }

    /// <summary>
    /// Create a new component with id <paramref name="componentIndex"/> on the given entity.
    /// </summary>
    /// <param name="entity">Entity to add the component to.</param>
    /// <param name="componentIndex">Component index used to add the component by. Use generated method (ComponentTypeId.GetComponentIndex &lt;YourComponentType&gt;()) </param>
    /// <param name="value">Initial value.</param>
    /// <param name="result">A pointer to the created component data, if the call returns <see cref="AddResult.ComponentAdded"/>. Else null.</param>
    public AddResult Add(EntityRef entity, int componentIndex, void* value, out void* result) {
      // Index 0 is reserved and never a valid component, so it is rejected together with indexes
      // past the buffer count.
      if (componentIndex <= 0 || componentIndex >= _componentBuffersLength) {
        throw new System.IndexOutOfRangeException($"Component index '{componentIndex}' does not identify a valid component.");
      }

      if ((uint)entity.Index < (uint)_capacity
        && _info[entity.Index].Ref.Version == entity.Version) {
        if (Has(entity, componentIndex)) {
            result = null;
            return AddResult.ComponentAlreadyExists;
        } else {
            Set(entity, componentIndex, value);
            result = _componentBuffers[componentIndex].GetDataPointer(entity);
            return AddResult.ComponentAdded;
        }
      } else {
        result = null;
        return AddResult.EntityDoesNotExist;
      }
    }

    /// <summary>
    /// Adds a new component of type T on the given entity if is doesn't already exist.
    /// </summary>
    /// <param name="entity">Target entity to add the component to.</param>
    /// <param name="result">A pointer to the created component data, <b>OR</b> return a pointer to existing component data if entity already has it.</param>
    /// <returns><b>TRUE</b> if the given entity was alive. True does not imply that a new component was created.</returns>
    /// <typeparam name="T">Type of component.</typeparam>
    public bool AddOrGet<T>(EntityRef entity, out T* result) where T : unmanaged, IComponent {
      if ((uint)entity.Index < (uint)_capacity
        && _info[entity.Index].Ref.Version == entity.Version) {
        if (!Has(entity, ComponentTypeId<T>.Id)) {
            Set(entity, default(T));
        }
        result = (T*)_componentBuffers[ComponentTypeId<T>.Id].GetDataPointer(entity);
        return true;
      } else {
        result = null;
        return false;
      }
    }

    /// <summary>
    /// Adds a new component with id <paramref name="componentIndex"/> on the given entity if is doesn't already exist.
    /// </summary>
    /// <param name="entity">Entity to add the component to.</param>
    /// <param name="componentIndex">Component index used to access the component. Use generated method (ComponentTypeId.GetComponentIndex {YourComponentType}()) </param>
    /// <param name="result">A pointer to the created component data, <b>OR</b> return a pointer to existing component data if entity already has it.</param>
    /// <returns><b>TRUE</b> if the given entity was alive. True does not imply that a new component was created.</returns>
    public bool AddOrGet(EntityRef entity, int componentIndex, out void* result) {
      if (componentIndex <= 0 || componentIndex >= _componentBuffersLength) {
        throw new System.IndexOutOfRangeException($"Component index '{componentIndex}' does not identify a valid component.");
      }

      if ((uint)entity.Index < (uint)_capacity
        && _info[entity.Index].Ref.Version == entity.Version) {
        if (!Has(entity, componentIndex)) {
            Set(entity, componentIndex, null);
        }
        result = _componentBuffers[componentIndex].GetDataPointer(entity);
        return true;
      } else {
        result = null;
        return false;
      }
    }

    /// <summary>
    /// Sets/Updates an existing component of type T on the given entity.
    /// </summary>
    /// <param name="entity">Target entity to set the component to.</param>
    /// <param name="value">Value to set.</param>
    /// <typeparam name="T">Type of component.</typeparam>
    /// <returns>Returns <b>FALSE</b> if the entity did not exist. If the component did not exist prior to this call, it will still return false. Call Add to explicitly create a new component.</returns>
    public SetResult Set<T>(EntityRef entity, T value) where T : unmanaged, IComponent {
      if (!Exists(entity)) {
        return SetResult.EntityDoesNotExist;
      }

      int componentTypeIndex      = ComponentTypeId<T>.Id;
      ulong* componentMask        = _componentMasks + (entity.Index << _componentMaskIndexShift);
      bool   componentNeedsAdd    = ((*(componentMask + (componentTypeIndex / ComponentMaskBitsPerBlock)) & 1ul << (componentTypeIndex % ComponentMaskBitsPerBlock))) == 0;
      // The bit is clear but the buffer still holds data, which means a Remove is pending in this
      // frame. Setting the value again takes the data back, and the pending count must drop so
      // that counts stay right.
      bool   componentIsPendingRm = componentNeedsAdd && _componentBuffers[componentTypeIndex].ContainsEntity(entity);

      _componentBuffers[componentTypeIndex].Set(Context.Allocator, entity, value);

      if (componentNeedsAdd) {
        if (componentIsPendingRm) {
          _componentBuffers[componentTypeIndex].DecrementPendingRemoves();
        }

        *(componentMask + (componentTypeIndex / ComponentMaskBitsPerBlock)) |= 1ul << (componentTypeIndex % ComponentMaskBitsPerBlock);
        if (ComponentTypeId.Callbacks[componentTypeIndex].OnAdded != null) {
          ComponentTypeId.Callbacks[componentTypeIndex].OnAdded(this, entity, _componentBuffers[componentTypeIndex].GetDataPointer(entity));
        }
        if (_ComponentSignalsOnAdded[componentTypeIndex] != null) {
          _ComponentSignalsOnAdded[componentTypeIndex](entity, _componentBuffers[componentTypeIndex].GetDataPointer(entity));
        }
      }

      // The result is ComponentAdded only when the bit was clear before, including the case where
      // a pending removal was taken back.
      return componentNeedsAdd ? SetResult.ComponentAdded : SetResult.ComponentUpdated;
    }

    /// <summary>
    /// Sets/Updates an existing component with id <paramref name="componentIndex"/> on the given entity.
    /// </summary>
    /// <param name="entity">Target entity to set the component to.</param>
    /// <param name="componentIndex">Component index used to access the component. Use generated method (ComponentTypeId.GetComponentIndex {YourComponentType}()) .</param>
    /// <param name="value">Value to set.</param>
    /// <returns>Returns <b>FALSE</b> if the entity did not exist. If the component did not exist prior to this call, it will still return false. Call Add to explicitly create a new component.</returns>
    public SetResult Set(EntityRef entity, int componentIndex, void* value) {
      if (componentIndex <= 0 || componentIndex >= _componentBuffersLength) {
        throw new System.IndexOutOfRangeException($"Component index '{componentIndex}' does not identify a valid component.");
      }
      if (!Exists(entity)) {
        return SetResult.EntityDoesNotExist;
      }

      ulong* componentMask        = _componentMasks + (entity.Index << _componentMaskIndexShift);
      bool   componentNeedsAdd    = ((*(componentMask + (componentIndex / ComponentMaskBitsPerBlock)) & 1ul << (componentIndex % ComponentMaskBitsPerBlock))) == 0;
      bool   componentIsPendingRm = componentNeedsAdd && _componentBuffers[componentIndex].ContainsEntity(entity);

      _componentBuffers[componentIndex].Set(Context.Allocator, entity, value);

      if (componentNeedsAdd) {
        if (componentIsPendingRm) {
          _componentBuffers[componentIndex].DecrementPendingRemoves();
        }

        *(componentMask + (componentIndex / ComponentMaskBitsPerBlock)) |= 1ul << (componentIndex % ComponentMaskBitsPerBlock);
        if (ComponentTypeId.Callbacks[componentIndex].OnAdded != null) {
          ComponentTypeId.Callbacks[componentIndex].OnAdded(this, entity, _componentBuffers[componentIndex].GetDataPointer(entity));
        }
        if (_ComponentSignalsOnAdded[componentIndex] != null) {
          _ComponentSignalsOnAdded[componentIndex](entity, _componentBuffers[componentIndex].GetDataPointer(entity));
        }
      }

      return componentNeedsAdd ? SetResult.ComponentAdded : SetResult.ComponentUpdated;
    }

    internal ComponentDataBuffer* GetComponentDataBuffer<T>() where T : unmanaged, IComponent {
        return _componentBuffers + ComponentTypeId<T>.Id;
    }
    
    internal T* GetPointer<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      CheckExistsAndThrowIfNot(entityRef);
      return (T*)_componentBuffers[ComponentTypeId<T>.Id].GetDataPointer(entityRef);
    }
    
    internal void* GetPointer(EntityRef entityRef, int componentIndex) {
      CheckExistsAndThrowIfNot(entityRef);
      CheckComponentExistsAndThrowIfNot(componentIndex);
      return _componentBuffers[componentIndex].GetDataPointer(entityRef);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryGetPointer<T>(EntityRef entityRef, out T* value) where T : unmanaged, IComponent {
      int typeId = ComponentTypeId<T>.Id;

      if ((uint)entityRef.Index < (uint)_capacity
        && _info[entityRef.Index].Ref.Version == entityRef.Version) {
        ulong* componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
        if ((*(componentMask + (typeId / ComponentMaskBitsPerBlock)) & (1ul << (typeId % ComponentMaskBitsPerBlock))) != 0) {
          value = (T*)_componentBuffers[typeId].GetDataPointerFastUnsafe(entityRef);
          return true;
        }
      }

      value = null;
      return false;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryGetPointer(EntityRef entityRef, int componentIndex, out void* value) {
      CheckComponentExistsAndThrowIfNot(componentIndex);
      
      if ((uint)entityRef.Index < (uint)_capacity
        && _info[entityRef.Index].Ref.Version == entityRef.Version) {
        ulong* componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
        if ((*(componentMask + (componentIndex / ComponentMaskBitsPerBlock)) & (1ul << (componentIndex % ComponentMaskBitsPerBlock))) != 0) {
          value = _componentBuffers[componentIndex].GetDataPointerFastUnsafe(entityRef);
          return true;
        }
      }

      value = null;
      return false;
    }

    /// <summary>
    /// Gets a copy of an existing component having the given type on an entity.
    /// </summary>
    /// 
    /// <exception cref="InvalidOperationException">
    /// If the entity does not exist or does not have the component.
    /// </exception>
    ///
    /// <param name="entityRef">Target Entity.</param>
    /// <typeparam name="T">Type of component to get. Must be a non-abstract type that already was added to an entity, else <see cref="InvalidOperationException"/> is thrown.</typeparam>
    /// <returns>A <i>copy</i> of the component of type 'T' or default instance if not found.</returns>
    public T Get<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      CheckExistsAndThrowIfNot(entityRef);
      return _componentBuffers[ComponentTypeId<T>.Id].GetData<T>(entityRef);
    }

    /// <summary>
    /// Checks for a component of specified type on an entity.
    /// </summary>
    /// <param name="entityRef">Target Entity.</param>
    /// <param name="componentIndex">The type of component to check for.</param>
    /// <returns>true if component is found, false if otherwise or the entity doesn't exist.</returns>
    public bool Has(EntityRef entityRef, int componentIndex) {
      if ((uint)entityRef.Index < (uint)_capacity
        && _info[entityRef.Index].Ref.Version == entityRef.Version) {
        ulong* componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
        return (*(componentMask + (componentIndex / ComponentMaskBitsPerBlock)) & (1ul << (componentIndex % ComponentMaskBitsPerBlock))) != 0;
      } else {
        return false;
      }
    }

    /// <summary>
    /// Checks for a component of specified type on an entity.
    /// </summary>
    /// <param name="entityRef">Target Entity.</param>
    /// <typeparam name="T">The type of component to check for.</typeparam>
    /// <returns>true if component is found, false if otherwise or the entity doesn't exist.</returns>
    public bool Has<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      return Has(entityRef, ComponentTypeId<T>.Id);
    }

    /// <summary>
    /// Tries to get component data of a certain component type on the entity and lets the caller know
    /// if the component is on the entity or not.
    /// </summary>
    /// <remarks>
    /// This is faster than calling Has and then Get separately because only a single lookup is performed.
    /// </remarks>
    /// <typeparam name="T">The component type.</typeparam>
    /// <param name="entityRef">The entity to look for the component on.</param>
    /// <param name="value">The component data copy if the function returns true, the default value of the type T if otherwise.</param>
    /// <returns>True if the value was obtained successfully, false if the component didn't exist on the entity.</returns>
    public bool TryGet<T>(EntityRef entityRef, out T value)
      where T : unmanaged, IComponent {
      int typeId = ComponentTypeId<T>.Id;

      if ((uint)entityRef.Index < (uint)_capacity
        && _info[entityRef.Index].Ref.Version == entityRef.Version) {
        ulong* componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
        if ((*(componentMask + (typeId / ComponentMaskBitsPerBlock)) & (1ul << (typeId % ComponentMaskBitsPerBlock))) != 0) {
          value = *(T*)(_componentBuffers[typeId].GetDataPointerFastUnsafe(entityRef));
          return true;
        }
      }

      value = default;
      return false;
    }

    internal bool RemoveComponentIndexUnchecked(EntityRef entityRef, int componentIndex) {
      if (Has(entityRef, componentIndex)) {
        ComponentRemoveSignals(entityRef, componentIndex);
        // Signals run before the data is marked pending and before the bit is cleared, so
        // OnRemoved handlers still get a valid data pointer. The actual free is deferred to
        // CommitRemoves.
        _componentBuffers[componentIndex].RemovalPending(entityRef);
        ulong* componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
        *(componentMask + (componentIndex / ComponentMaskBitsPerBlock)) &= ~(1ul << (componentIndex % ComponentMaskBitsPerBlock));
        ComponentReference cr = new ComponentReference(entityRef, componentIndex);
        QHashCollection.Add(_frameHeap, FrameMetaData->_componentRemovalList.GetCurrentQHashCollection<ComponentReference, FrameHeap>(_frameHeap), cr, (uint)cr.GetHashCode());

        return true;
      } else {
        return false;
      }
    }

    /// <summary>
    /// Removes a component of given type and entity.
    /// </summary>
    /// <param name="entityRef">Entity to remove the component from.</param>
    /// <typeparam name="T">Type of Component.</typeparam>
    /// <returns>TRUE if the component was removed, FALSE if the component was not found or the entity did not exist.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Remove<T>(EntityRef entityRef) where T : unmanaged, IComponent  {
      return RemoveComponentIndexUnchecked(entityRef, ComponentTypeId<T>.Id);
    }

    /// <summary>
    /// Removes a component of given type and entity.
    /// </summary>
    /// <param name="entityRef">Entity to remove the component from.</param>
    /// <param name="componentType">Type of Component.</param>
    /// <returns>TRUE if the component was removed, FALSE if the component was not found or the entity did not exist.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Remove(EntityRef entityRef, Type componentType) {
      return RemoveComponentIndexUnchecked(entityRef, ComponentTypeId.GetComponentIndex(componentType));
    }

    /// <summary>
    /// Removes a component of given type and entity.
    /// </summary>
    /// <param name="entityRef">Entity to remove the component from.</param>
    /// <param name="componentIndex">Index of Component returned from the generated method (ComponentTypeId.GetComponentIndex &lt;YourComponentType&gt;()).</param>
    /// <returns>TRUE if the component was removed, FALSE if the component was not found or the entity did not exist.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Remove(EntityRef entityRef, int componentIndex) {
      if (componentIndex <= 0 || componentIndex >= _componentBuffersLength) {
        throw new System.IndexOutOfRangeException($"Component index '{componentIndex}' does not identify a valid component.");
      }

      return RemoveComponentIndexUnchecked(entityRef, componentIndex);
    }

    internal void CommitAllCommands()
    {
      // Removals are committed before destroys. This relies on each entity's slot not having been
      // reused yet, so the version check in CommitRemoves still lines up with the queued refs.
      CommitRemoves();
      CommitDestroys();
    }

    public ComponentSet GetComponentSet(EntityRef entityRef) {
      CheckExistsAndThrowIfNot(entityRef);
      ulong* componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);

      if (_componentMaskBlockCount == ComponentMaskMaxBlockCount) {
        return *(ComponentSet*)componentMask;
      } else {
        return *(ComponentSet256*)componentMask;
      }
    }

    public bool TryGetComponentSet(EntityRef entityRef, out ComponentSet set) {
      if ((uint)entityRef.Index < (uint)_capacity
        && _info[entityRef.Index].Ref.Version == entityRef.Version) {
        ulong* componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
        if (_componentMaskBlockCount == ComponentMaskMaxBlockCount) {
          set = *(ComponentSet*)componentMask;
        } else {
          set = *(ComponentSet256*)componentMask;
        }
        return true;
      }
      set = default;
      return false;
    }
    
    public bool DestroyPending(EntityRef entityRef)
    {
      if (Exists(entityRef))
        return EntityFlagsExt.IsSet(_info[entityRef.Index].Flags, EntityFlags.DestroyPending);
      else if (FrameMetaData->_entityDestroyList.Find(_frameHeap, entityRef, (uint)entityRef.GetHashCode()) != null)
        return true;
      return false;
    }

    /// <summary>
    /// Flags the entity for destruction and returns false if the entity was not found.
    /// All component removals registered in the commands are executed during call to commit.
    /// </summary>
    /// <returns>False if the given entity did not exist or is already being destroyed.</returns>
    public bool Destroy(EntityRef entityRef) {
      if (!Exists(entityRef)) {
        return false;
      }

      var entityInfo = &_info[entityRef.Index];
      entityInfo->Flags |= EntityFlags.DestroyPending;

      var blockCount = _componentMaskBlockCount;
      var componentIndex = 0;
      var mask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
      // The mask is copied before any OnRemoved signal runs. The loop then walks this stable copy,
      // and the copy is compared with the live mask afterwards to detect components added or
      // removed from inside those signals.
      var temp = stackalloc ulong[ComponentMaskMaxBlockCount];
      {
        temp[0] = mask[0];
        temp[1] = mask[1];
        temp[2] = mask[2];
        temp[3] = mask[3];
        // Blocks 4 to 7 exist only when the frame was initialised for more than 256 components.
        if (blockCount == ComponentMaskMaxBlockCount) {
          temp[4] = mask[4];
          temp[5] = mask[5];
          temp[6] = mask[6];
          temp[7] = mask[7];
        }
      }

      for (var j = 0; j < blockCount; ++j) {
        if (temp[j] == 0) {
          componentIndex += ComponentMaskBitsPerBlock;
          continue;
        }

        // The 64-bit block is split into two 32-bit words, then two 16-bit halves, then bytes, so
        // that zero runs can be skipped. componentIndex has to advance by exactly the width
        // skipped at each level (32, 16, 8) to stay aligned with the bit position.
        for (int shortIdx = 0; shortIdx < 2; shortIdx++) {
          uint shorts = ((uint*)(&temp[j]))[shortIdx];
          if (shorts != 0) {
            for (var intIdx = 0; intIdx < 2; intIdx++) {
              ushort ints = ((ushort*)(&shorts))[intIdx];
              if (ints != 0) {
                for (var byteIdx = 0; byteIdx < 2; byteIdx++) {
                  var b = ((byte*)(&ints))[byteIdx];
                  int offset = 0;
                  for ( ; b != 0; b >>= 1) {
                    if ((b & 1) == 1) {
                      ComponentRemoveSignals(entityRef, componentIndex + offset);
                      // Component data stays in the buffer and is only marked pending. Its memory
                      // is released in CommitDestroys, so OnRemoved handlers and later reads in
                      // the same frame still see the data.
                      _componentBuffers[componentIndex + offset].RemovalPending(entityRef);
                    }
                    ++offset;
                  }
                  componentIndex += 8;
                  if (byteIdx == 1) {
                    // break early
                    break;
                  }
                }
              }  else {
                componentIndex += 16;
              }
              if (intIdx == 1) {
                break;
              }
            }
          } else {
            componentIndex += COMPONENT_MASK_WORD_BITSIZE;
          } 
          if (shortIdx == 1) {
            break;
          }
        }
      }


      // The mask bits themselves are not cleared here; CommitDestroys clears them. Any change seen
      // at this point can only come from a signal handler.
      if (temp[0] != mask[0]
       || temp[1] != mask[1]
       || temp[2] != mask[2]
       || temp[3] != mask[3]
       || (blockCount == ComponentMaskMaxBlockCount
       && (   temp[4] != mask[4]
           || temp[5] != mask[5]
           || temp[6] != mask[6]
           || temp[7] != mask[7]
          ))) {
        InternalLogStreams.LogError?.Log($"At least one component was added or removed to {entityRef} during an OnRemoved signal that was called as the entity was being destroyed. Query FrameBase.DestroyPending(EntityRef entityRef) to see if an entity is being destroyed.");
      }

      // The ref is recorded with its old version, before the bump below, because DestroyPending
      // looks it up with the ref the caller holds.
      QHashCollection.Add(_frameHeap, FrameMetaData->_entityDestroyList.GetCurrentQHashCollection<EntityRef, FrameHeap>(_frameHeap), entityInfo->Ref, (uint)entityInfo->Ref.GetHashCode());

      // Marks the slot dead before the free list reuses it: clearing the top bit makes the stored
      // version inactive, and the bump makes every EntityRef still holding the old version fail
      // Exists. For example, a live version of 0x80000005 becomes 5 and then 6.
      entityInfo->Ref.Version &= int.MaxValue;
      entityInfo->Ref.Version = (entityInfo->Ref.Version + 1) & int.MaxValue;
      return true;
    }

    private void ChangeCapacity(int newCapacity) {
      if (_capacity < newCapacity) {

        if (_capacityActual >= newCapacity) {

          var oldCapacity = _capacity;
          // Capacity is growing back within memory already allocated. The sparse slices are
          // re-laid with the new stride in the same buffer, so the old contents are first
          // snapshotted to temporary memory; otherwise the writes would overwrite slices that have
          // not been read yet.
          var oldSparseMap = (ushort*)Context.TempAllocate(oldCapacity * _componentBuffersLength * sizeof(ushort), 8);
          Native.Utils.Copy(oldSparseMap, _sparse, oldCapacity * _componentBuffersLength * sizeof(ushort));

          _capacity = newCapacity;

          for (int i = COMPONENT_START_INDEX; i < _componentBuffersLength; ++i) {
            _componentBuffers[i].ChangeEntityCapacity(oldSparseMap + i * oldCapacity, oldCapacity, _sparse + i * newCapacity, newCapacity);
          }
        } else {
          var oldCapacity = _capacity;

          // The culled bitset is always reallocated, never expanded in place, and the old words
          // are copied over. Only _info and _componentMasks are expanded in place.
          var newCulled            = (long*)Context.Allocator.AllocAndClear(RoundToCulledByteSize(newCapacity));
          Native.Utils.Copy(newCulled, _culled, RoundToCulledByteSize(_capacity));
          _info            = (EntityInfo*)Context.Allocator.Expand(_info, sizeof(EntityInfo) * _capacity, sizeof(EntityInfo) * newCapacity);
          _componentMasks            = (ulong*)Context.Allocator.Expand(_componentMasks, _componentMaskSize * _capacity, _componentMaskSize * newCapacity);
          _capacity        = newCapacity;
          _capacityActual  = newCapacity;
          var newSparse    = (ushort*)Context.Allocator.AllocAndClear(_capacity * _componentBuffersLength * sizeof(ushort));

          for (int i = COMPONENT_START_INDEX; i < _componentBuffersLength; ++i) {
            _componentBuffers[i].ChangeEntityCapacity(_sparse + i * oldCapacity, oldCapacity, newSparse + i * newCapacity, newCapacity);
          }

          Context.Allocator.Free(_culled);
          _culled       = newCulled;

          Context.Allocator.Free(_sparse);
          _sparse       = newSparse;
        }
      } else if (_capacity > newCapacity) {
        // Shrinking keeps the allocations as they are (_capacityActual does not change) and clears
        // the unused tail, so a later grow up to _capacityActual can take the cheap path.
        var oldCapacity = _capacity;
        var diff         = oldCapacity - newCapacity;
        _capacity        = newCapacity;

        for (int i = COMPONENT_START_INDEX; i < _componentBuffersLength; ++i) {
          _componentBuffers[i].ChangeEntityCapacity(_sparse + i * oldCapacity, oldCapacity, _sparse + i * newCapacity, newCapacity);
        }

        Native.Utils.Clear(_info + _capacity, sizeof(EntityInfo) * diff);

        var oldCulledWordSize = RoundToCulledWordCount(oldCapacity);
        var newCulledWordSize = RoundToCulledWordCount(newCapacity);
        Native.Utils.Clear(_culled + newCulledWordSize, (oldCulledWordSize - newCulledWordSize) * CULLED_WORD_BYTE_SIZE);

        Native.Utils.Clear(_sparse + _capacity * _componentBuffersLength, diff * _componentBuffersLength * sizeof(ushort));
        // The clear length is diff times 8 times 2 raised to the shift, which equals diff times
        // _componentMaskSize when 4 blocks are in use. With 8 blocks in use it is double that.
        Native.Utils.Clear(_componentMasks + (_capacity << _componentMaskIndexShift), diff * ComponentMaskMaxBlockCount << _componentMaskIndexShift);
      }
    }

    /// <summary>
    /// Creates a new entity based on the given prototype.
    /// </summary>
    public EntityRef Create(AssetRef<EntityPrototype> prototype) {
      var asset = FindAsset<EntityPrototype>(prototype);
      if (AssetObjectUtils.IsNull(asset)) {
        throw new System.ArgumentOutOfRangeException(nameof(prototype), $"Could not find prototype asset '{prototype.Id}'");
      }
      return Create(asset);
    }

    /// <inheritdoc cref="Create(Quantum.AssetRef{Quantum.EntityPrototype})"/>
    public EntityRef Create(EntityPrototype prototype) {
      var entityRef = Create();
      var prototypeRef = EntityPrototypeRef.FromPrototypeAsset(prototype);
      MaterializePrototypeInternal(entityRef, prototype.Container, prototypeRef);
      if (prototype.Container.HasAnyListeners) {
        InvokeEntityPrototypeMaterializedListeners(entityRef, prototype.Container, prototypeRef);
      }
      _SignalOnEntityPrototypeMaterialized?.Invoke(entityRef, prototypeRef);
      return entityRef;
    }

    /// <summary>
    /// Creates multiple Entities from a set of component prototypes and a parent asset.
    /// </summary>
    /// <param name="prototypes">The set of component prototypes to create entities from.</param>
    /// <param name="parentAsset">The parent asset containing the component prototypes.</param>
    public void Create(ComponentPrototypeSet[] prototypes, Map parentAsset) {
      // Create all entity refs first, because the materialization method can create references to other entities.
      var entityRefs = new EntityRef[prototypes.Length];
      for (int i = 0; i < prototypes.Length; ++i) {
        entityRefs[i] = Create();
      }

      // Invoke component prototype materialization and entity prototype materialization listeners.
      var hasAnyListeners = false;
      for (int i = 0; i < prototypes.Length; ++i) {
        MaterializePrototypeInternal(entityRefs[i], prototypes[i], EntityPrototypeRef.FromMasterAsset(parentAsset, i), entityRefs);
        // Entities of a DynamicMap get a link index of -1 instead of their position in the array.
        this.Add(entityRefs[i], new MapEntityLink { Index = parentAsset is DynamicMap ? -1 : i });
        hasAnyListeners |= prototypes[i].HasAnyListeners;
      }
      if (hasAnyListeners) {
        for (int i = 0; i < prototypes.Length; ++i) {
          if (prototypes[i].HasAnyListeners) {
            InvokeEntityPrototypeMaterializedListeners(entityRefs[i], prototypes[i], EntityPrototypeRef.FromMasterAsset(parentAsset, i));
          }
        }
      }
      if (_SignalOnEntityPrototypeMaterialized != null) {
        for (int i = 0; i < prototypes.Length; ++i) {
          _SignalOnEntityPrototypeMaterialized(entityRefs[i], EntityPrototypeRef.FromMasterAsset(parentAsset, i));
        }
      }
    }

    
    /// <summary>
    /// Adds components of prototype to an entity.
    /// </summary>
    /// <param name="entity">Entity to set prototype components on.</param>
    /// <param name="prototype">Prototype to set.</param>
    public SetResult Set(EntityRef entity, AssetRef<EntityPrototype> prototype) {
      return Set(entity, FindAsset<EntityPrototype>(prototype.Id));
    }
    /// <inheritdoc cref="Set(Quantum.EntityRef,Quantum.AssetRef{Quantum.EntityPrototype})"/>
    public SetResult Set(EntityRef entity, EntityPrototype prototype) {
      if (!Exists(entity)) {
        return SetResult.EntityDoesNotExist;
      }
      var prototypeRef = EntityPrototypeRef.FromPrototypeAsset(prototype);
      var entityHadSomeComponent = MaterializePrototypeInternal(entity, prototype.Container, prototypeRef);
      if (prototype.Container.HasAnyListeners) {
        InvokeEntityPrototypeMaterializedListeners(entity, prototype.Container, prototypeRef);
      }
      _SignalOnEntityPrototypeMaterialized?.Invoke(entity, prototypeRef);
      return entityHadSomeComponent ? SetResult.ComponentAdded : SetResult.ComponentUpdated;
    }

    /// <summary>
    /// Adds components of prototype to an entity.
    /// </summary>
    /// <param name="entity">Entity to set prototype components on.</param>
    /// <param name="prototype">Prototype to set.</param>
    /// <param name="overwrittenComponents">Components overwritten by the prototype.</param>
    public SetResult Set(EntityRef entity, AssetRef<EntityPrototype> prototype, out ComponentSet overwrittenComponents) {
      return Set(entity, FindAsset<EntityPrototype>(prototype.Id), out overwrittenComponents);
    }
    /// <inheritdoc cref="Set(Quantum.EntityRef,Quantum.AssetRef{Quantum.EntityPrototype},out Quantum.ComponentSet)"/>
    public SetResult Set(EntityRef entity, EntityPrototype prototype, out ComponentSet overwrittenComponents) {
      if (!Exists(entity)) {
        overwrittenComponents = default;
        return SetResult.EntityDoesNotExist;
      }
      var prototypeRef = EntityPrototypeRef.FromPrototypeAsset(prototype);
      ComponentSet set;
      set = default(ComponentSet);
      var entityHadSomeComponent = MaterializePrototypeInternal(entity, prototype.Container, prototypeRef, overridenComponents: &set);
      overwrittenComponents = set;
      if (prototype.Container.HasAnyListeners) {
        InvokeEntityPrototypeMaterializedListeners(entity, prototype.Container, prototypeRef);
      }
      _SignalOnEntityPrototypeMaterialized?.Invoke(entity, prototypeRef);
      return entityHadSomeComponent ? SetResult.ComponentAdded : SetResult.ComponentUpdated;
    }

    private bool MaterializePrototypeInternal(EntityRef entity, ComponentPrototypeSet container, EntityPrototypeRef prototypeRef, EntityRef[] mapEntities = null, ComponentSet* overridenComponents = default) {
      var entityHadSomeComponent = false;
      var components = container.Components;
      for (int i = 0; i < components.Length; ++i) {
        var componentTypeId = components[i].ComponentTypeId;
        PrototypeMaterializationContext context = new PrototypeMaterializationContext(entity, prototypeRef, container, componentTypeId,
          mapEntities, null
        );
        // AddToEntity returning false means the component already existed and was overwritten. The
        // overwrite is either collected into the caller's set or reported to the validator.
        if (!components[i].AddToEntity(this, entity, context)) {
          entityHadSomeComponent           = true;
          if (overridenComponents != default) {
            overridenComponents->Add(componentTypeId);
          } else {
            PrototypeValidator.ComponentOverwritten(entity, components[i], context);
          }
        }
      }
      return entityHadSomeComponent;
    }

    private void InvokeEntityPrototypeMaterializedListeners(EntityRef entity, ComponentPrototypeSet container, EntityPrototypeRef prototypeRef) {
      foreach (var component in container.Components) {
        if (component is IEntityPrototypeMaterializedListener listener) {
          listener.OnEntityPrototypeMaterialized(this, entity, prototypeRef);
        }
      }
    }

    /// <summary>
    /// Creates an empty entity reference with no attached components.
    /// </summary>
    public EntityRef Create() {
      int             index;
      EntityInfo* entityInfo;
      if (_freeHead != 0){
        index            = _freeHead;
        entityInfo       = _info + index;
        // While a slot is free, its Ref.Index holds the index of the next free slot (set in
        // CommitDestroys), so this pops the head of the free list. Index 0 ends the list because
        // slot 0 is never handed out.
        _freeHead        = entityInfo->Ref.Index;
        --_freeCount;
      } else {
        if (_usedCount == _capacity) {
          // Capacity doubles only when no freed slot is left to reuse. Growing moves _info, so an
          // EntityInfo pointer taken earlier in this method would be stale, which is why
          // entityInfo is read only after this call.
          ChangeCapacity(_capacity * 2);
        }
        index            = _usedCount++;
        entityInfo       = _info + index;
      }
      entityInfo->Ref.Index      = index;
      // A slot's version goes up by one on each create, wrapped into the low 31 bits, and the top
      // bit is then set to mark the slot active. For example, a stored 6 becomes 7 and then
      // 0x80000007, so a ref kept from an earlier life of the slot no longer matches.
      entityInfo->Ref.Version    = (entityInfo->Ref.Version + 1) & int.MaxValue;
      entityInfo->Ref.Version    = entityInfo->Ref.Version | int.MinValue;
      return entityInfo->Ref;
    }
    
    private void ComponentRemoveSignals(EntityRef entity, int componentIndex)
    {
      if (_ComponentSignalsOnRemoved[componentIndex] != null) {
        _ComponentSignalsOnRemoved[componentIndex](entity, _componentBuffers[componentIndex].GetDataPointer(entity));
      }
      if (ComponentTypeId.Callbacks[componentIndex].OnRemoved != null) {
        ComponentTypeId.Callbacks[componentIndex].OnRemoved(this, entity, _componentBuffers[componentIndex].GetDataPointer(entity));
      }
    }

    private void CommitDestroys() {

      QHashCollection* qHashCollections;
      int numCollections;
      FrameMetaData->_entityDestroyList.GetQHashCollections(_frameHeap, out qHashCollections, out numCollections);

      for (int i = 0; i < numCollections; ++i) {
        QHashCollection* collection = qHashCollections + i;
        if (collection->UsedCount == 0)
          break;


        try {
          for (int index = 0; index < collection->UsedCount; ++index) {
            var entry = QHashCollection.GetEntry(_frameHeap, collection, index);
            EntityRef entity = QHashCollection.GetKey<EntityRef>(collection, entry);

            var entityInfo = _info + entity.Index;
            var componentMask = _componentMasks + (entity.Index << _componentMaskIndexShift);
            int componentIndex = 0;
            for (int j = 0; j < _componentMaskBlockCount; ++j) {
              var temp = *(componentMask + j);
              if (temp == 0) {
                componentIndex += ComponentMaskBitsPerBlock;
                continue;
              }

              for (int shortIdx = 0; shortIdx < 2; shortIdx++) {
                uint shorts = ((uint*)(&temp))[shortIdx];
                if (shorts != 0) {
                  for (var intIdx = 0; intIdx < 2; intIdx++) {
                    ushort ints = ((ushort*)(&shorts))[intIdx];
                    if (ints != 0) {
                      for (var byteIdx = 0; byteIdx < 2; byteIdx++) {
                        var b = ((byte*)(&ints))[byteIdx];
                        int offset = 0;
                        for (; b != 0; b >>= 1) {
                          if ((b & 1) == 1) {
                            _componentBuffers[componentIndex + offset].Remove(entity);
                          }
                          ++offset;
                        }
                        componentIndex += 8;
                        if (byteIdx == 1) {
                          // break early
                          break;
                        }
                      }
                    }  else {
                      componentIndex += 16;
                    }
                    if (intIdx == 1) {
                      break;
                    }
                  }
                } else {
                  componentIndex += COMPONENT_MASK_WORD_BITSIZE;
                } 
                if (shortIdx == 1) {
                  break;
                }
              }
              *(componentMask + j) = 0;
            }

            // The destroyed slot is pushed onto the free list, and its Ref.Index is reused as the
            // link to the next free slot. Its version was already bumped in Destroy.
            entityInfo->Ref.Index = _freeHead;
            entityInfo->Flags = 0;
            _freeHead = entity.Index;
            ++_freeCount;
          }
        } finally {
          QHashCollection.Clear(_frameHeap, collection);
        }
      }
      FrameMetaData->_entityDestroyList.Reset(_frameHeap);
    }

    private void CommitRemoves() {

      QHashCollection* qHashCollections;
      int numCollections;
      FrameMetaData->_componentRemovalList.GetQHashCollections(_frameHeap, out qHashCollections, out numCollections);

      for (int i = 0; i < numCollections; ++i) {
        QHashCollection* collection = qHashCollections + i;
        if (collection->UsedCount == 0)
          break;

        try {
          for (int index = 0; index < collection->UsedCount; ++index) {
            var entry = QHashCollection.GetEntry(_frameHeap, collection, index);
            ComponentReference r = QHashCollection.GetKey<ComponentReference>(collection, entry);
            var entity = r.Entity;
            var componentIndex = r.Component;
            // If the entity was destroyed after the removal was queued, its stored version was
            // bumped and its top bit cleared. Applying the same transform to the queued ref makes
            // it match again, so the pending component data is still freed.
            if ((_info[entity.Index].Ref.Version & int.MinValue) == 0x0) {
              // entity invalid, increment version
              entity.Version &= int.MaxValue;
              entity.Version = (entity.Version + 1) & int.MaxValue;
            }

            if ((uint)entity.Index < (uint)_capacity
              && _info[entity.Index].Ref.Version == entity.Version ) {
              // Verification: Make sure the entity version still matches the buffered data
              ulong* componentMask = _componentMasks + (entity.Index << _componentMaskIndexShift);
              // The data is freed only if the bit is still clear. A Set after the Remove turns the
              // bit back on and keeps the data.
              if ((*(componentMask + (componentIndex / ComponentMaskBitsPerBlock)) & (1ul << (componentIndex % ComponentMaskBitsPerBlock))) == 0) {
                _componentBuffers[r.Component].Remove(r.Entity);  
              }
            }
          }
        } finally {
          QHashCollection.Clear(_frameHeap, collection);
        }
      }
      FrameMetaData->_componentRemovalList.Reset(_frameHeap);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void CheckExistsAndThrowIfNot(EntityRef entityRef) {
      if ((uint)entityRef.Index < (uint)_capacity
        && _info[entityRef.Index].Ref.Version == entityRef.Version) {
        return;
      }
      throw new InvalidOperationException($"{entityRef} does not exist");
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void CheckComponentExistsAndThrowIfNot(int componentIndex) {
      if (componentIndex <= 0 || componentIndex >= _componentBuffersLength) {
        throw new System.IndexOutOfRangeException($"Component index '{componentIndex}' does not identify a valid component.");
      }
    }

    [Conditional("DEBUG")]
    private void AssertEntityComponentSetHasComponent(EntityRef entity, int index) {
      ulong* mask     = _componentMasks + (entity.Index << _componentMaskIndexShift);
    }

    internal ComponentDataBuffer* GetDataBuffer<T>() where T : unmanaged, IComponent {
      var componentDataBlock = _componentBuffers + ComponentTypeId<T>.Id;
      return componentDataBlock;
    }

    internal ComponentDataBuffer* GetDataBuffer(int index) {
      return _componentBuffers + index;
    }

    private static int RoundToCulledByteSize(int size) {
      return RoundToCulledWordCount(size) * CULLED_WORD_BYTE_SIZE;
    }

    private static int RoundToCulledWordCount(int size) {
      // This rounds up to whole 64-bit words. For example, 65 entities need 2 words, which is 16
      // bytes.
      return (size + (CULLED_WORD_BIT_SIZE - 1)) / CULLED_WORD_BIT_SIZE;
    }

    internal bool IsSupersetOf(EntityRef entityRef, ComponentSet64 componentMask) {
      ulong* componentMaskPtr = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
      // This compares only the first 64-bit block of the entity's mask.
      return (*componentMaskPtr & componentMask.Set[0]) == componentMask.Set[0];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool IsBuiltInComponentSet(EntityRef entityRef, int componentIndex) {
      ulong* componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
      // This reads only the first 64-bit block, so it is correct only for component indexes below
      // 64.
      return (*componentMask & (1ul << componentIndex)) != 0;
    }

    public T GetSingleton<T>() where T : unmanaged, IComponentSingleton {
      var componentDataBlock = _componentBuffers + ComponentTypeId<T>.Id;
      EntityRef entity = componentDataBlock->SingletonRef;
      if (!entity.IsValid) {
        throw new InvalidOperationException($"{typeof(T).Name} Singleton Not Found");
      }
      return Get<T>(entity);
    }

    /// <summary>
    /// Returns an entityRef refering to the singleton component <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">Type of component.</typeparam>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public EntityRef GetSingletonEntityRef<T>() where T : unmanaged, IComponentSingleton {
      return GetSingletonEntityRefIndexUnchecked(ComponentTypeId<T>.Id);
    }

    /// <summary>
    /// Returns an entityRef refering to the singleton component <paramref name="componentIndex"/>.
    /// </summary>
    /// <param name="componentIndex">Component index returned from the generated method (ComponentTypeId.GetComponentIndex &lt;YourComponentType&gt;()).</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public EntityRef GetSingletonEntityRef(int componentIndex) {
      CheckSingletonAndThrowIfNot(componentIndex);
      return GetSingletonEntityRefIndexUnchecked(componentIndex);
    }

    internal EntityRef GetSingletonEntityRefIndexUnchecked(int componentIndex) {
      var componentDataBlock = _componentBuffers + componentIndex;
      EntityRef entity = componentDataBlock->SingletonRef;
      if (!entity.IsValid) {
        throw new InvalidOperationException($"{ComponentTypeId.Type[componentIndex].Name} Singleton Not Found");
      }
      return entity;
    }

    // When component is attached, assume it is singleton
    public void SetSingleton<T>(T component, EntityRef optionalAddTarget = default) where T : unmanaged, IComponentSingleton {
      var componentDataBlock = _componentBuffers + ComponentTypeId<T>.Id;
      EntityRef entity = componentDataBlock->SingletonRef;

      if (!entity.IsValid) {
        // A default target means a new entity is created to hold the singleton.
        entity = optionalAddTarget == default ? Create() : optionalAddTarget;
        Add<T>(entity, component);
      } else {
        Set<T>(entity, component);
      }
    }

    /// <summary>
    /// Sets and existing singleton component. If the singleton doesn't already exist it is added to
    /// the optionalAddTarget entity if provided, or a new entity created automatically.
    /// </summary>
    /// <param name="componentIndex">Component index returned from the generated method (ComponentTypeId.GetComponentIndex &lt;YourComponentType&gt;()).</param>
    /// <param name="value">Pointer to the component value.</param>
    /// <param name="optionalAddTarget">Optional entity to add the singleton component to, if it's not already added.</param>
    public void SetSingleton(int componentIndex, void* value, EntityRef optionalAddTarget = default) {
      CheckSingletonAndThrowIfNot(componentIndex);
      var componentDataBlock = _componentBuffers + componentIndex;
      EntityRef entity = componentDataBlock->SingletonRef;
      if (!entity.IsValid) {
        // An empty target is detected by a raw value of 0.
        entity = optionalAddTarget.Raw == 0 ? Create() : optionalAddTarget;
        Add(entity, componentIndex, value);
      } else {
        Set(entity, componentIndex, value);
      }
    }

    /// <summary>
    /// Removes an existing strict signleton component from.
    /// </summary>
    /// <typeparam name="T">Type of component</typeparam>
    /// <returns>False if the singleton did not exist.</returns>
    public bool RemoveSingleton<T>() where T : unmanaged, IComponentSingleton {
      var componentDataBlock = _componentBuffers + ComponentTypeId<T>.Id;
      EntityRef entity = componentDataBlock->SingletonRef;
      if (!entity.IsValid) {
        return false;
      }
      return Remove<T>(entity);
    }

    /// <summary>
    /// Removes an existing strict singleton component from.
    /// </summary>
    /// <param name="componentType">Component type Returned from the generated method ComponentTypeId.GetComponentIndex&lt;YourComponentType&gt;().</param>
    /// <returns>False if the singleton did not exist.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool RemoveSingleton(Type componentType) {
      return RemoveSingleton(ComponentTypeId.GetComponentIndex(componentType));
    }

    /// <summary>
    /// Removes an existing strict signleton component from.
    /// </summary>
    /// <param name="componentIndex">Index of Component returned from the generated method (ComponentTypeId.GetComponentIndex &lt;YourComponentType&gt;()).</param>
    /// <returns>False if the singleton did not exist.</returns>
    public bool RemoveSingleton(int componentIndex) {
      CheckSingletonAndThrowIfNot(componentIndex);
      var componentDataBlock = _componentBuffers + componentIndex;
      EntityRef entity = componentDataBlock->SingletonRef;
      if (!entity.IsValid) {
        return false;
      }
      return RemoveComponentIndexUnchecked(entity, componentIndex);
    }

    /// <summary>
    /// returns an entityRef refering to the singleton component <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">Type of component.</typeparam>
    /// <param name="entityRef">EntityRef of singleton component.</param>
    public bool TryGetSingletonEntityRef<T>(out EntityRef entityRef) where T : unmanaged, IComponentSingleton {
      var componentDataBlock = _componentBuffers + ComponentTypeId<T>.Id;
      entityRef = componentDataBlock->SingletonRef;
      return entityRef.IsValid;
    }

    /// <summary>
    /// returns an entityRef refering to the singleton component <paramref name="componentIndex"/>.
    /// </summary>
    /// <param name="componentIndex">Component index returned from the generated method (ComponentTypeId.GetComponentIndex &lt;YourComponentType&gt;()).</param>
    /// <param name="entityRef">EntityRef of singleton component.</param>
    public bool TryGetSingletonEntityRef(int componentIndex, out EntityRef entityRef) {
      CheckSingletonAndThrowIfNot(componentIndex);
      var componentDataBlock = _componentBuffers + componentIndex;
      entityRef = componentDataBlock->SingletonRef;
      return entityRef.IsValid;
    }

    /// <summary>
    /// Gets the singleton value of type T without throwing an exception.
    /// </summary>
    /// <typeparam name="T">Type of component.</typeparam>
    /// <param name="component">Value of the singleton component.</param>
    /// <returns>False if the singleton was not found.</returns>
    public bool TryGetSingleton<T>(out T component) where T : unmanaged, IComponentSingleton {
      var componentDataBlock = _componentBuffers + ComponentTypeId<T>.Id;
      EntityRef entity = componentDataBlock->SingletonRef;
      if (!entity.IsValid) {
        component = default(T);
        return false;
      }

      component = Get<T>(entity);
      return true;
    }

    public T GetOrAddSingleton<T>(EntityRef optionalAddTarget = default) where T : unmanaged, IComponentSingleton {
      var componentDataBlock = _componentBuffers + ComponentTypeId<T>.Id;
      EntityRef entity = componentDataBlock->SingletonRef;

      if (!entity.IsValid) {
        entity = optionalAddTarget == default ? Create() : optionalAddTarget;
        Add<T>(entity);
      }

      return Get<T>(entity);
    }

    internal T* GetPointerSingleton<T>() where T : unmanaged, IComponentSingleton {
      var componentDataBlock = _componentBuffers + ComponentTypeId<T>.Id;
      EntityRef entity = componentDataBlock->SingletonRef;
      if (!entity.IsValid) {
        throw new InvalidOperationException($"{typeof(T).Name} Singleton Not Found");
      }
      return GetPointer<T>(entity);
    }

    internal void* GetPointerSingleton(int componentIndex) {
      CheckSingletonAndThrowIfNot(componentIndex);
      EntityRef entity = _componentBuffers[componentIndex].SingletonRef;
      if (!entity.IsValid) {
        throw new InvalidOperationException($"{ComponentTypeId.Type[componentIndex].Name} Singleton Not Found");
      }
      return GetPointer(entity, componentIndex);
    }

    internal bool TryGetPointerSingleton<T>(out T* component) where T : unmanaged, IComponentSingleton {
      var componentDataBlock = _componentBuffers + ComponentTypeId<T>.Id;
      EntityRef entity = componentDataBlock->SingletonRef;
      if (!entity.IsValid) {
        component = default;
        return false;
      }
      component = GetPointer<T>(entity);
      return true;
    }
    
    internal bool TryGetPointerSingleton(int componentIndex, out void* component) {
      CheckSingletonAndThrowIfNot(componentIndex);
      var componentDataBlock = _componentBuffers + componentIndex;
      EntityRef entity = componentDataBlock->SingletonRef;
      if (!entity.IsValid) {
        component = default;
        return false;
      }
      component = GetPointer(entity, componentIndex);
      return true;
    }

    internal T* GetOrAddSingletonPointer<T>(EntityRef optionalAddTarget = default) where T : unmanaged, IComponentSingleton {
      var componentDataBlock = _componentBuffers + ComponentTypeId<T>.Id;
      EntityRef entity = componentDataBlock->SingletonRef;

      if (!entity.IsValid) {
        entity = optionalAddTarget == default ? Create() : optionalAddTarget;
        Add<T>(entity);
      }

      return GetPointer<T>(entity);
    }
    
    internal void* GetOrAddSingletonPointer(int componentIndex, EntityRef optionalAddTarget = default) {
      CheckSingletonAndThrowIfNot(componentIndex);
      var componentDataBlock = _componentBuffers + componentIndex;
      EntityRef entity = componentDataBlock->SingletonRef;

      if (!entity.IsValid) {
        // This overload checks IsValid, while the typed overloads compare the target with default.
        entity = optionalAddTarget.IsValid ? optionalAddTarget : Create();
        Add(entity, componentIndex, out _);
      }

      return GetPointer(entity, componentIndex);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void CheckSingletonAndThrowIfNot(int componentIndex) {
      if (componentIndex <= 0 || componentIndex >= _componentBuffersLength) {
        throw new System.IndexOutOfRangeException($"Component index '{componentIndex}' does not identify a valid component.");
      }

      if ((ComponentTypeId.Flags[componentIndex] & ComponentFlags.Singleton) == 0) {
        throw new System.InvalidOperationException($"Component of index '{componentIndex}' is not a singleton.");
      };
    }

    /// <summary>
    /// Resolves a <see cref="QListInternal"/> from a given <see cref="Quantum.Collections.QListPtr{T}"/>, but this can also 
    /// produces unsafe behavior: the Pointer returned doesn't check if the internal list data already has been allocated 
    /// or if the ptr type matches the type expected in the method.
    /// </summary>
    /// <returns>An unsafe pointer to the list internal</returns>
    internal QListInternal* ResolveList(Ptr ptr)
    {
      return (QListInternal*)_frameHeap.Void(ptr);
    }

    /// <summary>
    /// Makes the list ready for the next use.
    /// </summary>
    /// <typeparam name="T">Type of elements in the list.</typeparam>
    /// <param name="ptr">The ptr.</param>
    public void FreeList<T>(QListPtr<T> ptr)
      where T : unmanaged {
      ResolveList(ptr).Free();
    }

    /// <inheritdoc cref="FreeList{T}(Quantum.Collections.QListPtr{T})"/>
    public void FreeList<T>(ref QListPtr<T> ptr)
      where T : unmanaged
    {
      ResolveList(ptr).Free();
      ptr = default;
    }

    /// <inheritdoc cref="FreeList{T}(Quantum.Collections.QListPtr{T})"/>
    public bool TryFreeList<T>(QListPtr<T> ptr)
      where T : unmanaged
    {
      if (ptr.Ptr == Ptr.Null)
        return false;
      FreeList(ptr);
      return true;
    }

    /// <inheritdoc cref="FreeList{T}(Quantum.Collections.QListPtr{T})"/>
    public bool TryFreeList<T>(ref QListPtr<T> ptr)
      where T : unmanaged
    {
      if (ptr == default) {
        return false;
      }
      FreeList(ptr);
      ptr = default;
      return true;
    }

    /// <summary>
    /// Resolves the <see cref="QList{T}"/>.
    /// </summary>
    /// <typeparam name="T">Type of elements in the list.</typeparam>
    /// <param name="ptr">The pointer to a list depointed.</param>
    /// <returns>QList structure</returns>
    public QList<T> ResolveList<T>(QListPtr<T> ptr)
      where T : unmanaged {
      return new QList<T>(_frameHeap, (QListInternal*)_frameHeap.Void(ptr.Ptr));
    }

    /// <inheritdoc cref="ResolveList{T}(Quantum.Collections.QListPtr{T})"/>
    public bool TryResolveList<T>(QListPtr<T> ptr, out QList<T> list)
      where T:unmanaged {
      if (ptr.Ptr == Ptr.Null) {
        list = default;
        return false;
      }
      list = ResolveList(ptr);
      return true;
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QList{T}"/>.
    /// </summary>
    /// <typeparam name="T">Type of elements in the list.</typeparam>
    /// <param name="capacity">Initial capacity of the list.</param>
    /// <returns>The <see cref="QList{T}"/>.</returns>
    public QList<T> AllocateList<T>(int capacity = 8)
      where T : unmanaged
    {
      return QList<T>.Allocate(_frameHeap, capacity);
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QList{T}"/>.
    /// </summary>
    [Obsolete("Use either the overload that does not receive a QListPtr<T> or does so with an 'out' parameter.")]
    public QList<T> AllocateList<T>(QListPtr<T> ptr, int capacity = 8)
      where T : unmanaged
    {
      return QList<T>.Allocate(_frameHeap, capacity);
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QList{T}"/>.
    /// </summary>
    /// <typeparam name="T">Type of elements in the list.</typeparam>
    /// <param name="ptr">Resulting QListPtr.</param>
    /// <param name="capacity">Initial capacity of the list.</param>
    /// <returns>The <see cref="QList{T}"/>.</returns>
    public QList<T> AllocateList<T>(out QListPtr<T> ptr, int capacity = 8)
      where T : unmanaged {
      var list = QList<T>.Allocate(_frameHeap, capacity);
      ptr = list;
      return list;
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QList{T}"/>.
    /// </summary>
    /// <typeparam name="T">Type of elements in the list.</typeparam>
    /// <param name="ptr">Resulting QListPtr.</param>
    /// <param name="capacity">Initial capacity of the list.</param>
    /// <returns>The <see cref="QList{T}"/>.</returns>
    public QList<T> TryAllocateList<T>(ref QListPtr<T> ptr, int capacity = 8)
      where T : unmanaged {
      if (ptr != default) {
        return default;
      }
      var list = QList<T>.Allocate(_frameHeap, capacity);
      ptr = list;
      return list;
    }

    /// <summary>
    /// Resolves a <see cref="QHashCollection"/> from a given <see cref="Quantum.Collections.QHashSetPtr{T}"/>, but this can also 
    /// produces unsafe behavior: the Pointer returned doesn't check if the internal list data already has been allocated 
    /// or if the ptr type matches the type expected in the method.
    /// </summary>
    /// <returns>An unsafe pointer to the list internal</returns>
    internal QHashCollection* ResolveHashSet(Ptr ptr)
    {
      return (QHashCollection*)_frameHeap.Void(ptr);
    }

    /// <summary>
    /// Makes the hashmap ready for the next use.
    /// </summary>
    /// <typeparam name="T">Type of elements in the list.</typeparam>
    /// <param name="ptr">The ptr.</param>
    public void FreeHashSet<T>(QHashSetPtr<T> ptr)
      where T : unmanaged, IEquatable<T> {
      ResolveHashSet(ptr).Free();
    }

    /// <inheritdoc cref="FreeHashSet{T}(Quantum.Collections.QHashSetPtr{T})"/>
    public void FreeHashSet<T>(ref QHashSetPtr<T> ptr)
      where T : unmanaged, IEquatable<T>
    {
      ResolveHashSet(ptr).Free();
      ptr = default;
    }

    /// <inheritdoc cref="FreeHashSet{T}(Quantum.Collections.QHashSetPtr{T})"/>
    public bool TryFreeHashSet<T>(QHashSetPtr<T> ptr)
      where T : unmanaged, IEquatable<T>
    {
      if (ptr.Ptr == Ptr.Null)
        return false;
      FreeHashSet(ptr);
      return true;
    }

    /// <inheritdoc cref="FreeHashSet{T}(Quantum.Collections.QHashSetPtr{T})"/>
    public bool TryFreeHashSet<T>(ref QHashSetPtr<T> ptr)
      where T : unmanaged, IEquatable<T>
    {
      if (ptr == default) {
        return false;
      }
      FreeHashSet(ptr);
      ptr = default;
      return true;
    }

    /// <summary>
    /// Resolves the <see cref="QHashSet{T}"/>.
    /// </summary>
    /// <typeparam name="T">Type of elements in the list.</typeparam>
    /// <param name="ptr">The pointer to a hashmap depointed.</param>
    /// <returns>QHashSet structure</returns>
    public QHashSet<T> ResolveHashSet<T>(QHashSetPtr<T> ptr)
      where T : unmanaged, IEquatable<T> {
      return new QHashSet<T>(_frameHeap, (QHashCollection*)_frameHeap.Void(ptr.Ptr));
    }

    /// <inheritdoc cref="ResolveHashSet{T}(Quantum.Collections.QHashSetPtr{T})"/>
    public bool TryResolveHashSet<T>(QHashSetPtr<T> ptr, out QHashSet<T> hashset)
      where T : unmanaged, IEquatable<T> {
      if (ptr.Ptr == Ptr.Null) {
        hashset = default;
        return false;
      }
      hashset = ResolveHashSet(ptr);
      return true;
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QHashSet{T}"/>.
    /// </summary>
    /// <typeparam name="T">Type of elements in the hashmap.</typeparam>
    /// <param name="capacity">Initial capacity of the hashmap.</param>
    /// <returns>The <see cref="QHashSet{T}"/>.</returns>
    public QHashSet<T> AllocateHashSet<T>(int capacity = 8)
      where T : unmanaged, IEquatable<T>
    {
      return QHashSet<T>.Allocate(_frameHeap, capacity);
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QHashSet{T}"/>.
    /// </summary>
    [Obsolete("Use either the overload that does not receive a QHashSetPtr<T> or does so with an 'out' parameter.")]
    public QHashSet<T> AllocateHashSet<T>(QHashSetPtr<T> ptr, int capacity = 8)
      where T : unmanaged, IEquatable<T>
    {
      return QHashSet<T>.Allocate(_frameHeap, capacity);
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QHashSet{T}"/>.
    /// </summary>
    /// <typeparam name="T">Type of elements in the list.</typeparam>
    /// <param name="ptr">Resulting QListPtr.</param>
    /// <param name="capacity">Initial capacity of the hashmap.</param>
    /// <returns>The <see cref="QHashSet{T}"/>.</returns>
    public QHashSet<T> AllocateHashSet<T>(out QHashSetPtr<T> ptr, int capacity = 8)
      where T : unmanaged, IEquatable<T> {
      var hashset = QHashSet<T>.Allocate(_frameHeap, capacity);
      ptr = hashset;
      return hashset;
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QHashSet{T}"/>.
    /// </summary>
    /// <typeparam name="T">Type of elements in the list.</typeparam>
    /// <param name="ptr">Resulting QListPtr.</param>
    /// <param name="capacity">Initial capacity of the hashmap.</param>
    /// <returns>The <see cref="QHashSet{T}"/>.</returns>
    public QHashSet<T> TryAllocateHashSet<T>(ref QHashSetPtr<T> ptr, int capacity = 8)
      where T : unmanaged, IEquatable<T> {
      if (ptr != default) {
        return default;
      }
      var hashset = QHashSet<T>.Allocate(_frameHeap, capacity);
      ptr = hashset;
      return hashset;
    }

    /// <summary>
    /// Resolves a <see cref="QDictionaryInternal"/> from a given <see cref="QDictionaryPtr{K,V}"/>, but this can also 
    /// produces unsafe behavior: the Pointer returned doesn't check if the internal list data already has been allocated 
    /// or if the ptr type matches the type expected in the method.
    /// </summary>
    /// <returns>An unsafe pointer to the list internal</returns>
    internal QDictionaryInternal* ResolveDictionary(Ptr ptr)
    {
      return (QDictionaryInternal*)_frameHeap.Void(ptr);
    }

    /// <summary>
    /// Makes the dictionary ready for the next use.
    /// </summary>
    /// <typeparam name="K">Type of key.</typeparam>
    /// <typeparam name="V">Type of value.</typeparam>
    /// <param name="ptr">Pointer.</param>
    public void FreeDictionary<K, V>(QDictionaryPtr<K, V> ptr)
      where K : unmanaged
      where V : unmanaged
    {
      QDictionaryInternal.Free(_frameHeap, ResolveDictionary(ptr.Ptr));
    }

    /// <inheritdoc cref="FreeDictionary{K,V}(Quantum.Collections.QDictionaryPtr{K,V})"/>
    public void FreeDictionary<K, V>(ref QDictionaryPtr<K, V> ptr)
      where K : unmanaged
      where V : unmanaged
    {
      QDictionaryInternal.Free(_frameHeap, ResolveDictionary(ptr.Ptr));
      ptr = default;
    }

    /// <inheritdoc cref="FreeDictionary{K,V}(Quantum.Collections.QDictionaryPtr{K,V})"/>
    public bool TryFreeDictionary<K, V>(QDictionaryPtr<K, V> ptr)
      where K : unmanaged
      where V : unmanaged
    {
      if (ptr.Ptr == Ptr.Null)
        return false;
      FreeDictionary(ptr);
      return true;
    }

    /// <inheritdoc cref="FreeDictionary{K,V}(Quantum.Collections.QDictionaryPtr{K,V})"/>
    public bool TryFreeDictionary<K, V>(ref QDictionaryPtr<K, V> ptr)
      where K : unmanaged
      where V : unmanaged
    {
      if (ptr == default) {
        return false;
      }
      FreeDictionary(ptr);
      ptr = default;
      return true;
    }

    /// <summary>
    /// Resolves the <see cref="QDictionary{K,V}"/>.
    /// </summary>
    /// <typeparam name="K">Type of key.</typeparam>
    /// <typeparam name="V">Type of value.</typeparam>
    /// <param name="ptr">The pointer to a dictionary depointed.</param>
    /// <returns>QDictionary structure</returns>
    public QDictionary<K, V> ResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr)
      where K : unmanaged, IEquatable<K>
      where V : unmanaged {
      return new QDictionary<K, V>(_frameHeap, (QDictionaryInternal*)_frameHeap.Void(ptr.Ptr));
    }

    /// <inheritdoc cref="ResolveDictionary{K,V}(Quantum.Collections.QDictionaryPtr{K,V})"/>
    public bool TryResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr, out QDictionary<K, V> dictionary)
      where K : unmanaged, IEquatable<K>
      where V : unmanaged {
      if (ptr.Ptr == Ptr.Null) {
        dictionary = default;
        return false;
      }
      dictionary = ResolveDictionary(ptr);
      return true;
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QDictionary{K,V}"/>.
    /// </summary>
    /// <typeparam name="K">Type of key.</typeparam>
    /// <typeparam name="V">Type of value.</typeparam>
    /// <param name="capacity">Initial capacity of dictionary.</param>
    /// <returns>The <see cref="QDictionary{K,V}"/>.</returns>
    public QDictionary<K, V> AllocateDictionary<K, V>(int capacity = 8) 
      where K : unmanaged, IEquatable<K>
      where V : unmanaged
    {
      return QDictionary<K, V>.Allocate(_frameHeap, capacity);
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QDictionary{K,V}"/>.
    /// </summary>
    [Obsolete("Use either the overload that does not receive a QDictionaryPtr<K, V> or does so with an 'out' parameter.")]
    public QDictionary<K, V> AllocateDictionary<K, V>(QDictionaryPtr<K, V> ptr, int capacity = 8) 
      where K : unmanaged, IEquatable<K>
      where V : unmanaged
    {
      return QDictionary<K, V>.Allocate(_frameHeap, capacity);
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QDictionary{K,V}"/>.
    /// </summary>
    /// <param name="ptr">Resulting QDictionaryPtr.</param>
    /// <param name="capacity">Initial capacity of dictionary.</param>
    /// <returns>The <see cref="QDictionary{K,V}"/>.</returns>
    public QDictionary<K, V> AllocateDictionary<K, V>(out QDictionaryPtr<K, V> ptr, int capacity = 8)
      where K : unmanaged, IEquatable<K>
      where V : unmanaged
    {
      var dictionary = this.AllocateDictionary<K, V>(capacity);
      ptr = dictionary;
      return dictionary;
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QDictionary{K,V}"/>.
    /// </summary>
    /// <param name="ptr">Resulting QDictionaryPtr.</param>
    /// <param name="capacity">Initial capacity of dictionary.</param>
    /// <returns>The <see cref="QDictionary{K,V}"/>.</returns>
    public QDictionary<K, V> TryAllocateDictionary<K, V>(ref QDictionaryPtr<K, V> ptr, int capacity = 8)
      where K : unmanaged, IEquatable<K>
      where V : unmanaged
    {
      if (ptr != default) {
        return default;
      }
      var dictionary = this.AllocateDictionary<K, V>(capacity);
      ptr = dictionary;
      return dictionary;
    }
    
    /// <summary>
    /// Resolves the <see cref="QDictionary{K,V}"/>.
    /// </summary>
    /// <typeparam name="K">Type of key.</typeparam>
    /// <typeparam name="V">Type of value.</typeparam>
    /// <param name="ptr">The pointer to a dictionary depointed.</param>
    /// <returns>QDictionary structure</returns>
    public QEnumDictionary<K, V> ResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr, EnumEqualityComparer.Tag _ = default)
      where K : unmanaged, Enum
      where V : unmanaged {
      return new QEnumDictionary<K, V>(_frameHeap, (QDictionaryInternal*)_frameHeap.Void(ptr.Ptr));
    }

    /// <inheritdoc cref="ResolveDictionary{K,V}(Quantum.Collections.QDictionaryPtr{K,V})"/>
    public bool TryResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr, out QEnumDictionary<K, V> dictionary, EnumEqualityComparer.Tag _ = default)
      where K : unmanaged, Enum
      where V : unmanaged {
      if (ptr.Ptr == Ptr.Null) {
        dictionary = default;
        return false;
      }
      dictionary = ResolveDictionary<K, V>(ptr);
      return true;
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QDictionary{K,V}"/>.
    /// </summary>
    /// <typeparam name="K">Type of key.</typeparam>
    /// <typeparam name="V">Type of value.</typeparam>
    /// <param name="capacity">Initial capacity of dictionary.</param>
    /// <returns>The <see cref="QDictionary{K,V}"/>.</returns>
    public QEnumDictionary<K, V> AllocateDictionary<K, V>(int capacity = 8, EnumEqualityComparer.Tag _ = default) 
      where K : unmanaged, Enum
      where V : unmanaged
    {
      return QEnumDictionary<K, V>.Allocate(_frameHeap, capacity);
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QDictionary{K,V}"/>.
    /// </summary>
    [Obsolete("Use either the overload that does not receive a QDictionaryPtr<K, V> or does so with an 'out' parameter.")]
    public QEnumDictionary<K, V> AllocateDictionary<K, V>(QDictionaryPtr<K, V> ptr, int capacity = 8, EnumEqualityComparer.Tag _ = default) 
      where K : unmanaged, Enum
      where V : unmanaged
    {
      return QEnumDictionary<K, V>.Allocate(_frameHeap, capacity);
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QDictionary{K,V}"/>.
    /// </summary>
    /// <param name="ptr">Resulting QDictionaryPtr.</param>
    /// <param name="capacity">Initial capacity of dictionary.</param>
    /// <returns>The <see cref="QDictionary{K,V}"/>.</returns>
    public QEnumDictionary<K, V> AllocateDictionary<K, V>(out QDictionaryPtr<K, V> ptr, int capacity = 8, EnumEqualityComparer.Tag _ = default)
      where K : unmanaged, Enum
      where V : unmanaged
    {
      var dictionary = AllocateDictionary<K, V>(capacity);
      ptr = dictionary;
      return dictionary;
    }

    /// <summary>
    /// Allocates a new instance of <see cref="QDictionary{K,V}"/>.
    /// </summary>
    /// <param name="ptr">Resulting QDictionaryPtr.</param>
    /// <param name="capacity">Initial capacity of dictionary.</param>
    /// <returns>The <see cref="QDictionary{K,V}"/>.</returns>
    public QEnumDictionary<K, V> TryAllocateDictionary<K, V>(ref QDictionaryPtr<K, V> ptr, int capacity = 8, EnumEqualityComparer.Tag _ = default)
      where K : unmanaged, Enum
      where V : unmanaged
    {
      if (ptr != default) {
        return default;
      }
      var dictionary = AllocateDictionary<K, V>(capacity);
      ptr = dictionary;
      return dictionary;
    }


    
    /// <summary>
    /// Prints a Frame to a FramePrinter. Prints all entities both active and in active.
    /// </summary>
    public static void Print(FrameBase r, FramePrinter printer, bool printComponentsChecksum = false) {
      printer.ScopeBegin();
      FrameChecksumerBitStream checksumer = null;
      FrameSerializer checksumerSerializer = null;
      if (printComponentsChecksum) {
        checksumer = new FrameChecksumerBitStream();
        checksumerSerializer = new FrameSerializer(DeterministicFrameSerializeMode.Blit, r, checksumer) { Writing = true };
      }
      // Slot 0 is included here, unlike in GetAllEntityRefs, and it prints as inactive.
      for (int iEntity = 0; iEntity < r._usedCount; ++iEntity) {
        var entity = &r._info[iEntity];
        var isActive = (entity->Ref.Version & int.MinValue) == int.MinValue;
        printer.LineBegin($"Entity #{iEntity}");
        if (isActive) {
          printer.LineEnd();
        } else {
          printer.LineEnd($" <INACTIVE>");
        }
        printer.ScopeBegin();
        printer.AddPointer("Info", r._info + iEntity);
        if (isActive) {
          printer.AddLine("Components: ");
          printer.ScopeBegin();
          for (int i = COMPONENT_START_INDEX; i < r._componentBuffersLength; ++i) {
            if (r.Has(entity->Ref, i) == true) {
              var componentPointer = r._componentBuffers[i].GetDataPointer(entity->Ref);
              printer.AddPointer(ComponentTypeId.Type[i].Name, componentPointer, ComponentTypeId.Type[i]);
              if (printComponentsChecksum)
              {
                // The checksum is reset for each component, so each printed value covers that
                // component alone.
                checksumer.Checksum = 0;
                checksumerSerializer.Reset();
                ComponentTypeId.Callbacks[i].Serialize(componentPointer, checksumerSerializer);
                printer.ScopeBegin();
                printer.AddLine($"<Checksum>: {checksumer.Checksum}");
                printer.ScopeEnd();
              }
            }
          }
          printer.ScopeEnd();
        }
        printer.ScopeEnd();
      }
      printer.ScopeEnd();
    }

    /// <summary>
    /// Copies the state of one frame to another.
    /// </summary>
    /// <param name="to">Frame to copy to.</param>
    /// <param name="from">Frame to copy from.</param>
    public static void Copy(FrameBase to, FrameBase from) {
      using (HostProfiler.Markers.CopyEntityInfo.Start()) {
        // Capacity is matched first so that the raw copies below fit. The target's sparse slices
        // are then laid out with the same stride as the source's.
        if (to._capacity != from._capacity) {
          to.ChangeCapacity(from._capacity);
        }
        Native.Utils.Copy(to._info, from._info, sizeof(EntityInfo) * from._capacity);
        Native.Utils.Copy(to._componentMasks, from._componentMasks, from._componentMaskSize * from._capacity);
        Native.Utils.Copy(to._sparse, from._sparse, from._capacity * from._componentBuffersLength * sizeof(ushort));
      }
      
      using (HostProfiler.Markers.CopyComponentData.Start()) {
        for (int i = COMPONENT_START_INDEX; i < to._componentBuffersLength; ++i) {
          ComponentDataBuffer.Copy(to.Context.Allocator, to._componentBuffers + i, from._componentBuffers + i);
        }
      }

      // The free-list state is copied last, after the slot data, so the target's free list points
      // into the copied _info.
      to._usedCount = from._usedCount;
      to._freeCount = from._freeCount;
      to._freeHead = from._freeHead;
    }

    protected static void Initialize(FrameBase f, EntitiesConfig config, int maxComponents = 256) {
      f._usedCount = COMPONENT_START_INDEX;
      f._freeCount = 0;
      f._freeHead = 0;

      // The capacity is kept at 32 or more, even when the configured capacity is smaller.
      f._capacity = Math.Max(COMPONENT_MASK_WORD_BITSIZE, config.DefaultEntityCapacity);
      f._capacityActual = f._capacity;
      
      if (maxComponents <= 256) {
        f._componentMaskBlockCount = 4;
        // The shift turns an entity index into an offset in ulongs within _componentMasks: a shift
        // of 2 gives 4 ulongs (256 bits) per entity, and a shift of 3 gives 8 ulongs (512 bits).
        f._componentMaskIndexShift = 2;
      } else if (maxComponents <= 512) {
        f._componentMaskBlockCount = ComponentMaskMaxBlockCount;
        f._componentMaskIndexShift = 3;
      } else {
        throw new NotImplementedException("Component count too high");
      }
      // The mask size is in bytes: 4 blocks take 32 bytes per entity and 8 blocks take 64.
      f._componentMaskSize = f._componentMaskBlockCount * 8;

      f._componentMasks = (ulong*)f.Context.Allocator.AllocAndClear(f._componentMaskSize * f._capacity);
      
      // The starting size of the destroy and removal lists is a quarter of the entity capacity,
      // for example 256 for 1024 entities.
      f.FrameMetaData->_entityDestroyList.Allocate<EntityRef, FrameHeap>(f._frameHeap, f._capacity >> 2, 4);
      f.FrameMetaData->_componentRemovalList.Allocate<ComponentReference, FrameHeap>(f._frameHeap, f._capacity >> 2, 4);

      f._culled = (long*)f.Context.Allocator.AllocAndClear(RoundToCulledByteSize(f._capacity));
      f._info  = (EntityInfo*)f.Context.Allocator.AllocAndClear(sizeof(EntityInfo) * f._capacity);
      // Slot 0 is reserved: _usedCount starts at 1 and a _freeHead of 0 means the free list is
      // empty. Its version is int.MaxValue with the top bit clear, so it never counts as an active
      // entity.
      f._info->Ref.Version = int.MaxValue;

      f._componentBuffersLength = ComponentTypeId.Type.Length;
      f._componentBuffers = (ComponentDataBuffer*)f.Context.Allocator.AllocAndClear(sizeof(ComponentDataBuffer) * f._componentBuffersLength);
      for (int i = COMPONENT_START_INDEX; i < f._componentBuffersLength; ++i) {
        f._componentBuffers[i] = ComponentDataBuffer.Create(f.Context.Allocator, config, ComponentTypeId.Type[i], ComponentTypeId.Size[i], ComponentTypeId.Flags[i]);
      }
      f._sparse = (ushort*)f.Context.Allocator.AllocAndClear(f._capacity * f._componentBuffersLength * sizeof(ushort));
      for (int i = COMPONENT_START_INDEX; i < f._componentBuffersLength; ++i) {
        // Each component buffer gets its own slice of the shared sparse array, with _capacity
        // ushorts per component. ChangeCapacity and Copy depend on this layout of component index
        // times capacity.
        f._componentBuffers[i]._sparse = f._sparse + (i * f._capacity);
        f._componentBuffers[i]._sparseCapacity = f._capacity;
      }

    }
    public struct Stats {
      public Heap.Stats HeapStats;
      public int EntityCount;
      public int EntityTotalMemory;
    }

    public partial class Culling {
      private TaskDelegateHandle _cull2DTask;
      private TaskDelegateHandle _cull3DTask;
      private CullingData*       _data;
      struct CullingData {
        public AtomicInt Transform2DSliceIndexer;
        public AtomicInt Transform3DSliceIndexer;
      }

      internal Culling(FrameContext context) {
        _data = context.Allocator.AllocAndClear<CullingData>();
        context.TaskContext.RegisterDelegate(Task_CullTransform2D, "PredictionCulling.2D", ref _cull2DTask);
        context.TaskContext.RegisterDelegate(Task_CullTransform3D, "PredictionCulling.3D", ref _cull3DTask);
      }

      internal void Dispose(FrameContext context) {
        context.Allocator.Free(_data);
        _data = null;
      }
    }

    /// <summary>
    /// Unsafe API for writing less lock wrapped calls to the format's Unsafe
    /// </summary>
    public struct FrameBaseUnsafe : IDisposable {
      FrameBase                                      _f;
      private ReaderWriterLockSlim                  _rwLock;
      private Dictionary<Type, ComponentFilterStructMeta> _filterStructMetaLookup;
      
      public FrameBaseUnsafe(FrameBase frame) {
        _f = frame;
        _rwLock = new ReaderWriterLockSlim();
        _filterStructMetaLookup = new Dictionary<Type, ComponentFilterStructMeta>();
      }

      /// <inheritdoc cref="FrameBase.GetComponentBlockIterator{T}"/>
      public ComponentBlockIterator<T> GetComponentBlockIterator<T>() where T : unmanaged, IComponent {
        return _f.GetComponentBlockIterator<T>();
      }

      public ComponentBlockIterator<T> GetComponentBlockIterator<T>(int offset, int count) where T : unmanaged, IComponent {
        return _f.GetComponentBlockIterator<T>(offset, count);
      }

      /// <summary>
      /// Gets a struct filter for a used defined ECS component type.
      /// </summary>
      /// 
      /// <exception cref="InvalidOperationException">
      /// If the ECS component type was not properly defined to be used with Quantum.
      /// </exception>
      public ComponentFilterStruct<T> FilterStruct<T>(ComponentSet without = default, ComponentSet any = default, int? offset = default, int? count = default) where T : unmanaged
      {
        _rwLock.EnterReadLock();
        bool exists;
        ComponentFilterStructMeta meta;
        try {
          exists = _filterStructMetaLookup.TryGetValue(typeof(T), out meta);
        } finally {
          _rwLock.ExitReadLock();
        }

        if (!exists) {
          _rwLock.EnterWriteLock();
          try {
            // This checks again under the write lock, because another thread may have added the
            // entry between releasing the read lock and taking the write lock.
            if (!_filterStructMetaLookup.TryGetValue(typeof(T), out meta)) {
              _filterStructMetaLookup.Add(typeof(T), meta = ComponentFilterStructMeta.Create<T>());
              
            }
          } finally {
            _rwLock.ExitWriteLock();
          }
        }
        
        return new ComponentFilterStruct<T>(_f, meta, without, any, offset, count);
      }

      public ComponentGetter<T> ComponentGetter<T>() where T : unmanaged
      {
        _rwLock.EnterReadLock();
        bool exists;
        ComponentFilterStructMeta meta;
        try {
          exists = _filterStructMetaLookup.TryGetValue(typeof(T), out meta);
        } finally {
          _rwLock.ExitReadLock();
        }

        if (!exists) {
          _rwLock.EnterWriteLock();
          try {
            if (!_filterStructMetaLookup.TryGetValue(typeof(T), out meta)) {
              _filterStructMetaLookup.Add(typeof(T), meta = ComponentFilterStructMeta.Create<T>());
              
            }
          } finally {
            _rwLock.ExitWriteLock();
          }
        }
        return new ComponentGetter<T>(meta);
      }

      /// <inheritdoc cref="FrameBase.GetPointer{T}(Quantum.EntityRef)"/>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* GetPointer<T>(EntityRef entityRef) where T : unmanaged, IComponent
        => _f.GetPointer<T>(entityRef);

      /// <summary>
      /// Returns an unsafe pointer to a component's data.  
      /// Can be obtained without the type generic brackets when using it from SimulationWorld.Unsafe
      /// </summary>
      /// <param name="entityRef">Entity of the component</param>
      /// <param name="componentIndex">Component index returned from the generated method (ComponentTypeId.GetComponentIndex &lt;YourComponentType&gt;())</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void* GetPointer(EntityRef entityRef, int componentIndex)
        => _f.GetPointer(entityRef, componentIndex);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool TryGetPointer<T>(EntityRef entityRef, out T* value) where T : unmanaged, IComponent
        => _f.TryGetPointer<T>(entityRef, out value);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool TryGetPointer(EntityRef entityRef, int componentIndex, out void* value)
        => _f.TryGetPointer(entityRef, componentIndex, out value);

      /// <inheritdoc cref="FrameBase.CommitAllCommands"/>
      public void CommitAllCommands()
      {
        _f.CommitAllCommands();
      }

      /// <inheritdoc cref="FrameBase.GetPointerSingleton{T}()"/>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* GetPointerSingleton<T>() where T : unmanaged, IComponentSingleton
        => _f.GetPointerSingleton<T>();

      /// <inheritdoc cref="FrameBase.GetPointerSingleton(int)"/>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void* GetPointerSingleton(Type componentType)
        => _f.GetPointerSingleton(ComponentTypeId.GetComponentIndex(componentType));

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void* GetPointerSingleton(int componentIndex)
        => _f.GetPointerSingleton(componentIndex);

      /// <inheritdoc cref="FrameBase.TryGetPointerSingleton{T}(out T*)"/>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool TryGetPointerSingleton<T>(out T* component) where T : unmanaged, IComponentSingleton
        => _f.TryGetPointerSingleton<T>(out component);

      /// <inheritdoc cref="FrameBase.TryGetPointerSingleton(int, out void*)"/>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool TryGetPointerSingleton<T>(Type componentType, out void* component)
        => _f.TryGetPointerSingleton(ComponentTypeId.GetComponentIndex(componentType), out component);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool TryGetPointerSingleton(int componentIndex, out void* component)
        => _f.TryGetPointerSingleton(componentIndex, out component);

      /// <inheritdoc cref="FrameBase.GetOrAddSingletonPointer{T}" />
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* GetOrAddSingletonPointer<T>(EntityRef optionalAddTarget = default) where T : unmanaged, IComponentSingleton
        => _f.GetOrAddSingletonPointer<T>(optionalAddTarget);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void* GetOrAddSingletonPointer(int componentIndex, EntityRef optionalAddTarget = default) 
        => _f.GetOrAddSingletonPointer(componentIndex, optionalAddTarget);

      public void Dispose()
      {
        _rwLock?.Dispose();
        _rwLock = null;
      }
    }
  }
}
