/*
 * A kinematic 2D character controller component with a fixed 48-byte layout, which moves an
 * entity's Transform2D once per call to Move. Move reads the optional Transform2DVertical, then
 * ComputeRawMovement overlaps a circle with the physics world, sorts the contacts into ground,
 * steep slope, free fall or resting, and builds a push-out correction. ComputeRawSteer turns that
 * result into Velocity, and Move adds Velocity times dt plus the correction to the position.
 * AddBroadPhaseQuery can register the same overlap ahead of time, so ComputeRawMovement can reuse
 * its hits instead of querying again. Jump, Move and AddBroadPhaseQuery all look up the asset that
 * SetConfig stores, and Jumped is set by Jump and cleared at the end of each steer.
 */
namespace Quantum {
  using System;
  using Core;
  using Photon.Deterministic;
  using Physics2D;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct CharacterController2D : IComponent {

    /// <summary>
    /// Matches the explicit layout: Velocity starts at offset 32 and holds two 8-byte FP values, so
    /// the struct ends at 48.
    /// </summary>
    public const Int32 SIZE = 48;

    /// <summary>
    /// Flags are stored as bytes to keep the layout fixed and are read through Grounded and Jumped,
    /// where only the value 1 counts as true.
    /// </summary>
    [FieldOffset(0)]
    private Byte _grounded;
    [FieldOffset(1)]
    private Byte _jumped;

    /// <summary>
    /// The padding fills offsets 2 to 7 so that every 8-byte field starts at offset 8 or later.
    /// </summary>
    [FieldOffset(2)]
    private Int16 _padding1;
    [FieldOffset(4)]
    private Int32 _padding2;

    /// <summary>
    /// _padding3 and BroadPhaseQuery share the same 8 bytes at offset 8.
    /// </summary>
    [FieldOffset(8)][FieldOverlap(8)]
    private Int64 _padding3;
    [FieldOffset(8)][FieldOverlap(8)]
    public PhysicsQueryRef BroadPhaseQuery;
    [Obsolete("Use BroadPhaseQuery instead.")]
    public readonly Int32 BroadPhaseQueryIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return BroadPhaseQuery.Index; } }

    /// <summary>
    /// Written only by SetConfig and exposed read-only through Config.
    /// </summary>
    [FieldOffset(16)]
    private AssetRef<CharacterController2DConfig> _config;
    public readonly AssetRef<CharacterController2DConfig> Config { get { return _config;  } }

    /// <summary>
    /// Copied from the config in SetConfig, so it can be changed on one entity without touching the
    /// shared asset; ComputeRawSteer uses it as the speed cap.
    /// </summary>
    [FieldOffset(24)]
    public FP                                         MaxSpeed;
    [FieldOffset(32)]
    public FPVector2                                  Velocity;

    public Boolean Grounded { readonly get { return _grounded == 1; } set { _grounded = (Byte)(value ? 1 : 0); } }
    public Boolean Jumped { readonly get { return _jumped ==  1; } set { _jumped  =  (Byte)(value ? 1 : 0); } }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Init(FrameBase frame, CharacterController2DConfig config = null) {
      Init((FrameThreadSafe)frame, config);
    }
    public void Init(FrameThreadSafe frame, CharacterController2DConfig config = null) {
      Grounded = false;
      Velocity = default;
      SetConfig(frame, config);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetConfig(FrameBase frame, CharacterController2DConfig config = null) {
      SetConfig((FrameThreadSafe)frame, config);
    }
    /// <summary>
    /// A null config falls back to the default controller asset from the physics config, and
    /// MaxSpeed is reset from whichever asset is used.
    /// </summary>
    public void SetConfig(FrameThreadSafe frame, CharacterController2DConfig config = null) {
      if (config.IsNull())
        config = frame.FindAsset(frame.Context.PhysicsConfig.DefaultCharacterController2D);
      _config  = config;
      MaxSpeed = config.MaxSpeed;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Jump(FrameBase frame, Boolean ignoreGrounded = false, FP? impulse = null) {
      Jump((FrameThreadSafe)frame, ignoreGrounded, impulse);
    }
    /// <summary>
    /// Only vertical velocity changes here. Setting Jumped keeps the next steer from easing Y
    /// toward the ground projection, so the impulse survives one frame on the ground. When impulse
    /// is null, BaseJumpImpulse is used.
    /// </summary>
    public void Jump(FrameThreadSafe frame, Boolean ignoreGrounded = false, FP? impulse = null) {
      if ((Grounded || ignoreGrounded)) {
        Velocity.Y = impulse ?? frame.FindAsset(Config).BaseJumpImpulse;
        Jumped = true;
      }
    }

    /// <summary>
    /// Registers the same circle that ComputeRawMovement would test: radius Radius plus Extent,
    /// centred at the position plus Offset. The result is stored in BroadPhaseQuery, so a later
    /// ComputeRawMovement can read these hits through TryGetQueryHits.
    /// </summary>
    public PhysicsQueryRef AddBroadPhaseQuery(FrameBase frame, EntityRef entity, Int32? layerMask = null) {
      CharacterController2DConfig config = frame.FindAsset(Config);

      FP tPosition, tHeight;

      // An entity without Transform2DVertical is queried with vertical position and height zero.
      Transform2DVertical* transformV;
      if (frame.TryGetPointer<Transform2DVertical>(entity, out transformV)) {
        tPosition = transformV->Position;
        tHeight   = transformV->Height;
      } else {
        tPosition = FP._0;
        tHeight   = FP._0;
      }

      return BroadPhaseQuery = frame.Physics2D.AddOverlapShapeQuery(
        realPosition:     frame.GetPointer<Transform2D>(entity)->Position + config.Offset,
        realRotation:     0,
        shape:            Shape2D.CreateCircle(config.Radius + config.Extent),
        layerMask:        layerMask ?? config.LayerMask,
        options:          QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo,
        position:         tPosition,
        height:           tHeight
      );
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Move(FrameBase frame, EntityRef entity, FPVector2 direction, IKCCCallbacks2D callback = null, Int32? layerMask = null, Boolean? useManifoldNormal = null, FP? deltaTime = null) {
      Move((FrameThreadSafe)frame, entity, direction, callback, layerMask, useManifoldNormal, deltaTime);
    }
    public unsafe void Move(FrameThreadSafe frame, EntityRef entity, FPVector2 direction, IKCCCallbacks2D callback = null, Int32? layerMask = null, Boolean? useManifoldNormal = null, FP? deltaTime = null) {
      var transform = frame.GetPointer<Transform2D>(entity);
      FP dt = deltaTime ?? frame.DeltaTime;

      FP tPosition, tHeight;

      Transform2DVertical* transformV;
      if (frame.TryGetPointer<Transform2DVertical>(entity, out transformV)) {
        tPosition = transformV->Position;
        tHeight   = transformV->Height;
      } else {
        tPosition = FP._0;
        tHeight   = FP._0;
      }

      CharacterController2DMovement movementPack;
      // Pins this struct so the static ComputeRawMovement can take a pointer to it.
      fixed (CharacterController2D* kcc = &this) {
        movementPack = ComputeRawMovement(frame, entity, transform, kcc, direction, callback, layerMask, useManifoldNormal, tPosition, tHeight);
      }
      // Must run after ComputeRawMovement, because the steer reads the grounded flag, movement
      // type and tangents from the pack.
      ComputeRawSteer(frame, ref movementPack, dt);

      var position = Velocity * dt;
      // A correction is applied only when penetration exceeds FP.EN3. Up to MaxPenetration it is
      // scaled by PenetrationCorrection; beyond that it is applied whole. For example, penetration
      // 0.05, MaxPenetration 0.1 and factor 0.5 add half of the correction.
      if (movementPack.Penetration > FP.EN3) {
        var config = frame.FindAsset(Config);
        position = position + (movementPack.Penetration <= config.MaxPenetration
          ? movementPack.Correction * config.PenetrationCorrection
          : movementPack.Correction);
      }

      transform->Position += position;
    }

    private void ComputeRawSteer(FrameThreadSafe f, ref CharacterController2DMovement movementPack, FP dt) {
      Grounded = movementPack.Grounded;

      CharacterController2DConfig config = f.FindAsset(Config);
      // The vertical clamp defaults to ±100; SlopeFall lowers the minimum to -MaxSlopeSpeed and
      // None raises it to zero.
      FP yVelocityMax = FP._100;
      FP yVelocityMin = -FP._100;

      switch (movementPack.Type) {
        case CharacterMovementType.FreeFall:
          // Gravity always acts in free fall. Without air control or input, X decays toward zero
          // by a lerp factor of dt times Braking.
          Velocity.Y -= config.GravityStrength * dt;
          if (!config.AirControl || movementPack.Tangent == FPVector2.Zero) {
            Velocity.X = FPMath.Lerp(Velocity.X, FP._0, dt * config.Braking);
          } else {
            Velocity.X += movementPack.Tangent.X * config.Acceleration * dt;
          }
          break;
        case CharacterMovementType.Horizontal:
          // After accelerating along the tangent, velocity is eased toward its projection on the
          // tangent, which removes the perpendicular part at the braking rate. The speed along the
          // tangent is then capped: if dot is 7 and MaxSpeed is 5, the velocity loses 2 times the
          // tangent.
          Velocity += movementPack.Tangent * config.Acceleration * dt;
          var dot = FPVector2.Dot(Velocity, movementPack.Tangent);
          var projected = dot * movementPack.Tangent;
          var brake = config.Braking * dt;
          Velocity.X = FPMath.Lerp(Velocity.X, projected.X, brake);
          if (!Jumped)
            Velocity.Y = FPMath.Lerp(Velocity.Y, projected.Y, brake);
          var absDot = FPMath.Abs(dot);
          if (absDot > MaxSpeed) {
            Velocity -= FPMath.Sign(dot) * movementPack.Tangent * (absDot - MaxSpeed);
          }
          break;
        case CharacterMovementType.SlopeFall:
          // On a slope too steep to stand on, the character accelerates along SlopeTangent, and
          // its fall speed is limited by MaxSlopeSpeed.
          Velocity += movementPack.SlopeTangent * config.Acceleration * dt;
          yVelocityMin = -config.MaxSlopeSpeed;
          break;
        case CharacterMovementType.None: {
          // Both axes decay toward zero and snap to exactly zero once below FP.EN1, so a resting
          // character reaches a true stop. Y is skipped on a jump frame.
          FP speed = dt * config.Braking;
          if (Velocity.X.RawValue != 0) {
            Velocity.X = FPMath.Lerp(Velocity.X, FP._0, speed);
            if (FPMath.Abs(Velocity.X) < FP.EN1) {
              Velocity.X.RawValue = 0;
            }
          }

          if (Velocity.Y.RawValue != 0 && !Jumped) {
            Velocity.Y = FPMath.Lerp(Velocity.Y, FP._0, speed);
            if (FPMath.Abs(Velocity.Y) < FP.EN1) {
              Velocity.Y.RawValue = 0;
            }
          }
          yVelocityMin = FP._0;
          break;
        }
      }

      // The Horizontal case already capped its speed along the tangent, so only the other cases
      // are clamped per axis here.
      if (movementPack.Type != CharacterMovementType.Horizontal) {
        Velocity.Y = FPMath.Clamp(Velocity.Y, yVelocityMin, yVelocityMax);
        Velocity.X = FPMath.Clamp(Velocity.X, -MaxSpeed, MaxSpeed);
      }

      // Jumped lasts for one steer only.
      Jumped = false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe CharacterController2DMovement ComputeRawMovement(FrameBase frame, EntityRef entity, Transform2D* transform, CharacterController2D* kcc, FPVector2 direction, IKCCCallbacks2D callback = null, Int32? layerMask = null, Boolean? useManifoldNormal = null, FP verticalPosition = default(FP), FP verticalHeight = default(FP)) {
      return ComputeRawMovement((FrameThreadSafe)frame, entity, transform, kcc, direction, callback, layerMask, useManifoldNormal, verticalPosition, verticalHeight);
    }
    /// <summary>
    /// These overloads only convert the frame type or unpack the vertical position and height
    /// before calling the main method.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe CharacterController2DMovement ComputeRawMovement(FrameBase frame, EntityRef entity, Transform2D* transform, Transform2DVertical* tVertical, CharacterController2D* kcc, FPVector2 direction, IKCCCallbacks2D callback = null, Int32? layerMask = null, Boolean? useManifoldNormal = null) {
      return ComputeRawMovement((FrameThreadSafe)frame, entity, transform, kcc, direction, callback, layerMask, useManifoldNormal, tVertical->Position, tVertical->Height);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe CharacterController2DMovement ComputeRawMovement(FrameThreadSafe frame, EntityRef entity, Transform2D* transform, Transform2DVertical* tVertical, CharacterController2D* kcc, FPVector2 direction, IKCCCallbacks2D callback = null, Int32? layerMask = null, Boolean? useManifoldNormal = null) {
      return ComputeRawMovement(frame, entity, transform, kcc, direction, callback, layerMask, useManifoldNormal, tVertical->Position, tVertical->Height);
    }
    public static unsafe CharacterController2DMovement ComputeRawMovement(FrameThreadSafe frame, EntityRef entity, Transform2D* transform, CharacterController2D* kcc, FPVector2 direction, IKCCCallbacks2D callback = null, Int32? layerMask = null, Boolean? useManifoldNormal = null, FP verticalPosition = default(FP), FP verticalHeight = default(FP)) {
      CharacterController2DConfig config = frame.FindAsset(kcc->Config);
      // Stays FreeFall with the normalized input as tangent when no contact qualifies.
      CharacterController2DMovement movementPack = new CharacterController2DMovement {
        Type    = CharacterMovementType.FreeFall,
        Tangent = direction.Normalized,
      };

      FPVector2 position  = transform->Position;
      position.X         += config.Offset.X;
      position.Y         += config.Offset.Y;

      // If null use config, if has value use the provided one
      Boolean manifNormal = useManifoldNormal ?? config.UseManifoldNormal;

      // Holds the opposite of the config's gravity direction; a contact whose normal lies within
      // MaxSlope of it counts as ground.
      FPVector2 down;
      down.X = -config.GravityNormalized.X;
      down.Y = -config.GravityNormalized.Y;

      // Hits from the registered broad-phase query are used when available; otherwise the same
      // circle overlap runs immediately.
      var hits = frame.Physics2D.TryGetQueryHits(in kcc->BroadPhaseQuery, out var queryHits)
        ? queryHits
        : frame.Physics2D.OverlapShape(
          realPosition: position,
          realRotation: 0,
          shape:        Shape2D.CreateCircle(config.Radius + config.Extent),
          layerMask:     layerMask ?? config.LayerMask,
          options:       QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo,
          position:      verticalPosition,
          height:        verticalHeight);

      if (hits.Count > 0) {
        bool closestHitFound = false;

        // Hits are sorted by distance from the centre, so the first solid hit handled is the
        // closest, which closestHitFound tracks.
        hits.Sort(position);

        // MaxContacts limits how many hits are counted; the entity itself, triggers and hits
        // rejected by the callback do not use up this count.
        var remHits = Math.Min(config.MaxContacts, hits.Count);
        for (Int32 i = 0; i < hits.Count && remHits > 0; ++i) {
          Hit* hitPtr = hits.HitsBuffer + i;

          if (entity == hitPtr->Entity)
            continue;

          FPVector2 point      = hitPtr->Point;
          FPVector2 normal     = hitPtr->Normal;
          FPVector2 v          = position - point;
          FP dotVertNormal     = FPVector2.Dot(v, normal);

          // Distance is positive when the hit lies inside Radius and negative when it lies only in
          // the Extent ring. Without the manifold normal, a point 0.4 from the centre on the
          // normal's side with Radius 0.5 gives distance 0.1 and a normal pointing from the point
          // toward the centre.
          FPVector2 normalDir;
          FP distance;
          if (manifNormal) {
            normalDir = normal;
            distance  = hitPtr->OverlapPenetration - config.Extent;
          } else {
            normalDir = FPVector2.Normalize(v, out distance);

            if (dotVertNormal < 0) {
              normalDir = -normalDir;
            } else {
              distance  = -distance;
            }
            distance += config.Radius;
          }


          // Triggers are reported only when they lie inside Radius, and they never affect
          // movement.
          if (hitPtr->IsTrigger) {
            if (callback != null && distance >= 0) {
              callback.OnCharacterTrigger2D((FrameBase)frame, entity, *hitPtr);
            }
            continue;
          }
          // A hit in the Extent ring causes no push, but one at a walkable angle marks the
          // character grounded and ends the loop. The loop also ends if the character is already
          // grounded.
          if (distance < 0) {
            if (movementPack.Grounded) break;

            FP angleTmp = FPVector2.Angle(down, normalDir);
            if (angleTmp <= config.MaxSlope) {
              movementPack.Grounded = true;
              movementPack.GroundNormal = normalDir;
              break;
            }
            remHits--;
            continue;
          }

          if (callback != null) {
            if (callback.OnCharacterCollision2D((FrameBase)frame, entity, *hitPtr) == false)
              continue;
          }
          remHits--;

          // Only the closest solid hit sets NearestNormal and Penetration, which Move compares
          // against its thresholds.
          if (!closestHitFound) {
            movementPack.NearestNormal = normalDir;
            movementPack.Penetration   = distance;
          }

          if (distance >= 0) {
            FP angle;
            angle = FPVector2.Angle(down, normalDir);
            if (angle <= config.MaxSlope) {
              // On walkable ground, the input is projected onto the surface. Only the closest hit,
              // or the first one that grounds the character, sets the tangent. The type is None
              // when there is no input.
              if (closestHitFound == false ||  movementPack.Grounded == false) {
                var dot                = FPVector2.Dot(direction, normalDir);
                var projectedDirection = direction - (normalDir * dot);
                movementPack.Tangent   = projectedDirection.Normalized;
                movementPack.GroundNormal = normalDir;
              }

              movementPack.Grounded = true;
              movementPack.Type = direction.X == 0 && direction.Y == 0 ? CharacterMovementType.None : CharacterMovementType.Horizontal;
            } else if (closestHitFound == false) {
              // For a steep closest hit, SlopeTangent is the negated part of down that lies
              // perpendicular to the normal, which runs along the surface. It is set only when
              // down and the normal agree by more than 0.01.
              var angle2  = FPVector2.Dot(down, normalDir);
              if (angle2 > FP._0_01) {
                var slopeDir = normalDir * angle2 - down;
                movementPack.SlopeTangent = slopeDir.Normalized;
                movementPack.Type         = CharacterMovementType.SlopeFall;
              }
            }

            movementPack.Contacts++;
            var corr              = normalDir * distance;

            if (!closestHitFound) {
              movementPack.Correction = corr;
            } else {
              // Merges this hit into the existing correction. mask is all ones when the cross
              // product is negative, and (x+mask)^mask then negates x, so altDir is the
              // perpendicular of the correction that faces this hit. If altDir is well aligned
              // with the normal, the step along it is the amount that lifts the projection onto
              // the normal to distance; otherwise the correction is lengthened along its own
              // direction by distance minus its length.
              var corrNormal = FPVector2.Normalize(movementPack.Correction, out var corrMag);
              var dot        = (normalDir.X * corrNormal.Y) - (normalDir.Y * corrNormal.X);
              var mask       = (dot.RawValue >> 63);
              var altDir     = new FPVector2(
                FP.FromRaw((corrNormal.Y.RawValue + mask) ^ mask),
                FP.FromRaw(-corrNormal.X.RawValue + mask ^ mask));

              var normalDot = FPVector2.Dot(altDir, normalDir);
              FP newMagnitude;
              if (normalDot > FP._0_50 || normalDot < -FP._0_50) {
                var corrDot = FPVector2.Dot(normalDir, movementPack.Correction);
                newMagnitude = (distance - corrDot) / normalDot;
              } else {
                newMagnitude = distance - corrMag;
                altDir = corrNormal;
              }

              // Only positive magnitudes are added, so a hit that the correction already clears
              // leaves it unchanged.
              if (newMagnitude > FP._0) {
                movementPack.Correction.X += altDir.X * newMagnitude;
                movementPack.Correction.Y += altDir.Y * newMagnitude;
              }
            }
            movementPack.AvgNormal.X          += normalDir.X;
            movementPack.AvgNormal.Y          += normalDir.Y;
          }
          closestHitFound = true;
        }
        // The summed normals are averaged only when there are two or more contacts; a single
        // contact's sum is already its normal.
        if (movementPack.Contacts > 1) {
          movementPack.AvgNormal.X /= movementPack.Contacts;
          movementPack.AvgNormal.Y /= movementPack.Contacts;
        }
      }

      return movementPack;
    }
  }
}
