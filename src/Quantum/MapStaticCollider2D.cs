/*
 * A serializable value type describing one static 2D collider: its placement, material, layer,
 * shape type with per-shape sizes, polygon data and static data; capsule radius and extent are
 * derived from CapsuleSize.
 */
namespace Quantum
{
  using System;
  using Photon.Deterministic;
  
  #pragma warning disable 1591

  [Serializable]
  public struct MapStaticCollider2D  {
    public FP Rotation;
    public FPVector2 Position;
    public FP Height;
    public FP VerticalOffset;
    public AssetRef<PhysicsMaterial> PhysicsMaterial;
    public Int32 Layer;
    public Shape2DType ShapeType;
    public FP CircleRadius;
    public FPVector2 BoxExtents;
    public FPVector2 CapsuleSize;
    public readonly FP CapsuleRadius => CapsuleSize.X / FP._2;
    /// <summary>
    /// With CapsuleSize (2, 6), radius is 2/2 = 1 and extent is 6/2 - 1 = 2.
    /// </summary>
    public readonly FP CapsuleExtent => CapsuleSize.Y / FP._2 - CapsuleRadius;
    public FP EdgeExtent;
    public MapStaticCollider2DPolygonData PolygonCollider;
    public StaticColliderData StaticData;
  }
  
  #pragma warning restore 1591
}
