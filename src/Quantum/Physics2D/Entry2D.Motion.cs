/*
 * Supplies motion and bounds math for a physics entry in 16.16 fixed point on raw 64-bit values.
 * Products are rounded by adding 32768 before shifting right by 16. GetSupportOffset finds a
 * shape's support point along a world direction relative to its narrow-phase position, optionally
 * predicted over a time step from the body's angular and linear velocity.
 * ComputeLocalDirectionAndCentroidOffset moves the direction into shape-local space and accounts
 * for spinning about the centre of mass. IntegrateVelocity advances the transform and damps
 * velocities, keeping RotatedCenterOfMass in step with rotation, which
 * CalculateRotatedCenterOfMass also sets. ComputeEntryAabb builds integer bounds from the
 * narrow-phase position and rotation.
 */
using System;

namespace Quantum.Physics2D {
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;

  unsafe partial struct Entry2D {
    /// <summary>
    /// With no deltaTime the result is the plain support offset. With one, the turn and the
    /// velocity*dt displacement over the step are added. The shift by 16+dtShift divides the step
    /// by 2^dtShift, so dtShift 1 uses half of deltaTime.
    /// </summary>
    public static void GetSupportOffset(Entry2D* entry, FPVector2 worldDir, out FPVector2 supportOffset, FP? deltaTime = default, Int32 dtShift = 0) {
      var shape = entry->Shape;
      switch (shape->_type) {
        // A circle yields no extent here, only the displacement of its centre when the body spins
        // about an off-centre centre of mass. The result is zero with no step, no dynamic body, or
        // a zero centre-of-mass offset.
        case Shape2DType.Circle: {
            var centroidOffset = entry->RotatedCenterOfMass;
            if (deltaTime.HasValue && entry->HasDynamicBody && (centroidOffset.X != 0 || centroidOffset.Y != 0)) {
              var angularVelocity = entry->Body->AngularVelocity;
              // The angle turned over the step is angular velocity times dt. The extra dtShift
              // bits scale it down by a power of two.
              FP deltaRot       = FP.FromRaw((angularVelocity.RawValue * deltaTime.Value.RawValue) >> (16 + dtShift));
              FPMath.SinCosRaw(deltaRot, out var deltaRotSinRaw, out var deltaRotCosRaw);
              // Rotates the centre-of-mass offset by deltaRot, then subtracts that from the
              // unrotated offset to get the centre's movement. For example, a 90° turn of offset
              // (1,0) rotates it to (0,1), giving (1,-1).
              supportOffset.X.RawValue = ((centroidOffset.X.RawValue * deltaRotCosRaw + 32768) >> 16) - ((centroidOffset.Y.RawValue * deltaRotSinRaw + 32768) >> 16);
              supportOffset.Y.RawValue = ((centroidOffset.X.RawValue * deltaRotSinRaw + 32768) >> 16) + ((centroidOffset.Y.RawValue * deltaRotCosRaw + 32768) >> 16);
              supportOffset.X.RawValue = centroidOffset.X.RawValue - supportOffset.X.RawValue;
              supportOffset.Y.RawValue = centroidOffset.Y.RawValue - supportOffset.Y.RawValue;
            } else {
              supportOffset = default;
            }
            break;
          }

        // The helper first writes the shape-local direction into supportOffset. Its signs choose
        // the corner: a local direction (+,-) selects (+ex,-ey). That corner is then rotated back
        // to world space using the possibly updated sin and cos, and shifted by the centroid
        // offset.
        case Shape2DType.Box: {
            var extent = shape->Box._extents;
            var rotSinRaw = entry->Narrow.RotSin.RawValue;
            var rotCosRaw = entry->Narrow.RotCos.RawValue;
            entry->ComputeLocalDirectionAndCentroidOffset(ref worldDir, ref rotSinRaw, ref rotCosRaw, out supportOffset, out var centroidOffset, deltaTime, dtShift);
            if (supportOffset.X.RawValue < 0) { extent.X.RawValue = -extent.X.RawValue; }
            if (supportOffset.Y.RawValue < 0) { extent.Y.RawValue = -extent.Y.RawValue; }
            supportOffset.X.RawValue = centroidOffset.X.RawValue + ((extent.X.RawValue * rotCosRaw + 32768) >> 16) - ((extent.Y.RawValue * rotSinRaw + 32768) >> 16);
            supportOffset.Y.RawValue = centroidOffset.Y.RawValue + ((extent.X.RawValue * rotSinRaw + 32768) >> 16) + ((extent.Y.RawValue * rotCosRaw + 32768) >> 16);
          break;
        }

        // The edge lies along local X with half-length Extent, so only the X sign of the local
        // direction picks the endpoint. Rotating (ext,0) gives (ext*cos, ext*sin).
        case Shape2DType.Edge: {
            var extent = shape->Edge.Extent;
            var rotSinRaw = entry->Narrow.RotSin.RawValue;
            var rotCosRaw = entry->Narrow.RotCos.RawValue;
            entry->ComputeLocalDirectionAndCentroidOffset(ref worldDir, ref rotSinRaw, ref rotCosRaw, out supportOffset, out var centroidOffset, deltaTime, dtShift); 
            if (supportOffset.X.RawValue < 0) {
              extent.RawValue = -extent.RawValue;
            }
            supportOffset.X.RawValue = centroidOffset.X.RawValue + ((extent.RawValue * rotCosRaw + 32768) >> 16);
            supportOffset.Y.RawValue = centroidOffset.Y.RawValue + ((extent.RawValue * rotSinRaw + 32768) >> 16);
          break;
        }

        // The capsule segment lies along local Y, so the Y sign of the local direction picks the
        // end. Rotating (0,ext) gives (-ext*sin, ext*cos).
        case Shape2DType.Capsule: {
          var extent = shape->Capsule.Extent;
          var rotSinRaw = entry->Narrow.RotSin.RawValue;
          var rotCosRaw = entry->Narrow.RotCos.RawValue;
          entry->ComputeLocalDirectionAndCentroidOffset(ref worldDir, ref rotSinRaw, ref rotCosRaw, out supportOffset, out var centroidOffset, deltaTime, dtShift);
          if (supportOffset.Y.RawValue < 0) {
            extent.RawValue = -extent.RawValue;
          }

          supportOffset.X.RawValue = centroidOffset.X.RawValue - ((extent.RawValue * rotSinRaw + 32768) >> 16);
          supportOffset.Y.RawValue = centroidOffset.Y.RawValue + ((extent.RawValue * rotCosRaw + 32768) >> 16);
          break;
        }

        case Shape2DType.Polygon: {
          var rotSinRaw = entry->Narrow.RotSin.RawValue;
          var rotCosRaw = entry->Narrow.RotCos.RawValue;
          entry->ComputeLocalDirectionAndCentroidOffset(ref worldDir, ref rotSinRaw, ref rotCosRaw, out FPVector2 localDir, out FPVector2 centroidOffset, deltaTime, dtShift);
          // CalculatePolygonLocalSupport replaces localDir with the chosen local vertex, which the
          // next two lines rotate into world space.
          localDir = FPVector2.CalculatePolygonLocalSupport(entry->Polygon.Vertices, entry->Polygon.VerticesCount, ref localDir);
          supportOffset.X.RawValue = centroidOffset.X.RawValue + ((localDir.X.RawValue * rotCosRaw + 32768) >> 16) - ((localDir.Y.RawValue * rotSinRaw + 32768) >> 16);
          supportOffset.Y.RawValue = centroidOffset.Y.RawValue + ((localDir.X.RawValue * rotSinRaw + 32768) >> 16) + ((localDir.Y.RawValue * rotCosRaw + 32768) >> 16);
          break;
        }

        // Any type other than the five handled here throws ArgumentOutOfRangeException.
        default:
          throw new ArgumentOutOfRangeException();
      }

      // Linear motion is added last for every shape type. For example, velocity 2 and dt 0.5 with
      // dtShift 0 add 1 to each affected component.
      if (deltaTime != null && entry->HasDynamicBody) {
        var dtRaw = deltaTime.Value.RawValue;
        var velocity = entry->Body->Velocity;
        supportOffset.X.RawValue += (velocity.X.RawValue * dtRaw) >> (16 + dtShift);
        supportOffset.Y.RawValue += (velocity.Y.RawValue * dtRaw) >> (16 + dtShift);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ComputeLocalDirectionAndCentroidOffset(ref FPVector2 worldDir, ref Int64 sinRaw, ref Int64 cosRaw, out FPVector2 localDir, out FPVector2 centroidOffset, FP? deltaTime = default, Int32 dtShift = 0) {
      centroidOffset = default;
      if (deltaTime.HasValue && deltaTime.Value.RawValue != 0 && HasDynamicBody && Body->AngularVelocity.RawValue != 0) {
        var angularVelocity = Body->AngularVelocity;
        var deltaRotRaw = angularVelocity.RawValue * deltaTime.Value.RawValue >> (16 + dtShift);
        FPMath.SinCosRaw(FP.FromRaw(deltaRotRaw), out var sin, out var cos);
        // r runs from the narrow-phase position to the world centre of mass: transform position
        // plus rotated centre of mass minus narrow position. r minus its rotated copy is how far
        // the narrow position moves when the body turns about its centre of mass.
        var r = FPVector2.FromRawUnchecked(RotatedCenterOfMass.X.RawValue + Transform2D->Position.X.RawValue - Narrow.Position.X.RawValue, RotatedCenterOfMass.Y.RawValue + Transform2D->Position.Y.RawValue - Narrow.Position.Y.RawValue);
        if (r.X != 0 || r.Y != 0) {
          centroidOffset.X.RawValue = ((r.X.RawValue * cos + 32768) >> 16) - ((r.Y.RawValue * sin + 32768) >> 16);
          centroidOffset.Y.RawValue = ((r.X.RawValue * sin + 32768) >> 16) + ((r.Y.RawValue * cos + 32768) >> 16);
          centroidOffset.X.RawValue = r.X.RawValue - centroidOffset.X.RawValue;
          centroidOffset.Y.RawValue = r.Y.RawValue - centroidOffset.Y.RawValue;
        }

        // Angle addition composes the current rotation with the step's turn: sin(a+b)=sin a cos
        // b+cos a sin b, and cos(a+b)=cos a cos b−sin a sin b. The temporaries keep the old sine
        // available after sinRaw is overwritten.
        var tempSin = sinRaw;
        var tempCos = cosRaw;
        sinRaw = ((tempSin * cos + 32768) >> 16) + ((tempCos * sin + 32768) >> 16);
        cosRaw = ((tempCos * cos + 32768) >> 16) - ((tempSin * sin + 32768) >> 16);
      }

      // Applies the inverse (transposed) rotation to the world direction. For example, at 90° the
      // world direction (0,1) becomes local (1,0).
      localDir.X.RawValue = ((worldDir.X.RawValue * cosRaw + 32768) >> 16) + ((worldDir.Y.RawValue * sinRaw + 32768) >> 16);
      localDir.Y.RawValue = ((worldDir.Y.RawValue * cosRaw + 32768) >> 16) - ((worldDir.X.RawValue * sinRaw + 32768) >> 16);
    }

    /// <summary>
    /// Rotates the body's local centre of mass by overrideRot when given, otherwise by the
    /// narrow-phase rotation, and stores it in RotatedCenterOfMass. A zero centre of mass returns
    /// early and leaves the field unchanged.
    /// </summary>
    public static void CalculateRotatedCenterOfMass(Entry2D* entry, FP? overrideRot) {
      var cm = entry->Body->CenterOfMass;
      if (cm.X.RawValue == 0 && cm.Y.RawValue == 0) {
        return;
      }

      Int64 sinRaw, cosRaw;
      if (overrideRot != null) {
        FPMath.SinCosRaw(overrideRot.Value, out sinRaw, out cosRaw);
      } else {
        sinRaw = entry->Narrow.RotSin.RawValue;
        cosRaw = entry->Narrow.RotCos.RawValue;
      }

      entry->RotatedCenterOfMass.X.RawValue = ((cm.X.RawValue * cosRaw + 32768) >> 16) - ((cm.Y.RawValue * sinRaw + 32768) >> 16);
      entry->RotatedCenterOfMass.Y.RawValue = ((cm.X.RawValue * sinRaw + 32768) >> 16) + ((cm.Y.RawValue * cosRaw + 32768) >> 16);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IntegrateVelocity(FP dt, PhysicsSceneSettings* settings, bool applyMinVelThreshold = true, bool integrateAngVel = true) {
      if (applyMinVelThreshold) {
        ApplyMinVelocityIntegration(settings);
      }

      var position = Transform2D->Position;
      var rotation = Transform2D->Rotation;
      var velocity = Body->Velocity;
      var angVelocity = Body->AngularVelocity;
      var dtRaw = dt.RawValue;
      position.X.RawValue += (velocity.X.RawValue * dtRaw + 32768) >> 16;
      position.Y.RawValue += (velocity.Y.RawValue * dtRaw + 32768) >> 16;
      // Rotation, centre-of-mass correction and angular drag are all skipped when integrateAngVel
      // is false or FreezeRotation is set.
      if (integrateAngVel && (Body->Config & PhysicsBody2D.ConfigFlags.FreezeRotation) == 0) {
        rotation.RawValue += (angVelocity.RawValue * dtRaw + 32768) >> 16;
        var centerOfMass = Body->CenterOfMass;
        // Keeps the body turning about its centre of mass rather than its origin. Adding the old
        // rotated offset gives the world centre of mass, and subtracting the new one moves the
        // origin around it. For example, centre of mass (1,0) turning from 0 to 90° shifts the
        // position by (1,-1).
        if (centerOfMass.X.RawValue != 0 || centerOfMass.Y.RawValue != 0) {
          FPMath.SinCosRaw(rotation, out var rotationSinRaw, out var rotationCosRaw);
          position.X.RawValue += RotatedCenterOfMass.X.RawValue;
          position.Y.RawValue += RotatedCenterOfMass.Y.RawValue;
          RotatedCenterOfMass.X.RawValue = ((centerOfMass.X.RawValue * rotationCosRaw + 32768) >> 16) - ((centerOfMass.Y.RawValue * rotationSinRaw + 32768) >> 16);
          RotatedCenterOfMass.Y.RawValue = ((centerOfMass.X.RawValue * rotationSinRaw + 32768) >> 16) + ((centerOfMass.Y.RawValue * rotationCosRaw + 32768) >> 16);
          position.X.RawValue -= RotatedCenterOfMass.X.RawValue;
          position.Y.RawValue -= RotatedCenterOfMass.Y.RawValue;
        }

        // The damping factor is 1 − dt*drag. For example, dt 0.1 with angular drag 2 gives 0.8,
        // scaling angular velocity 5 to 4.
        var angRedux = FP._1.RawValue - ((dtRaw * Body->AngularDrag.RawValue + 32768) >> 16);
        angVelocity.RawValue = ((angVelocity.RawValue * angRedux) + 32768) >> 16;
      }

      // Applies the same linear damping, with 0x10000 as the raw value of one. Position has
      // already moved with the undamped velocity.
      var vRedux = 0x10000 - ((dtRaw * Body->Drag.RawValue + 32768) >> 16);
      velocity.X.RawValue = ((velocity.X.RawValue * vRedux) + 32768) >> 16;
      velocity.Y.RawValue = ((velocity.Y.RawValue * vRedux) + 32768) >> 16;

      // When the clamp reports an escape, this step's linear motion is discarded: position reverts
      // to the stored transform and velocity is zeroed. Rotation and angular velocity are still
      // written.
      bool escaped = Scene2D.ClampPositionUsableSpace(&position);
      if (escaped) {
        position = Transform2D->Position;
        velocity = default;
      }

      Transform2D->Position = position;
      Transform2D->Rotation = rotation;
      Body->Velocity = velocity;
      Body->AngularVelocity = angVelocity;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ApplyMinVelocityIntegration(PhysicsSceneSettings* settings) {
      var minVelocity = settings->MinLinearIntegration.RawValue;
      var angVelocity = settings->MinAngularIntegration.RawValue;
      var velocity    = Body->Velocity;
      var ang         = Body->AngularVelocity;
      if (velocity.X.RawValue < minVelocity && velocity.X.RawValue > -minVelocity) {
        Body->Velocity.X.RawValue = 0;
      }

      if (velocity.Y.RawValue < minVelocity && velocity.Y.RawValue > -minVelocity) {
        Body->Velocity.Y.RawValue = 0;
      }

      if (ang.RawValue < angVelocity && ang.RawValue > -angVelocity) {
        Body->AngularVelocity.RawValue = 0;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void ComputeEntryAabb(Shape2D* shape, NarrowData2D* narrow, IntAABB* aabb, in PolygonVertices polyCollider, Boolean optimizePolyAabb = false) {
      var center = narrow->Position;
      var rotSinRaw = narrow->RotSin.RawValue;
      var rotCosRaw = narrow->RotCos.RawValue;
      switch (shape->_type) {
        case Shape2DType.Box: {
            var ext = shape->Box.Extents;
            var extRawX = ext.X.RawValue;
            var extRawY = ext.Y.RawValue;
            // Projects the rotated half-extents onto the world axes. The X reach is the larger
            // magnitude of ex*cos∓ey*sin. For example, extents (2,1) at zero rotation give extendX
            // 2 and extendY 1.
            var aTop = ((extRawX * rotCosRaw + 32768) >> 16);
            var aRight = ((extRawX * rotSinRaw + 32768) >> 16);
            var aBottom = ((extRawY * rotCosRaw + 32768) >> 16);
            var aLeft = ((extRawY * rotSinRaw + 32768) >> 16);
            var extendXMinus = aTop - aLeft;
            var extendXPlus = aTop + aLeft;
            var extendYPlus = aRight + aBottom;
            var extendYMinus = aRight - aBottom;
            // Computes an absolute value without branching. x>>63 is -1 for negatives and 0
            // otherwise, and (x+m)^m negates negatives, since + binds tighter than ^.
            extRawX = extendXMinus >> 63;
            extendXMinus = extendXMinus + extRawX ^ extRawX;
            extRawY = extendXPlus >> 63;
            extendXPlus = extendXPlus + extRawY ^ extRawY;
            extRawX = extendYPlus >> 63;
            extendYPlus = extendYPlus + extRawX ^ extRawX;
            extRawY = extendYMinus >> 63;
            extendYMinus = extendYMinus + extRawY ^ extRawY;
            var extendX = extendXMinus > extendXPlus ? extendXMinus : extendXPlus;
            var extendY = extendYPlus > extendYMinus ? extendYPlus : extendYMinus;

            aabb->MinX = (Int32)(center.X.RawValue - extendX);
            aabb->MaxX = (Int32)(center.X.RawValue + extendX);
            aabb->MinY = (Int32)(center.Y.RawValue - extendY);
            aabb->MaxY = (Int32)(center.Y.RawValue + extendY);
            break;
          }

        case Shape2DType.Edge: {
            var ext = shape->Edge.Extent;
            var extRaw = ext.RawValue;
            var extend = ((extRaw * rotCosRaw + 32768) >> 16);
            var extendY = ((extRaw * rotSinRaw + 32768) >> 16);
            // The shift count 0x7FFFFFFF>>16 is 32767. C# uses only its low six bits for a long
            // shift, so this is a shift by 63, giving the same sign mask as the box case.
            var extRawX = extend >> (0x7FFFFFFF >> 16);
            var extRawY = extendY >> (int.MaxValue >> 16);
            extend = extend + extRawX ^ extRawX;
            extendY = extendY + extRawY ^ extRawY;
            aabb->MinX = (Int32)(center.X.RawValue - extend);
            aabb->MaxX = (Int32)(center.X.RawValue + extend);
            aabb->MinY = (Int32)(center.Y.RawValue - extendY);
            aabb->MaxY = (Int32)(center.Y.RawValue + extendY);
            break;
          }

        case Shape2DType.Polygon: {
            // Rotates each vertex and keeps the extremes relative to the centre, then translates
            // them. Without the option, a square of half-size BroadRadius is used instead.
            if (optimizePolyAabb == true) {
              aabb->MinX = Int32.MaxValue;
              aabb->MaxX = Int32.MinValue;
              aabb->MinY = Int32.MaxValue;
              aabb->MaxY = Int32.MinValue;
              var vertices = polyCollider.VerticesBuffer;
              for (Int32 i = 0; i < polyCollider.VertexCount; i++, vertices++) {
                var vertOffsetX = ((vertices->X.RawValue * rotCosRaw + 32768) >> 16) - ((vertices->Y.RawValue * rotSinRaw + 32768) >> 16);
                var vertOffsetY = ((vertices->X.RawValue * rotSinRaw + 32768) >> 16) + ((vertices->Y.RawValue * rotCosRaw + 32768) >> 16);
                if (vertOffsetX > aabb->MaxX) {
                  aabb->MaxX = (Int32) vertOffsetX;
                }

                if (vertOffsetX < aabb->MinX) {
                  aabb->MinX = (Int32) vertOffsetX;
                }

                if (vertOffsetY > aabb->MaxY) {
                  aabb->MaxY = (Int32) vertOffsetY;
                }

                if (vertOffsetY < aabb->MinY) {
                  aabb->MinY = (Int32) vertOffsetY;
                }
              }

              aabb->MinX += (Int32)center.X.RawValue;
              aabb->MaxX += (Int32)center.X.RawValue;
              aabb->MinY += (Int32)center.Y.RawValue;
              aabb->MaxY += (Int32)center.Y.RawValue;
            } else {
              var ext = shape->BroadRadius;
              var extRaw = ext.RawValue;
              aabb->MinX = (Int32)(center.X.RawValue - extRaw);
              aabb->MaxX = (Int32)(center.X.RawValue + extRaw);
              aabb->MinY = (Int32)(center.Y.RawValue - extRaw);
              aabb->MaxY = (Int32)(center.Y.RawValue + extRaw);
            }
            break;
          }

        // Rotating the segment end (0,ext) gives (-ext*sin, ext*cos). The magnitudes grow by the
        // radius on both axes. For example, an unrotated capsule with extent 1 and radius 0.5 gets
        // half-sizes 0.5 and 1.5.
        case Shape2DType.Capsule: {
          var ext = shape->Capsule.Extent;
          var extCap = shape->Capsule.Radius;
          var extRaw = ext.RawValue;
          var extRawCap = extCap.RawValue;
          var extend = ((narrow->RotSin.RawValue * -extRaw + 32768) >> 16);
          var extendY = ((narrow->RotCos.RawValue * extRaw + 32768) >> 16);
          var extRawX = extend >> (int.MaxValue >> 16);
          var extRawY = extendY >> (int.MaxValue >> 16);
          extend = (extend + extRawX ^ extRawX) + extRawCap;
          extendY = (extendY + extRawY ^ extRawY) + extRawCap;
          aabb->MinX = (Int32)(center.X.RawValue - extend);
          aabb->MaxX = (Int32)(center.X.RawValue + extend);
          aabb->MinY = (Int32)(center.Y.RawValue - extendY);
          aabb->MaxY = (Int32)(center.Y.RawValue + extendY);
          break;
        }

        // Any other type, circles included, gets a square of half-size BroadRadius.
        default: {
          var ext = shape->BroadRadius;
          var extRaw = ext.RawValue;
          aabb->MinX = (Int32)(center.X.RawValue - extRaw);
          aabb->MaxX = (Int32)(center.X.RawValue + extRaw);
          aabb->MinY = (Int32)(center.Y.RawValue - extRaw);
          aabb->MaxY = (Int32)(center.Y.RawValue + extRaw);
          break;
        }
      }
    }
  }
}
