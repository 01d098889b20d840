/*
 * Defines a fixed-size, 72-byte 2D collision shape whose variant is picked by a type tag, plus
 * factories, support-point, area and inertia queries over fixed-point math. Every variant lives in
 * the same bytes through explicit field offsets, so only the member matching `_type` holds
 * meaningful data. A compound variant stores child shapes in a frame heap buffer that it grows,
 * copies into and frees itself. `AddShape` and `ResetCompoundMeta` keep the cached area, centroid
 * and broad radius that `GetArea` and `BroadRadius` read, while `GetLocalSupport` and
 * `CalculateInertiaFactor` recurse through children.
 */
namespace Quantum
{
	using System;
	using System.Runtime.InteropServices;
	using Photon.Deterministic;
	using Quantum.Core;
	using static Quantum.Shape2D;

	[StructLayout(LayoutKind.Explicit)]
	public partial struct Shape2D
	{
		/// <summary>
		/// The byte layout is an 8-byte header (type, tag, padding), a transform region from offset
		/// 8, and a variant region from `SHAPE_DATA` (40) to the end. `CompoundShape2D` (64 bytes
		/// at offset 8) ends exactly at 72.
		/// </summary>
		public const int SIZE = 72;

		/// <summary>
		/// The type tag selects which overlapping member below is valid. It is internal and exposed
		/// read-only through `Type`, so the factories are where it gets set.
		/// </summary>
		[FieldOffset(0)]   internal Shape2DType _type;
		[FieldOffset(1)]   byte _padding1;
		[FieldOffset(2)]   public ushort UserTag;
		[FieldOffset(4)]   int _padding2;
		/// <summary>
		/// These three members share storage. A compound therefore has no transform of its own: its
		/// centroid, area, broad radius and buffer occupy the bytes `LocalTransform` would use. For
		/// a compound, `Centroid` reads `Compound._centroid`, which sits at offset 0 of the
		/// compound.
		/// </summary>
		[FieldOffset(8)]   [FieldOverlap(8)] public Transform2D LocalTransform;
		[FieldOffset(8)]   [FieldOverlap(8)] public FPVector2 Centroid;
		[FieldOffset(8)]   [FieldOverlap(8)] [FramePrinter.PrintIf("_type", (int)Shape2DType.Compound, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public CompoundShape2D Compound;
		internal const int SHAPE_DATA = 40;
		/// <summary>
		/// Every variant keeps its broad radius, or the value standing in for it, at its own offset
		/// 0, which lands here. That lets code read `BroadRadius` without switching on type: a
		/// circle yields its `Radius`, an edge its `Extent`, and a compound its `_broadRadius` (8 +
		/// 32 = 40).
		/// </summary>
		[FieldOffset(40)]  [FieldOverlap(8)] public FP BroadRadius;
		[FieldOffset(40)]  [FieldOverlap(8)] [FramePrinter.PrintIf("_type", (int)Shape2DType.Circle, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public CircleShape Circle;
		[FieldOffset(40)]  [FieldOverlap(8)] [FramePrinter.PrintIf("_type", (int)Shape2DType.Box, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public BoxShape Box;
		[FieldOffset(40)]  [FieldOverlap(8)] [FramePrinter.PrintIf("_type", (int)Shape2DType.Polygon, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public PolygonShape Polygon;
		[FieldOffset(40)]  [FieldOverlap(8)] [FramePrinter.PrintIf("_type", (int)Shape2DType.Edge, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public EdgeShape Edge;
		[FieldOffset(40)]  [FieldOverlap(8)] [FramePrinter.PrintIf("_type", (int)Shape2DType.Capsule, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public CapsuleShape Capsule;

		public readonly Shape2DType Type
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get => _type;
		}

		/// <summary>
		/// Circles take no rotation parameter, since rotation does not change their support point.
		/// The rotation is stored as zero, which also lets `GetLocalSupport` skip the trigonometry.
		/// </summary>
		public static Shape2D CreateCircle(FP radius, FPVector2 posOffset = default) {
			return new Shape2D() {
				_type = Shape2DType.Circle,
				Circle = new CircleShape() {
					Radius = radius
				},
				LocalTransform = new Transform2D() {
					Position   = posOffset,
					Rotation   = 0
				}
			};
		}

		/// <summary>
		/// The asset's radius and centroid are copied into the shape at creation. Later changes to
		/// the asset are not picked up unless `SetPolygonCollider` is called again.
		/// </summary>
		public static Shape2D CreatePolygon(PolygonCollider asset, FPVector2 posOffset = default, FP rotOffset = default) {
			return new Shape2D() {
				_type    = Shape2DType.Polygon,
				Polygon  = new PolygonShape() {
					_assetRef = asset,
					_broadRadius = asset.Radius,
					_centroid = asset.Centroid
				},
				LocalTransform = new Transform2D() {
					Position   = posOffset,
					Rotation   = rotOffset
				}
			};
		}

		/// <summary>
		/// Only the broad radius is taken from the data. The asset reference and the cached
		/// centroid are left at default.
		/// </summary>
		public static Shape2D CreatePolygon(MapStaticCollider2DPolygonData asset, FPVector2 posOffset = default, FP rotOffset = default) {
			return new Shape2D() {
				_type    = Shape2DType.Polygon,
				Polygon  = new PolygonShape() {
					_assetRef = default,
					_broadRadius = asset.Radius,
					_centroid = default
				},
				LocalTransform = new Transform2D() {
					Position   = posOffset,
					Rotation   = rotOffset
				}
			};
		}

		/// <summary>
		/// The extents are half-sizes. The broad radius is their magnitude, the distance to a
		/// corner: extents (3,4) give 5.
		/// </summary>
		public static Shape2D CreateBox(FPVector2 extents, FPVector2 posOffset = default, FP rotOffset = default) {
			return new Shape2D() {
				_type   = Shape2DType.Box,
				Box     = new BoxShape() {
					Extents = extents,
					_broadRadius = extents.Magnitude
				},
				LocalTransform = new Transform2D() {
					Position   = posOffset,
					Rotation   = rotOffset
				}
			};
		}

		/// <summary>
		/// The extent is clamped up to at least `FP.EN3`, so a zero or negative extent still
		/// produces a segment of nonzero length.
		/// </summary>
		public static Shape2D CreateEdge(FP extent, FPVector2 posOffset = default, FP rotOffset = default) {
			return new Shape2D() {
				_type = Shape2DType.Edge,
				Edge  = new EdgeShape() {
					Extent = FPMath.Max(extent, FP.EN3)
				},
				LocalTransform = new Transform2D() {
					Position   = posOffset,
					Rotation   = rotOffset
				}
			};
		}

		/// <summary>
		/// Negative radius or extent are clamped to zero before use. The broad radius is their sum,
		/// the distance from the center to the far end of a cap: radius 1 and extent 2 give 3.
		/// </summary>
		public static Shape2D CreateCapsule(FP radius, FP extent, FPVector2 posOffset = default, FP rotOffset = default) {
			return new Shape2D() {
				_type = Shape2DType.Capsule,
				Capsule  = new CapsuleShape() {
					_broadRadius = FPMath.Max(0, radius) + FPMath.Max(0, extent),
					Radius = FPMath.Max(0, radius),
					Extent = FPMath.Max(0, extent)
				},
				LocalTransform = new Transform2D() {
					Position   = posOffset,
					Rotation   = rotOffset
				}
			};
		}

		/// <summary>
		/// Create a compound shape with persistent heap allocation. The caller must manually free the allocation.
		/// The caller must call `CompoundShape2D.AddShape(Frame f, ref Shape2D shape)` to add actual shapes to the compound shape.
		/// </summary>
		public static Shape2D CreatePersistentCompound() {
			// Only the persistence flag is set here. No buffer is allocated until the first
			// `AddShape` or `ReserveCapacity` calls `EnsureCapacity`.
			return new Shape2D() {
				_type = Shape2DType.Compound,
				Compound = new CompoundShape2D() {
					_isPersistent = 1
				}
			};
		}

		/// <summary>
		/// Gets the support point of a shape in a local direction.
		/// Note that the hull of a polygon shape is used for the computation.
		/// </summary>
		/// <returns>Local support point.</returns>
		public unsafe FPVector2 GetLocalSupport(Core.FrameBase f, FPVector2 localDir, bool skipNormalize = false) {
			FPVector2 support = default;
			long dirX, dirY;

			// Handle compound shape here.
			if (_type == Shape2DType.Compound) {
				// A compound has no transform of its own. It returns the child support point that
				// lies farthest along `localDir`, and each child support is already in compound
				// space because the child applies its own `LocalTransform`.
				FPVector2 result = default;
				long maxDot = long.MinValue;

				if (Compound.GetShapes(f, out var shapes, out var count)) {
					for (int i = 0; i < count; i++) {
						var childSupport = shapes->GetLocalSupport(f, localDir, skipNormalize);

						// This is a fixed-point dot product. Each raw product is rounded by adding
						// half a unit before shifting out the fractional bits. Only comparison
						// matters here, so `localDir` need not be normalized.
						long dirDot = (childSupport.X.RawValue * localDir.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (childSupport.Y.RawValue * localDir.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
						if (dirDot > maxDot) {
							maxDot = dirDot;
							result = childSupport;
						}

						shapes++;
					}
				}

				// With no children the result stays zero. On a tie the first child reaching the
				// maximum wins, because the comparison is strict.
				return result;
			}

			dirX = 0;
			dirY = 0;
			// `SinCosRaw` writes sine into `dirY` and cosine into `dirX`. The direction is rotated
			// into the shape's unrotated frame, the support is found there, then rotated back.
			bool hasRot = LocalTransform.Rotation.RawValue != 0;
			if (hasRot) {
				FPMath.SinCosRaw(LocalTransform.Rotation, out dirY, out dirX);
				var temp = localDir;
				// This is the inverse rotation (x·cos + y·sin, y·cos − x·sin), which maps the
				// direction into the shape's own axes.
				localDir.X.RawValue = (temp.X.RawValue * dirX + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (temp.Y.RawValue * dirY + FP._0_50.RawValue >> FP.FRACTIONAL_BITS); // (localDir.X * dirX + localDir.Y * dirY);
				localDir.Y.RawValue = (temp.Y.RawValue * dirX + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) - (temp.X.RawValue * dirY + FP._0_50.RawValue >> FP.FRACTIONAL_BITS); // (localDir.Y * dirX - localDir.X * dirY);
			}

			// Get local support point first.
			switch (_type) {
				case Shape2DType.Circle:
					var radius = Circle.Radius.RawValue;
					if (!skipNormalize) {
						// The circle's support is the unit direction scaled by the radius, so the
						// direction is normalized unless the caller promises it already is. A zero
						// direction keeps magnitude 0, skips the division and yields the center.
						var sqrMagnitude = (localDir.X.RawValue * localDir.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (localDir.Y.RawValue * localDir.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
						var magnitude = FPMath.SqrtRaw(sqrMagnitude);
						if (magnitude > 0) {
							localDir.X.RawValue = (localDir.X.RawValue << FP.FRACTIONAL_BITS) / magnitude;
							localDir.Y.RawValue = (localDir.Y.RawValue << FP.FRACTIONAL_BITS) / magnitude;
						}
					}
					// Example: direction (3,4) normalizes to (0.6,0.8), so radius 2 gives support
					// (1.2,1.6) before rotation and offset.
					support.X.RawValue = localDir.X.RawValue * radius + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
					support.Y.RawValue = localDir.Y.RawValue * radius + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
					break;
				case Shape2DType.Box:
					// The support of a box is the corner whose signs match the direction. A zero
					// component counts as positive: extents (2,1) with direction (-1,0) give
					// (-2,1).
					support.X.RawValue = localDir.X.RawValue < 0 ? -Box._extents.X.RawValue : Box._extents.X.RawValue;
					support.Y.RawValue = localDir.Y.RawValue < 0 ? -Box._extents.Y.RawValue : Box._extents.Y.RawValue;
					break;
				case Shape2DType.Edge:
					// An edge is a segment on the local X axis from -Extent to +Extent, so only
					// the sign of X matters.
					support.X.RawValue = localDir.X.RawValue < 0 ? -Edge.Extent.RawValue : Edge.Extent.RawValue;
					support.Y.RawValue = 0;
					break;
				case Shape2DType.Capsule:
					FP dirSign = FPVector2.Dot(localDir, FPVector2.Up);
					if (dirSign.RawValue == 0) {
						support = Capsule.Extent * localDir;
					}

					// A capsule is a segment on the local Y axis with rounded ends. The end is
					// chosen by the sign of the Y component, and the radius term pushes the point
					// out along `localDir`.
					support = dirSign > 0 ? Capsule.Extent * FPVector2.Up + Capsule.Radius * localDir : Capsule.Extent * FPVector2.Down + Capsule.Radius * localDir;
					break;
				case Shape2DType.Polygon:
					// Vertices come from the asset found by id on the frame. `localDir` is passed
					// by reference into the polygon helper.
					support = FPVector2.CalculatePolygonLocalSupport(f.FindAsset<PolygonCollider>(Polygon._assetRef.Id).Vertices, ref localDir);
					break;
				default:
					// An unrecognized type returns zero directly, bypassing the rotation and
					// offset below.
					return default;
			}

			if (hasRot) {
				FPVector2 temp = support;
				// This rotates by +rotation (x·cos − y·sin, x·sin + y·cos), undoing the earlier
				// inverse rotation.
				support.X.RawValue = (temp.X.RawValue * dirX + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) - (temp.Y.RawValue * dirY + FP._0_50.RawValue >> FP.FRACTIONAL_BITS); // (support.X * dirX - support.Y * dirY);
				support.Y.RawValue = (temp.X.RawValue * dirY + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (temp.Y.RawValue * dirX + FP._0_50.RawValue >> FP.FRACTIONAL_BITS); // (support.X * dirY + support.Y * dirX);
			}

			// The translation is applied last, after rotation, so the offset is not itself
			// rotated.
			support.X.RawValue += LocalTransform.Position.X.RawValue;
			support.Y.RawValue += LocalTransform.Position.Y.RawValue; // support += LocalTransform.Position;

			return support;
		}


		/// <summary>
		/// Returns a per-unit-mass inertia term about `comOffset`, or the origin when it is null.
		/// The shape's own term is added to the squared distance from its centroid, following the
		/// parallel-axis pattern.
		/// </summary>
		internal unsafe FP CalculateInertiaFactor(Core.FrameBase f, FPVector2? comOffset = null) {
			// This distance term is the parallel-axis part. It is zero when `comOffset` equals
			// `Centroid`.
			var offsetDist = (comOffset ?? default) - Centroid;
			FP distSqrd = offsetDist.SqrMagnitude;

			switch (_type) {
				case Shape2DType.Circle:
					distSqrd.RawValue += Circle.Radius.RawValue * Circle.Radius.RawValue >> 17;
					break;
				case Shape2DType.Box:
					distSqrd.RawValue += ((Box._extents.X.RawValue * Box._extents.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (Box._extents.Y.RawValue * Box._extents.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS)) * 21845L + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
					break;
				case Shape2DType.Polygon:
					var vertices = f.FindAsset<PolygonCollider>(Polygon.AssetRef).Vertices;
					distSqrd.RawValue += FPVector2.CalculatePolygonInertiaFactor(vertices).RawValue;
					break;
				case Shape2DType.Edge:
					distSqrd.RawValue += Edge.Extent.RawValue * Edge.Extent.RawValue / FP._3.RawValue;
					break;
				case Shape2DType.Capsule:
					// `innerTerm` times 2 equals Radius², so the capsule term is Radius² plus
					// (Radius² + Extent²) times `FP._0_33`.
					FP innerTerm = (Capsule.Radius * Capsule.Radius / 2);
					FP extTerm = (Capsule.Radius * Capsule.Radius + Capsule.Extent * Capsule.Extent) * FP._0_33;
					distSqrd.RawValue += (innerTerm * 2 + extTerm).RawValue;
					break;
				case Shape2DType.Compound:
					if (Compound.GetShapes(f, out var shapes, out var count)) {
						// A single child delegates, receiving the same `comOffset`. Several
						// children are averaged by weight below. An empty compound falls through
						// and returns zero.
						if (count == 1) {
							// Delegate if only one shape.
							return shapes->CalculateInertiaFactor(f, comOffset);
						} else {
							distSqrd = default;

							// Weighted (by area) sum of inertia factor of child shapes.
							for (int i = 0; i < count; i++) {
								var child = shapes + i;
								// Each child factor, already measured about `comOffset`, is
								// weighted by that child's area. The sum is divided by the
								// compound's cached `_area`, giving an area-weighted mean.
								distSqrd += child->GetArea(f) * child->CalculateInertiaFactor(f, comOffset);
							}

							return distSqrd / Compound._area;
						}
					}
					return default;
				default:
					InternalLogStreams.LogError?.Log($"Can't compute the inertia factor of shape type {_type}.");
					return default;
			}

			return distSqrd;
		}

		/// <summary>
		/// Returns the shape's area in fixed point. Polygon areas need the frame because vertices
		/// live in an asset.
		/// </summary>
		internal FP GetArea(Core.FrameBase frame) {
			switch (_type) {
				case Shape2DType.Compound:
					// This is the cached total maintained by `AddShape` and `ResetCompoundMeta`,
					// not a recomputation over the children.
					return Compound._area;
				case Shape2DType.Circle:
					return new FP() { RawValue = (Circle.Radius.RawValue * Circle.Radius.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) * FP.Pi.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS };
				case Shape2DType.Box:
					// Extents are half-sizes, so area is 4·x·y. Shifting right by two fewer
					// fractional bits multiplies by 4: extents (2,1) give 8.
					return new FP() { RawValue = (Box._extents.X.RawValue * Box._extents.Y.RawValue) >> (FP.FRACTIONAL_BITS - 2) };
				case Shape2DType.Polygon:
					var vertices = frame.FindAsset<PolygonCollider>(Polygon.AssetRef).Vertices;
					return FPVector2.CalculatePolygonArea(vertices);
				case Shape2DType.Capsule:
					// The area is a full circle from the two caps plus a rectangle 2·Radius wide
					// and 2·Extent long.
					return (Capsule.Radius * Capsule.Radius) * FP.Pi + Capsule.Radius * Capsule.Extent * 4;
				case Shape2DType.Edge:
					return new FP() { RawValue = Edge.Extent.RawValue * 6554L >> 15 };
				default:
					return default;
			}
		}

		public override readonly int GetHashCode() {
			unchecked {
				int hash = 17;
				hash = hash * 31 + _type.GetHashCode();
				hash = hash * 31 + UserTag.GetHashCode();
				// A compound hashes only its compound data, because `LocalTransform` overlaps
				// those same bytes.
				if (_type == Shape2DType.Compound) {
					hash = hash * 31 + Compound.GetHashCode();
				} else {
					hash = hash * 31 + LocalTransform.GetHashCode();
					// `PolygonShape` is 32 bytes at offset 40, spanning the whole variant region,
					// so hashing it covers whichever non-compound variant is stored.
					hash = hash * 31 + Polygon.GetHashCode();
				}
				return hash;
			}
		}

		[StructLayout(LayoutKind.Explicit)]
		public partial struct CompoundShape2D {
			/// <summary>
			/// The layout holds centroid at 0, broad radius at 32, area at 40, then buffer, count,
			/// capacity and flag. Placed at offset 8 in `Shape2D`, the broad radius falls on
			/// `Shape2D.BroadRadius`.
			/// </summary>
			public const int SIZE = 64;
			const int DEFAULT_CAPACITY = 4;	// Copied from List<T> implementation.

			[FieldOffset(0)]  internal FPVector2 _centroid;
			[FieldOffset(40)] internal FP        _area;
			[FieldOffset(32)] internal FP        _broadRadius;
			// Not api of list, just buffer and accessors
			[FieldOffset(48)] [FramePrinter.Ptr(typeof(Shape2D))] internal Ptr _shapesBuffer;
			/// <summary>
			/// Count and capacity are stored as `ushort`. `EnsureCapacity` casts the grown capacity
			/// to fit.
			/// </summary>
			[FieldOffset(52)] internal ushort    _count;
			[FieldOffset(54)] internal ushort    _capacity;
			/// <summary>
			/// Set to 1 only by `CreatePersistentCompound`. `FreePersistent` releases the buffer
			/// only when this is 1.
			/// </summary>
			[FieldOffset(56)] internal int       _isPersistent;
			[FieldOffset(60)] int _padding;

			/// <summary>
			/// Indicating whether the heap allocation of this compound shape, if any, is persistent.
			/// The caller is responsible of freeing the allocation by calling FreePersitent.
			/// </summary>
			public readonly bool IsPersistent {
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
				get => _isPersistent == 1;
			}

			/// <summary>
			/// Number of shapes in this compound shape.
			/// </summary>
			public readonly int Count {
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
				get => _count;
			}

			public readonly int Capacity {
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
				get => _capacity;
			}

			/// <summary>
			/// Appends a copy of `shape`, growing the buffer first if it is full. Because this may
			/// reallocate, pointers previously returned by `GetShapes` can point at the old buffer
			/// afterwards.
			/// </summary>
			public unsafe void AddShape(Core.FrameBase f, ref Shape2D shape, bool updateCompoundMeta = true) {
				var s = EnsureCapacity(f);
				// The shape is copied by value. A nested compound copy keeps the same heap buffer
				// reference, and from then on this compound's `RemoveShapes` and `FreePersistent`
				// reach that buffer.
				var c = s + _count++;
				*c = shape;

				// Skipping the update leaves area, centroid and broad radius stale until
				// `ResetCompoundMeta` is called.
				if (!updateCompoundMeta) {
					return;
				}

				// Need to compute unscaled centroid for combined shape.
				FPVector2 combinedCentroid = default;
				// Area-weighted centroid update: (oldCentroid·oldArea + childCentroid·childArea) /
				// newArea. Example: area 4 at (0,0) plus area 4 at (2,0) gives area 8 at (1,0).
				combinedCentroid.X.RawValue = _centroid.X.RawValue * _area.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS; // _centroid.X * _area
				combinedCentroid.Y.RawValue = _centroid.Y.RawValue * _area.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS; // _centroid.Y * _area
				FP shapeArea = shape.GetArea(f);
				FPVector2 shapeCentroid = shape.Centroid;
				_area.RawValue += shapeArea.RawValue; // This += may result in negative values if the added shape carries a negative/reversed collider.
				// When the summed area is zero the centroid is reset instead of dividing by zero.
				if (_area.RawValue == 0) {
					_centroid = default;
				} else {
					_centroid.X.RawValue = (combinedCentroid.X.RawValue + (shapeCentroid.X.RawValue * shapeArea.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) << FP.FRACTIONAL_BITS) / _area.RawValue; // (combinedCentroid.X + (shapeCentroid.X * shapeArea)) / _area;
					_centroid.Y.RawValue = (combinedCentroid.Y.RawValue + (shapeCentroid.Y.RawValue * shapeArea.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) << FP.FRACTIONAL_BITS) / _area.RawValue; // (combinedCentroid.Y + (shapeCentroid.Y * shapeArea)) / _area;
				}

				// A child's reach from the compound origin is its broad radius plus the distance
				// of its offset. Nested compounds add nothing extra here, since they carry no
				// offset of their own.
				long shapeBroadRadius = shape.BroadRadius.RawValue;
				if (shape._type != Shape2DType.Compound) {
					if (shape.LocalTransform.Position.X.RawValue != 0 || shape.LocalTransform.Position.Y.RawValue != 0) {
						shapeBroadRadius += shape.LocalTransform.Position.Magnitude.RawValue;
					}
				}

				// The broad radius only grows here. Removals shrink it only through
				// `ResetCompoundMeta`.
				if (shapeBroadRadius > _broadRadius.RawValue) {
					_broadRadius.RawValue = shapeBroadRadius;
				}
			}

			/// <summary>
			/// Remove this shapes from this compound shape.
			/// </summary>
			/// <param name="f">Frame reference.</param>
			/// <param name="userTag">
			/// User tag the removed shape(s) has.
			/// Pass null to remove all.
			/// </param>
			/// <param name="resetCompoundMeta">
			/// Whether to reset compound meta (Area, Centroid and BroadRadius) after all shape are removed.
			/// Ignored if all shapes are removed. In that case all the fields will be reseted by default.
			/// Also ignored if nothing is removed.
			/// </param>
			/// <param name="removeFromNested">
			/// Recursively remove this user tag from nested compounds.
			/// Ignored if userTag is null (all shapes are removed).
			/// </param>
			public unsafe bool RemoveShapes(Core.FrameBase f, int? userTag = null, bool resetCompoundMeta = true, bool removeFromNested = true) {
				// An empty compound returns false without touching any parameter, even when
				// clearing everything was requested.
				if (_count == 0) {
					return false;
				}

				var shapes = (Shape2D*)f.Heap.Void(_shapesBuffer);
				var removed = false;

				if (userTag is int tag) {
					// This is a swap-remove. The last child is moved into slot `i` and `i` is not
					// advanced, so the moved child is examined next and child order is not
					// preserved. Example: tags [5,7,5] removing 5 leave [7].
					for (int i = 0; i < _count;) {
						Shape2D* shape = shapes + i;

						// Nested compounds are pruned before their own tag is checked. Any nested
						// removal sets `removed`, which triggers a meta reset on this compound
						// even if no direct child went away.
						if (shape->_type == Shape2DType.Compound & removeFromNested) {
							removed = shape->Compound.RemoveShapes(f, userTag, resetCompoundMeta) || removed;
						}

						if (shape->UserTag == tag) {
							if (shape->_type == Shape2DType.Compound) {
								// A removed nested compound is given `FreePersistent`, which
								// releases its buffer only if that compound is persistent.
								shape->Compound.FreePersistent(f);
							}

							_count--;
							removed = true;

							if (i < _count) {
								*shape = shapes[_count];
							}
						} else {
							i++;
						}
					}

					// Meta is recomputed once after the loop rather than once per removal.
					if (removed && resetCompoundMeta) {
						ResetCompoundMeta(f);
					}
				} else {
					// The clear-all branch frees the buffers of nested compounds. This compound's
					// own buffer and capacity are kept for reuse; only the count drops to zero.
					for (int i = 0; i < _count; i++) {
						Shape2D* shape = shapes + i;
						if (shape->_type == Shape2DType.Compound) {
							shape->Compound.FreePersistent(f);
						}
					}

					_count = 0;
					removed = true;
					// Here the meta fields are zeroed only when `resetCompoundMeta` is true.
					// Otherwise they keep their old values over an empty list.
					if (resetCompoundMeta) {
						_broadRadius = default;
						_area = default;
						_centroid = default;
					}
				}

				return removed;
			}

			/// <summary>
			/// Obtain all internal shapes.
			/// </summary>
			/// <param name="f">Frame reference.</param>
			/// <param name="shapesBuffer">Pointer to internal shapes.</param>
			/// <param name="count">Number of shapes.</param>
			/// <returns>True if successful. False otherwise.</returns>
			public unsafe bool GetShapes(Core.FrameBase f, out Shape2D* shapesBuffer, out int count) {
				// `count` is set even when the call returns false. Callers must not dereference
				// the pointer in that case, because it is null.
				count = _count;
				if (_count > 0) {
					shapesBuffer = (Shape2D*)f.Heap.Void(_shapesBuffer);
					return true;
				} else {
					shapesBuffer = null;
					return false;
				}
			}

			/// <summary>
			/// Reset area centroid and broad radius based on shapes in this compound shape.
			/// It's not reset automatically after removing some shapes because it is expensive.
			/// </summary>
			public unsafe void ResetCompoundMeta(Core.FrameBase f) {
				// Rebuilds area, centroid and broad radius from scratch over the current children.
				// Unlike `AddShape`, this can shrink the broad radius.
				_centroid = default;
				_area = default;
				_broadRadius = default;

				if (_count > 0) {
					var shapes = (Shape2D*)f.Heap.Void(_shapesBuffer);

					FPVector2 combinedCentroid = default;
					for (int i = 0; i < _count; i++) {
						Shape2D* shape = shapes + i;
						FP shapeArea = shape->GetArea(f);
						_area.RawValue += shapeArea.RawValue;
						var shapeCentroid = shape->Centroid;
						// This accumulates centroid·area sums and divides once at the end:
						// children of area 2 at (0,0) and area 6 at (4,0) give area 8 at (3,0).
						combinedCentroid.X.RawValue += shapeCentroid.X.RawValue * shapeArea.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
						combinedCentroid.Y.RawValue += shapeCentroid.Y.RawValue * shapeArea.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;

						long shapeBroadRadius = shape->BroadRadius.RawValue;
						if (shape->_type != Shape2DType.Compound) {
							if (shape->LocalTransform.Position.X.RawValue != 0 || shape->LocalTransform.Position.Y.RawValue != 0) {
								shapeBroadRadius += shape->LocalTransform.Position.Magnitude.RawValue;
							}
						}

						if (shapeBroadRadius > _broadRadius.RawValue) {
							_broadRadius.RawValue = shapeBroadRadius;
						}
					}

					// With a non-empty list whose areas sum to zero, the centroid stays at its default.
					if (_area.RawValue != 0) {
						_centroid.X.RawValue = (combinedCentroid.X.RawValue << FP.FRACTIONAL_BITS) / _area.RawValue;
						_centroid.Y.RawValue = (combinedCentroid.Y.RawValue << FP.FRACTIONAL_BITS) / _area.RawValue;
					}
				}
			}

			/// <summary>
			/// Free the persistent memory.
			/// Only frees if internal shape field is persistent.
			/// </summary>
			/// <param name="freeNestedPersistent">
			/// Whether to recursively call FreePersistent on nested compound shape and try
			/// deallocate the actual heap allocation depending on whether its shape field
			/// is persistent.
			/// </param>
			public unsafe void FreePersistent(Core.FrameBase f, bool freeNestedPersistent = true) {
				// Offset 0 means no buffer was ever allocated, so there is nothing to free, not
				// even in nested compounds.
				if (_shapesBuffer.Offset == 0) {
					return;
				}

				// Nested compounds hold separate buffers, so they are visited before this buffer
				// could be released.
				if (freeNestedPersistent) {
					GetShapes(f, out var shapes, out var count);
					for (int i = 0; i < count; i++) {
						var shape = shapes + i;
						if (shape->_type == Shape2DType.Compound) {
							shape->Compound.FreePersistent(f);
						}
					}
				}
				
				// A non-persistent buffer is left to the frame heap. Its fields stay set.
				if (_isPersistent == 1) {
					// After freeing, all fields except the persistence flag are zeroed. The
					// compound is then empty and allocates a fresh buffer on the next add.
					f.Heap.Free(_shapesBuffer);
					_shapesBuffer = default;
					_count = 0;
					_capacity = 0;
					_broadRadius = default;
					_centroid = default;
					_area = default;
				}
			}

			/// <summary>
			/// Reserves capacity to minimize and control internal allocations.
			/// </summary>
			/// <param name="f">Frame reference.</param>
			/// <param name="capacity">Capacity to reserve.</param>
			public unsafe void ReserveCapacity(Core.FrameBase f, int capacity) {
				// This only ever grows capacity. Asking for less than the current capacity does
				// nothing.
				EnsureCapacity(f, capacity);
			}

			private unsafe Shape2D* EnsureCapacity(Core.FrameBase f, int? capacity = null) {
				// The default requirement is room for one more shape. Growth doubles the capacity
				// or reaches the requirement, whichever is larger: capacity 4 with count 4 becomes
				// 8.
				int requiredNewCapacity = capacity ?? _count + 1;

				if (_capacity < requiredNewCapacity) {
					if (_shapesBuffer.Offset != 0) {
						var shapes = (Shape2D*)f.Heap.Void(_shapesBuffer);

						var newCapacity = Math.Max(_capacity * 2, requiredNewCapacity);
						f.FrameMetaData->TrackAllocationInternal(f, _shapesBuffer);
						var newShapePtr = (Shape2D*)f.Heap.AllocateAndClear(Shape2D.SIZE * newCapacity);
						// All `_capacity` slots of the old buffer are copied before `_capacity` is
						// updated. The rest of the new buffer stays cleared.
						Photon.Deterministic.Native.Utils.Copy(newShapePtr, shapes, Shape2D.SIZE * _capacity);
						shapes = newShapePtr;

						_capacity = (ushort)newCapacity;
						_shapesBuffer = f.Heap.Void(shapes);
					} else {
						// minimum capacity
						var newCapacity = Math.Max(DEFAULT_CAPACITY, requiredNewCapacity);
						// The first allocation reserves at least `DEFAULT_CAPACITY` (4) slots, or
						// more if a larger capacity was requested.
						_shapesBuffer = f.Heap.AllocateAndClearPtr(Shape2D.SIZE * newCapacity);
						_capacity = (ushort)newCapacity;
					}
				}

				if (_shapesBuffer == Ptr.Null) {
					return null;
				}

				// Always returns the start of the buffer. `AddShape` then offsets it by `_count`
				// to reach the free slot.
				return (Shape2D*)f.Heap.Void(_shapesBuffer);
			}

			/// <summary>
			/// The `Conditional` attribute removes calls to this method from builds without the
			/// DEBUG symbol.
			/// </summary>
			[System.Diagnostics.Conditional("DEBUG")]
			private unsafe void AssertExistingReference(Core.FrameBase f, Ptr ptr) {
				if (_count == 0) {
					return;
				}

				if (_shapesBuffer.Offset == ptr.Offset) {
					return;
				}

				var shapes = (Shape2D*)f.Heap.Void(_shapesBuffer);
				for (int i = 0; i < _count; i++) {
					var shape = shapes + i;
					_ = shape->_type;
				}
			}

			/// <summary>
			/// The hash covers the buffer reference and capacity but not the child contents, so
			/// equal children held in different buffers hash differently.
			/// </summary>
			public override readonly int GetHashCode() {
				unchecked {
					int hash = 17;
					hash = hash * 31 + _isPersistent.GetHashCode();
					hash = hash * 31 + _centroid.GetHashCode();
					hash = hash * 31 + _area.GetHashCode();
					hash = hash * 31 + _broadRadius.GetHashCode();
					hash = hash * 31 + _count.GetHashCode();
					hash = hash * 31 + _capacity.GetHashCode();
					hash = hash * 31 + _shapesBuffer.GetHashCode();
					return hash;
				}
			}
		}

		[StructLayout(LayoutKind.Explicit)]
		public struct CircleShape {
			public const int SIZE = 8;

			/// <summary>
			/// At offset 0 the radius also serves as `Shape2D.BroadRadius` for circles.
			/// </summary>
			[FieldOffset(0)] public FP Radius;

			public override readonly int GetHashCode() {
				unchecked {
					int hash = 17;
					hash = hash * 31 + Radius.GetHashCode();
					return hash;
				}
			}
		}

		[StructLayout(LayoutKind.Explicit)]
		public struct PolygonShape {
			public const int SIZE = 32;

			[FieldOffset(0)]  internal FP _broadRadius;
			[FieldOffset(8)]  internal FPVector2 _centroid;
			/// <summary>
			/// Set together with the cached radius and centroid by `CreatePolygon` or
			/// `SetPolygonCollider`. Vertex lookups in the queries above go through this reference.
			/// </summary>
			[FieldOffset(24)] internal AssetRef<PolygonCollider> _assetRef;

			public readonly AssetRef<PolygonCollider> AssetRef {
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
				get => _assetRef;
			}

			public readonly FP BroadRadius {
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
				get => _broadRadius;
			}
			public readonly FPVector2 Centroid {
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
				get => _centroid;
			}

			/// <summary>
			/// Replaces the asset and recaches its radius and centroid in one step, so the three
			/// fields stay consistent.
			/// </summary>
			public void SetPolygonCollider(PolygonCollider collider) {
				_broadRadius = collider.Radius;
				_centroid    = collider.Centroid;
				_assetRef    = collider;
			}

			public override readonly int GetHashCode() {
				unchecked {
					int hash = 17;
					hash = hash * 31 + _broadRadius.GetHashCode();
					hash = hash * 31 + _centroid.GetHashCode();
					hash = hash * 31 + _assetRef.GetHashCode();
					return hash;
				}
			}
		}

		[StructLayout(LayoutKind.Explicit)]
		public struct BoxShape {
			public const int SIZE = 24;

			[FieldOffset(0)] internal FP _broadRadius;
			[FieldOffset(8)] internal FPVector2 _extents;

			public readonly FP BroadRadius {
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
				get => _broadRadius;
			}

			public FPVector2 Extents {
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
				readonly get => _extents;
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
				set {
					// The setter keeps the broad radius equal to the half-extent magnitude: (3,4)
					// gives 5.
					_broadRadius = value.Magnitude;
					_extents = value;
				}
			}
			
			public override readonly int GetHashCode() {
				unchecked {
					int hash = 17;
					hash = hash * 31 + _broadRadius.GetHashCode();
					hash = hash * 31 + _extents.GetHashCode();
					return hash;
				}
			}
		}

		[StructLayout(LayoutKind.Explicit)]
		public struct EdgeShape {
			public const int SIZE = 8;

			/// <summary>
			/// At offset 0 the extent is what `Shape2D.BroadRadius` reads for edges.
			/// </summary>
			[FieldOffset(0)]  public FP Extent;
			public override readonly int GetHashCode() {
				unchecked {
					int hash = 17;
					hash = hash * 31 + Extent.GetHashCode();
					return hash;
				}
			}
		}

		[StructLayout(LayoutKind.Explicit)]
		public struct CapsuleShape {
			public const int SIZE = 24;

			/// <summary>
			/// Set only by `CreateCapsule`. Writing the public `Radius` or `Extent` fields directly
			/// does not update it.
			/// </summary>
			[FieldOffset(0)]  internal FP _broadRadius;
			[FieldOffset(8)]  public FP Radius;
			[FieldOffset(16)] public FP Extent;

			public readonly FP Diameter { get => Radius*2; }

			/// <summary>
			/// Total length including both caps: extent 1 with radius 0.5 gives 3.
			/// </summary>
			public readonly FP Height { get => (Extent + Radius) * 2; }

			public override readonly int GetHashCode() {
				unchecked {
					int hash = 17;
					hash = hash * 31 + Radius.GetHashCode();
					hash = hash * 31 + _broadRadius.GetHashCode();
					hash = hash * 31 + Extent.GetHashCode();
					return hash;
				}
			}
		}
	}
}
