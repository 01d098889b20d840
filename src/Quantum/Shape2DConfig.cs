/*
 * Describes a 2D physics shape as serializable data and builds a Quantum Shape2D from it on a
 * given frame. A non-compound config is copied into a temporary CompoundShapeData2D, and that
 * struct's CreateShape does the build for each shape type. A compound config instead creates a
 * persistent compound and adds one child shape per CompoundShapes entry, each built the same way.
 * Copy and CopyToConfig move field values from one config, or from an entry, into another.
 */
using System;
using Photon.Deterministic;

namespace Quantum {
  [Serializable]
  public class Shape2DConfig  {
    public Shape2DType       ShapeType;
    public AssetRef<PolygonCollider> PolygonCollider;
    public FP                CircleRadius      = FP._0_50;
    /// <summary>
    /// CapsuleSize holds full width and height, so the default (1, 2) gives radius 0.5 and extent
    /// 2/2 - 0.5 = 0.5; unlike the entry struct, negative sizes are not clamped here.
    /// </summary>
    public FP                CapsuleRadius     => CapsuleSize.X / 2;
    public FP                CapsuleExtent     => CapsuleSize.Y / 2 - CapsuleRadius;
    public FPVector2         CapsuleSize       = new FPVector2(1, 2);
    public FP                EdgeExtent        = FP._0_50;
    public FPVector2         BoxExtents        = FPVector2.One * FP._0_50;
        
    public FPVector2         PositionOffset    = FPVector2.Zero; 
    [Rotation2D, Unit(Units.Degrees)]
    public FP                RotationOffset    = FP._0;
    public ushort            UserTag           = 0; 

    [ReadOnly]
    public bool               IsPersistent = true;

    public CompoundShapeData2D[] 
                            CompoundShapes;

    /// <summary>
    /// Builds the compound from CompoundShapes or delegates to the entry builder; IsPersistent is
    /// not read on either path.
    /// </summary>
    public Shape2D CreateShape(Quantum.Core.FrameBase f) {
      Shape2D result;

      if (ShapeType == Shape2DType.Compound) {
        result = Shape2D.CreatePersistentCompound();
        result.UserTag = UserTag;

        // A null CompoundShapes yields an empty compound that still carries the UserTag.
        if (CompoundShapes != null) {
          result.Compound.ReserveCapacity(f, CompoundShapes.Length);

          foreach (var compoundShapeData in CompoundShapes) {
            Shape2D shape = compoundShapeData.CreateShape(f);
            result.Compound.AddShape(f, ref shape, true);
          }
        }
      } else {
        // Only the single-shape fields are copied into the temporary entry; IsPersistent and
        // CompoundShapes are not part of it.
        var compoundData = new CompoundShapeData2D(this);
        result = compoundData.CreateShape(f);
      }

      return result;
    }

    /// <summary>
    /// The context is ignored and the incoming shape is overwritten with a freshly created one.
    /// </summary>
    public void Materialize(Quantum.Core.FrameBase f, ref Shape2D shape, in PrototypeMaterializationContext context) {
      shape = CreateShape(f);
    }

    /// <summary>
    /// Returns false and leaves `to` untouched when `from` is null; otherwise overwrites every
    /// field of `to` and returns true.
    /// </summary>
    public static bool Copy(Shape2DConfig from, Shape2DConfig to) {
      if (from == null) {
        return false;
      }
      {
        to.ShapeType = from.ShapeType;
        to.PolygonCollider = from.PolygonCollider;
        to.CircleRadius = from.CircleRadius;
        to.EdgeExtent = from.EdgeExtent;
        to.BoxExtents = from.BoxExtents;
        to.CapsuleSize = from.CapsuleSize;
        to.PositionOffset = from.PositionOffset;
        to.RotationOffset = from.RotationOffset;
        to.UserTag = from.UserTag;
        to.IsPersistent = from.IsPersistent;
        if (from.CompoundShapes == null) {
          to.CompoundShapes = null;
        } else {
          // The existing array is reused when the lengths match; the elements are structs, so each
          // slot receives its own copy of the source entry.
          if (to.CompoundShapes == null || to.CompoundShapes.Length != from.CompoundShapes.Length) {
            to.CompoundShapes = new CompoundShapeData2D[from.CompoundShapes.Length];
          }
          for (int Idx = 0; Idx < from.CompoundShapes.Length; Idx++) {
            to.CompoundShapes[Idx] = from.CompoundShapes[Idx];
          }
        }
      }
      return true;
    }

