namespace Quantum.Physics3D
{
  using System;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using Quantum.Core;
  using System.Runtime.InteropServices;

  /// <summary>
  /// <para>Holds information about a hit or a query overlap.</para>
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct Hit3D {

    // ============= Header ================ |
    public const int SIZE = 88;

    // ============ Bitfield =============[2] |
    [FieldOffset(0)]                            private  ushort _isTrigger;
    /// <summary>
    /// Bytes 2 to 3 sit between the trigger flag and the static index, so the FieldOffset values
    /// below must keep this four-byte header packed.
    /// </summary>
    [FieldOffset(2)]
    [Obsolete("Use GetShape instead, to retrieve the shape's UserTag.")]
    public ushort ShapeUserTag;
    /// <summary>
    /// A negative value marks a dynamic hit and any value of zero or more marks a static one.
    /// IsDynamic, IsStatic, Entity and the entry lookups all branch on this sign alone.
    /// </summary>
    [FieldOffset(4)]                            internal int _staticColliderIndex;

    // ============ First ================ [8] |
    private const int PenetrationOffset = sizeof(ushort) + sizeof(ushort) + sizeof(int);
    /// <summary>
    /// Penetration and cast fraction share the same eight bytes at offset 8. A hit carries only one
    /// of them, so writing either one overwrites the other.
    /// </summary>
    [FieldOffset(PenetrationOffset)]
    [FieldOverlap(PenetrationOffset)]
    public FP OverlapPenetration;
    [FieldOffset(PenetrationOffset)]
    [FieldOverlap(PenetrationOffset)]
    public FP CastDistanceNormalized;

    /// <summary>
    /// Offset 16. The entity and the map guid share storage here, and which one is meaningful
    /// depends on the sign of _staticColliderIndex.
    /// </summary>
    private const int EntityOffset = PenetrationOffset + sizeof(long);
    [FieldOffset(EntityOffset)]
    [FieldOverlap(EntityOffset)]
    internal EntityRef _entity;
    [FieldOffset(EntityOffset)]
    [FieldOverlap(EntityOffset)]
    internal AssetGuid _mapGuid;

    /// <summary>
    /// This field is written by HitCollection3D.Sort and then read as the sort key, so its value
    /// only means something right after a sort.
    /// </summary>
    [FieldOffset(EntityOffset + sizeof(long))] internal long sqrDistance;

    /// <summary>
    /// Offset 32. The three raw fixed-point longs of Point end at 56, and Normal then fills 56 to
    /// 80.
    /// </summary>
    private const int FirstVector3 = EntityOffset + sizeof(long) + sizeof(long);
    [FieldOffset(FirstVector3)]                 public FPVector3 Point;
    [FieldOffset(FirstVector3 + sizeof(long) * 3)] public FPVector3 Normal;

    /// <summary>
    /// Offset 80 is the end of Normal. These two ints make up the final eight bytes, so they must
    /// stay inside SIZE = 88.
    /// </summary>
    private const int SecondInfo = 80;
    [FieldOffset(SecondInfo)]                   private int _offsetInCompound; // compound shapes
    /// <summary>
    /// This is stored as index + 1, so the zero left by a cleared struct reads back as -1 through
    /// TriangleIndex.
    /// </summary>
    [FieldOffset(SecondInfo + sizeof(int))]     private int _triangleIndex;    // triangle data
    
    //---- Properties-------------------------------------------------------------------------------

    /// <summary>
    /// <para>If <see langword="true"/> <see cref="Entity"/> identifies the hit's entry.</para>
    /// </summary>
    public readonly bool IsDynamic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _staticColliderIndex < 0;
    }

