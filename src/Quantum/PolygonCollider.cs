using System;
using Photon.Deterministic;

namespace Quantum {
  /// <summary>
  /// The runtime <see cref="PolygonCollider"/> instance.
  /// </summary>
  [Serializable]
  [Quantum.Migration.IgnoreInAssetObjectCheck]
  public class PolygonCollider : AssetObject {
    /// <summary>
    /// The collider's polygon vertices.
    /// </summary>
    /// <remarks>
    /// Preferably the vertices are defined clockwise.<br />
    /// A collider with more than 8 vertices has no effect, yet.
    /// </remarks>
    public FPVector2[] Vertices;

    /// <summary>
    /// The collider's polygon normals. They will be created automatically.
    /// </summary>
    public FPVector2[] Normals;

    /// <summary>
    /// Not in use, yet.
    /// </summary>
    [NonSerialized]
    internal FP Radius;

    /// <summary>
    /// The polygons centroid, will be calculated and can be used for shifting the polygon into a certain direction.
    /// </summary>
    [NonSerialized]
    internal FPVector2 Centroid;

    /// <summary>
    /// The precomputed collider data.
    /// </summary>
    [NonSerialized]
    internal PolygonColliderRuntimeData RuntimeData;

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public PolygonCollider Settings { get { return this; } }

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject { get { return this; } }

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public PolygonCollider AssetObjectT { get { return this; } }

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public PolygonCollider GetUnityAsset() { return this; }

    /// <summary>
    /// Create a new asset.
    /// </summary>
    /// <remarks>
    /// The new asset id needs to be set manually to avoid collisions with existing assets.
    /// </remarks>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static PolygonCollider Create() {
      return AssetObject.Create<PolygonCollider>();
    }

    /// <summary>
    /// Create a new asset.
    /// </summary>
    /// <remarks>
    /// The new asset id needs to be set manually to avoid collisions with existing assets.
    /// </remarks>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static PolygonCollider Create(Action<PolygonCollider> initializer) {
      return AssetObject.Create(initializer);
    }

    /// <summary>
    /// Called by the asset database when freshly loaded.
    /// </summary>
    public override void Loaded(IResourceManager assets, Native.Allocator allocator) {
      // Winding is normalized in place before anything else, so the radius, normals and centroid
      // below are all computed from the counter-clockwise order, whatever order the asset was
      // authored in.
      FPVector2.MakeCounterClockWise(Vertices);

      Radius   = FPVector2.CalculatePolygonRadius(Vertices);
      // Normals are always recomputed here, which overwrites any serialized values.
      Normals  = FPVector2.CalculatePolygonNormals(Vertices);
      Centroid = FPVector2.CalculatePolygonCentroid(Vertices);

      // Native runtime data is only built when a resource manager is present, and only once; a
      // reload keeps the existing buffer instead of allocating a second one.
      if (assets != null && !RuntimeData.IsValid) {
        // This buffer is taken from the passed allocator, and Disposed must return it to that same
        // allocator.
        RuntimeData = PolygonColliderRuntimeData.Create(Vertices, Normals, allocator);
      }
    }

    /// <summary>
    /// Called by the asset database when unloaded.
    /// </summary>
    public override void Disposed(IResourceManager assets, Native.Allocator allocator) {
      // Freeing is guarded by IsValid, so a double dispose or a dispose without a prior load does
      // nothing. The result of Free is stored back so IsValid reflects the released state.
      if (assets != null && RuntimeData.IsValid) {
        RuntimeData = RuntimeData.Free(allocator);
      }
    }
  }
}