    [Serializable]
    public struct CompoundShapeData2D {
      /// <summary>
      /// Takes the single-shape fields from a config and marks the entry as not set from a source
      /// collider.
      /// </summary>
      public CompoundShapeData2D(Shape2DConfig fromConfig) {
        IsSetFromSourceCollider = false;

        ShapeType = fromConfig.ShapeType;
        PolygonCollider = fromConfig.PolygonCollider;
        CircleRadius = fromConfig.CircleRadius;
        CapsuleSize = fromConfig.CapsuleSize;
        EdgeExtent = fromConfig.EdgeExtent;
        BoxExtents = fromConfig.BoxExtents;

        PositionOffset = fromConfig.PositionOffset;
        RotationOffset = fromConfig.RotationOffset;
        UserTag = fromConfig.UserTag;
      }

      /// <summary>
      /// Writes the entry back into a config, leaving the config's IsPersistent and CompoundShapes
      /// as they were.
      /// </summary>
      public void CopyToConfig(Shape2DConfig toConfig) {
        toConfig.ShapeType = ShapeType;
        toConfig.PolygonCollider = PolygonCollider;
        toConfig.CircleRadius = CircleRadius;
        toConfig.CapsuleSize = CapsuleSize;
        toConfig.EdgeExtent = EdgeExtent;
        toConfig.BoxExtents = BoxExtents;

        toConfig.PositionOffset = PositionOffset;
        toConfig.RotationOffset = RotationOffset;
        toConfig.UserTag = UserTag;
      }

      public Shape2DType       ShapeType;
      public AssetRef<PolygonCollider> PolygonCollider;
      public FP                CircleRadius;
      /// <summary>
      /// Negative size components are clamped to zero, so a size of (-1, 2) gives radius 0 and
      /// extent 2/2 - 0 = 1.
      /// </summary>
      public FP                CapsuleRadius => FPMath.Max(CapsuleSize.X, 0) / 2;
      public FP                CapsuleExtent => FPMath.Max(CapsuleSize.Y, 0) / 2 - CapsuleRadius;
      public FPVector2         CapsuleSize;
      public FP                EdgeExtent;

      public FPVector2         BoxExtents;

      public FPVector2         PositionOffset;
      [Rotation2D, Unit(Units.Degrees)]
      public FP                RotationOffset;
      public ushort            UserTag;      

      /// <summary>
      /// Set to false by the config constructor and not read by CreateShape.
      /// </summary>
      public bool              IsSetFromSourceCollider;

      public Shape2D CreateShape(Quantum.Core.FrameBase f) {
        var result = new Shape2D();
        // Scales the degree value by 1144/65536, adding half of 65536 before the shift so the
        // result rounds to nearest; 90 degrees becomes about 1.571.
        var rotationOffset = FP.FromRaw((RotationOffset.RawValue * 1144L + 32768L) >> 16);
        // Any other type, such as Compound, leaves the default Shape2D, which still receives the
        // UserTag below.
        switch (ShapeType) {
          case Shape2DType.Box:
            result = Shape2D.CreateBox(BoxExtents, PositionOffset, rotationOffset);
            break;
          case Shape2DType.Circle:
            result = Shape2D.CreateCircle(CircleRadius, PositionOffset);
            break;
          case Shape2DType.Edge:
            result = Shape2D.CreateEdge(EdgeExtent, PositionOffset, rotationOffset);
            break;
          case Shape2DType.Capsule:
            result = Shape2D.CreateCapsule(CapsuleRadius, CapsuleExtent, PositionOffset, rotationOffset);
            break;
          case Shape2DType.Polygon:
            // Polygon data comes from the frame's asset lookup by id, so the referenced asset must
            // resolve on the frame passed in.
            PolygonCollider collider = f.FindAsset<PolygonCollider>( this.PolygonCollider.Id);
            result = Shape2D.CreatePolygon(collider, PositionOffset, rotationOffset);
            break;
        }

        result.UserTag = UserTag;

        return result;
      }
    }

  }

}
