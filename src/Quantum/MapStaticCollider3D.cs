namespace Quantum {
  using System;
  using Photon.Deterministic;

  /// <summary>
  /// A static 3D collider of a <see cref="Map"/>. A mesh collider's triangles are in
  /// <see cref="Map.CollidersRuntimeTriangles"/> under <see cref="StaticColliderData.ColliderIndex"/>.
  /// </summary>
  [Serializable]
  public struct MapStaticCollider3D {
    public FPVector3 Position;
    public FPQuaternion Rotation;
    public AssetRef<PhysicsMaterial> PhysicsMaterial;
    /// <summary>
    /// Smooths sphere contacts on shared mesh edges.
    /// </summary>
    public Boolean SmoothSphereMeshCollisions;
    public Int32 Layer;
    public Shape3DType ShapeType;
    public FP SphereRadius;
    public FPVector3 BoxExtents;
    public FP CapsuleRadius;
    public FP CapsuleExtent;
    public AssetRef<TerrainCollider> TerrainCollider;
    public StaticColliderData StaticData;
  }
}