    /// <summary>
    /// <para>If <see langword="true"/> <see cref="StaticColliderIndex"/> identifies the hit's static collider in <see cref="StaticColliderMapRef"/>.</para>
    /// </summary>
    public readonly bool IsStatic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _staticColliderIndex >= 0;
    }

    /// <summary>
    /// The index for the hit's static collider in <see cref="StaticColliderMapRef"/>.
    /// </summary>
    public readonly int StaticColliderIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _staticColliderIndex;
    }

    /// <summary>
    /// The reference to the map containing the hit's static collider. 
    /// </summary>
    public readonly AssetRef<Map> StaticColliderMapRef {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        // For a dynamic hit the shared bytes hold the entity, so the default reference is returned
        // rather than reinterpreting those bytes as a map guid.
        if (_staticColliderIndex < 0) {
          return default;
        }
        return new AssetRef<Map> { Id = _mapGuid };
      }
    }

    /// <summary>
    /// <para>True if the hit is a trigger.</para>
    /// </summary>
    public bool IsTrigger {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _isTrigger == 1;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _isTrigger = (ushort)(value ? 1 : 0);
    }

    /// <summary>
    /// <para>If the collider is part of a compound structure, this is its index.</para>
    /// </summary>
    internal int OffsetInCompound {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _offsetInCompound;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _offsetInCompound = value;
    }

    /// <summary>
    /// <para>Triangle index for mesh shapes.</para>
    /// </summary>
    public int TriangleIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _triangleIndex - 1;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _triangleIndex = value + 1;
    }

    /// <summary>
    /// <para>The entity of the hit.</para>
    /// </summary>
    public readonly EntityRef Entity {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _staticColliderIndex >= 0 ? default : _entity;
    }

    /// <summary>
    /// <para>Returns the hit's shape.</para>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Shape3D* GetShape(FrameBase f) {
      var entry = GetPhysicsEntry(f);
      return entry->Shape;
    }

    /// <summary>
    /// <para>Try to return the hit's shape.</para>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetShape(FrameBase f, out Shape3D* shape) {
      if (TryGetPhysicsEntry(f, out var entry) == true) {
        shape = entry->Shape;
        return true;
      }
      shape = null;
      return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal Entry3D* GetPhysicsEntry(FrameBase f) {
      // The order of checks matters. Static is tested first because _offsetInCompound is only
      // consulted for dynamic hits.
      if (_staticColliderIndex >= 0) {
        return f.Physics3D.GetStaticEntry(_mapGuid, _staticColliderIndex);
      }

      // Only values greater than zero count as a compound offset, so zero means the entity's own
      // top-level entry.
      if (_offsetInCompound > 0) {
        return f.Physics3D.GetDynamicCompoundEntry(_entity, _offsetInCompound);
      }

      return f.Physics3D.GetDynamicEntry(_entity);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryGetPhysicsEntry(FrameBase f, out Entry3D* entry) {
      if (_staticColliderIndex >= 0) {
        return f.Physics3D.TryGetStaticEntry(_mapGuid, _staticColliderIndex, out entry);
      }

      if (_offsetInCompound > 0) {
        return f.Physics3D.TryGetDynamicCompoundEntry(_entity, _offsetInCompound, out entry);
      }

      return f.Physics3D.TryGetDynamicEntry(_entity, out entry);
    }

    //---- Public methods--------------------------------------------------------------------------

    /// <summary>
    /// <para>Sets the hit entity.</para>
    /// </summary>
    public void SetHitEntity(EntityRef entity) {
      _entity = entity;
      // Clears the static index to a negative value so the shared bytes are read as an entity.
      // Without this, a previously static hit would stay static.
      _staticColliderIndex = -1;
    }

    /// <summary>
    /// <para>Sets the hit static collider.</para>
    /// </summary>
    public void SetHitStaticCollider(int staticColliderIndex, AssetRef<Map> mapRef) {
      // The caller must pass an index of zero or more, or the hit would be treated as dynamic. The
      // guid overwrites the entity bytes.
      _staticColliderIndex = staticColliderIndex;
      _mapGuid = mapRef.Id;
    }

    /// <summary>
    /// <para>Returns a copy of the static's collider data if the hit has one.</para>
    /// </summary>
    /// <param name="f">The frame</param>
    /// <param name="collider">Collider data</param>
    /// <returns>True if the hit has a valid static collider</returns> 
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetStaticCollider(FrameBase f, out MapStaticCollider3D collider) => TryGetStaticCollider((FrameThreadSafe)f, out collider);

    /// <summary>
    /// <para>Returns a copy of the static's collider data if the hit has one.</para>
    /// </summary>
    /// <param name="f">The frame</param>
    /// <param name="collider">Collider data</param>
    /// <returns>True if the hit has a valid static collider</returns> 
    public bool TryGetStaticCollider(FrameThreadSafe f, out MapStaticCollider3D collider) {
      // Each condition guards the next. A negative index, a map that is not found, or an index
      // past the end all give false instead of throwing.
      if (_staticColliderIndex < 0 || !f.TryFindAsset<Map>(_mapGuid, out var map) || _staticColliderIndex >= map.StaticColliders3D.Length) {
        collider = default;
        return false;
      }
      collider = map.StaticColliders3D[_staticColliderIndex];
      return true;
    }

    /// <summary>
    /// <para>Returns a copy of the static's data if the hit has one.</para>
    /// </summary>
    /// <param name="f">The frame</param>
    /// <param name="data">StaticColliderData data</param>
    /// <returns>True if the hit has a valid static collider</returns> 
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetStaticData(FrameBase f, out StaticColliderData data) => TryGetStaticData((FrameThreadSafe)f, out data);

    /// <summary>
    /// <para>Returns a copy of the static's data if the hit has one.</para>
    /// </summary>
    /// <param name="f">The frame</param>
    /// <param name="data">StaticColliderData data</param>
    /// <returns>True if the hit has a valid static collider</returns> 
    public bool TryGetStaticData(FrameThreadSafe f, out StaticColliderData data) {
      if (_staticColliderIndex < 0 || !f.TryFindAsset<Map>(_mapGuid, out var map) || _staticColliderIndex >= map.StaticColliders3D.Length) {
        data = default;
        return false;
      }
      data = map.StaticColliders3D[_staticColliderIndex].StaticData;
      return true;
    }

    /// <summary>
    /// <para>Return a reference to the static's collider on the collection.</para>
    /// </summary>
    /// <param name="f">The frame</param>
    /// <returns>A reference to the static's collider data</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref MapStaticCollider3D GetStaticCollider(FrameBase f) => ref GetStaticCollider((FrameThreadSafe)f);

    /// <summary>
    /// <para>Return a reference to the static's collider on the collection.</para>
    /// </summary>
    /// <param name="f">The frame</param>
    /// <returns>A reference to the static's collider data</returns>
    public ref MapStaticCollider3D GetStaticCollider(FrameThreadSafe f) {
      // Unlike the Try variants, nothing here is checked first. The hit must be static and the map
      // must exist and hold the index.
      var map        = f.FindAsset<Map>(_mapGuid);
      var geometries = map.StaticColliders3D;
      return ref geometries[_staticColliderIndex];
    }

    /// <summary>
    /// <para>Return a reference to the static's <see cref="StaticColliderData"/> on the collection.</para>
    /// </summary>
    /// <param name="f">The frame</param>
    /// <returns>A reference to the static's collider data</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref StaticColliderData GetStaticData(FrameBase f) => ref GetStaticData((FrameThreadSafe)f);

    /// <summary>
    /// <para>Return a reference to the static's <see cref="StaticColliderData"/> on the collection.</para>
    /// </summary>
    /// <param name="f">The frame</param>
    /// <returns>A reference to the static's collider data</returns>
    public ref StaticColliderData GetStaticData(FrameThreadSafe f) {
      var map        = f.FindAsset<Map>(_mapGuid);
      var geometries = map.StaticColliders3D;
      return ref geometries[_staticColliderIndex].StaticData;
    }
    /// <summary>
    /// CastDistanceNormalized and _mapGuid are covered implicitly, because they share bytes with
    /// OverlapPenetration and _entity.
    /// </summary>
    public readonly override int GetHashCode() {
      var hashCode = 17;
      hashCode = hashCode * 31 + _isTrigger.GetHashCode();
      hashCode = hashCode * 31 + ShapeUserTag.GetHashCode();
      hashCode = hashCode * 31 + _staticColliderIndex.GetHashCode();
      hashCode = hashCode * 31 + OverlapPenetration.GetHashCode();
      hashCode = hashCode * 31 + _entity.GetHashCode();
      hashCode = hashCode * 31 + sqrDistance.GetHashCode();
      hashCode = hashCode * 31 + Point.GetHashCode();
      hashCode = hashCode * 31 + Normal.GetHashCode();
      hashCode = hashCode * 31 + _offsetInCompound.GetHashCode();
      hashCode = hashCode * 31 + _triangleIndex.GetHashCode();
      return hashCode;
    }
  }
}
