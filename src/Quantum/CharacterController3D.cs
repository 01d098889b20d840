/*
 * A kinematic character controller component stored as a fixed 56-byte struct with explicit field
 * offsets. Init and SetConfig resolve a config asset and copy its speed limit. Jump sets vertical
 * velocity. Move is the per-frame path: it gathers sphere-overlap hits from the query registered
 * by AddBroadPhaseQuery, or from an immediate overlap, and turns them into a movement pack in
 * ComputeRawMovement. ComputeRawSteer then updates Velocity, and Move adds velocity times dt plus
 * any penetration correction to the entity's transform. Grounded and Jumped carry over between
 * frames: Jump sets Jumped, and ComputeRawSteer reads it and then clears it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics3D;
using static Quantum.Physics3D.PhysicsEngine3D;

namespace Quantum {
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct CharacterController3D : IComponent {
    /// <summary>
    /// Matches the layout: Velocity starts at offset 32 and holds three 8-byte FP values, so it
    /// ends at 56.
    /// </summary>
    public const int SIZE = 56;
    /// <summary>
    /// Flags are held as bytes 0 or 1 so the struct keeps its explicit layout; the getters compare
    /// with 1.
    /// </summary>
    [FieldOffset(0)]
    private byte _grounded;
    [FieldOffset(1)]
    private byte _jumped;
    [FieldOffset(2)]
    private Int16 _padding1;
    [FieldOffset(4)]
    private Int32 _padding2;
    [FieldOffset(8)]
    [FieldOverlap(8)]
    private Int64 _padding3;
    /// <summary>
    /// Shares offset 8 with _padding3, so the query reference overlays that padding slot.
    /// </summary>
    [FieldOffset(8)]
    [FieldOverlap(8)]
    public PhysicsQueryRef BroadPhaseQuery;
    [FieldOffset(16)]
    private AssetRef<CharacterController3DConfig> _config;
    [FieldOffset(24)]
    public FP MaxSpeed;
    [FieldOffset(32)]
    public FPVector3 Velocity;
    /// <summary>
    /// Read-only; only SetConfig writes _config, and it also refreshes MaxSpeed.
    /// </summary>
    public AssetRef<CharacterController3DConfig> Config => _config;
    public Boolean Grounded {
      get => _grounded == 1;
      set => _grounded = (Byte)(value ? 1 : 0);
    }
    public Boolean Jumped {
      get => _jumped == 1;
      set => _jumped = (Byte)(value ? 1 : 0);
    }
    /// <summary>
    ///   <para>Use BroadPhaseQuery instead.</para>
    /// </summary>
    [Obsolete("Use BroadPhaseQuery instead.")]
    public Int32 BroadPhaseQueryIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => BroadPhaseQuery.Index;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Init(Quantum.Core.FrameBase frame, CharacterController3DConfig config = default) {
      Init((FrameThreadSafe)frame, config);
    }
    /// <summary>
    /// Jumped is not reset here; MaxSpeed is overwritten by SetConfig.
    /// </summary>
    public void Init(FrameThreadSafe frame, CharacterController3DConfig config = default) {
      Grounded = false;
      Velocity = FPVector3.Zero;
      SetConfig(frame, config);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetConfig(Quantum.Core.FrameBase frame, CharacterController3DConfig config = default) {
      SetConfig((FrameThreadSafe)frame, config);
    }
    public void SetConfig(FrameThreadSafe frame, CharacterController3DConfig config = default) {
      // A null or default config falls back to the default controller config named in the frame's
      // physics config.
      if (AssetObjectUtils.IsNull(config)) {
        config = frame.FindAsset<CharacterController3DConfig>(frame.Context.PhysicsConfig.DefaultCharacterController3D.Id);
      }
      _config = config;
      // MaxSpeed is copied, so runtime edits to it last until the next SetConfig call.
      MaxSpeed = config.MaxSpeed;
    }
    /// <summary>
    ///   <para>Applies stored config by default. This can be updated.</para>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Jump(Quantum.Core.FrameBase frame, Boolean ignoreGrounded = false, FP? impulse = default) {
      Jump((FrameThreadSafe)frame, ignoreGrounded, impulse);
    }
    /// <summary>
    ///   <para>Applies stored config by default. This can be updated.</para>
    /// </summary>
    public void Jump(FrameThreadSafe frame, Boolean ignoreGrounded = false, FP? impulse = default) {
      // Grounded is the value written by the previous Move, so a jump normally needs a ground
      // contact from last frame.
      if (Grounded || ignoreGrounded) {
        // Only Y is replaced and horizontal velocity is kept; Jumped stops the next steer from
        // damping this Y value back toward the ground.
        Velocity.Y = impulse ?? frame.FindAsset<CharacterController3DConfig>(Config.Id).BaseJumpImpulse;
        Jumped = true;
      }
    }
    /// <summary>
    /// Registers a sphere overlap whose result is stored in BroadPhaseQuery; ComputeRawMovement
    /// reads it with TryGetQueryHits and runs its own overlap when that lookup fails.
    /// </summary>
    public PhysicsQueryRef AddBroadPhaseQuery(Quantum.Core.FrameBase frame, EntityRef entity, Int32? layerMask = default) {
      CharacterController3DConfig config = frame.FindAsset<CharacterController3DConfig>(Config.Id);
      ref CharacterController3D controller = ref this;
      PhysicsEngine3D.Api api = frame.Physics3D;
      FPVector3 position = (*frame.GetPointer<Transform3D>(entity)).Position + config.Offset;
      FPQuaternion rotation = FPQuaternion.Identity;
      // Extent widens the probe past the body. For example, with Radius 0.5 and Extent 0.1 the
      // sphere is 0.6, so a surface 0.55 from the center is still found, with a signed distance of
      // -0.05.
      FP shapeRadius = config.Radius + config.Extent;
      Shape3D shape = Shape3D.CreateSphere(shapeRadius);
      Int32 mask = layerMask ?? config.LayerMask;
      QueryOptions options = QueryOptions.HitStatics
                   | QueryOptions.HitDynamics
                   | QueryOptions.HitKinematics
                   | QueryOptions.HitTriggers
                   | QueryOptions.ComputeDetailedInfo;
      return controller.BroadPhaseQuery = api.AddOverlapShapeQuery(position, rotation, shape, mask, options);
    }
    /// <summary>
    ///   <para>Applies stored config by default. This can be updated.</para>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Move(Quantum.Core.FrameBase frame, EntityRef entity, FPVector3 direction, IKCCCallbacks3D callback = default, Int32? layerMask = default, Boolean? useManifoldNormal = default, FP? deltaTime = default) {
      Move((FrameThreadSafe)frame, entity, direction, callback, layerMask, useManifoldNormal, deltaTime);
    }
    /// <summary>
    ///   <para>Applies stored config by default. This can be updated.</para>
    /// </summary>
    public unsafe void Move(FrameThreadSafe frame, EntityRef entity, FPVector3 direction, IKCCCallbacks3D callback = default, Int32? layerMask = default, Boolean? useManifoldNormal = default, FP? deltaTime = default) {
      Transform3D* transform = frame.GetPointer<Transform3D>(entity);
      // An explicit deltaTime overrides the frame's step.
      FP dt = deltaTime == null ? frame.DeltaTime : deltaTime.Value;
      CharacterController3DMovement movementPack;
      // Pins this struct so ComputeRawMovement can take a pointer to it.
      fixed (CharacterController3D* kcc = &this) {
        movementPack = ComputeRawMovement(frame, entity, transform, kcc, direction, callback, layerMask, useManifoldNormal);
      }
      ComputeRawSteer(frame, ref movementPack, dt);
      // Uses the velocity already updated by ComputeRawSteer.
      FPVector3 finalMovement = Velocity * dt;
      // Overlaps of 0.001 or less are ignored. Above MaxPenetration the full push-out is applied;
      // otherwise it is scaled. For example, penetration 0.1 with PenetrationCorrection 0.5 moves
      // the body half of the correction vector.
      if (movementPack.Penetration > FP.EN3) {
        CharacterController3DConfig config = frame.FindAsset(Config);
        if (movementPack.Penetration > config.MaxPenetration) {
          finalMovement += movementPack.Correction;
        } else {
          finalMovement += movementPack.Correction * config.PenetrationCorrection;
        }
      }
      transform->Position += finalMovement;
    }
    /// <summary>
    ///   <para>Computes the velocity that is applied to the transform.</para>
    /// </summary>
    private void ComputeRawSteer(FrameThreadSafe f, ref CharacterController3DMovement movementPack, FP dt) {
      // Stored here so Jump on the next frame can test it.
      Grounded = movementPack.Grounded;
      CharacterController3DConfig config = f.FindAsset<CharacterController3DConfig>(Config.Id);
      // Default vertical clamp range; SlopeFall lowers the minimum to -MaxSlopeSpeed, and None
      // raises it to 0.
      FP minVelocity = -100;
      FP maxVelocity = 100;
      switch (movementPack.Type) {
        case CharacterMovementType.FreeFall:
          Velocity.Y -= config.GravityStrength * dt;
          // Tangent is the normalized input direction here, because no walkable contact replaced
          // it.
          if (config.AirControl && movementPack.Tangent != FPVector3.Zero) {
            Velocity += movementPack.Tangent * config.Acceleration * dt;
          } else {
            // The lerp factor is dt times Braking. For example, dt 1/60 and Braking 6 remove 10%
            // of the horizontal speed per step.
            Velocity.X = FPMath.Lerp(Velocity.X, 0, dt * config.Braking);
            Velocity.Z = FPMath.Lerp(Velocity.Z, 0, dt * config.Braking);
          }
          break;
        case CharacterMovementType.Horizontal:
          // Accelerates along the ground tangent, then pulls X and Z toward the projection of
          // velocity on that tangent, which damps sideways drift.
          Velocity += movementPack.Tangent * config.Acceleration * dt;
          FP dot = FPVector3.Dot(Velocity, movementPack.Tangent);
          FPVector3 projVelocity = dot * movementPack.Tangent;
          FP brakingTime = config.Braking * dt;
          Velocity.X = FPMath.Lerp(Velocity.X, projVelocity.X, brakingTime);
          Velocity.Z = FPMath.Lerp(Velocity.Z, projVelocity.Z, brakingTime);
          // Y is left alone while Jumped so the fresh impulse survives this step.
          if (!Jumped) {
            Velocity.Y = FPMath.Lerp(Velocity.Y, projVelocity.Y, brakingTime);
          }
          // Caps only the component along the tangent. For example, dot 7 with MaxSpeed 5
          // subtracts 2 times Tangent.
          FP dotAbs = FPMath.Abs(dot);
          if (dotAbs > MaxSpeed) {
            Velocity -= FPMath.Sign(dot) * movementPack.Tangent * (dotAbs - MaxSpeed);
          }
          break;
        case CharacterMovementType.SlopeFall:
          Velocity += movementPack.SlopeTangent * config.Acceleration * dt;
          minVelocity = -config.MaxSlopeSpeed;
          break;
        case CharacterMovementType.None:
          FP brakeVel = dt * config.Braking;
          // RawValue zero skips exact zeros. Values below 0.1 snap to zero so the lerp does not
          // creep toward zero forever.
          if (Velocity.X.RawValue != 0) {
            Velocity.X = FPMath.Lerp(Velocity.X, 0, brakeVel);
            if (FPMath.Abs(Velocity.X) < FP.EN1)         {
              Velocity.X.RawValue = 0;
            }
          }
          if (Velocity.Z.RawValue != 0) {
            Velocity.Z = FPMath.Lerp(Velocity.Z, 0, brakeVel);
            if (FPMath.Abs(Velocity.Z) < FP.EN1)         {
              Velocity.Z.RawValue = 0;
            }
          }
          if (Velocity.Y.RawValue != 0 && !Jumped) {
            Velocity.Y = FPMath.Lerp(Velocity.Y, 0, brakeVel);
            if (FPMath.Abs(Velocity.Y) < FP.EN1)         {
              Velocity.Y.RawValue = 0;
            }
          }
          // A grounded idle body cannot gain downward speed.
          minVelocity = 0;
          break;
        default:
          break;
      }
      // Horizontal was already capped along its tangent; the other types cap horizontal magnitude.
      // For example, XZ (4,3) with MaxSpeed 4 becomes (3.2, 2.4).
      if (movementPack.Type != CharacterMovementType.Horizontal) {
        FPVector2 kccXZProjVelocity = Velocity.XZ;
        if (kccXZProjVelocity.SqrMagnitude > MaxSpeed * MaxSpeed) {
          kccXZProjVelocity = kccXZProjVelocity.Normalized * MaxSpeed;
        }
        Velocity.X = kccXZProjVelocity.X;
        Velocity.Y = FPMath.Clamp(Velocity.Y, minVelocity, maxVelocity);
        Velocity.Z = kccXZProjVelocity.Y;
      }
      // Cleared so the Y-damping skip lasts for only one steer after Jump.
      Jumped = false;
    }
    /// <summary>
    ///   <para>Computes the movement that is applied to the transform from user input and N closest KCC hits.</para>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe CharacterController3DMovement ComputeRawMovement(Quantum.Core.FrameBase frame, EntityRef entity, Transform3D* transform, CharacterController3D* kcc, FPVector3 direction, IKCCCallbacks3D callback = default, Int32? layerMask = default, Boolean? useManifoldNormal = default) {
      return ComputeRawMovement((FrameThreadSafe)frame, entity, transform, kcc, direction, callback, layerMask, useManifoldNormal);
    }
    /// <summary>
    ///   <para>Computes the movement that is applied to the transform from user input and N closest KCC hits.</para>
    /// </summary>
    public static unsafe CharacterController3DMovement ComputeRawMovement(FrameThreadSafe frame, EntityRef entity, Transform3D* transform, CharacterController3D* kcc, FPVector3 direction, IKCCCallbacks3D callback = default, Int32? layerMask = default, Boolean? useManifoldNormal = default) {
      CharacterController3DConfig config = frame.FindAsset<CharacterController3DConfig>(kcc->Config.Id);
      // FreeFall with the raw input direction is the result when no contact qualifies.
      CharacterController3DMovement movement = new CharacterController3DMovement {
        Type = CharacterMovementType.FreeFall, Tangent = direction.Normalized
      };
      FPVector3 position = transform->Position;
      position.X += config.Offset.X;
      position.Y += config.Offset.Y;
      position.Z += config.Offset.Z;
      Boolean manifoldUpDirection = useManifoldNormal ?? config.UseManifoldNormal;
      // Slope angles are measured against the direction opposite gravity.
      FPVector3 up = -config.GravityNormalized;
      if (!frame.Physics3D.TryGetQueryHits(kcc->BroadPhaseQuery, out HitCollection3D hits)) {
        FP shapeRadius = config.Radius + config.Extent;
        hits = frame.Physics3D.OverlapShape(position, FPQuaternion.Identity, Shape3D.CreateSphere(shapeRadius), layerMask ?? config.LayerMask, QueryOptions.HitStatics | QueryOptions.HitDynamics | QueryOptions.HitKinematics | QueryOptions.HitTriggers | QueryOptions.ComputeDetailedInfo);
      }
      if (hits.Count > 0) {
        Boolean hitNormalSet = false;
        // Sorting by distance makes the first accepted hit the nearest, and that hit sets
        // NearestNormal, Penetration and the base Correction.
        hits.Sort(position);
        // Processed collisions and steep margin-only hits use up this budget; skipped hits,
        // triggers and vetoed hits do not.
        Int32 maxCollisions = Math.Min(config.MaxContacts, hits.Count);
        for (Int32 i = 0; i < hits.Count && maxCollisions > 0; i++) {
          Hit3D* hitsBuffer = hits.HitsBuffer;
          Hit3D hit = hitsBuffer[i];
          // The controller's own collider is ignored.
          if (entity.Raw == hit.Entity.Raw) {
            continue;
          }
          FPVector3 normal;
          FP distance;
          FPVector3 hitVector = position - hit.Point;
          // Each branch yields a normal and a signed distance: positive means the body penetrates,
          // and negative means only the Extent margin touches.
          if (manifoldUpDirection) {
            normal = hit.Normal;
            distance = hit.OverlapPenetration - config.Extent;
          } else if (!hit.IsDynamic && hit.GetStaticCollider(frame).ShapeType == Shape3DType.Mesh) {
            normal = FPVector3.Normalize(hitVector, out distance);
            distance = config.Radius - distance;
          } else {
            normal = FPVector3.Normalize(hitVector, out distance);
            FPVector3 manifoldNormal = hit.Normal;
            // If the center-to-point direction opposes the manifold normal, the center is past the
            // surface, so the normal is flipped and the distance becomes Radius plus span rather
            // than Radius minus span.
            Boolean sideways = FPVector3.Dot(normal, manifoldNormal) < 0;
            if (sideways) {
              normal = -normal;
            } else {
              distance = -distance;
            }
            distance += config.Radius;
          }
          // Triggers only notify the callback when touched and never affect movement.
          if (hit.IsTrigger) {
            if (callback != default && distance >= 0) {
              callback.OnCharacterTrigger3D((Quantum.Core.FrameBase)frame, entity, hit);
            }
            continue;
          }
          // A margin-only hit on walkable ground marks the body grounded and stops the scan; steep
          // margin hits are skipped but still use a contact slot.
          if (distance < 0) {
            if (movement.Grounded) {
              break;
            }
            FP slopeAngle = FPVector3.Angle(up, normal);
            if (slopeAngle <= config.MaxSlope) {
              movement.Grounded = true;
              movement.GroundNormal = normal;
              break;
            } else {
              maxCollisions -= 1;
              continue;
            }
          }
          // The callback can veto a collision; without a callback, every hit counts.
          Boolean hitManifold = callback != default ? callback.OnCharacterCollision3D((Quantum.Core.FrameBase)frame, entity, hit) : true;
          if (hitManifold == false) {
            continue;
          }
          maxCollisions -= 1;
          if (!hitNormalSet) {
            movement.NearestNormal = normal;
            movement.Penetration = distance;
          }
          if (distance >= 0) {
            FP slopeAngle = FPVector3.Angle(up, normal);
            // The walkable ground sets the tangent by projecting the input onto the ground plane,
            // and only the first contact or a still-ungrounded one does this.
            if (slopeAngle <= config.MaxSlope) {
              if (!hitNormalSet || !movement.Grounded) {
                FP dir = FPVector3.Dot(direction, normal);
                FPVector3 projVector = direction - normal * dir;
                movement.Tangent = projVector.Normalized;
                movement.GroundNormal = normal;
              }
              movement.Grounded = true;
              movement.Type = direction == FPVector3.Zero ? CharacterMovementType.None : CharacterMovementType.Horizontal;
            } else if (!hitNormalSet) {
              // normal*verticalDot - up is the downhill direction within the slope plane. It is
              // used only when the surface faces upward by more than 0.01, so walls and ceilings
              // do not start SlopeFall.
              FP verticalDot = FPVector3.Dot(up, normal);
              if (verticalDot > FP.EN2) {
                FPVector3 cross = normal * verticalDot - up;
                movement.SlopeTangent = cross.Normalized;
                movement.Type = CharacterMovementType.SlopeFall;
              }
            }
            movement.Contacts += 1;
            FPVector3 correction = normal * distance;
            if (!hitNormalSet) {
              movement.Correction = correction;
            } else {
              // Extra contacts extend the existing correction instead of summing it. The code
              // picks a direction perpendicular to the current correction and adds only the
              // remaining depth along the new normal. If the new normal is poorly aligned with
              // that direction, it lengthens the current correction instead. A negative amount is
              // dropped, so the correction never shrinks.
              FPVector3 normCorrection = FPVector3.Normalize(movement.Correction, out FP correctionLen);
              FPVector3 crossNorm = FPVector3.Cross(normCorrection, normal);
              FPVector3 projNormal = FPVector3.Cross(crossNorm, normCorrection).Normalized;
              FP dot = FPVector3.Dot(projNormal, normal);
              FP distanceToCorrect;
              if (dot > FP._0_50 || dot < -FP._0_50) {
                FP currentProjection = FPVector3.Dot(movement.Correction, normal);
                distanceToCorrect = (distance - currentProjection) / dot;
              } else {
                distanceToCorrect = distance - correctionLen;
                projNormal = normCorrection;
              }
              if (distanceToCorrect > 0) {
                movement.Correction += projNormal * distanceToCorrect;
              }
            }
            // Summed here and averaged below once there is more than one contact.
            movement.AvgNormal += normal;
          }
          hitNormalSet = true;
        }
        if (movement.Contacts > 1) {
          movement.AvgNormal /= movement.Contacts;
        }
      }
      return movement;
    }
  }
}
