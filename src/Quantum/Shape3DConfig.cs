/*
 * Describes a 3D collision shape as editable data and turns it into a Shape3D for a frame. A
 * single box, sphere or capsule is built by copying the config into a CompoundShapeData3D and
 * letting that struct create the shape. A compound type instead builds a persistent compound and
 * adds one child per array entry, each created the same way. Copy and CopyToConfig move the same
 * plain fields between config objects and entries.
 */
namespace Quantum
{
  using Photon.Deterministic;
  using System;
  using System.Runtime.CompilerServices;

  [Serializable]
  public class Shape3DConfig
  {
    public Shape3DType ShapeType;
    public FP SphereRadius = FP._0_50;
    public FP CapsuleRadius = FP._0_50;
    public FP CapsuleHeight = FP._2;
    public FPVector3 PositionOffset;
    public FPVector3 BoxExtents = FPVector3.One * FP._0_50;
    [Unit(Units.Degrees)]
    public FPVector3 RotationOffset;
    public ushort UserTag;

    public CompoundShapeData3D[] CompoundShapes = default;

    [ReadOnly]
    public bool IsPersistent = true;

    /// <summary>
    /// Half the height minus the radius: height 2 and radius 0.5 give 0.5.
    /// </summary>
    public FP CapsuleExtent => CapsuleHeight / 2 - CapsuleRadius;

    public Shape3D CreateShape(Core.FrameBase f)
    {
      Shape3D result;
      // Compound configs take geometry only from CompoundShapes, not from this object's own size
      // and offset fields; only UserTag carries over.
      if (ShapeType == Shape3DType.Compound)
      {
        result = Shape3D.CreatePersistentCompound();

        result.UserTag = UserTag;

        // A null array yields an empty compound rather than an error.
        if (CompoundShapes != null)
        {

          // Reserves room for every child before the loop adds them.
          result.Compound.ReserveCapacity(f, CompoundShapes.Length);

          foreach (CompoundShapeData3D compoundShapeData in CompoundShapes)
          {
            // A child whose type is not box, sphere or capsule falls to the default case and
            // becomes an empty Shape3D with only its tag set.
            Shape3D compoundShape = compoundShapeData.CreateShape(f);
            result.Compound.AddShape(f, ref compoundShape, true);
          }
        }

      }
      else
      {
        CompoundShapeData3D compoundShapeData = new CompoundShapeData3D(this);

        result = compoundShapeData.CreateShape(f);
      }

      return result;
    }

    public void Materialize(Core.FrameBase f, ref Shape3D shape, in PrototypeMaterializationContext context)
    {
      // The materialization context is not consulted; the shape is rebuilt from this config and
      // replaces whatever the caller passed in.
      shape = CreateShape(f);
    }

    public static bool Copy(Shape3DConfig from, Shape3DConfig to)
    {
      if (from == null)
      {
        // A null source leaves the target untouched and reports false.
        return false;
      }

      to.ShapeType = from.ShapeType;
      to.SphereRadius = from.SphereRadius;
      to.CapsuleRadius = from.CapsuleRadius;
      to.CapsuleHeight = from.CapsuleHeight;
      to.PositionOffset = from.PositionOffset;
      to.BoxExtents = from.BoxExtents;
      to.RotationOffset = from.RotationOffset;
      to.UserTag = from.UserTag;
      to.IsPersistent = from.IsPersistent;

      // Deep copy compound.
      if (from.CompoundShapes == null)
      {
        to.CompoundShapes = null;
      }
      else
      {
        // The target array is reused when the lengths match and replaced otherwise, so the target
        // never shares the source array.
        if (to.CompoundShapes == null || to.CompoundShapes.Length != from.CompoundShapes.Length)
        {
          to.CompoundShapes = new CompoundShapeData3D[from.CompoundShapes.Length];
        }

        for (int i = 0; i < from.CompoundShapes.Length; ++i)
        {
          // Elements are structs, so assignment copies their values.
          to.CompoundShapes[i] = from.CompoundShapes[i];
        }
      }
      return true;
    }

    [Serializable]
    public struct CompoundShapeData3D
    {
      public Shape3DType ShapeType;
      public FP SphereRadius;
      public FP CapsuleRadius;
      public FP CapsuleHeight;
      public FPVector3 PositionOffset;
      public FPVector3 BoxExtents;
      [Unit(Units.Degrees)]
      public FPVector3 RotationOffset;
      public ushort UserTag;
      public bool IsSetFromSourceCollider;

      /// <summary>
      /// Same half-height-minus-radius formula as the config.
      /// </summary>
      public readonly FP CapsuleExtent => CapsuleHeight / 2 - CapsuleRadius;

      public CompoundShapeData3D(Shape3DConfig fromConfig)
      {
        // Set to false because a config carries no such flag.
        IsSetFromSourceCollider = false;

        ShapeType = fromConfig.ShapeType;

        SphereRadius = fromConfig.SphereRadius;
        CapsuleRadius = fromConfig.CapsuleRadius;
        CapsuleHeight = fromConfig.CapsuleHeight;

        PositionOffset = fromConfig.PositionOffset;
        BoxExtents = fromConfig.BoxExtents;
        RotationOffset = fromConfig.RotationOffset;

        UserTag = fromConfig.UserTag;
      }

      /// <summary>
      /// Leaves the config's CompoundShapes and IsPersistent as they were; IsSetFromSourceCollider
      /// has no counterpart there.
      /// </summary>
      public void CopyToConfig(Shape3DConfig dest)
      {
        dest.ShapeType = ShapeType;

        dest.SphereRadius = SphereRadius;

        dest.CapsuleRadius = CapsuleRadius;
        dest.CapsuleHeight = CapsuleHeight;

        dest.PositionOffset = PositionOffset;
        dest.BoxExtents = BoxExtents;
        dest.RotationOffset = RotationOffset;
        dest.UserTag = UserTag;
      }

      public Shape3D CreateShape(Core.FrameBase f)
      {
        Shape3D result;

        // A zero rotation offset skips the Euler conversion and uses identity; the field is marked
        // as degrees.
        var rotation = RotationOffset.Magnitude.RawValue != 0 ? FPQuaternion.Euler(RotationOffset) : FPQuaternion.Identity;

        switch (ShapeType)
        {
          case Shape3DType.Box:
            result = Shape3D.CreateBox(BoxExtents, PositionOffset, rotation);
            break;
          case Shape3DType.Sphere:
            // Spheres receive no rotation, only radius and offset.
            result = Shape3D.CreateSphere(SphereRadius, PositionOffset);
            break;
          case Shape3DType.Capsule:
            // Capsules take the derived extent, not the full height.
            result = Shape3D.CreateCapsule(CapsuleRadius, CapsuleExtent, PositionOffset, rotation);
            break;
          default:
            result = new Shape3D();
            break;
        }

        // Every case, including the empty default, receives the tag.
        result.UserTag = UserTag;

        return result;
      }
    }
  }
}
