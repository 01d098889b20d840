namespace Quantum.Physics2D {
  using System;
  using System.Threading;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Native = Photon.Deterministic.Native;
  using Quantum;
  using Quantum.Core;
  using Quantum.Physics2D;
  using Quantum.Inspector;
  using Quantum.Allocator;
  #if QUANTUM_UNITY
  using UnityEngine;
  using UnityEngine.Scripting;
  #endif
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct Hit {
    public const Int32 SIZE = 72;
    [FieldOffset(0)]
    private UInt16 _isTrigger;
    [FieldOffset(2)]
    [Obsolete("Use GetShape instead, to retrieve the shape\'s UserTag.")]
    public UInt16 ShapeUserTag;
    [FieldOffset(4)]
    internal Int32 _staticColliderIndex;
    private const Int32 PenetrationOffset = 8;
    [FieldOffset(8)]
    [FieldOverlap(8)]
    public FP OverlapPenetration;
    [FieldOffset(8)]
    [FieldOverlap(8)]
    public FP CastDistanceNormalized;
    private const Int32 EntityOffset = 16;
    [FieldOffset(16)]
    [FieldOverlap(16)]
    internal EntityRef _entity;
    [FieldOffset(16)]
    [FieldOverlap(16)]
    internal AssetGuid _mapGuid;
    [FieldOffset(24)]
    internal Int64 sqrDistance;
    private const Int32 FirstVector2 = 32;
    [FieldOffset(32)]
    public FPVector2 Point;
    [FieldOffset(48)]
    public FPVector2 Normal;
    private const Int32 SecondInfo = 64;
    [FieldOffset(64)]
    private Int32 _offsetInCompound;
    [FieldOffset(68)]
    private Int32 _padding;
    public readonly Boolean IsDynamic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return !IsStatic;
      }
    }
    public readonly Boolean IsStatic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return _staticColliderIndex >= 0;
      }
    }
    public readonly Int32 StaticColliderIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return _staticColliderIndex;
      }
    }
    public readonly AssetRef<Map> StaticColliderMapRef {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        if (_staticColliderIndex < 0) {
          return default;
        }
        return new AssetRef<Map>{Id = _mapGuid};
      }
    }
    public Boolean IsTrigger {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get {
        return _isTrigger == 1;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        _isTrigger = (UInt16)(value ? 1 : 0);
      }
    }
    internal Int32 OffsetInCompound {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get {
        return _offsetInCompound;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        _offsetInCompound = value;
      }
    }
    public readonly EntityRef Entity {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        if (_staticColliderIndex >= 0) {
          return default;
        }
        return _entity;
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Shape2D* GetShape(FrameBase f) {
      return GetPhysicsEntry(f)->Shape;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGetShape(FrameBase f, out Shape2D* shape) {
      if (TryGetPhysicsEntry(f, out var entry)) {
        shape = entry->Shape;
        return true;
      }
      shape = default;
      return false;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal Entry2D* GetPhysicsEntry(FrameBase f) {
      if (IsStatic) {
        return f.Physics2D.GetStaticEntry(_mapGuid, _staticColliderIndex);
      }
      if (OffsetInCompound > 0) {
        return f.Physics2D.GetDynamicCompoundEntry(_entity, OffsetInCompound);
      }
      return f.Physics2D.GetDynamicEntry(_entity);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal Boolean TryGetPhysicsEntry(FrameBase f, out Entry2D* entry) {
      if (IsStatic) {
        return f.Physics2D.TryGetStaticEntry(_mapGuid, _staticColliderIndex, out entry);
      }
      if (OffsetInCompound > 0) {
        return f.Physics2D.TryGetDynamicCompoundEntry(_entity, OffsetInCompound, out entry);
      }
      return f.Physics2D.TryGetDynamicEntry(_entity, out entry);
    }
    public void SetHitEntity(EntityRef entity) {
      _entity = entity;
      _staticColliderIndex = -1;
    }
    public void SetHitStaticCollider(Int32 staticColliderIndex, AssetRef<Map> mapRef) {
      _staticColliderIndex = staticColliderIndex;
      _mapGuid = mapRef.Id;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGetStaticCollider(FrameBase f, out MapStaticCollider2D collider) {
      return TryGetStaticCollider((FrameThreadSafe)f, out collider);
    }
    public Boolean TryGetStaticCollider(FrameThreadSafe f, out MapStaticCollider2D collider) {
      if (_staticColliderIndex >= 0 && f.TryFindAsset(_mapGuid, out Map map) && _staticColliderIndex < map.StaticColliders2D.Length) {
        collider = map.StaticColliders2D[_staticColliderIndex];
        return true;
      }
      collider = default;
      return false;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGetStaticData(FrameBase f, out StaticColliderData data) {
      return TryGetStaticData((FrameThreadSafe)f, out data);
    }
    public Boolean TryGetStaticData(FrameThreadSafe f, out StaticColliderData data) {
      if (_staticColliderIndex >= 0 && f.TryFindAsset(_mapGuid, out Map map) && _staticColliderIndex < map.StaticColliders2D.Length) {
        data = map.StaticColliders2D[_staticColliderIndex].StaticData;
        return true;
      }
      data = default;
      return false;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref MapStaticCollider2D GetStaticCollider(FrameBase f) {
      return ref GetStaticCollider((FrameThreadSafe)f);
    }
    public ref MapStaticCollider2D GetStaticCollider(FrameThreadSafe f) {
      return ref f.FindAsset<Map>(_mapGuid).StaticColliders2D[_staticColliderIndex];
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref StaticColliderData GetStaticData(FrameBase f) {
      return ref GetStaticData((FrameThreadSafe)f);
    }
    public ref StaticColliderData GetStaticData(FrameThreadSafe f) {
      return ref f.FindAsset<Map>(_mapGuid).StaticColliders2D[_staticColliderIndex].StaticData;
    }
    public override readonly Int32 GetHashCode() {
      unchecked {
        var hash = 17;
        hash = hash * 31 + _isTrigger.GetHashCode();
        hash = hash * 31 + ShapeUserTag.GetHashCode();
        hash = hash * 31 + _staticColliderIndex.GetHashCode();
        hash = hash * 31 + OverlapPenetration.GetHashCode();
        hash = hash * 31 + _entity.GetHashCode();
        hash = hash * 31 + sqrDistance.GetHashCode();
        hash = hash * 31 + Point.GetHashCode();
        hash = hash * 31 + Normal.GetHashCode();
        hash = hash * 31 + _offsetInCompound.GetHashCode();
        return hash;
      }
    }
  }
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct HitCollection {
    [FieldOffset(0)]
    private Modes _mode;
    [FieldOffset(4)]
    private Int32 _count;
    [FieldOffset(8)]
    private Int32 _capacity;
    [FieldOffset(12)]
    private Int32 _padding;
    [FieldOffset(16)]
    private Hit* _hits;
    public Int32 Count {
      readonly get {
        return _count;
      }
      internal set {
        _count = value;
      }
    }
    public Hit this[Int32 index] {
      get {
        if ((UInt32)index >= (UInt32)_count) {
          throw new IndexOutOfRangeException();
        }
        return _hits[index];
      }
    }
    public readonly Hit* HitsBuffer {
      get {
        return _hits;
      }
    }
    internal readonly Modes Mode {
      get {
        return _mode;
      }
    }
    internal HitCollection(Int32 capacity, Modes mode, FrameContext context) {
      _padding = 0;
      _count = 0;
      _mode = mode;
      _capacity = capacity;
      if (_mode == Modes.Temp) {
        _hits = (Hit*)context.TempAllocateAndClear(_capacity * sizeof(Hit), 8);
      } else {
        _hits = (Hit*)context.Allocator.AllocAndClear(_capacity * sizeof(Hit));
      }
    }
    public Hit[] ToArray() {
      return UnmanagedUtils.ToManagedArray(_hits, _count);
    }
    public void Sort(FPVector2 point) {
      if (_count > 1) {
        for (Int32 i = 0; i < _count; ++i) {
          FPVector2 d = default;
          d.X.RawValue = point.X.RawValue - _hits[i].Point.X.RawValue;
          d.Y.RawValue = point.Y.RawValue - _hits[i].Point.Y.RawValue;
          _hits[i].sqrDistance = ((d.X.RawValue * d.X.RawValue + (1 << 15)) >> 16) + ((d.Y.RawValue * d.Y.RawValue + (1 << 15)) >> 16);
        }
        QuickSort(_hits, 0, _count - 1);
      }
    }
    public void SortCastDistance() {
      if (_count > 1) {
        QuickSortCastDistance(_hits, 0, _count - 1);
      }
    }
    public void Free(Native.Allocator allocator) {
      if (_mode == Modes.Persistent) {
        if (_hits != null) {
          allocator.Free(_hits);
          _hits = null;
        }
        _capacity = 0;
        _count = 0;
      }
    }
    public void Reset() {
      _count = 0;
    }
    public void Add(Hit hit, FrameContext context) {
      if (_count == _capacity) {
        ExpandCapacity(_capacity * 2, context);
      }
      _hits[_count++] = hit;
    }
    private void ExpandCapacity(Int32 newCapacity, FrameContext context) {
      Hit* newBuffer;
      if (_mode == Modes.Temp) {
        newBuffer = (Hit*)context.TempAllocateAndClear(newCapacity * sizeof(Hit), 8);
      } else {
        newBuffer = (Hit*)context.Allocator.AllocAndClear(newCapacity * sizeof(Hit));
      }
      Native.Utils.Copy(newBuffer, _hits, sizeof(Hit) * _capacity);
      if (_mode != Modes.Temp) {
        context.Allocator.Free(_hits);
      }
      _hits = newBuffer;
      _capacity = newCapacity;
    }
    private void QuickSort(Hit* A, Int32 lo, Int32 hi) {
      if (lo < hi) {
        Int64 pivot = A[hi].sqrDistance;
        Int32 index = lo;
        for (Int32 j = lo; j < hi; ++j) {
          if (A[j].sqrDistance < pivot) {
            Hit tmp = A[index];
            A[index] = A[j];
            A[j] = tmp;
            index++;
          }
        }
        Hit tmp1 = A[index];
        A[index] = A[hi];
        A[hi] = tmp1;
        Int32 partition = index;
        QuickSort(A, lo, partition - 1);
        QuickSort(A, partition + 1, hi);
      }
    }
    private void QuickSortCastDistance(Hit* hit, Int32 lo, Int32 hi) {
      if (lo >= hi) {
        return;
      }
      Int64 pivot = hit[hi].CastDistanceNormalized.RawValue;
      Int32 index = lo;
      for (Int32 j = lo; j < hi; ++j) {
        if (hit[j].CastDistanceNormalized.RawValue < pivot) {
          Hit tmp = hit[index];
          hit[index] = hit[j];
          hit[j] = tmp;
          index++;
        }
      }
      Hit tmp1 = hit[index];
      hit[index] = hit[hi];
      hit[hi] = tmp1;
      Int32 partition = index;
      QuickSortCastDistance(hit, lo, partition - 1);
      QuickSortCastDistance(hit, partition + 1, hi);
    }
    internal enum Modes {
      None,
      Temp,
      Persistent,
    }
  }
  [StructLayout(LayoutKind.Explicit)]
  internal unsafe partial struct Bucket {
    public const Int32 SIZE = 208;
    private const Int32 OFFSET_STABBING_LISTS = 16;
    private const Int32 OFFSET_BUFFER = 80;
    private const Int32 OFFSET_ENDPOINTS = 176;
    [FieldOffset(0)]
    public Int32 Index;
    [FieldOffset(4)]
    public Int32 CollisionManifoldsProcessCount;
    [FieldOffset(8)]
    public Int32 TriggerManifoldsProcessCount;
    [FieldOffset(12)]
    private readonly Int32 _padding;
    [FieldOffset(16)]
    public PhysicsCommon.StabbingList StaticsStabbingList;
    [FieldOffset(48)]
    public PhysicsCommon.StabbingList DynamicsStabbingList;
    [FieldOffset(80)]
    public PhysicsCommon.UnsafeBuffer<CollisionManifold2D> CollisionManifoldsBuffer;
    [FieldOffset(104)]
    public PhysicsCommon.UnsafeBuffer<ManifoldData2D> TriggerManifoldsBuffer;
    [FieldOffset(128)]
    public PhysicsCommon.UnsafePointerBuffer<CollisionManifold2D> SolverManifoldsBuffer;
    [FieldOffset(152)]
    public PhysicsCommon.UnsafeBuffer<QueryManifold> QueryManifoldsBuffer;
    [FieldOffset(176)]
    public PhysicsCommon.BucketEndPointData EndPointData;
    public readonly CollisionManifold2D* CollisionManifolds {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        var buffer = CollisionManifoldsBuffer;
        return buffer.GetBuffer();
      }
    }
    internal readonly ManifoldData2D* TriggerManifolds {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        var buffer = TriggerManifoldsBuffer;
        return buffer.GetBuffer();
      }
    }
    public readonly CollisionManifold2D** SolverManifolds {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        var buffer = SolverManifoldsBuffer;
        return buffer.GetBuffer();
      }
    }
    public readonly QueryManifold* QueryManifolds {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        var buffer = QueryManifoldsBuffer;
        return buffer.GetBuffer();
      }
    }
    public CollisionManifold2D* GetNextCollisionManifold(Photon.Deterministic.Native.Allocator allocator) {
      return CollisionManifoldsBuffer.GetNextEntry(allocator, out var _);
    }
    public ManifoldData2D* GetNextTriggerManifold(Photon.Deterministic.Native.Allocator allocator) {
      var ptr = TriggerManifoldsBuffer.GetNextEntry(allocator, out var _);
      ptr->IsTrigger = true;
      return ptr;
    }
    public QueryManifold* GetNextQueryManifold(Photon.Deterministic.Native.Allocator allocator, out Int32 index) {
      return QueryManifoldsBuffer.GetNextEntry(allocator, out index);
    }
    public Int32 GetNextCollisionManifoldToProcess() {
      return Interlocked.Increment(ref CollisionManifoldsProcessCount) - 1;
    }
    public Int32 GetNextTriggerManifoldToProcess() {
      return Interlocked.Increment(ref TriggerManifoldsProcessCount) - 1;
    }
    public void ClearAndResetBuffers() {
      CollisionManifoldsBuffer.Clear(true);
      CollisionManifoldsBuffer.Reset();
      CollisionManifoldsProcessCount = 0;
      TriggerManifoldsBuffer.Clear(true);
      TriggerManifoldsBuffer.Reset();
      TriggerManifoldsProcessCount = 0;
      SolverManifoldsBuffer.Clear(true);
      SolverManifoldsBuffer.Reset();
      QueryManifoldsBuffer.Clear(true);
      QueryManifoldsBuffer.Count = 1;
    }
  }
}
