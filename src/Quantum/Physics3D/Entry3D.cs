/*
 * Holds the per-collider record that the 3D physics scene works on. It is a fixed-layout struct
 * packing state flags, chunk and bucket indices, and the raw addresses of the entity's transform,
 * collider, shape, body and other components. It also caches world-space data: the bounding box,
 * the rotated center of mass and the world inverse inertia tensor. CalculateWorldBodySettings
 * fills those cached body values, and IntegrateVelocity and GetSupportOffset then read them, so
 * the settings must be computed for the current pose first. GetSupportOffset finds the shape's
 * extreme point toward a direction, optionally swept by the body's motion, and ComputeEntryAabb
 * derives the bounding box from the narrow data. All math works on fixed-point raw values with 16
 * fractional bits, where products are formed as (a*b + 32768) >> 16 to round to nearest.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics3D
{
	using static Shape3DType;
	using static FP;

	[StructLayout(LayoutKind.Explicit)]
	  internal unsafe partial struct Entry3D
	  {
		  /// <summary>
		  /// Byte size of one entry under the explicit layout below, where fields are grouped by
		  /// width: 4-byte values, then 8-byte values, then 24-byte values and larger.
		  /// </summary>
		  public const int SIZE = 2224;

		  /// <summary>
		  /// Bit set of Flags values that is only touched through the boolean properties below,
		  /// each of which reads or changes just its own bit.
		  /// </summary>
		  [FieldOffset(0)] Flags _flags;
		  // chunking fields
		  [FieldOffset(4)] public int Index;
		  [FieldOffset(8)] public int BucketStart;
		  [FieldOffset(12)] public int BucketEnd;
		  [FieldOffset(16)] public int BucketIncrement;
		  [FieldOffset(20)] public int StaticColliderIndex;
		  [FieldOffset(24)] public int JointSolverDataIndex;
		  /// <summary>
		  /// Stores the compound root index plus one, so a zero-filled entry reads back as index
		  /// -1, which HasCompoundRoot treats as no root.
		  /// </summary>
		  [FieldOffset(28)] int _compoundRootIndexPlusOne;

		  /// <summary>
		  /// End of the 4-byte group; the 8-byte addresses begin at this offset.
		  /// </summary>
		  const int END_OF_FIELDS_4_BYTES = 32;

		  /// <summary>
		  /// Component addresses are kept as 64-bit integers and cast back to typed pointers by the
		  /// accessors below; storing a null pointer stores 0.
		  /// </summary>
		  [FieldOffset(32)] long _transformAdr;
		  [FieldOffset(40)] long _colliderAdr;
		  [FieldOffset(48)] long _shapeAdr;
		  [FieldOffset(56)] long _bodyAdr;
		  [FieldOffset(64)] long _jointsAdr;
		  [FieldOffset(72)] long _callbacksAdr;
		  [FieldOffset(80)] long _islandAdr;
		  /// <summary>
		  /// Filled from CompoundRootIndex by Init. UsesCcd and FirstTimeOfImpact dereference it
		  /// whenever HasCompoundRoot is true, so Init has to run before they are read.
		  /// </summary>
		  [FieldOffset(88)] long _compoundRootAdr;
		  [FieldOffset(96)] internal long SolverImpulsesAdr;
		  [FieldOffset(104)]  long _physicsMaterialDataAdr;
		  [FieldOffset(112)] public EntityRef Ref;
		  /// <summary>
		  /// Per-entry value only; FirstTimeOfImpact is the reader that redirects to the compound
		  /// root when the entry has one.
		  /// </summary>
		  [FieldOffset(120)] public FP _firstTimeOfImpact;

		  /// <summary>
		  /// End of the 8-byte group; the 24-byte values start here.
		  /// </summary>
		  const int END_OF_FIELDS_8_BYTES = 128;

		  // other fields
		  [FieldOffset(128)] public IntAABB AABB;
		  /// <summary>
		  /// Body-local center of mass turned into world orientation by CalculateWorldBodySettings;
		  /// used as the lever arm when the body turns about its center of mass.
		  /// </summary>
		  [FieldOffset(152)] public FPVector3 RotatedCenterOfMass;
		  /// <summary>
		  /// Plain public vector with no reader or writer among the members of this struct.
		  /// </summary>
		  [FieldOffset(176)] public FPVector3 AccumulatedCorrection;

		  /// <summary>
		  /// End of the 24-byte group (IntAABB and two FPVector3 values); the 72-byte matrix and
		  /// the narrow data follow.
		  /// </summary>
		  const int END_OF_FIELDS_24_BYTES = 200;

		  /// <summary>
		  /// R * diag(local inverse inertia) * R^T, written by CalculateWorldBodySettings for the
		  /// pose it was given.
		  /// </summary>
		  [FieldOffset(200)] public FPMatrix3x3 WorldInertiaTensorInverse;
		  [FieldOffset(272)] public NarrowData3D Narrow;

		  /// <summary>
		  /// One bit per flag. The accessors test with (_flags &amp; bit) == bit and set or clear
		  /// with | and &amp; ~, so several flags can be on at once without affecting each other.
		  /// </summary>
		  [Flags]
		  internal enum Flags
		  {
			  Ignore = 1 << 0,
			  HasStaticTriggerCallbacks = 1 << 1,
			  HasDynamicTriggerCallbacks = 1 << 2,
			  HasDynamicBody = 1 << 3,
			  ShouldIntegrateVelocity = 1 << 4,
			  UseCCD = 1 << 5,
			  UseSmoothSphereMeshCollision = 1 << 6
		  }

		  // Other accessors
		  public bool Ignore
		  {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (_flags & Flags.Ignore) == Flags.Ignore;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _flags = value ? (_flags | Flags.Ignore) : (_flags & (~Flags.Ignore));
		  }

		  public bool HasStaticTriggerCallbacks
		  {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (_flags & Flags.HasStaticTriggerCallbacks) == Flags.HasStaticTriggerCallbacks;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _flags = value ? (_flags | Flags.HasStaticTriggerCallbacks) : (_flags & (~Flags.HasStaticTriggerCallbacks));
		  }

		  public bool HasDynamicTriggerCallbacks
		  {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (_flags & Flags.HasDynamicTriggerCallbacks) == Flags.HasDynamicTriggerCallbacks;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _flags = value ? (_flags | Flags.HasDynamicTriggerCallbacks) : (_flags & (~Flags.HasDynamicTriggerCallbacks));
		  }

		  public bool ShouldIntegrateVelocity
		  {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (_flags & Flags.ShouldIntegrateVelocity) == Flags.ShouldIntegrateVelocity;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _flags = value ? (_flags | Flags.ShouldIntegrateVelocity) : (_flags & (~Flags.ShouldIntegrateVelocity));
		  }

		  public bool HasDynamicBody
		  {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (_flags & Flags.HasDynamicBody) == Flags.HasDynamicBody;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _flags = value ? (_flags | Flags.HasDynamicBody) : (_flags & (~Flags.HasDynamicBody));
		  }

		  public bool UseCCD
		  {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (_flags & Flags.UseCCD) == Flags.UseCCD;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _flags = value ? (_flags | Flags.UseCCD) : (_flags & (~Flags.UseCCD));
		  }

		  public bool UseSmoothSphereMeshCollision
		  {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (_flags & Flags.UseSmoothSphereMeshCollision) == Flags.UseSmoothSphereMeshCollision;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _flags = value ? (_flags | Flags.UseSmoothSphereMeshCollision) : (_flags & (~Flags.UseSmoothSphereMeshCollision));
		  }

		  /// <summary>
		  /// Each pointer accessor is a plain cast of the stored address in both directions, with
		  /// no checks on read or write.
		  /// </summary>
		  public PhysicsCollider3D* Collider3D
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (PhysicsCollider3D *)_colliderAdr;
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _colliderAdr = (long)value;
		  }

		  public Shape3D* Shape
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (Shape3D*)_shapeAdr;
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _shapeAdr = (long)value;
		  }

		  public PhysicsBody3D* Body3D
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (PhysicsBody3D *)_bodyAdr;
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _bodyAdr = (long)value;
		  }

		  public Transform3D* Transform3D
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (Transform3D*)_transformAdr;
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _transformAdr = (long)value;
		  }

		  public PhysicsJoints3D* Joints
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (PhysicsJoints3D*)_jointsAdr;
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _jointsAdr = (long)value;
		  }

		  public PhysicsCallbacks3D* Callbacks
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (PhysicsCallbacks3D*)_callbacksAdr;
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _callbacksAdr = (long)value;
		  }

		  public Island3D* Island
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (Island3D*)_islandAdr;
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _islandAdr = (long)value;
		  }

		  /// <summary>
		  /// An entry counts as dynamic purely from its entity reference having a nonzero raw
		  /// value, independent of the HasDynamicBody flag.
		  /// </summary>
		  public readonly bool IsDynamic => Ref.Raw != 0;

		  /// <summary>
		  /// Inside a compound, every part reports the root's UseCCD flag, but the setter always
		  /// writes this entry's own flag, so setting it on a non-root part has no visible effect
		  /// through this getter.
		  /// </summary>
		  public bool UsesCcd
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => HasCompoundRoot ? CompoundRoot->UseCCD : UseCCD;
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => UseCCD = value;
		  }

		  /// <summary>
		  /// Same redirection as UsesCcd: the getter reads the root's stored time when a compound
		  /// root exists, while the setter writes only this entry's field.
		  /// </summary>
		  public FP FirstTimeOfImpact
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => HasCompoundRoot ? CompoundRoot->_firstTimeOfImpact : _firstTimeOfImpact;
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _firstTimeOfImpact = value;
		  }

		  #region Compound
		  /// <summary>
		  /// Setting -1 stores 0 and setting 5 stores 6; the getter subtracts the one back, so any
		  /// negative index means no compound root.
		  /// </summary>
		  public int CompoundRootIndex
		  {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			readonly get => _compoundRootIndexPlusOne - 1;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => _compoundRootIndexPlusOne = value + 1;
		  }

		  public readonly bool HasCompoundRoot
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  get => CompoundRootIndex >= 0;
		  }

		  /// <summary>
		  /// Distance of this entry's Index from its root's index, e.g. Index 12 with root 10 gives
		  /// 2; -1 when there is no root.
		  /// </summary>
		  public readonly int OffsetInCompound
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  get => HasCompoundRoot ? Index - CompoundRootIndex : -1;
		  }

		  public Entry3D* CompoundRoot 
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (Entry3D*)_compoundRootAdr;
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _compoundRootAdr = (long)value;
			}
		  #endregion

		  public PhysicsMaterialData* Material
		  {
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  readonly get => (PhysicsMaterialData *)_physicsMaterialDataAdr;
			  [MethodImpl(MethodImplOptions.AggressiveInlining)]
			  set => _physicsMaterialDataAdr = (long)value;
		  }

		  /// <summary>
		  /// Turns the stored compound root index into an entry address through the scene. Entries
		  /// without a root keep whatever CompoundRoot already holds.
		  /// </summary>
		  public void Init(Scene3D* scene)
		  {
			  // Indices to addresses
			  if (HasCompoundRoot) CompoundRoot = scene->GetEntryUnchecked(CompoundRootIndex);
		  }

		  /// <summary>
		  /// Finds the offset from the shape's center to its extreme point along worldDir for a
		  /// sphere, box or capsule, without any radius term. When deltaTime is given and the body
		  /// is dynamic, the offset also includes motion over deltaTime scaled by 2^-dtShift:
		  /// turning about the center of mass plus linear velocity. Any other shape type throws
		  /// ArgumentOutOfRangeException.
		  /// </summary>
		  public static void GetSupportOffset(Entry3D* entry, FPVector3 worldDir, out FPVector3 supportOffset, FP? deltaTime = null, int dtShift = 0)
		  {
			  var shape = entry->Shape;
			  var body = entry->Body3D;
			  switch (shape->_type)
			  {
				case Shape3DType.Sphere:
				{
					var centerOfMass = entry->RotatedCenterOfMass;
					// A sphere's support point only shifts when an off-center mass makes its
					// center swing around. With no deltaTime, no dynamic body, or a zero rotated
					// center of mass, the offset is zero before the linear sweep is added.
					if (deltaTime.HasValue && entry->HasDynamicBody && (centerOfMass.X.RawValue != 0 || centerOfMass.Y.RawValue != 0 || centerOfMass.Z.RawValue != 0))
					{
						var w = body->AngularVelocity;
						// The shift is 16 + dtShift because + binds tighter than >>, so each unit
						// of dtShift halves dt; dtShift 1 with dt 1/60 integrates over 1/120.
						// These products truncate toward negative infinity rather than rounding.
						w.X.RawValue = w.X.RawValue * deltaTime.Value.RawValue >> 16 + dtShift;
						w.Y.RawValue = w.Y.RawValue * deltaTime.Value.RawValue >> 16 + dtShift;
						w.Z.RawValue = w.Z.RawValue * deltaTime.Value.RawValue >> 16 + dtShift;
						// Angles about Y, X and Z go into the yaw, pitch and roll parameters, the
						// same mapping IntegrateVelocity uses.
						var angularRotation = FPQuaternion.CreateFromYawPitchRoll(w.Y, w.X, w.Z);
						supportOffset = angularRotation * centerOfMass;
						// com - R*com is how far the shape's center moves when the body turns by R
						// about its center of mass.
						supportOffset.X.RawValue = centerOfMass.X.RawValue - supportOffset.X.RawValue;
						supportOffset.Y.RawValue = centerOfMass.Y.RawValue - supportOffset.Y.RawValue;
						supportOffset.Z.RawValue = centerOfMass.Z.RawValue - supportOffset.Z.RawValue;
					}
					else supportOffset = default;
					break;
				}

				case Shape3DType.Box:
				{
					var extend = shape->Box._extents;
					var up = entry->Narrow.RotatedUp;
					var forward = entry->Narrow.RotatedForward;
					var right = entry->Narrow.RotatedRight;
					var comPosDelta = FPVector3.Zero;
					var angularRotation = default(FPQuaternion);
					// Unlike the sphere case, a zero dt or a zero angular velocity skips the
					// rotation work entirely.
					var applyAngularMovement = deltaTime.HasValue && deltaTime.Value.RawValue != 0 && entry->HasDynamicBody && (body->AngularVelocity.X.RawValue != 0 || body->AngularVelocity.Y.RawValue != 0 || body->AngularVelocity.Z.RawValue != 0);
					if (applyAngularMovement)
					{
						var w = body->AngularVelocity;
						w.X.RawValue = w.X.RawValue * deltaTime.Value.RawValue >> 16 + dtShift;
						w.Y.RawValue = w.Y.RawValue * deltaTime.Value.RawValue >> 16 + dtShift;
						w.Z.RawValue = w.Z.RawValue * deltaTime.Value.RawValue >> 16 + dtShift;
						angularRotation = FPQuaternion.CreateFromYawPitchRoll(w.Y, w.X, w.Z);
						// Turning the query direction by the inverse rotation lets the corner be
						// chosen against the unrotated axes; the chosen corner is turned forward
						// again below.
						worldDir = FPQuaternion.Inverse(angularRotation) * worldDir;
						var transform = entry->Transform3D;
						var centerOfMass = entry->RotatedCenterOfMass;
						// add linear movement
						centerOfMass.X.RawValue += transform->Position.X.RawValue - entry->Narrow.Position.X.RawValue;
						centerOfMass.Y.RawValue += transform->Position.Y.RawValue - entry->Narrow.Position.Y.RawValue;
						centerOfMass.Z.RawValue += transform->Position.Z.RawValue - entry->Narrow.Position.Z.RawValue;
						if (centerOfMass.X.RawValue != 0 || centerOfMass.Y.RawValue != 0 || centerOfMass.Z.RawValue != 0)
						{
							comPosDelta = angularRotation * centerOfMass;
							comPosDelta.X.RawValue = centerOfMass.X.RawValue - comPosDelta.X.RawValue;
							comPosDelta.Y.RawValue = centerOfMass.Y.RawValue - comPosDelta.Y.RawValue;
							comPosDelta.Z.RawValue = centerOfMass.Z.RawValue - comPosDelta.Z.RawValue;
						}
					}

					// Projects worldDir onto the box's right, up and forward axes to get the
					// direction in box-local components.
					supportOffset.X.RawValue = (right.X.RawValue * worldDir.X.RawValue + 32768 >> 16) + (right.Y.RawValue * worldDir.Y.RawValue + 32768 >> 16) + (right.Z.RawValue * worldDir.Z.RawValue + 32768 >> 16);
					supportOffset.Y.RawValue = (up.X.RawValue * worldDir.X.RawValue + 32768 >> 16) + (up.Y.RawValue * worldDir.Y.RawValue + 32768 >> 16) + (up.Z.RawValue * worldDir.Z.RawValue + 32768 >> 16);
					supportOffset.Z.RawValue = (forward.X.RawValue * worldDir.X.RawValue + 32768 >> 16) + (forward.Y.RawValue * worldDir.Y.RawValue + 32768 >> 16) + (forward.Z.RawValue * worldDir.Z.RawValue + 32768 >> 16);
					var extendSigns = default(FPVector3);
					// Picks the corner whose local signs match the direction; a zero component
					// picks the positive extent.
					extendSigns.X.RawValue = supportOffset.X.RawValue >= 0 ? extend.X.RawValue : -extend.X.RawValue;
					extendSigns.Y.RawValue = supportOffset.Y.RawValue >= 0 ? extend.Y.RawValue : -extend.Y.RawValue;
					extendSigns.Z.RawValue = supportOffset.Z.RawValue >= 0 ? extend.Z.RawValue : -extend.Z.RawValue;
					// Maps the chosen corner back to world space as right*ex + up*ey + forward*ez.
					// Example: an axis-aligned box with extents (1,2,3) and worldDir (-1,0,1)
					// yields (-1,2,3).
					supportOffset.X.RawValue = (right.X.RawValue * extendSigns.X.RawValue + 32768 >> 16) + (up.X.RawValue * extendSigns.Y.RawValue + 32768 >> 16) + (forward.X.RawValue * extendSigns.Z.RawValue + 32768 >> 16);
					supportOffset.Y.RawValue = (right.Y.RawValue * extendSigns.X.RawValue + 32768 >> 16) + (up.Y.RawValue * extendSigns.Y.RawValue + 32768 >> 16) + (forward.Y.RawValue * extendSigns.Z.RawValue + 32768 >> 16);
					supportOffset.Z.RawValue = (right.Z.RawValue * extendSigns.X.RawValue + 32768 >> 16) + (up.Z.RawValue * extendSigns.Y.RawValue + 32768 >> 16) + (forward.Z.RawValue * extendSigns.Z.RawValue + 32768 >> 16);

					if (applyAngularMovement)
					{
						// Rotates the corner by the step's angular change and adds the center
						// shift, undoing the inverse turn applied to worldDir.
						supportOffset = angularRotation * supportOffset;
						supportOffset.X.RawValue += comPosDelta.X.RawValue;
						supportOffset.Y.RawValue += comPosDelta.Y.RawValue;
						supportOffset.Z.RawValue += comPosDelta.Z.RawValue;
					}
					break;
				}

				case Shape3DType.Capsule:
				{
					// Same gating as the box, but it uses vector comparison on the angular
					// velocity instead of raw components.
					var applyAngularMovement = deltaTime.HasValue && deltaTime.Value.RawValue != 0 && entry->HasDynamicBody && body->AngularVelocity != FPVector3.Zero;
					var angularRotation = default(FPQuaternion);
					var comPosDelta = default(FPVector3);
					var up = FPVector3.Up * entry->Shape->Capsule.Extent;
					// Conjugating the inverse rotation gives back the narrow rotation, so
					// rotatedUp is the segment's half-axis in world space.
					var rotatedUp = entry->Narrow.RotationInverse.Conjugated * up;
					if (applyAngularMovement)
					{
						var w = body->AngularVelocity;
						w.X.RawValue = w.X.RawValue * deltaTime.Value.RawValue >> 16 + dtShift;
						w.Y.RawValue = w.Y.RawValue * deltaTime.Value.RawValue >> 16 + dtShift;
						w.Z.RawValue = w.Z.RawValue * deltaTime.Value.RawValue >> 16 + dtShift;
						angularRotation = FPQuaternion.CreateFromYawPitchRoll(w.Y, w.X, w.Z);

						var centerOfMass = entry->RotatedCenterOfMass;
						// add linear movement
						var transform = entry->Transform3D;
						centerOfMass += transform->Position - entry->Narrow.Position;
						if (centerOfMass != FPVector3.Zero)
						{
							comPosDelta = angularRotation * centerOfMass;
							comPosDelta = centerOfMass - comPosDelta;
						}

						// Here worldDir stays as it is and the half-axis itself is turned. The end
						// facing worldDir is chosen, and a direction perpendicular to the axis
						// gives zero.
						var rotatedUpAfterRotation = angularRotation * rotatedUp;
						var rotatedUpDot = FPVector3.Dot(rotatedUpAfterRotation, worldDir);
						if (rotatedUpDot > 0) supportOffset = rotatedUpAfterRotation;
						else if (rotatedUpDot < 0) supportOffset = -rotatedUpAfterRotation;
						else supportOffset = default;
						supportOffset = supportOffset + comPosDelta;
					}
					else
					{
						// Without rotation, the end of the segment facing worldDir is the support;
						// perpendicular directions give zero.
						var ddDot = FPVector3.Dot(rotatedUp, worldDir);
						if (ddDot > 0) supportOffset = rotatedUp;
						else if (ddDot < 0) supportOffset = -rotatedUp;
						else supportOffset = default;
					}
					break;
				}

				default:
					// Only sphere, box and capsule have support offsets; other shape types reach
					// this throw.
					throw new ArgumentOutOfRangeException();
			  }

			  // The linear sweep is added for every shape type and truncated like the angular
			  // terms; deltaTime of zero adds nothing.
			  if (deltaTime.HasValue && entry->HasDynamicBody)
			  {
				  var dtRaw = deltaTime.Value.RawValue;
				  var vel = body->Velocity;
				  supportOffset.X.RawValue += vel.X.RawValue * dtRaw >> 16 + dtShift;
				  supportOffset.Y.RawValue += vel.Y.RawValue * dtRaw >> 16 + dtShift;
				  supportOffset.Z.RawValue += vel.Z.RawValue * dtRaw >> 16 + dtShift;
			  }
		  }

		  #region Body

		  /// <summary>
		  /// Computes the rotated center of mass and world inverse inertia tensor. With a null
		  /// rotation it uses the narrow data's cached axes; otherwise it builds the axes from the
		  /// given quaternion, so the results match that pose instead.
		  /// </summary>
		  public static void CalculateWorldBodySettings(Entry3D* entry, FPQuaternion? rotation)
		  {
			  var body = entry->Body3D;
			  FPVector3 b, c, d;
			  if (rotation == null)
			  {
				  b = entry->Narrow.RotatedRight;
				  c = entry->Narrow.RotatedUp;
				  d = entry->Narrow.RotatedForward;
			  }
			  else
			  {
				  var value = rotation.Value;
				  // b, c and d are the columns of the unit quaternion's rotation matrix, i.e. the
				  // rotated X, Y and Z axes, with the factor 2 folded into xRaw2, yRaw2 and zRaw2.
				  // Example: the identity (0,0,0,1) gives b=(1,0,0), c=(0,1,0) and d=(0,0,1).
				  var xRaw2 = value.X.RawValue << 1;
				  var yRaw2 = value.Y.RawValue << 1;
				  var zRaw2 = value.Z.RawValue << 1;
				  b.X.RawValue = FP._1.RawValue - ((value.Y.RawValue * yRaw2 + 32768 >> 16) + (value.Z.RawValue * zRaw2 + 32768 >> 16));
				  b.Y.RawValue = (value.X.RawValue * yRaw2 + 32768 >> 16) + (value.W.RawValue * zRaw2 + 32768 >> 16);
				  b.Z.RawValue = (value.X.RawValue * zRaw2 + 32768 >> 16) - (value.W.RawValue * yRaw2 + 32768 >> 16);
				  c.X.RawValue = (value.X.RawValue * yRaw2 + 32768 >> 16) - (value.W.RawValue * zRaw2 + 32768 >> 16);
				  c.Y.RawValue = FP._1.RawValue - ((value.X.RawValue * xRaw2 + 32768 >> 16) + (value.Z.RawValue * zRaw2 + 32768 >> 16));
				  c.Z.RawValue = (value.Y.RawValue * zRaw2 + 32768 >> 16) + (value.W.RawValue * xRaw2 + 32768 >> 16);
				  d.X.RawValue = (value.X.RawValue * zRaw2 + 32768 >> 16) + (value.W.RawValue * yRaw2 + 32768 >> 16);
				  d.Y.RawValue = (value.Y.RawValue * zRaw2 + 32768 >> 16) - (value.W.RawValue * xRaw2 + 32768 >> 16);
				  d.Z.RawValue = FP._1.RawValue - ((value.X.RawValue * xRaw2 + 32768 >> 16) + (value.Y.RawValue * yRaw2 + 32768 >> 16));
			  }

			  // storeRotatedMass
			  var comRaw = body->_centerOfMass;
			  // The OR is zero only when all three components are zero, which skips the
			  // multiplications.
			  if ((comRaw.RawIntX | comRaw.RawIntY | comRaw.RawIntZ) == 0) entry->RotatedCenterOfMass = default;
			  else
			  {
				  var centerOfMassRawX = (long)comRaw.RawIntX;
				  var centerOfMassRawY = (long)comRaw.RawIntY;
				  var centerOfMassRawZ = (long)comRaw.RawIntZ;
				  var rotatedComRaw = default(FPVector3);
				  // R * com, built as b*com.x + c*com.y + d*com.z with rounded products.
				  rotatedComRaw.X.RawValue = (b.X.RawValue * centerOfMassRawX + 32768 >> 16) + (c.X.RawValue * centerOfMassRawY + 32768 >> 16) + (d.X.RawValue * centerOfMassRawZ + 32768 >> 16);
				  rotatedComRaw.Y.RawValue = (b.Y.RawValue * centerOfMassRawX + 32768 >> 16) + (c.Y.RawValue * centerOfMassRawY + 32768 >> 16) + (d.Y.RawValue * centerOfMassRawZ + 32768 >> 16);
				  rotatedComRaw.Z.RawValue = (b.Z.RawValue * centerOfMassRawX + 32768 >> 16) + (c.Z.RawValue * centerOfMassRawY + 32768 >> 16) + (d.Z.RawValue * centerOfMassRawZ + 32768 >> 16);
				  entry->RotatedCenterOfMass = rotatedComRaw;
			  }

			  // storeTensor
			  var inertiaTensorRaw = body->_inertiaTensorInverse;
			  var tensorXRaw = inertiaTensorRaw.RawIntX;
			  var tensorYRaw = inertiaTensorRaw.RawIntY;
			  var tensorZRaw = inertiaTensorRaw.RawIntZ;
			  var inertiaTensorCol0 = default(FPVector3);
			  // Column k holds diag(t) applied to row k of R, which is column k of R^T.
			  inertiaTensorCol0.X.RawValue = tensorXRaw * b.X.RawValue + 32768 >> 16;
			  inertiaTensorCol0.Y.RawValue = tensorYRaw * c.X.RawValue + 32768 >> 16;
			  inertiaTensorCol0.Z.RawValue = tensorZRaw * d.X.RawValue + 32768 >> 16;
			  var inertiaTensorCol1 = default(FPVector3);
			  inertiaTensorCol1.X.RawValue = tensorXRaw * b.Y.RawValue + 32768 >> 16;
			  inertiaTensorCol1.Y.RawValue = tensorYRaw * c.Y.RawValue + 32768 >> 16;
			  inertiaTensorCol1.Z.RawValue = tensorZRaw * d.Y.RawValue + 32768 >> 16;
			  var inertiaTensorCol2 = default(FPVector3);
			  inertiaTensorCol2.X.RawValue = tensorXRaw * b.Z.RawValue + 32768 >> 16;
			  inertiaTensorCol2.Y.RawValue = tensorYRaw * c.Z.RawValue + 32768 >> 16;
			  inertiaTensorCol2.Z.RawValue = tensorZRaw * d.Z.RawValue + 32768 >> 16;
			  // Combining with b, c and d finishes R * diag(t) * R^T. With the identity rotation,
			  // the world matrix equals diag(tx, ty, tz).
			  entry->WorldInertiaTensorInverse.M00.RawValue = (b.X.RawValue * inertiaTensorCol0.X.RawValue + 32768 >> 16) + (c.X.RawValue * inertiaTensorCol0.Y.RawValue + 32768 >> 16) + (d.X.RawValue * inertiaTensorCol0.Z.RawValue + 32768 >> 16);
			  entry->WorldInertiaTensorInverse.M10.RawValue = (b.Y.RawValue * inertiaTensorCol0.X.RawValue + 32768 >> 16) + (c.Y.RawValue * inertiaTensorCol0.Y.RawValue + 32768 >> 16) + (d.Y.RawValue * inertiaTensorCol0.Z.RawValue + 32768 >> 16);
			  entry->WorldInertiaTensorInverse.M20.RawValue = (b.Z.RawValue * inertiaTensorCol0.X.RawValue + 32768 >> 16) + (c.Z.RawValue * inertiaTensorCol0.Y.RawValue + 32768 >> 16) + (d.Z.RawValue * inertiaTensorCol0.Z.RawValue + 32768 >> 16);
			  entry->WorldInertiaTensorInverse.M01.RawValue = (b.X.RawValue * inertiaTensorCol1.X.RawValue + 32768 >> 16) + (c.X.RawValue * inertiaTensorCol1.Y.RawValue + 32768 >> 16) + (d.X.RawValue * inertiaTensorCol1.Z.RawValue + 32768 >> 16);
			  entry->WorldInertiaTensorInverse.M11.RawValue = (b.Y.RawValue * inertiaTensorCol1.X.RawValue + 32768 >> 16) + (c.Y.RawValue * inertiaTensorCol1.Y.RawValue + 32768 >> 16) + (d.Y.RawValue * inertiaTensorCol1.Z.RawValue + 32768 >> 16);
			  entry->WorldInertiaTensorInverse.M21.RawValue = (b.Z.RawValue * inertiaTensorCol1.X.RawValue + 32768 >> 16) + (c.Z.RawValue * inertiaTensorCol1.Y.RawValue + 32768 >> 16) + (d.Z.RawValue * inertiaTensorCol1.Z.RawValue + 32768 >> 16);
			  entry->WorldInertiaTensorInverse.M02.RawValue = (b.X.RawValue * inertiaTensorCol2.X.RawValue + 32768 >> 16) + (c.X.RawValue * inertiaTensorCol2.Y.RawValue + 32768 >> 16) + (d.X.RawValue * inertiaTensorCol2.Z.RawValue + 32768 >> 16);
			  entry->WorldInertiaTensorInverse.M12.RawValue = (b.Y.RawValue * inertiaTensorCol2.X.RawValue + 32768 >> 16) + (c.Y.RawValue * inertiaTensorCol2.Y.RawValue + 32768 >> 16) + (d.Y.RawValue * inertiaTensorCol2.Z.RawValue + 32768 >> 16);
			  entry->WorldInertiaTensorInverse.M22.RawValue = (b.Z.RawValue * inertiaTensorCol2.X.RawValue + 32768 >> 16) + (c.Z.RawValue * inertiaTensorCol2.Y.RawValue + 32768 >> 16) + (d.Z.RawValue * inertiaTensorCol2.Z.RawValue + 32768 >> 16);
		  }

		  #endregion

		  #region Movement
		  
		  /// <summary>
		  /// Advances the transform and body by dt and writes the results back. Position moves by
		  /// velocity, and rotation changes by angular velocity about the center of mass. Linear
		  /// and angular drag are applied afterwards. RotatedCenterOfMass is read rather than
		  /// recomputed, so it must match the current rotation.
		  /// </summary>
		  [MethodImpl(MethodImplOptions.AggressiveInlining)]
		  public void IntegrateVelocity(FP dt, PhysicsSceneSettings* settings, bool applyMinVelThreshold = true, bool integrateAngVel = true)
		  {
			  // Runs before velocities are read, so components that fall below the threshold are
			  // zeroed on the body and also do not move it this step.
			  if (applyMinVelThreshold) ApplyMinVelocityIntegration(settings);
			  
			  var transform = Transform3D;
			  var body = Body3D;
			  var position = transform->Position;
			  var rotation = transform->Rotation;

			  var vel = body->Velocity;
			  var angVel = body->AngularVelocity;

			  // Uses the velocity before drag, so drag only affects the next step.
			  position.X.RawValue += vel.X.RawValue * dt.RawValue + 32768 >> 16;
			  position.Y.RawValue += vel.Y.RawValue * dt.RawValue + 32768 >> 16;
			  position.Z.RawValue += vel.Z.RawValue * dt.RawValue + 32768 >> 16;

			  // Drag factor is 1 - dt*Drag; dt 1/60 with Drag 3 gives 0.95.
			  var x = _1.RawValue - (dt.RawValue * body->Drag.RawValue + 32768 >> 16);
			  vel.X.RawValue = vel.X.RawValue * x + 32768 >> 16;
			  vel.Y.RawValue = vel.Y.RawValue * x + 32768 >> 16;
			  vel.Z.RawValue = vel.Z.RawValue * x + 32768 >> 16;

			  var xRaw = angVel.X.RawValue;
			  var yRaw = angVel.Y.RawValue;
			  var zRaw = angVel.Z.RawValue;

			  if (integrateAngVel)
			  {
				  FP pitch, yaw, roll;
				  // When no FreezeAll bit is set, all three axes integrate. Otherwise, each of
				  // FreezeX, FreezeY and FreezeZ zeroes its own angle.
				  if ((body->RotationFreeze & RotationFreezeFlags.FreezeAll) == 0)
				  {
					  roll.RawValue = xRaw * dt.RawValue + 32768 >> 16;
					  pitch.RawValue = yRaw * dt.RawValue + 32768 >> 16;
					  yaw.RawValue = zRaw * dt.RawValue + 32768 >> 16;
				  }
				  else
				  {
					  roll.RawValue = (body->RotationFreeze & RotationFreezeFlags.FreezeX) == 0 ? xRaw * dt.RawValue + 32768 >> 16 : 0;
					  pitch.RawValue = (body->RotationFreeze & RotationFreezeFlags.FreezeY) == 0 ? yRaw * dt.RawValue + 32768 >> 16 : 0;
					  yaw.RawValue = (body->RotationFreeze & RotationFreezeFlags.FreezeZ) == 0 ? zRaw * dt.RawValue + 32768 >> 16 : 0;
				  }
				  // Angles about Y, X and Z land in the yaw, pitch and roll parameters, matching
				  // GetSupportOffset.
				  var angularChange = FPQuaternion.CreateFromYawPitchRoll(pitch, roll, yaw);

				  var comRaw = body->_centerOfMass;
				  // With an off-center mass, the body turns about its center of mass, so position
				  // moves by com - R*com; with a zero center, it turns about the transform origin.
				  if (comRaw.RawIntX != 0 || comRaw.RawIntY != 0 || comRaw.RawIntZ != 0)
				  {
					  var rotatedCom = RotatedCenterOfMass;
					  var r = angularChange * rotatedCom;
					  position.X.RawValue += rotatedCom.X.RawValue - r.X.RawValue;
					  position.Y.RawValue += rotatedCom.Y.RawValue - r.Y.RawValue;
					  position.Z.RawValue += rotatedCom.Z.RawValue - r.Z.RawValue;
				  }

				  // The change multiplies on the left, in the world frame, and the product is
				  // normalized so the result stays a unit quaternion.
				  rotation = FPQuaternion.Product(angularChange, rotation).Normalized;
				  // Angular drag uses the same 1 - dt*drag factor.
				  var y = _1.RawValue - (dt.RawValue * body->AngularDrag.RawValue + 32768 >> 16);
				  if ((body->RotationFreeze & RotationFreezeFlags.FreezeAll) == 0)
				  {
					  angVel.X.RawValue = angVel.X.RawValue * y + 32768 >> 16;
					  angVel.Y.RawValue = angVel.Y.RawValue * y + 32768 >> 16;
					  angVel.Z.RawValue = angVel.Z.RawValue * y + 32768 >> 16;
				  }
				  else
				  {
					  // Axes frozen individually keep their angular velocity undamped.
					  if ((body->RotationFreeze & RotationFreezeFlags.FreezeX) == 0) angVel.X.RawValue = angVel.X.RawValue * y + 32768 >> 16;
					  if ((body->RotationFreeze & RotationFreezeFlags.FreezeY) == 0) angVel.Y.RawValue = angVel.Y.RawValue * y + 32768 >> 16;
					  if ((body->RotationFreeze & RotationFreezeFlags.FreezeZ) == 0) angVel.Z.RawValue = angVel.Z.RawValue * y + 32768 >> 16;
				  }
			  }

			  // If the clamp call returns true, this step's position is replaced by the previous
			  // one and linear velocity is zeroed; rotation and angular velocity are still
			  // written.
			  if (Scene3D.ClampPositionUsableSpace(&position))
			  {
				  position = transform->Position;
				  vel = default;
			  }

			  transform->Position = position;
			  transform->Rotation = rotation;
			  body->Velocity = vel;
			  body->AngularVelocity = angVel;
		  }
		  
		  /// <summary>
		  /// Zeroes each linear and angular velocity component whose magnitude is strictly below
		  /// its threshold, writing straight to the body. With threshold raw 655, a component of
		  /// raw -600 becomes 0 and raw 655 stays. A threshold of zero zeroes nothing.
		  /// </summary>
		  [MethodImpl(MethodImplOptions.AggressiveInlining)]
		  private void ApplyMinVelocityIntegration(PhysicsSceneSettings* settings)
		  {
			  var body = Body3D;
			  var minLinearIntegration = settings->MinLinearIntegration.RawValue;
			  var minAngularIntegration = settings->MinAngularIntegration.RawValue;

			  var vel = body->Velocity;
			  var angVel = body->AngularVelocity;

			  if (vel.X.RawValue < minLinearIntegration && vel.X.RawValue > -minLinearIntegration) body->Velocity.X.RawValue = 0;
			  if (vel.Y.RawValue < minLinearIntegration && vel.Y.RawValue > -minLinearIntegration) body->Velocity.Y.RawValue = 0;
			  if (vel.Z.RawValue < minLinearIntegration && vel.Z.RawValue > -minLinearIntegration) body->Velocity.Z.RawValue = 0;

			  if (angVel.X.RawValue < minAngularIntegration && angVel.X.RawValue > -minAngularIntegration) body->AngularVelocity.X.RawValue = 0;
			  if (angVel.Y.RawValue < minAngularIntegration && angVel.Y.RawValue > -minAngularIntegration) body->AngularVelocity.Y.RawValue = 0;
			  if (angVel.Z.RawValue < minAngularIntegration && angVel.Z.RawValue > -minAngularIntegration) body->AngularVelocity.Z.RawValue = 0;
		  }
		  #endregion

		  #region Update

		  /// <summary>
		  /// Writes the entry's bounding box as raw fixed-point values cast to int, centered on the
		  /// narrow position and sized by the shape type.
		  /// </summary>
		  [MethodImpl(MethodImplOptions.AggressiveInlining)]
		  static void ComputeEntryAabb(Shape3D* shape, NarrowData3D* narrow, IntAABB* aabb)
		  {
			  var position = narrow->Position;
			  switch (shape->_type)
			  {
				  case Box:
					{
						// The start points of four rotated box edges are used as offsets from the
						// position; each axis's half size is the largest absolute component among
						// them.
						var c0 = narrow->BoxEdgesRotated.e_00.start;
						var c1 = narrow->BoxEdgesRotated.e_01.start;
						var c2 = narrow->BoxEdgesRotated.e_02.start;
						var c3 = narrow->BoxEdgesRotated.e_03.start;

						// Branchless abs: sign is 0 for non-negative values and -1 for negative
						// ones, and (v + sign) ^ sign gives -v for negative v because + binds
						// tighter than ^. For example, v = -5 gives (-6) ^ -1 = 5.
						var sign = c0.X.RawValue >> 63;
						var x = c0.X.RawValue + sign ^ sign;
						sign = c0.Y.RawValue >> 63;
						var y = c0.Y.RawValue + sign ^ sign;
						sign = c0.Z.RawValue >> 63;
						var z = c0.Z.RawValue + sign ^ sign;
						
						sign = c1.X.RawValue >> 63;
						var xr = c1.X.RawValue + sign ^ sign;
						sign = c1.Y.RawValue >> 63;
						var yr = c1.Y.RawValue + sign ^ sign;
						sign = c1.Z.RawValue >> 63;
						var zr = c1.Z.RawValue + sign ^ sign;
						
						sign = c2.X.RawValue >> 63;
						var xf = c2.X.RawValue + sign ^ sign;
						sign = c2.Y.RawValue >> 63;
						var yf = c2.Y.RawValue + sign ^ sign;
						sign = c2.Z.RawValue >> 63;
						var zf = c2.Z.RawValue + sign ^ sign;
						
						sign = c3.X.RawValue >> 63;
						var xu = c3.X.RawValue + sign ^ sign;
						sign = c3.Y.RawValue >> 63;
						var yu = c3.Y.RawValue + sign ^ sign;
						sign = c3.Z.RawValue >> 63;
						var zu = c3.Z.RawValue + sign ^ sign;

						long xDeltaRaw = x > xr ? x : xr;
						if (xf > xDeltaRaw) xDeltaRaw = xf;
						if (xu > xDeltaRaw) xDeltaRaw = xu;

						long yDeltaRaw = y > yr ? y : yr;
						if (yf > yDeltaRaw) yDeltaRaw = yf;
						if (yu > yDeltaRaw) yDeltaRaw = yu;

						long zDeltaRaw = z > zr ? z : zr;
						if (zf > zDeltaRaw) zDeltaRaw = zf;
						if (zu > zDeltaRaw) zDeltaRaw = zu;

						aabb->MinX = (int) (position.X.RawValue - xDeltaRaw);
						aabb->MinY = (int) (position.Y.RawValue - yDeltaRaw);
						aabb->MinZ = (int) (position.Z.RawValue - zDeltaRaw);
						aabb->MaxX = (int) (position.X.RawValue + xDeltaRaw);
						aabb->MaxY = (int) (position.Y.RawValue + yDeltaRaw);
						aabb->MaxZ = (int) (position.Z.RawValue + zDeltaRaw);
						break;
					}

				  case Capsule:
					{
						var extentRaw = shape->Capsule.Extent.RawValue;
						var radiusRaw = shape->Capsule.Radius.RawValue;
						// Half size per axis is |RotatedUp*Extent| + Radius. An upright capsule
						// with up (0,1,0), extent 1 and radius 0.5 gives (0.5, 1.5, 0.5).
						var deltaRawX = narrow->RotatedUp.X.RawValue * extentRaw + 32768 >> 16;
						var deltaRawY = narrow->RotatedUp.Y.RawValue * extentRaw + 32768 >> 16;
						var deltaRawZ = narrow->RotatedUp.Z.RawValue * extentRaw + 32768 >> 16;
						var xSign = deltaRawX >> 63;
						var ySign = deltaRawY >> 63;
						var zSign = deltaRawZ >> 63;
						deltaRawX = (deltaRawX + xSign ^ xSign) + radiusRaw;
						deltaRawY = (deltaRawY + ySign ^ ySign) + radiusRaw;
						deltaRawZ = (deltaRawZ + zSign ^ zSign) + radiusRaw;
						aabb->MinX = (int) (position.X.RawValue - deltaRawX);
						aabb->MaxX = (int) (position.X.RawValue + deltaRawX);
						aabb->MinY = (int) (position.Y.RawValue - deltaRawY);
						aabb->MaxY = (int) (position.Y.RawValue + deltaRawY);
						aabb->MinZ = (int) (position.Z.RawValue - deltaRawZ);
						aabb->MaxZ = (int) (position.Z.RawValue + deltaRawZ);
						break;
					}
				  
				  default:
					{
						// Every other shape type, spheres included, gets a cube of half size
						// BroadRadius around the position.
						long xDeltaRaw = shape->BroadRadius.RawValue;
						aabb->MinX = (int) (position.X.RawValue - xDeltaRaw);
						aabb->MaxX = (int) (position.X.RawValue + xDeltaRaw);
						aabb->MinY = (int) (position.Y.RawValue - xDeltaRaw);
						aabb->MaxY = (int) (position.Y.RawValue + xDeltaRaw);
						aabb->MinZ = (int) (position.Z.RawValue - xDeltaRaw);
						aabb->MaxZ = (int) (position.Z.RawValue + xDeltaRaw);
						break;
					}
			  }
		  }

		  #endregion
	  }
}
