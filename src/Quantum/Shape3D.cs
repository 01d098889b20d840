using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum {
  [StructLayout(LayoutKind.Explicit)]
  public partial struct Shape3D {

    /// <summary>
    /// A shape is 8 header bytes followed by the compound payload, the largest member of the
    /// overlapping union; every other shape kind fits inside those bytes.
    /// </summary>
    public const Int32 SIZE = 8 + CompoundShape3D.SIZE;
    /// <summary>
    /// Per-kind data starts at byte 72 so BroadRadius at this offset coincides with
    /// CompoundShape3D._broadRadius (8 + 64) and with the leading broad radius field of BoxShape
    /// and CapsuleShape.
    /// </summary>
    internal const Int32 SHAPE_DATA = 72;

    [FieldOffset(0)] internal Shape3DType _type;
    [FieldOffset(1)] private Byte _padding1;
    [FieldOffset(2)] public UInt16 UserTag;
    [FieldOffset(4)] private Int32 _padding2;

    /// <summary>
    /// Local offset of the shape.
    /// </summary>
    [FieldOffset(8)][FieldOverlap(8)] public Transform3D LocalTransform;
    /// <summary>
    /// Local center of the shape.
    /// </summary>
    [FieldOffset(8)][FieldOverlap(8)] public FPVector3 Centroid;
    /// <summary>
    /// Compound overlaps LocalTransform and Centroid, so a compound shape has no local transform of
    /// its own; its centroid is the first field of the compound data.
    /// </summary>
    [FieldOffset(8)][FieldOverlap(8)][FramePrinter.PrintIf("_type", (Int32)Shape3DType.Compound, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public CompoundShape3D Compound;

    /// <summary>
    /// Radius of a sphere enclosing the shape.
    /// </summary>
    [FieldOffset(SHAPE_DATA)][FieldOverlap(8)] public FP BroadRadius;
    /// <summary>
    /// Mesh, sphere, box, capsule and terrain data share the same bytes; only the member matching
    /// _type is meaningful, and writing one overwrites the others.
    /// </summary>
    [FieldOffset(SHAPE_DATA)][FieldOverlap(8)][FramePrinter.PrintIf("_type", (Int32)Shape3DType.Mesh, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public MeshShape Mesh;
    [FieldOffset(SHAPE_DATA)][FieldOverlap(8)][FramePrinter.PrintIf("_type", (Int32)Shape3DType.Sphere, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public SphereShape Sphere;
    [FieldOffset(SHAPE_DATA)][FieldOverlap(8)][FramePrinter.PrintIf("_type", (Int32)Shape3DType.Box, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public BoxShape Box;
    [FieldOffset(SHAPE_DATA)][FieldOverlap(8)][FramePrinter.PrintIf("_type", (Int32)Shape3DType.Capsule, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public CapsuleShape Capsule;
    [FieldOffset(SHAPE_DATA)][FieldOverlap(8)][FramePrinter.PrintIf("_type", (Int32)Shape3DType.Terrain, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public TerrainShape Terrain;

    /// <summary>
    /// Gets the shape type.
    /// </summary>
    public readonly Shape3DType Type => _type;

    /// <summary>
    /// Constructs a new sphere shape with the the provided properties.
    /// </summary>
    /// <param name="radius">Radius of the sphere.</param>
    /// <param name="posOffset">Optional offset to apply to the local shape position.</param>
    public static Shape3D CreateSphere(FP radius, FPVector3? posOffset = null) {
      return new Shape3D {
        _type = Shape3DType.Sphere,
        Sphere = new SphereShape {
          Radius = radius
        },
        LocalTransform = new Transform3D {
          Position = posOffset ?? FPVector3.Zero,
          Rotation = FPQuaternion.Identity
        },
      };
    }

    /// <summary>
    /// Constructs a new box shape with the the provided properties.
    /// </summary>
    /// <param name="extents">Extents of the box.</param>
    /// <param name="posOffset">Optional offset to apply to the local shape position.</param>
    /// <param name="rotOffset">Optional offset to apply to the local shape rotation.</param>
    public static Shape3D CreateBox(FPVector3 extents, FPVector3? posOffset = null, FPQuaternion? rotOffset = null) {
      return new Shape3D {
        _type = Shape3DType.Box,
        Box = new BoxShape {
          _extents = extents,
          _broadRadius = extents.Magnitude
        },
        LocalTransform = new Transform3D {
          Position = posOffset ?? FPVector3.Zero,
          Rotation = rotOffset ?? FPQuaternion.Identity
        },
      };
    }

    /// <summary>
    /// Constructs a new capsule shape with the the provided properties.
    /// </summary>
    /// <param name="radius">Radius of the capsule (excluding the extent).</param>
    /// <param name="extent">Extent of the capsule, on both sides of the center.</param>
    /// <param name="posOffset">Optional offset to apply to the local shape position.</param>
    /// <param name="rotOffset">Optional offset to apply to the local shape rotation.</param>
    public static Shape3D CreateCapsule(FP radius, FP extent, FPVector3? posOffset = null, FPQuaternion? rotOffset = null) {
      return new Shape3D {
        _type = Shape3DType.Capsule,
        Capsule = new CapsuleShape {
          _broadRadiusVal = (radius + extent),
          Radius = FPMath.Max(radius, 0),
          Extent = FPMath.Max(extent, 0)
        },
        LocalTransform = new Transform3D {
          Position = posOffset ?? FPVector3.Zero,
          Rotation = rotOffset ?? FPQuaternion.Identity
        },
      };
    }

    internal static Shape3D CreateTerrain(TerrainCollider asset) {
      return new Shape3D {
        _type = Shape3DType.Terrain,
        Terrain = new TerrainShape {
          TerrainCollider = (AssetRef<TerrainCollider>)asset,
        }
      };
    }
    
    internal static Shape3D CreateMesh(int meshIndex, FPVector3? posOffset = null, FPQuaternion? rotOffset = null) {
      return new Shape3D {
        _type = Shape3DType.Mesh,
        Mesh = new MeshShape { MeshIndex = meshIndex },
        LocalTransform = new Transform3D {
          Position = posOffset ?? FPVector3.Zero,
          Rotation = rotOffset ?? FPQuaternion.Identity
        },
      };
    }

    /// <summary>
    /// Constructs a new persistent compound shape.
    /// </summary>
    public static Shape3D CreatePersistentCompound() {
      return new Shape3D {
        _type = Shape3DType.Compound,
        Compound = new CompoundShape3D {
          _isPersistent = 1,
        },
      };
    }

    /// <summary>
    /// Gets the farthest point of this shape along the given direction, in the local space of the shape owner.
    /// </summary>
    /// <param name="f">Quantum frame.</param>
    /// <param name="localDir">Direction in local space.</param>
    /// <param name="skipNormalize">Skip normalizing the direction (when it is already normalized).</param>
    public unsafe FPVector3 GetLocalSupport(FrameBase f, FPVector3 localDir, Boolean skipNormalize = false) {
      if (_type == Shape3DType.Compound) {
        FPVector3 bestSupport = default;
        // Dots are compared by raw value, starting from the lowest Int64 so that the first child
        // always wins; an empty compound returns the zero vector.
        Int64 bestDot = Int64.MinValue;
        if (Compound.GetShapes(f, out var shapesBuffer, out var count)) {
          for (Int32 i = 0; i < count; i++) {
            // Each child already returns its support in the owner's local space, including its own
            // offset, so results can be compared directly.
            var support = shapesBuffer[i].GetLocalSupport(f, localDir, skipNormalize);
            var dot = FPVector3.Dot(support, localDir).RawValue;
            if (dot > bestDot) {
              bestDot = dot;
              bestSupport = support;
            }
          }
        }
        return bestSupport;
      }

      // Rotating the direction into shape space is skipped for the identity rotation to save the
      // quaternion products.
      var hasRotation = !FPQuaternion.IsIdentity(LocalTransform.Rotation);
      if (hasRotation) {
        localDir = LocalTransform.Rotation.Conjugated * localDir;
      }

      FPVector3 result = default;
      switch (_type) {
        case Shape3DType.Sphere:
          if (!skipNormalize) {
            localDir = localDir.Normalized;
          }
          result = localDir * Sphere.Radius;
          break;
        case Shape3DType.Box:
          // Only the sign of each component matters, so the box case needs no normalization; a
          // zero component picks the positive extent.
          result.X = localDir.X.RawValue < 0 ? -Box._extents.X : Box._extents.X;
          result.Y = localDir.Y.RawValue < 0 ? -Box._extents.Y : Box._extents.Y;
          result.Z = localDir.Z.RawValue < 0 ? -Box._extents.Z : Box._extents.Z;
          break;
        default:
          // Capsule, mesh and terrain supports are not computed here and come back as the zero
          // vector.
          return default;
      }

      // The support found in shape space is moved back into owner space by the shape's own
      // rotation and offset.
      return LocalTransform.Position + LocalTransform.Rotation * result;
    }

    private FP GetVolume() {
      // Raw fixed-point constants with 16 fraction bits; 274517 / 65536 is about 4.18879.
      const Int64 fourThirdsPiRaw = 274517; // 4/3 * PI
      const Int64 twoPiRaw = 411775;        // 2 * PI

      switch (_type) {
        case Shape3DType.Sphere:
          return Sphere.Radius * Sphere.Radius * Sphere.Radius * FP.FromRaw(fourThirdsPiRaw);
        case Shape3DType.Box:
          // 8 * x * y * z, the extents being half sizes
          return FP.FromRaw((Box._extents.X * Box._extents.Y).RawValue * Box._extents.Z.RawValue >> 13);
        case Shape3DType.Capsule:
          var radiusSqr = Capsule.Radius * Capsule.Radius;
          // The two hemispherical caps together form one full sphere of the capsule radius.
          var spheresVolume = FP.FromRaw(fourThirdsPiRaw) * radiusSqr * Capsule.Radius;
          // Extent reaches both sides of the center, so the cylinder length is 2 * extent and its
          // volume is pi * r^2 * 2 * extent.
          var cylinderVolume = FP.FromRaw(twoPiRaw) * radiusSqr * Capsule.Extent;
          return spheresVolume + cylinderVolume;
        case Shape3DType.Compound:
          return Compound._volume;
        default:
          return default;
      }
    }

    /// <summary>
    /// Returns inertia per unit mass about the given center of mass, adding the parallel axis term
    /// for the offset between com and the shape centroid.
    /// </summary>
    internal unsafe FPVector3 CalculateInertiaTensorFactor(FrameBase f, FPVector3 com) {
      // Parallel axis offset
      var offset = com - Centroid;
      var offsetSqr = new FPVector3(offset.X * offset.X, offset.Y * offset.Y, offset.Z * offset.Z);
      // Each axis gets the squared offset along the other two axes, the parallel axis
      // contribution.
      var factor = new FPVector3(offsetSqr.Y + offsetSqr.Z, offsetSqr.X + offsetSqr.Z, offsetSqr.X + offsetSqr.Y);

      switch (_type) {
        // The capsule adds its own factor to the parallel axis factor computed above, so its
        // offset term enters the result.
        case Shape3DType.Capsule: {
            FP twelve = FP._10 + FP._2;
            FP radiusSqr = Capsule.Radius * Capsule.Radius;
            FP extentSqr = Capsule.Extent * Capsule.Extent;
            FP cylinderPart = FP._3 * Capsule.Extent;
            FP spheresPart = FP._2 * Capsule.Radius;
            // The mass split between cylinder and caps uses a length ratio of 3 * extent to 2 *
            // radius; a capsule with zero radius and zero extent divides by zero here.
            FP cylinderRatio = cylinderPart / (cylinderPart + spheresPart);
            FP spheresRatio = spheresPart / (cylinderPart + spheresPart);
            FP capsuleX = cylinderRatio * ((extentSqr + FP._3 * radiusSqr) / twelve) + FP._2 * spheresRatio * (FP._2 * radiusSqr / FP._5 + extentSqr / FP._2 + cylinderPart * Capsule.Radius / FP._8);
            factor.X += capsuleX;
            factor.Y += cylinderRatio * (radiusSqr / FP._2) + FP._2 * spheresRatio * (FP._2 * radiusSqr / FP._5);
            factor.Z += capsuleX;
            return factor;
          }
        case Shape3DType.Sphere: {
            // 2/5 * r^2
            var sphereFactor = FP.FromRaw((Sphere.Radius.RawValue * Sphere.Radius.RawValue << 1) / (5L << 16));
            factor.X += sphereFactor;
            factor.Y += sphereFactor;
            factor.Z += sphereFactor;
            return factor;
          }
        case Shape3DType.Box: {
            // Raw 21845 over 65536 is one third; box inertia per unit mass is (a^2 + b^2) / 3 with
            // half extents.
            var oneThird = FP.FromRaw(21845);
            var extentsSqr = new FPVector3(Box.Extents.X * Box.Extents.X, Box.Extents.Y * Box.Extents.Y, Box.Extents.Z * Box.Extents.Z);
            factor.X += (extentsSqr.Y + extentsSqr.Z) * oneThird;
            factor.Y += (extentsSqr.X + extentsSqr.Z) * oneThird;
            factor.Z += (extentsSqr.X + extentsSqr.Y) * oneThird;
            return factor;
          }
        case Shape3DType.Compound: {
            if (Compound.GetShapes(f, out var shapesBuffer, out var count)) {
              if (count == 1) {
                // A single child skips the volume weighting, which also avoids dividing by the
                // compound volume.
                return shapesBuffer->CalculateInertiaTensorFactor(f, com);
              }

              FPVector3 weightedSum = default;
              for (Int32 i = 0; i < count; i++) {
                Shape3D* shape = &shapesBuffer[i];
                FP vol = shape->GetVolume();
                weightedSum += shape->CalculateInertiaTensorFactor(f, com) * vol;
              }

              // Children are weighted by volume, so the compound volume must be non-zero here; it
              // is the sum kept by AddShape or ResetCompoundMeta.
              return weightedSum * (FP._1 / Compound._volume);
            }
            return default;
          }
        default:
          InternalLogStreams.LogError?.Log($"Can't compute the inertia factor of shape type {_type}.");
          return default;
      }
    }

    /// <summary>
    /// For non-compound shapes the union bytes are hashed through the box view, covering the
    /// leading radius and the following vector whatever the actual kind.
    /// </summary>
    public readonly override int GetHashCode() {
      unchecked {
        var hashCode = 17;
        hashCode = (hashCode * 31) + _type.GetHashCode();
        hashCode = (hashCode * 31) + UserTag.GetHashCode();
        if (_type == Shape3DType.Compound) {
          hashCode = (hashCode * 31) + Compound.GetHashCode();
        } else {
          hashCode = (hashCode * 31) + LocalTransform.GetHashCode();
          hashCode = (hashCode * 31) + Box._broadRadius.GetHashCode();
          hashCode = (hashCode * 31) + Box._extents.GetHashCode();
        }
        return hashCode;
      }
    }

    [StructLayout(LayoutKind.Explicit)]
    public partial struct CompoundShape3D {
      public const int SIZE = 96;
      private const int DEFAULT_CAPACITY = 4;

      [FieldOffset(0)] internal FPVector3 _centroid;
      [FieldOffset(64)] internal FP _broadRadius;
      [FieldOffset(72)] internal FP _volume;
      /// <summary>
      /// Offset into the frame heap, not a raw pointer; it is resolved through f.Heap.Void on every
      /// access because the heap may move or roll back.
      /// </summary>
      [FieldOffset(80)][FramePrinter.Ptr(typeof(Shape3D))] internal Ptr _shapesBuffer;
      [FieldOffset(84)] internal UInt16 _count;
      [FieldOffset(86)] internal UInt16 _capacity;
      [FieldOffset(88)] internal Byte _isPersistent;
      // There are 3 bytes padding here
      [FieldOffset(92)] private Int32 _padding;

      /// <summary>
      /// Returns true if this is a persistent (non-frame-allocated) data structure.
      /// </summary>
      public readonly bool IsPersistent => _isPersistent == 1;

      public readonly Int32 Count => _count;
      public readonly Int32 Capacity { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _capacity; }

      /// <summary>
      /// Add a shape to this compound shape and automatically updates the compound meta (generally the default).
      /// </summary>
      /// <param name="f">Quantum frame.</param>
      /// <param name="shape">Shape to add.</param>
      /// <param name="updateCompoundMeta">Choose to skip automatic compound metadata if you plan to call <see cref="ResetCompoundMeta(FrameBase)"/> after all shapes have been added to improve performance.</param>
      public unsafe void AddShape(FrameBase f, ref Shape3D shape, Boolean updateCompoundMeta = true) {
        Shape3D* shapesBuffer = EnsureCapacity(f);
        // The shape is copied by value; later changes to the caller's shape do not reach the
        // compound.
        shapesBuffer[_count++] = shape;

        if (updateCompoundMeta == false)
          return;

        // The previous weighted sum is rebuilt from the stored centroid and volume so the new
        // centroid is a volume-weighted average of all children.
        var centroidTimesVolume = _centroid * _volume;

        var shapeVol = shape.GetVolume();
        var shapeCentroid = shape.Centroid;

        _volume += shapeVol;
        // Shapes without volume, such as meshes and terrain, can leave the total at zero, in which
        // case the centroid falls back to the origin.
        if (_volume == FP._0) {
          _centroid = FPVector3.Zero;
        } else {
          _centroid = (centroidTimesVolume + (shapeCentroid * shapeVol)) / _volume;
        }

        var r = shape.BroadRadius.RawValue;
        { // Add offset from world origin
          // A nested compound has no local position (its bytes hold compound data), so only other
          // kinds add their offset to the enclosing radius.
          if (shape._type != Shape3DType.Compound) {
            if (shape.LocalTransform.Position.X.RawValue != 0 || 
                shape.LocalTransform.Position.Y.RawValue != 0 || 
                shape.LocalTransform.Position.Z.RawValue != 0) {
              // The radius bounds the child relative to the compound origin: child radius plus
              // distance of the child's origin.
              r += shape.LocalTransform.Position.Magnitude.RawValue;
            }
          }
        }

        if (r > _broadRadius.RawValue) {
          _broadRadius.RawValue = r;
        }
      }

      /// <summary>
      /// Removes all or a subset of child shapes from this compound shape and can update compound meta info.
      /// </summary>
      /// <param name="f">Quantum frame.</param>
      /// <param name="userTag">Filter which shapes to remove. If null it removes all shapes.</param>
      /// <param name="resetCompoundMeta">Update compound shape meta.</param>
      /// <param name="removeFromNested">Recursively move nested compound shapes.</param>
      /// <returns></returns>
      public unsafe Boolean RemoveShapes(FrameBase f, int? userTag = null, Boolean resetCompoundMeta = true, Boolean removeFromNested = true) {
        if (_count == 0)
          return false;

        Shape3D* shapesBuffer = (Shape3D*)f.Heap.Void(_shapesBuffer);

        Boolean removed = false;
        // Removal swaps the last shape into the freed slot, so order is not preserved and the
        // index stays put to recheck the moved shape.
        if (userTag != null) {
          var tag = userTag.Value;
          for (var i = 0; i < _count;) {
            var shape = &shapesBuffer[i];
            // Nested compounds are filtered first, so a nested compound that itself matches the
            // tag is still removed after its children were pruned.
            if ((shape->_type == Shape3DType.Compound) & removeFromNested) {
              removed |= shape->Compound.RemoveShapes(f, userTag, resetCompoundMeta, true);
            }
            if (shape->UserTag == tag) {
              --_count;
              removed = true;
              if (i < _count) {
                *shape = shapesBuffer[_count];
              }
            } else {
              ++i;
            }
          }
          if (removed && resetCompoundMeta) {
            ResetCompoundMeta(f);
          }
        } else {
          // Release nested compound persistent buffers.
          for (Int32 i = 0; i < _count; i++) {
            var shape = &shapesBuffer[i];
            if (shape->_type == Shape3DType.Compound) {
              shape->Compound.FreePersistent(f);
            }
          }
          _count = 0;
          removed = true;
          if (resetCompoundMeta) {
            _broadRadius = default;
            _volume = default;
            _centroid = default;
          }
        }

        return removed;
      }

      /// <summary>
      /// Get the shapes buffer and count from this compound shape.
      /// </summary>
      /// <param name="f">Quantum frame.</param>
      /// <param name="shapesBuffer"></param>
      /// <param name="count"></param>
      /// <returns></returns>
      public unsafe Boolean GetShapes(FrameBase f, out Shape3D* shapesBuffer, out int count) {
        // Count is set even when false is returned, so callers may read zero; the buffer is null
        // in that case.
        count = _count;
        if (_count > 0) {
          shapesBuffer = (Shape3D*)f.Heap.Void(_shapesBuffer);
          return true;
        }
        shapesBuffer = null;
        return false;
      }

      /// <summary>
      /// Resets meta info like <see cref="_centroid"/>, <see cref="_broadRadius"/>, and <see cref="_volume"/>.
      /// </summary>
      /// <param name="f">Quantum frame.</param>
      public unsafe void ResetCompoundMeta(FrameBase f) {
        _centroid = default;
        _volume = default;
        _broadRadius = default;

        if (_count > 0) {
          Shape3D* shapesBuffer = (Shape3D*)f.Heap.Void(_shapesBuffer);

          FPVector3 centroidSum = default;

          for (Int32 i = 0; i < _count; i++) {
            Shape3D* shape = &shapesBuffer[i];
            FP vol = shape->GetVolume();
            _volume += vol;
            var shapeCenter = shape->Centroid;
            centroidSum += shapeCenter * vol;

            var r = shape->BroadRadius.RawValue;
            { // Add offset from world origin
              if (shape->_type != Shape3DType.Compound) {
                if (shape->LocalTransform.Position.X.RawValue != 0 ||
                  shape->LocalTransform.Position.Y.RawValue != 0 ||
                  shape->LocalTransform.Position.Z.RawValue != 0) {
                  r += shape->LocalTransform.Position.Magnitude.RawValue;
                }
              }
            }

            if (r > _broadRadius.RawValue) {
              _broadRadius.RawValue = r;
            }
          }

          // With zero total volume the centroid stays at the origin.
          if (_volume != FP._0) {
            _centroid = centroidSum / _volume;
          }
        }
      }

      /// <summary>
      /// Only a persistent compound releases its own buffer; a frame-allocated one is left for heap
      /// rollback, though nested persistent buffers are still released.
      /// </summary>
      public unsafe void FreePersistent(FrameBase f, Boolean freeNestedPersistent = true) {
        if (_shapesBuffer.Offset != 0) {

          if (freeNestedPersistent) {
            // Release nested compound persistent buffers.
            GetShapes(f, out var shapesBuffer, out var count);
            for (Int32 i = 0; i < count; i++) {
              Shape3D* shape = shapesBuffer + i;
              if (shape->_type == Shape3DType.Compound) {
                shape->Compound.FreePersistent(f);
              }
            }
          }

          if (_isPersistent == 1) {
            f.Heap.Free(_shapesBuffer);
            _shapesBuffer = default;
            _count = default;
            _capacity = default;
            _broadRadius = default;
            _volume = default;
            _centroid = default;
          }
        }
      }

      /// <summary>
      /// Preallocates enough memory to add <see cref="capacity"/> shapes to this compound shape.
      /// </summary>
      /// <param name="f">Quantum frame.</param>
      /// <param name="capacity">Capacity of the compound buffer which will be ensured after this call.</param>
      public unsafe void ReserveCapacity(FrameBase f, int capacity) {
        EnsureCapacity(f, capacity);
      }

      /// <summary>
      /// Ensures that this compound shape has enough capacity to fit one or more Shapes: Either for a target capacity (given) or to add one more shape (+1).
      /// </summary>
      /// <param name="f">Quantum frame.</param>
      /// <param name="capacity">Guarantees the compounds shapes buffer to have enough pre allocated space to fit this number of shapes.</param>
      /// <returns>Shapes buffer pointer.</returns>
      private unsafe Shape3D* EnsureCapacity(FrameBase f, int? capacity = null) {
        // Without an explicit target this makes room for exactly one more shape.
        int targetCapacity = capacity ?? (_count + 1);
        if (_capacity < targetCapacity) {

          if (_shapesBuffer.Offset != 0) {
            Shape3D* origBuffer = (Shape3D*)f.Heap.Void(_shapesBuffer);

            // Growth doubles the capacity, or jumps straight to the requested target if that is
            // larger. Example: capacity 4 asked for 11 becomes 11.
            int newSize = System.Math.Max(_capacity * 2, targetCapacity);

            // Original buffer is persistent and either is destroyed when heap rollback is called automatically (pointer gets invalid when heap.AllocateAndClear is being used) or the user takes care of freeing the persistent heap space.
            // Newly allocated (int the current heap frame) buffer will get destroyed during heap.Rollback - so there's nothing we need to take care of. 
            f.FrameMetaData->TrackAllocationInternal(f, _shapesBuffer);

            Shape3D* newBuffer = (Shape3D*)f.Heap.AllocateAndClear(sizeof(Shape3D) * newSize);

            // Only the old capacity worth of bytes is copied; the rest of the new buffer stays
            // cleared.
            Photon.Deterministic.Native.Utils.Copy(newBuffer, origBuffer, sizeof(Shape3D) * _capacity);
            origBuffer = newBuffer;
            // Capacity is stored as UInt16, so a size above 65535 wraps.
            _capacity = (UInt16)newSize;
            _shapesBuffer = f.Heap.Void(origBuffer);

          } else {
            // A first allocation reserves at least four slots.
            int size = System.Math.Max(DEFAULT_CAPACITY, targetCapacity);
            _shapesBuffer = f.Heap.AllocateAndClearPtr(Shape3D.SIZE * size);
            _capacity = (UInt16)size;
          }
        }

        if (_shapesBuffer == Ptr.Null) {
          return default;
        }

        return (Shape3D*)f.Heap.Void(_shapesBuffer);
      }

      /// <summary>
      /// Compiled only in DEBUG builds; calls vanish elsewhere.
      /// </summary>
      [Conditional("DEBUG")]
      private unsafe void AssertExistingReference(FrameBase f, Ptr ptr) {
        if (_count == 0)
          return;
        if (_shapesBuffer.Offset == ptr.Offset)
          return;

        // Find out which shape references the broken _shapesBuffer
        Shape3D* shapesBuffer = (Shape3D*)f.Heap.Void(_shapesBuffer);
        for (Int32 i = 0; i < _count; i++) {
          Shape3D* shape = &shapesBuffer[i];

          if (shape->_type == Shape3DType.Compound)
            shape->Compound.AssertExistingReference(f, ptr);
        }
      }

      public readonly override int GetHashCode() {
        unchecked {
          var hashCode = 17;
          hashCode = (hashCode * 31) + _isPersistent.GetHashCode();
          hashCode = (hashCode * 31) + _centroid.GetHashCode();
          hashCode = (hashCode * 31) + _volume.GetHashCode();
          hashCode = (hashCode * 31) + _broadRadius.GetHashCode();
          hashCode = (hashCode * 31) + _count.GetHashCode();
          hashCode = (hashCode * 31) + _capacity.GetHashCode();
          hashCode = (hashCode * 31) + _shapesBuffer.GetHashCode();
          return hashCode;
        }
      }
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct BoxShape {
      public const Int32 SIZE = 8 + FPVector3.SIZE;
      [FieldOffset(0)] internal FP _broadRadius;
      [FieldOffset(8)] internal FPVector3 _extents;

      /// <inheritdoc cref="BoxShape"/>
      public FPVector3 Extents {
        readonly get => _extents;
        set {
          _broadRadius = value.Magnitude;
          _extents = value;
        }
      }
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct CapsuleShape {
      public const Int32 SIZE = 8 + FP.SIZE + FP.SIZE;
      [FieldOffset(0)] internal FP _broadRadiusVal;

      /// <summary>
      /// Radius of this capsule (excluding <see cref="Extent"/>).
      /// </summary>
      [FieldOffset(8)] public FP Radius;
      /// <summary>
      /// Extent, sweeping the provided radius along center/origin.
      /// </summary>
      [FieldOffset(16)] public FP Extent;

      /// <summary>
      /// Capsule diameter.
      /// </summary>
      public readonly FP Diameter => Radius * 2;
      /// <summary>
      /// Capsule height, including both caps.
      /// </summary>
      public readonly FP Height => (Extent + Radius) * 2;
      [Obsolete("Use Shape3D.BroadRadius instead.")]
      public FP _broadRadius { readonly get => _broadRadiusVal; set => _broadRadiusVal = value; }
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct MeshShape {
      public const Int32 SIZE = 16;
      [FieldOffset(12)] public Int32 MeshIndex;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct SphereShape {
      public const Int32 SIZE = 8;
      [FieldOffset(0)] public FP Radius;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct TerrainShape {
      public const Int32 SIZE = 16;
      [FieldOffset(8)] public AssetRef<TerrainCollider> TerrainCollider;
    }

  }
}
