/*
 * Wraps a FrameBase together with a thread index so that simulation code can read entities,
 * components, assets, collections and physics through one value. Almost every member forwards
 * straight to the wrapped frame. The thread index is used in only two ways. It selects the
 * per-thread entry of the 2D and 3D physics APIs, and it decides IsMainThread. Converting to
 * FrameBase drops the index, and converting back always yields index 0.
 */
namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;
  using Collections;
  using Photon.Analyzer;
  using Photon.Deterministic;
  using Quantum.Core;

  /// <summary>
  /// Because this is a struct, a copy carries the same frame reference and thread index, so every
  /// copy forwards to one shared FrameBase. A default(FrameThreadSafe) holds a null frame.
  /// IsMainThread then returns false, while members that read through _frame throw
  /// NullReferenceException.
  /// </summary>
  public struct FrameThreadSafe {
    /// <summary>
    /// The frame that every forwarding member reads through. It is assigned only by the constructor
    /// and is not checked for null there.
    /// </summary>
    FrameBase _frame;
    /// <summary>
    /// The index that selects entries in Physics2D.ThreadSafe and Physics3D.ThreadSafe. The value 0
    /// is what IsMainThread treats as the main thread.
    /// </summary>
    int _thread;

    public readonly int Thread {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _thread; }
    }

    public readonly int UpdateRate {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.UpdateRate; }
    }

    /// <summary>
    /// The null check comes first so that a default-constructed wrapper reports false instead of
    /// throwing. For example, (FrameThreadSafe)frame with a non-null frame gives thread 0 and so
    /// returns true, while a wrapper built with thread 2 returns false.
    /// </summary>
    public readonly bool IsMainThread {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame != null && _thread == 0; }
    }

    public readonly int Number {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.Number; }
    }

    public readonly bool IsPredicted {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.IsPredicted; }
    }

    public readonly bool IsVerified {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.IsVerified; }
    }

    public readonly FrameContext Context {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.Context; }
    }

    public readonly LayerInfo Layers {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.Layers; }
    }

    public readonly Map Map {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.Map; }
    }

    public readonly FP DeltaTime {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.DeltaTime; }
    }

    /// <summary>
    /// Unlike most members, this result depends on _thread. Two wrappers over the same frame with
    /// threads 0 and 1 get different entries of ThreadSafe, not one shared API object.
    /// </summary>
    public readonly Quantum.Physics2D.PhysicsEngine2D.Api.ThreadSafeApi Physics2D {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.Physics2D.ThreadSafe[_thread]; }
    }

    /// <summary>
    /// Picks the 3D physics API in the same way, by indexing the frame's ThreadSafe entries with
    /// _thread.
    /// </summary>
    public readonly Quantum.Physics3D.PhysicsEngine3D.Api.ThreadSafeApi Physics3D {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.Physics3D.ThreadSafe[_thread]; }
    }

    /// <summary>
    /// Returns the frame's physics state pointer as it is, so every wrapper over the same frame
    /// gets the same pointer whatever its thread index.
    /// </summary>
    internal readonly unsafe PhysicsEngineState* _physicsStateInternal2D {
      get { return _frame._physicsStateInternal2D; }
    }

    internal readonly unsafe PhysicsEngineState* _physicsStateInternal3D {
      get { return _frame._physicsStateInternal3D; }
    }

    /// <summary>
    /// The constructor is internal, so outside this assembly a wrapper comes only from the explicit
    /// conversion, which fixes the thread at 0. Neither argument is validated here.
    /// </summary>
    internal FrameThreadSafe(FrameBase frame, int thread) {
      _frame = frame;
      _thread = thread;
    }

    /// <summary>
    /// Turns a heap Ptr into a raw address by using the wrapped frame's heap. The overload below
    /// goes the other way.
    /// </summary>
    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void* Void(Ptr ptr) {
      return _frame.Heap.Void(ptr);
    }

    /// <summary>
    /// Turns a raw address back into a Ptr through the same heap, so the two Void overloads are
    /// inverse directions of one mapping.
    /// </summary>
    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Ptr Void(void* ptr) {
      return _frame.Heap.Void(ptr);
    }

    /// <summary>
    /// The implicit conversion lets a wrapper be passed where a FrameBase is expected, but the
    /// result keeps no thread index.
    /// </summary>
    [AotSafeTrim]
    public static implicit operator FrameBase(FrameThreadSafe f) {
      return f._frame;
    }

    /// <summary>
    /// The explicit conversion always uses thread 0. A wrapper with thread 3 that is converted to
    /// FrameBase and then back therefore reports Thread 0 and uses the thread-0 physics APIs.
    /// </summary>
    [AotSafeTrim]
    public static explicit operator FrameThreadSafe(FrameBase f) {
      return new FrameThreadSafe(f, 0);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T Get<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      return _frame.Get<T>(entityRef);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGet<T>(EntityRef entityRef, out T value) where T : unmanaged, IComponent {
      return _frame.TryGet<T>(entityRef, out value);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Has<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      return _frame.Has<T>(entityRef);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Has(EntityRef entityRef, int componentIndex) {
      return _frame.Has(entityRef, componentIndex);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Exists(EntityRef entityRef) {
      return _frame.Exists(entityRef);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsCulled(EntityRef entityRef) {
      return _frame.IsCulled(entityRef);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsCullable(EntityRef entityRef) {
      return _frame.IsCullable(entityRef);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool LoadAsset(AssetGuid guid) {
      return _frame.LoadAsset(guid);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool DisposeAsset(AssetGuid guid) {
      return _frame.DisposeAsset(guid);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void DisposeAsset(string path, DatabaseType dbType = DatabaseType.AssetDB) {
      _frame.DisposeAsset(path, dbType);
    }

    /// <summary>
    /// Looks the asset up by guid through the frame's internal lookup. The AssetRef overloads below
    /// do the same using assetRef.Id.
    /// </summary>
    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(AssetGuid guid) where T : AssetObject {
      return _frame.FindAssetInternal<T>(guid);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(AssetRef assetRef) where T : AssetObject {
      return _frame.FindAssetInternal<T>(assetRef.Id);
    }

    /// <summary>
    /// Returns true when the looked-up asset passes IsNotNull, and otherwise returns false with
    /// asset set to whatever the lookup produced.
    /// </summary>
    [Obsolete("Use TryFindAsset<T>(AssetRef, out T) instead.")]
    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool FindAsset<T>(AssetRef assetRef, out T asset) where T : AssetObject {
      asset = _frame.FindAssetInternal<T>(assetRef.Id);
      return asset.IsNotNull();
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(AssetRef<T> assetRef) where T : AssetObject {
      return _frame.FindAssetInternal<T>(assetRef.Id);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryFindAsset<T>(AssetGuid guid, out T asset) where T : AssetObject {
      return _frame.TryFindAssetInternal<T>(guid, out asset);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryFindAsset<T>(AssetRef assetRef, out T asset) where T : AssetObject {
      return _frame.TryFindAssetInternal<T>(assetRef.Id, out asset);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryFindAsset<T>(AssetRef<T> assetRef, out T asset) where T : AssetObject {
      return _frame.TryFindAssetInternal<T>(assetRef.Id, out asset);
    }

    /// <summary>
    /// Path lookups pass dbType through, and it defaults to AssetDB when the caller omits it.
    /// </summary>
    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(string path, DatabaseType dbType = DatabaseType.AssetDB) where T : AssetObject {
      return _frame.FindAssetInternal<T>(path, dbType);
    }

    /// <summary>
    /// The public signature puts out asset before dbType so that dbType can stay optional. The
    /// frame call takes them in the order path, dbType, out asset.
    /// </summary>
    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryFindAsset<T>(string path, out T asset, DatabaseType dbType = DatabaseType.AssetDB) where T : AssetObject {
      return _frame.TryFindAssetInternal<T>(path, dbType, out asset);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe bool TryGetPointer<T>(EntityRef entityRef, out T* value) where T : unmanaged, IComponent {
      return _frame.TryGetPointer(entityRef, out value);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe bool TryGetPointer(EntityRef entityRef, int componentIndex, out void* value) {
      return _frame.TryGetPointer(entityRef, componentIndex, out value);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe T* GetPointer<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      return _frame.GetPointer<T>(entityRef);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void* GetPointer(EntityRef entityRef, int componentIndex) {
      return _frame.GetPointer(entityRef, componentIndex);
    }

    [AotSafeTrim]
    public ComponentIterator<T> GetComponentIterator<T>() where T : unmanaged, IComponent {
      return _frame.GetComponentIterator<T>();
    }

    [AotSafeTrim]
    public ComponentBlockIterator<T> GetComponentBlockIterator<T>() where T : unmanaged, IComponent {
      return _frame.GetComponentBlockIterator<T>();
    }

    [AotSafeTrim]
    public ComponentBlockIterator<T> GetComponentBlockIterator<T>(int start, int offset) where T : unmanaged, IComponent {
      return _frame.GetComponentBlockIterator<T>(start, offset);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentSet GetComponentSet(EntityRef entityRef) {
      return _frame.GetComponentSet(entityRef);
    }

    /// <summary>
    /// The plain int index is cast to PlayerRef before it is forwarded, so callers pass a raw
    /// player index.
    /// </summary>
    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public DeterministicInputFlags GetPlayerInputFlags(int index) {
      return _frame.GetPlayerInputFlags((PlayerRef)index);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public QList<T> ResolveList<T>(QListPtr<T> ptr) where T : unmanaged {
      return _frame.ResolveList(ptr);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public QDictionary<K, V> ResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr) where K : unmanaged, IEquatable<K> where V : unmanaged {
      return _frame.ResolveDictionary(ptr);
    }

    /// <summary>
    /// The unused Tag parameter gives this overload a signature distinct from the IEquatable one
    /// above. Generic constraints alone cannot tell two C# overloads apart. When a call omits the
    /// tag, constraint checking then picks this overload for enum keys and the other for all other
    /// keys.
    /// </summary>
    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public QEnumDictionary<K, V> ResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr, EnumEqualityComparer.Tag _ = default) where K : unmanaged, Enum where V : unmanaged {
      return _frame.ResolveDictionary(ptr, default(EnumEqualityComparer.Tag));
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public QHashSet<T> ResolveHashSet<T>(QHashSetPtr<T> ptr) where T : unmanaged, IEquatable<T> {
      return _frame.ResolveHashSet(ptr);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryResolveList<T>(QListPtr<T> ptr, out QList<T> list) where T : unmanaged {
      return _frame.TryResolveList(ptr, out list);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr, out QDictionary<K, V> dictionary) where K : unmanaged, IEquatable<K> where V : unmanaged {
      return _frame.TryResolveDictionary(ptr, out dictionary);
    }

    /// <summary>
    /// This overload is already distinct through its out parameter type, QEnumDictionary, so the
    /// tag is supplied only on the forwarded call.
    /// </summary>
    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr, out QEnumDictionary<K, V> dictionary) where K : unmanaged, Enum where V : unmanaged {
      return _frame.TryResolveDictionary(ptr, out dictionary, default(EnumEqualityComparer.Tag));
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryResolveHashSet<T>(QHashSetPtr<T> ptr, out QHashSet<T> hashSet) where T : unmanaged, IEquatable<T> {
      return _frame.TryResolveHashSet(ptr, out hashSet);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T GetSingleton<T>() where T : unmanaged, IComponentSingleton {
      return _frame.GetSingleton<T>();
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public EntityRef GetSingletonEntityRef<T>() where T : unmanaged, IComponentSingleton {
      return _frame.GetSingletonEntityRef<T>();
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public EntityRef GetSingletonEntityRef(int componentIndex) {
      return _frame.GetSingletonEntityRef(componentIndex);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetSingleton<T>(out T component) where T : unmanaged, IComponentSingleton {
      return _frame.TryGetSingleton(out component);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetSingletonEntityRef<T>(out EntityRef entityRef) where T : unmanaged, IComponentSingleton {
      return _frame.TryGetSingletonEntityRef<T>(out entityRef);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetSingletonEntityRef(int componentIndex, out EntityRef entityRef) {
      return _frame.TryGetSingletonEntityRef(componentIndex, out entityRef);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe T* GetPointerSingleton<T>() where T : unmanaged, IComponentSingleton {
      return _frame.GetPointerSingleton<T>();
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void* GetPointerSingleton(int componentIndex) {
      return _frame.GetPointerSingleton(componentIndex);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe bool TryGetPointerSingleton<T>(out T* component) where T : unmanaged, IComponentSingleton {
      return _frame.TryGetPointerSingleton(out component);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe bool TryGetPointerSingleton(int componentIndex, out void* component) {
      return _frame.TryGetPointerSingleton(componentIndex, out component);
    }

    /// <summary>
    /// The without and any sets are forwarded unchanged. Both default to an empty default
    /// ComponentSet, so by default no extra exclusion or any-of condition is added. The overloads
    /// for two to eight component types below follow the same pattern.
    /// </summary>
    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [ThreadSafe()]
    public ComponentFilter<T0> Filter<T0>(ComponentSet without = default, ComponentSet any = default)
      where T0 : unmanaged, IComponent {
      return _frame.Filter<T0>(without, any);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [ThreadSafe()]
    public ComponentFilter<T0, T1> Filter<T0, T1>(ComponentSet without = default, ComponentSet any = default)
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent {
      return _frame.Filter<T0, T1>(without, any);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [ThreadSafe()]
    public ComponentFilter<T0, T1, T2> Filter<T0, T1, T2>(ComponentSet without = default, ComponentSet any = default)
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent
      where T2 : unmanaged, IComponent {
      return _frame.Filter<T0, T1, T2>(without, any);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [ThreadSafe()]
    public ComponentFilter<T0, T1, T2, T3> Filter<T0, T1, T2, T3>(ComponentSet without = default,
      ComponentSet any = default)
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent
      where T2 : unmanaged, IComponent
      where T3 : unmanaged, IComponent {
      return _frame.Filter<T0, T1, T2, T3>(without, any);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [ThreadSafe()]
    public ComponentFilter<T0, T1, T2, T3, T4> Filter<T0, T1, T2, T3, T4>(ComponentSet without = default,
      ComponentSet any = default)
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent
      where T2 : unmanaged, IComponent
      where T3 : unmanaged, IComponent
      where T4 : unmanaged, IComponent {
      return _frame.Filter<T0, T1, T2, T3, T4>(without, any);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [ThreadSafe()]
    public ComponentFilter<T0, T1, T2, T3, T4, T5> Filter<T0, T1, T2, T3, T4, T5>(ComponentSet without = default,
      ComponentSet any = default)
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent
      where T2 : unmanaged, IComponent
      where T3 : unmanaged, IComponent
      where T4 : unmanaged, IComponent
      where T5 : unmanaged, IComponent {
      return _frame.Filter<T0, T1, T2, T3, T4, T5>(without, any);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [ThreadSafe()]
    public ComponentFilter<T0, T1, T2, T3, T4, T5, T6> Filter<T0, T1, T2, T3, T4, T5, T6>(
      ComponentSet without = default, ComponentSet any = default)
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent
      where T2 : unmanaged, IComponent
      where T3 : unmanaged, IComponent
      where T4 : unmanaged, IComponent
      where T5 : unmanaged, IComponent
      where T6 : unmanaged, IComponent {
      return _frame.Filter<T0, T1, T2, T3, T4, T5, T6>(without, any);
    }

    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [ThreadSafe()]
    public ComponentFilter<T0, T1, T2, T3, T4, T5, T6, T7> Filter<T0, T1, T2, T3, T4, T5, T6, T7>(
      ComponentSet without = default, ComponentSet any = default)
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent
      where T2 : unmanaged, IComponent
      where T3 : unmanaged, IComponent
      where T4 : unmanaged, IComponent
      where T5 : unmanaged, IComponent
      where T6 : unmanaged, IComponent
      where T7 : unmanaged, IComponent {
      return _frame.Filter<T0, T1, T2, T3, T4, T5, T6, T7>(without, any);
    }

    /// <summary>
    /// This goes through the frame's Unsafe API instead of the frame itself. Null offset and count
    /// are passed through unchanged, so how the range is interpreted is left to FilterStruct.
    /// </summary>
    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentFilterStruct<T> FilterStruct<T>(ComponentSet without = default, ComponentSet any = default,
      int? offset = null, int? count = null) where T : unmanaged {
      return _frame.Unsafe.FilterStruct<T>(without, any, offset, count);
    }

    /// <summary>
    /// The getter is also obtained through the frame's Unsafe API. T is constrained only to
    /// unmanaged here, not to IComponent.
    /// </summary>
    [AotSafeTrim]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentGetter<T> ComponentGetter<T>()
      where T : unmanaged {
      return _frame.Unsafe.ComponentGetter<T>();
    }

    /// <summary>
    /// This returns a copy of this wrapper, with the same frame and thread, so code written as
    /// f.Unsafe.FilterStruct or f.Unsafe.ComponentGetter compiles whether f is a frame or this
    /// wrapper.
    /// </summary>
    [Obsolete("This is for convenience only, when Frame/FrameBase with FrameThreadSafe. Please use the FrameThreadSafe directly.")]
    public readonly FrameThreadSafe Unsafe {
      [AotSafeTrim, MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return this; }
    }
  }
}
