/*
 * Runs deterministic navmesh navigation using raw fixed-point integer arithmetic. A per-thread A*
 * PathFinder searches triangle adjacency and navmesh links, and a funnel pass then straightens the
 * resulting triangle chain into waypoints. Each tick, Updater.Update chains its tasks in a fixed
 * order: build Entry snapshots; pre-update agents (search, reach detection, desired velocity); a
 * sweep-and-prune broadphase on Z that pairs nearby agents; velocity obstacles per pair; and
 * finally avoidance selection and movement or movement callbacks. The entry and pair arrays are
 * rebuilt on every Update. Each ThreadLocal owns the PathFinder, candidate buffer and mailbox that
 * its worker thread reuses, so the next query on that thread overwrites a query's result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics3D;
using Quantum.Profiling;
using Quantum.Task;

#pragma warning disable 1591

namespace Quantum
{
	public partial class Navigation : IDisposable
	{
		/// <summary>
		/// Raw fixed-point threshold for DesiredSpeed. ComputeHRVO treats an agent whose raw speed
		/// is below this value as stationary.
		/// </summary>
		const long Epsilon = 66;
		/// <summary>
		/// Raw encodings of 0.25, 0.5 and 0.75, where one unit is 1 &lt;&lt; FP.FRACTIONAL_BITS.
		/// FP_0_50 is also added before every &gt;&gt; FP.FRACTIONAL_BITS in this code, so each
		/// fixed-point product rounds to nearest instead of truncating toward negative infinity.
		/// </summary>
		const long FP_0_25 = 16384;
		const long FP_0_50 = 32768;
		const long FP_0_75 = 49152;

		/// <summary>
		/// Process-wide tunables that every PathFinder and ThreadLocal reads. Several are read once
		/// when a PathFinder is constructed, so a change only affects instances created afterwards.
		/// Reset restores the defaults.
		/// </summary>
		public static class Constants
		{
			/// <summary>
			/// Upper bound on navmesh regions that a NavMeshRegionMask can address, matching the
			/// "512 regions" noted on the FindPath overloads.
			/// </summary>
			public const int MaxRegions = 512;

			/// <summary>
			/// Open-node count that ThreadLocal passes to each PathFinder it creates. The
			/// PathFinder sizes its heap to the next power of two above this value plus one.
			/// </summary>
			public static int PathFinderSize = 1024;
			/// <summary>
			/// Number of ActiveVertex records per allocated block. GetActiveVertexFromIndex divides
			/// by the current value, so it must equal the value used when the blocks were
			/// allocated.
			/// </summary>
			public static int ActiveVertexDefaultSize = 128;
			/// <summary>
			/// Initial length of the left and right funnel portal arrays. Funnel doubles both
			/// arrays when a path needs more portals.
			/// </summary>
			public static int FunnelBufferSize = 128;
			/// <summary>
			/// Length of the funnelled output array, fixed at PathFinder construction.
			/// FillFunneledPath stops emitting corners once this many have been written.
			/// </summary>
			public static int MaxFunnelPathSize = 256;
			public static byte MaxWaypoints = 32;
			public static FP MinStoppingDistance = FP.EN3;
			/// <summary>
			/// Passed by FindPath into Funnel. When true, portal nodes carry vertex normals from
			/// NavMeshVertex.CalculateNormal; otherwise all normals are zero.
			/// </summary>
			public static bool GenerateFunnelPathNormals = false;

			/// <summary>
			/// Restores every tunable to the value it is initialised with, for example between
			/// sessions. Instances that already exist keep the buffer sizes they captured.
			/// </summary>
			public static void Reset()
			{
				PathFinderSize = 1024;
				ActiveVertexDefaultSize = 128;
				FunnelBufferSize = 128;
				MaxFunnelPathSize = 256;
				MaxWaypoints = 32;
				MinStoppingDistance = FP.EN3;
				GenerateFunnelPathNormals = false;
			}
		}

		/// <summary>
		/// Outcome of a path query: a status code, the start and end positions snapped onto the
		/// navmesh, and optional access to the path buffers of the PathFinder that produced it.
		/// </summary>
		public struct FindPathResult
		{
			/// <summary>
			/// Error codes map to FindPath exits: the start or end triangle lookup failed, the
			/// search produced fewer than two funnel points, or a Fixed raw path overflowed.
			/// </summary>
			public enum Code
			{
				Success = 0,
				InvalidStartPosition = 1,
				InvalidEndPosition = 2,
				NoPathFound = 3,
				PathTooLong = 4,
			}

			public Code      Result;
			/// <summary>
			/// Set only by CreateSuccess. Error results carry FPVector3.Zero for both positions.
			/// </summary>
			public FPVector3 CorrectedStartPosition;
			public FPVector3 CorrectedEndPosition;

			/// <summary>
			/// Assigned only by the Navigation.FindPath wrappers, and only on success. A result
			/// returned straight from PathFinder.FindPath leaves it null, so its path properties
			/// read as 0 and null.
			/// </summary>
			private IPathFinderData _pathFinderData;

			/// <summary>
			/// These accessors return the live buffers of the PathFinder, not a copy. They reflect
			/// whatever search that PathFinder ran most recently.
			/// </summary>
			public int PathSize { get { if(_pathFinderData == null){ return 0;} return _pathFinderData.PathSize; } }

			public PathVertex[] Path { get { if(_pathFinderData == null){ return null;} return _pathFinderData.Path; } }

			public int RawPathSize { get { if(_pathFinderData == null){ return 0;} return _pathFinderData.RawPathSize; } }

			public PathVertex[] RawPath { get { if(_pathFinderData == null){ return null;} return _pathFinderData.RawPath; } }

			/// <summary>
			/// Builds a success result without path data. The caller attaches the PathFinder
			/// through PathFinderData when it wants the path exposed.
			/// </summary>
			public static FindPathResult CreateSuccess(FPVector3 correctedStartPosition, FPVector3 correctedEndPosition) {
				return new FindPathResult { Result = Code.Success, CorrectedStartPosition = correctedStartPosition, CorrectedEndPosition = correctedEndPosition };
			}

			public static FindPathResult CreateError(Code errorCode) {
				return new FindPathResult { Result = errorCode, CorrectedStartPosition = FPVector3.Zero, CorrectedEndPosition = FPVector3.Zero};
			}

			/// <summary>
			/// Write-only, so code outside the struct can attach the path source but cannot read it
			/// back except through the path properties.
			/// </summary>
			public IPathFinderData PathFinderData { set { _pathFinderData = value; } }
		}

		/// <summary>
		/// Serialised navigation settings that Updater reads on every tick and when it builds its
		/// ThreadLocals.
		/// </summary>
		[System.Serializable]
		public class Config
		{
			[InlineHelp]
			public AssetRef<NavMeshAgentConfig> DefaultNavMeshAgent;
			/// <summary>
			/// When false, Updater.Update stores no callbacks. The search-failed and
			/// waypoint-reached notifications are then skipped and the MoveAgentCallbacks task is
			/// never scheduled.
			/// </summary>
			[InlineHelp]
			public bool EnableNavigationCallbacks;
			/// <summary>
			/// Chosen per ThreadLocal PathFinder. Fixed fails a search whose raw path outgrows
			/// RawPathSize; Allocating doubles the array instead.
			/// </summary>
			[InlineHelp]
			public RawPathAllocationStrategy RawPathAllocationStrategy;

			/// <summary>
			/// Maximum vertical gap for the waypoint reach test in PreUpdate and for auto-braking
			/// in MoveEntity. Both compare the absolute raw Y difference against it.
			/// </summary>
			[InlineHelp]
			public FP HeightThresholdForWaypoints = FP._1;
			/// <summary>
			/// Maximum vertical gap between two agents for ComputeHRVO to build velocity obstacles
			/// for them.
			/// </summary>
			[InlineHelp]
			public FP HeightThresholdForAvoidance = FP._1;
			/// <summary>
			/// Initial raw path array length for each thread's PathFinder.
			/// </summary>
			[InlineHelp]
			public int RawPathSize = 256;

			/// <summary>
			/// When false, Update skips the avoidance broadphase and both avoidance tasks, so no
			/// pairs or velocity obstacles are produced.
			/// </summary>
			[InlineHelp]
			public bool EnableAvoidance = true;
			/// <summary>
			/// Added to the summed agent radii, both for the broadphase sweep interval and for the
			/// exact squared-distance test that admits a pair.
			/// </summary>
			[InlineHelp]
			public FP AvoidanceRange = 2;
			/// <summary>
			/// Sizes the per-thread VelocityCandidate buffer, with a minimum of 1.
			/// CalculateAgentAvoidance also caps the candidate count at this value or the buffer
			/// length, whichever is smaller.
			/// </summary>
			[InlineHelp]
			public int MaxAvoidanceCandidates = 64;
			/// <summary>
			/// Divides the free distance between a moving agent and a stationary one to give the
			/// truncation length of the moving agent's velocity obstacle.
			/// </summary>
			[InlineHelp]
			public FP VelocityObstacleTruncationFactor = FP._1 + FP._0_10;
		}

		/// <summary>
		/// Selects who applies movement: Transform moves the transform inside MoveEntity, Callback
		/// defers to ISignalOnNavMeshMoveAgent after avoidance, and None moves nothing. The
		/// obsolete values fall through to empty cases in the movement switches.
		/// </summary>
		[Serializable]
		public enum MovementType : byte
		{
			None,
			Transform,
			[Obsolete("MovementType.DynamicBody is not supported anymore. Select MovementType.Callback instead and perform movement during the ISignalOnNavMeshMoveAgent callback.")]
			DynamicBody,
			[Obsolete("MovementType.CharacterController3D is not supported anymore. Select MovementType.Callback instead and perform movement during the ISignalOnNavMeshMoveAgent callback.")]
			CharacterController3D,
			Callback,
		}

		/// <summary>
		/// Internal runs the velocity-obstacle solver in RunAvoidanceOnAgent. None returns the
		/// desired direction unchanged.
		/// </summary>
		[Serializable]
		public enum AvoidanceType : byte
		{
			None,
			Internal = 2
		}

		/// <summary>
		/// Compared with &gt;= in CalculateAgentAvoidance. Fast gathers only edge projections, Good
		/// adds circle intersections and optional speed-reducing candidates, and Best adds pairwise
		/// edge intersections.
		/// </summary>
		[Serializable]
		public enum AvoidanceQuality : byte
		{
			Fast = 1,
			Good = 3,
			Best = 4
		}

		/// <summary>
		/// How MoveEntity sets height after a horizontal move: not at all, from the closest navmesh
		/// point, or from a downward Physics3D raycast.
		/// </summary>
		[Serializable]
		public enum VerticalPositioningType : byte
		{
			None,
			Navmesh,
			Physics		
		}

		/// <summary>
		/// Growth policy for the raw triangle path that PathFindComplete and PathAdd build.
		/// </summary>
		[Serializable]
		public enum RawPathAllocationStrategy : byte
		{
			Fixed,
			Allocating,
		}

		/// <summary>
		/// Picks how A* places each triangle's pivot and measures distance. Fast uses triangle
		/// centres and Manhattan distance, Good uses the closest point on the entry portal, and
		/// Best aims across portals at the goal with Euclidean distance.
		/// </summary>
		[Serializable]
		public enum PathQuality : byte
		{
			Fast = 0,
			Good = 1,
			Best = 2
		}

		/// <summary>
		/// One path point: the triangle index (-1 marks the start and end positions), the position,
		/// an optional normal, and the navmesh link index, or -1 when the point is not on a link.
		/// </summary>
		public struct PathVertex
		{
			public int        Index;
			public FPVector3  Point;
			public FPVector3  Normal;
			public int        Link;
		}

		/// <summary>
		/// Read-only view of a PathFinder's results, exposed through FindPathResult and
		/// GetPathFinderData. Path holds the funnelled corners and RawPath the per-triangle chain.
		/// </summary>
		public interface IPathFinderData {
			int PathSize { get; }
			PathVertex[] Path { get; }
			int RawPathSize { get; }
			PathVertex[] RawPath { get; }
		}

		unsafe private partial class ActiveHeap
		{
			/// <summary>
			/// Pointer heap of ActiveVertex used as the A* open list. Slot 0 stays unused, so _size
			/// starts at 1 and Size reports _size - 1. Storage comes from the supplied native
			/// allocator and must be released with Free.
			/// </summary>
			private int _size;
			private int _heapLength;
			private ActiveVertex** _heap;
			private Native.Allocator _allocator;

			/// <summary>
			/// Number of queued vertices. For example, after three pushes _size is 4 and Size is 3.
			/// </summary>
			public int Size
			{
				get { return _size-1; }
			}

			/// <summary>
			/// Allocates a zeroed pointer array of the given capacity. PathFinder passes a power of
			/// two that is at least one above its open-node count, leaving room for the unused slot
			/// 0.
			/// </summary>
			public ActiveHeap(Native.Allocator allocator, int capacity = 1024)
			{
				_allocator = allocator;
				_heapLength = capacity;
				_heap = (ActiveVertex**)_allocator.AllocAndClear(sizeof(ActiveVertex*)*_heapLength);
				_size = 1;
			}

			/// <summary>
			/// Empties the heap and zeroes every pointer slot, so no pointer from a previous search
			/// survives into the next one.
			/// </summary>
			public void Clear()
			{
				_size = 1;
				Photon.Deterministic.Native.Utils.Clear(_heap, sizeof(ActiveVertex*) * _heapLength);
			}

			/// <summary>
			/// Doubles capacity: it allocates a zeroed array twice the size, copies the existing
			/// pointers and frees the old array. Pointers to ActiveVertex records stay valid
			/// because only the pointer array moves.
			/// </summary>
			private void ExpandHeap()
			{
				var newHeap = (ActiveVertex**)_allocator.AllocAndClear(sizeof(ActiveVertex*)* (_heapLength*2));
				Photon.Deterministic.Native.Utils.Copy(newHeap, _heap, (sizeof(ActiveVertex*)* _heapLength));
				_allocator.Free(_heap);
				_heap = newHeap;
				_heapLength *= 2;
			}

			/// <summary>
			/// Releases the pointer array once. The default check makes repeated calls harmless.
			/// </summary>
			public void Free()
			{
				if(_heap != default) {
					_allocator.Free(_heap);
					_heap = default;
				}
			}
		}

		/// <summary>
		/// Search state for one triangle, or for the start and end markers, during A*. Records live
		/// in native blocks owned by PathFinder and reference each other through raw Parent
		/// pointers, so they are valid only until the search's cleanup.
		/// </summary>
		unsafe struct ActiveVertex
		{
			/// <summary>
			/// Position bookkeeping for the open heap. The re-initialising Create overload keeps
			/// the existing value so a vertex can be updated in place.
			/// </summary>
			public int     Slot;
			/// <summary>
			/// Triangle index for navmesh vertices. FindPath uses -1 for the start marker and -2
			/// for the end marker.
			/// </summary>
			public int     Index;
			/// <summary>
			/// Predecessor on the best known route. PathFindComplete follows these pointers back to
			/// the start marker to build the raw path.
			/// </summary>
			public ActiveVertex* Parent;
			/// <summary>
			/// Point through which the route enters this triangle. It is chosen by CreatePivot
			/// according to PathQuality, or taken from a link's End for link arrivals.
			/// </summary>
			public FPVector3  Pivot;
			/// <summary>
			/// A* total, G + H, compared when a cheaper route to an already created vertex is
			/// found.
			/// </summary>
			public long    F;
			/// <summary>
			/// Accumulated route cost from the start, built by CalculateCost from the parent's G.
			/// </summary>
			public long    G;
			/// <summary>
			/// Heuristic distance from Pivot to the end position.
			/// </summary>
			public long    H;
			public int     PortalLeft;
			public int     PortalRight;
			/// <summary>
			/// Index of the navmesh link that led into this triangle, or -1. It causes the link's
			/// start point to be inserted into the raw path.
			/// </summary>
			public int     Link;

			public override string ToString()
			{
				return Index.ToString();
			}

			/// <summary>
			/// Hashing and equality use only Index, so two records for the same triangle compare
			/// equal whatever their costs.
			/// </summary>
			public override int GetHashCode()
			{
				return this.Index;
			}

			public override bool Equals(object obj)
			{
				return ((ActiveVertex)obj).Index == this.Index;
			}

			/// <summary>
			/// Initialises a marker vertex with no parent, no portals and no link. FindPath uses it
			/// for the start (-1) and end (-2) positions.
			/// </summary>
			public void Create(int index, FPVector3 pivot)
			{
				this.Slot = 0;
				this.Index = index;
				this.Link = -1;
				this.PortalLeft = -1;
				this.PortalRight = -1;
				this.Pivot = pivot;
				this.Parent = default;
			}

			/// <summary>
			/// Re-initialises a vertex with a new pivot and parent, clearing Link. The slot
			/// argument lets callers keep the heap position of a vertex that is already queued.
			/// </summary>
			public void Create(int index, FPVector3 pivot, int portalLeft, int portalRight, ActiveVertex* parent, PathQuality quality, int slot = 0)
			{
				this.Slot = slot;
				this.Index = index;
				this.Link = -1;
				this.PortalLeft = -1;
				this.PortalRight = -1;
				this.Pivot = pivot;
				this.Parent = parent;
			}

			/// <summary>
			/// Distance in raw units, chosen by quality. Best takes the Euclidean length via
			/// SqrtRaw of rounded squared components; lower qualities sum absolute component
			/// differences. For example, with a difference of (1, 0, -2), Fast and Good return 3
			/// and Best about 2.236.
			/// </summary>
			internal static long Distance(FPVector3 a, FPVector3 b, PathQuality quality)
			{
				var dx = a.X.RawValue - b.X.RawValue;
				var dy = a.Y.RawValue - b.Y.RawValue;
				var dz = a.Z.RawValue - b.Z.RawValue;

				if(quality >= PathQuality.Best)
					return FPMath.SqrtRaw((dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS) + (dz * dz + FP_0_50 >> FP.FRACTIONAL_BITS));
				else {
					if(dx < 0)
						dx *= -1;
					if(dy < 0)
						dy *= -1;
					if(dz < 0)
						dz *= -1;
					return dx + dy + dz;
				}
			}

			/// <summary>
			/// Chooses where the route crosses into triangle index. The portal vertices portalLeft
			/// and portalRight are -1 when the triangle is not entered through a shared edge, and
			/// in that case every quality falls back to the triangle centre.
			/// </summary>
			public static FPVector3 CreatePivot(int index, int portalLeft, int portalRight, FPVector3 start, FPVector3 goal, ActiveVertex* parent, PathQuality quality, NavMesh navmesh)
			{
				FPVector3 pivot = default;
				var normal = navmesh.Triangles[index].Normal;

				switch(quality)
				{
				case PathQuality.Fast:
					pivot = navmesh.Triangles[index].Center;
					break;
				case PathQuality.Good:
					{
						// Good: project the parent's pivot (or the start when there is no parent)
						// onto the portal edge in XZ, then lift it onto the triangle's plane,
						// because ClosestPointOnSegment returns Y = 0.
						if(portalLeft > -1 && portalRight > -1)
						{
							if(parent != default)
							{
								pivot = ClosestPointOnSegment(parent->Pivot, navmesh.Vertices[portalLeft].Point, navmesh.Vertices[portalRight].Point);
								pivot.Y.RawValue = NavMesh.GetHeightAtTriangleRaw(pivot, normal, navmesh.Vertices[navmesh.Triangles[index].Vertex0].Point);
							}
							else
							{
								pivot = ClosestPointOnSegment(start, navmesh.Vertices[portalLeft].Point, navmesh.Vertices[portalRight].Point);
								pivot.Y.RawValue = NavMesh.GetHeightAtTriangleRaw(pivot, normal, navmesh.Vertices[navmesh.Triangles[index].Vertex0].Point);
							}
						}
						else
						{
							pivot = navmesh.Triangles[index].Center;
						}
					}
					break;
				case PathQuality.Best:
					{
						// Best: if the straight line from the parent's pivot to the goal crosses
						// the portal, enter there. Otherwise use whichever portal endpoint is
						// nearer the goal, taking the left one on a tie.
						if(portalLeft > -1 && portalRight > -1)
						{
							if(parent != default && LineIntersectsLine(parent->Pivot, goal, navmesh.Vertices[portalLeft].Point, navmesh.Vertices[portalRight].Point, out FPVector3 point))
							{
								pivot.X.RawValue = point.X.RawValue;
								// Y is cleared before the height lookup so the intersection's zero
								// height does not leak in. GetHeightAtTriangleRaw then supplies
								// the height on this triangle's plane.
								pivot.Y.RawValue = 0;
								pivot.Z.RawValue = point.Z.RawValue;
								pivot.Y.RawValue = NavMesh.GetHeightAtTriangleRaw(pivot, normal, navmesh.Vertices[navmesh.Triangles[index].Vertex0].Point);
							}
							else
							{
								var dl = Distance(goal, navmesh.Vertices[portalLeft].Point, quality);
								var dr = Distance(goal, navmesh.Vertices[portalRight].Point, quality);
								if(dl <= dr)
									pivot = navmesh.Vertices[portalLeft].Point;
								else
									pivot = navmesh.Vertices[portalRight].Point;
							}
						}
						else
						{
							pivot = navmesh.Triangles[index].Center;
						}
					}
					break;
				}

				return pivot;
			}

			/// <summary>
			/// Route cost up to pivot. The first step measures from start. Later steps add the
			/// parent's G to the step distance, scaled by costFactor unless the factor is 1.0 or
			/// not positive. For example, with parent G = 4, a step of 2 and factor 1.5, the result
			/// is 4 + 3 = 7. With a factor of 0 the plain step of 2 is added.
			/// </summary>
			public static long CalculateCost(FPVector3 start, FPVector3 pivot, ActiveVertex* parent, PathQuality quality, long costFactor)
			{
				if(parent == default)
					return Distance(start, pivot, quality);
				if(costFactor > 0 && costFactor != FP._1.RawValue)
					return parent->G + (Distance(parent->Pivot, pivot, quality) * costFactor + FP_0_50 >> FP.FRACTIONAL_BITS);
				return parent->G + Distance(parent->Pivot, pivot, quality);
			}

			/// <summary>
			/// Closest point to pt on segment v0-v1, computed in the XZ plane only. The result has
			/// Y = 0, and callers must restore a height themselves.
			/// </summary>
			internal static FPVector3 ClosestPointOnSegment(FPVector3 pt, FPVector3 v0, FPVector3 v1)
			{
				var dx = v0.X.RawValue - v1.X.RawValue;
				var dz = v0.Z.RawValue - v1.Z.RawValue;
				// Squared segment length in XZ. A zero length means v0 and v1 coincide, so v0 is
				// returned without dividing.
				var d = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dz * dz + FP_0_50 >> FP.FRACTIONAL_BITS);
				if(d == 0)
					return v0;

				dx = (pt.X.RawValue-v0.X.RawValue) * (v1.X.RawValue - v0.X.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS;
				dz = (pt.Z.RawValue-v0.Z.RawValue) * (v1.Z.RawValue - v0.Z.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS;
				// Projection parameter t, the dot product divided by the squared length, clamped
				// to [0, 1]. For example, with v0 = (0,0), v1 = (4,0) and pt = (1,3): the dot is
				// 4, the squared length is 16, t = 0.25, and the result is (1, 0).
				long t = System.Math.Max(0, System.Math.Min(FP._1.RawValue, ((dx + dz) << FP.FRACTIONAL_BITS) / d));
				if(t == FP._1.RawValue)
					return v1;

				FPVector3 result = new FPVector3();
				result.X.RawValue = v0.X.RawValue + (t * (v1.X.RawValue - v0.X.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS);
				result.Y.RawValue = 0;
				result.Z.RawValue = v0.Z.RawValue + (t * (v1.Z.RawValue - v0.Z.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS);
				return result;
			}

			/// <summary>
			/// Segment-segment intersection in XZ. It solves p1 + wq·(p2 - p1) = q1 + wp·(q2 - q1)
			/// and succeeds only when both parameters fall in [0, 1]. The output point has Y = 0
			/// and is zero whenever the method returns false.
			/// </summary>
			public static bool LineIntersectsLine(FPVector3 p1, FPVector3 p2, FPVector3 q1, FPVector3 q2, out FPVector3 point)
			{
				point.X.RawValue = 0;
				point.Y.RawValue = 0;
				point.Z.RawValue = 0;

				var dpx = p2.X.RawValue - p1.X.RawValue;
				var dpy = p2.Z.RawValue - p1.Z.RawValue;
				var dqx = q2.X.RawValue - q1.X.RawValue;
				var dqy = q2.Z.RawValue - q1.Z.RawValue;
				var dx  = q1.X.RawValue - p1.X.RawValue;
				var dy  = q1.Z.RawValue - p1.Z.RawValue;

				// d is the 2D cross product of the two directions. A zero value means the segments
				// are parallel or collinear, and both cases return false before any division.
				var d = (dpx * dqy + FP_0_50 >> FP.FRACTIONAL_BITS) - (dpy * dqx + FP_0_50 >> FP.FRACTIONAL_BITS);
				var d2 = (dx * dpy + FP_0_50 >> FP.FRACTIONAL_BITS) - (dy * dpx + FP_0_50 >> FP.FRACTIONAL_BITS);

				if(d == 0 && d2 == 0)
					return false;
				if(d == 0 && d2 != 0)
					return false;

				// wq locates the crossing along p and wp along q, both as raw fractions. For
				// example, the segment (0,0)-(2,0) against (1,-1)-(1,1) gives wq = 0.5 and wp =
				// 0.5, so the point is (1, 0).
				var wq = (((dx * dqy + FP_0_50 >> FP.FRACTIONAL_BITS) - (dy * dqx + FP_0_50 >> FP.FRACTIONAL_BITS)) << FP.FRACTIONAL_BITS) / d;
				var wp = (d2 << FP.FRACTIONAL_BITS) / d;
				if(d != 0 && 0 <= wq && wq <= FP._1.RawValue && 0 <= wp && wp <= FP._1.RawValue)
				{
					// Point Of intersection:
					point.X.RawValue = (dpx * wq + FP_0_50 >> FP.FRACTIONAL_BITS) + p1.X.RawValue;
					point.Y.RawValue = 0;
					point.Z.RawValue = (dpy * wq + FP_0_50 >> FP.FRACTIONAL_BITS) + p1.Z.RawValue;
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Advanced A* implementation for larger scale use. Not recommended for pathfinding in crowds.
		/// </summary>
		public unsafe partial class PathFinder : IDisposable, IPathFinderData
		{
			/// <summary>
			/// Open list of the current search, cleared at the start of every FindPath.
			/// </summary>
			ActiveHeap        _open;
			/// <summary>
			/// One pointer per triangle to its ActiveVertex, or default if the triangle has not
			/// been reached. PathFindComplete zeroes the whole table after every search so that no
			/// pointer outlives the vertex blocks it points into.
			/// </summary>
			ActiveVertex**    _active;
			int               _activeSize;
			/// <summary>
			/// Array of fixed-size ActiveVertex blocks, each holding
			/// Constants.ActiveVertexDefaultSize records. Vertices are handed out sequentially and
			/// _verticesCount is rewound per search, so records are reused rather than freed.
			/// </summary>
			ActiveVertex**    _verticesBlocks;
			int               _verticesBlocksCount;
			int               _verticesCount;
			/// <summary>
			/// Closed-set bitset with one bit per triangle: byte index &gt;&gt; 3, bit index % 8.
			/// For example, triangle 13 is bit 5 of byte 1.
			/// </summary>
			byte*             _closedSet;
			int               _closedSetSize;

			/// <summary>
			/// Per-triangle route in start-to-end order once a search finishes. _rawPathSize counts
			/// the valid entries, and with the Allocating strategy the array may be replaced by a
			/// larger one.
			/// </summary>
			int            _rawPathSize;
			PathVertex[]   _rawPath;
			readonly RawPathAllocationStrategy _rawPathAllocationStrategy;

			/// <summary>
			/// Scratch arrays that Funnel fills with portal edges and FillFunneledPath consumes.
			/// _funnel receives the straightened output and is what Path returns.
			/// </summary>
			FunnelNode[]  _funnelLeft  = new FunnelNode[Constants.FunnelBufferSize];
			FunnelNode[]  _funnelRight = new FunnelNode[Constants.FunnelBufferSize];
			PathVertex[]  _funnel      = new PathVertex[Constants.MaxFunnelPathSize];

			/// <summary>
			/// Start and end positions after FindClosestTriangle has snapped them onto the navmesh.
			/// Pivots, costs and the funnel endpoints all use these rather than the caller's
			/// values.
			/// </summary>
			FPVector3 pos_start;
			FPVector3 pos_end;

			/// <summary>
			/// Triangles containing the snapped start and end. The search terminates when it pops
			/// the vertex whose Index equals tri_end.
			/// </summary>
			int tri_start;
			int tri_end;

			ActiveVertex* vertex_start;
			ActiveVertex* vertex_end;

			bool pop_end;
			/// <summary>
			/// Set when the goal has been popped. FindPath clears it before every search.
			/// </summary>
			bool find_done;
			NavMesh _navmesh;
			Native.Allocator _allocator;

			int _funnelIndex;
			int _funneledPathSize;

			internal NavMesh Navmesh { get { return _navmesh; } }
			public int RawPathSize { get { return _rawPathSize; } }
			public PathVertex[] RawPath { get { return _rawPath; } }

			/// <summary>
			/// Allocates native buffers: a heap sized to the next power of two of openNodesSize + 1
			/// (1024 gives 2048), one vertex block, and the per-triangle tables through Resize.
			/// Dispose must be called to return them to the allocator.
			/// </summary>
			public PathFinder(Native.Allocator allocator, int openNodesSize, int rawPathSize = 256, RawPathAllocationStrategy rawPathAllocationStrategy = RawPathAllocationStrategy.Fixed)
			{
				_allocator = allocator;
				_open  = new ActiveHeap(allocator, FPMath.NextPowerOfTwo(openNodesSize + 1));
				_verticesBlocksCount = 1;
				_verticesBlocks = (ActiveVertex**)_allocator.AllocAndClear(sizeof(ActiveVertex*)* _verticesBlocksCount);
				*_verticesBlocks = (ActiveVertex*)_allocator.AllocAndClear(sizeof(ActiveVertex)* Constants.ActiveVertexDefaultSize);
				_verticesCount = 0;

				_rawPath = new PathVertex[rawPathSize];
				_rawPathAllocationStrategy = rawPathAllocationStrategy;
				Resize(openNodesSize);
			}

			/// <summary>
			/// Convenience constructor that sizes the tables to the navmesh's triangle count and
			/// binds the navmesh for later searches.
			/// </summary>
			public PathFinder(Native.Allocator allocator, NavMesh navmesh, int rawPathSize = 256, RawPathAllocationStrategy rawPathAllocationStrategy = RawPathAllocationStrategy.Fixed) : this(allocator, navmesh.Triangles.Length, rawPathSize, rawPathAllocationStrategy)
			{
				SetNavMesh(navmesh);
			}

			/// <summary>
			/// Grow-only resize of the triangle-indexed tables. The closed set needs ceil(size / 8)
			/// bytes, so 100 triangles need 13 bytes. Smaller sizes keep the existing buffers.
			/// </summary>
			private void Resize(int size)
			{
				if(_activeSize < size)
				{
					if(_active != default(ActiveVertex**))
						_allocator.Free(_active);
					_activeSize = size;
					_active = (ActiveVertex**)_allocator.AllocAndClear(sizeof(ActiveVertex*) * _activeSize);
				}
				var closedSetSize = (size + 7) >> 3;
				if(_closedSetSize < closedSetSize)
				{
					if(_closedSet != default(byte*))
						_allocator.Free(_closedSet);
					_closedSet = (byte*)_allocator.AllocAndClear(closedSetSize);
					_closedSetSize = closedSetSize;
				}
			}

			/// <summary>
			/// Binds a navmesh and grows the tables to its triangle count. Switching to a smaller
			/// navmesh keeps the larger buffers.
			/// </summary>
			public void SetNavMesh(NavMesh navmesh)
			{
				_navmesh = navmesh;
				if(_navmesh.IsNotNull())
				{ 
					Resize(_navmesh.Triangles.Length);
				}
			}

			/// <summary>
			/// Frees every vertex block, the block array, the closed set, the active table and the
			/// heap. Pointers are reset so a second call only skips work. The instance cannot
			/// search after this.
			/// </summary>
			public void Dispose()
			{
				if(_verticesBlocks != default)
				{
					for(int i = 0; i < _verticesBlocksCount; i++)
					{
						_allocator.Free(_verticesBlocks[i]);
					}
					_allocator.Free(_verticesBlocks);
				}

				if(_closedSet != default(byte*))
				{
					_allocator.Free(_closedSet);
					_closedSet = default;
					_closedSetSize = 0;
				}

				if(_active != default(ActiveVertex**))
				{
					_allocator.Free(_active);
					_active = default;
					_activeSize = 0;
				}

				if(_open != null)
				{
					_open.Free();
				}

				_allocator = default;
				_open = null;
			}

			/// <summary>
			/// 2D overload that lifts the points into the XZ plane with Y = 0 and delegates to the
			/// 3D search.
			/// </summary>
			public FindPathResult FindPath(FrameThreadSafe frame, FPVector2 start, FPVector2 end, bool automaticTargetCorrection, FP automaticTargetCorrectionRadius, in NavMeshRegionMask regionMask, PathQuality quality = PathQuality.Good, NavMesh navmesh = default)
			{
				return FindPath(frame, start.XOY, end.XOY, automaticTargetCorrection, automaticTargetCorrectionRadius, regionMask, quality, navmesh);
			}

			/// <summary>
			/// Runs one complete query: snap the endpoints onto the navmesh, seed A* (or skip it
			/// when the endpoints share a triangle or see each other), build the raw triangle path,
			/// and funnel it into Path. A navmesh passed here becomes the bound navmesh for later
			/// calls. Results overwrite those of the previous search on this instance.
			/// </summary>
			public FindPathResult FindPath(FrameThreadSafe frame, FPVector3 start, FPVector3 end, bool automaticTargetCorrection, FP automaticTargetCorrectionRadius, in NavMeshRegionMask regionMask, PathQuality quality = PathQuality.Good, NavMesh navmesh = default)
			{			
				if(navmesh.IsNotNull())
				{
					SetNavMesh(navmesh);
				}

				if(_navmesh.IsNull())
				{
					throw new System.Exception("NavMesh is null: Either set a navmesh object on the PathFinder or pass it as a parameter into FindPath().");
				}

				// With correction disabled the end search radius becomes 0, so an end point off
				// the navmesh yields InvalidEndPosition instead of being moved.
				if (!automaticTargetCorrection)
				{
					automaticTargetCorrectionRadius.RawValue = 0;
				}

				// Supplies the mailbox set used by the closest-triangle lookups. The Navigation
				// wrappers size it for the navmesh before calling.
				var threadLocal = Navigation.GetThreadLocal(frame);

				// Vertex blocks are reused from index 0 for every search.
				_verticesCount = 0;
				// Navmesh half-extents in whole units, shifted into raw form and shrunk by one
				// unit, used to clamp both endpoints inside the grid. For example, GridSizeX 10
				// with GridNodeSize 4 limits X to [-19, 19].
				int structureXLimit_negative = -(_navmesh.GridSizeX * _navmesh.GridNodeSize / 2 - 1) << 16;
				int structureXLimit_positive = ((_navmesh.GridSizeX * _navmesh.GridNodeSize / 2) - 1) << 16;
				int structureYLimit_negative = -(_navmesh.GridSizeY * _navmesh.GridNodeSize / 2 - 1) << 16;
				int structureYLimit_positive = ((_navmesh.GridSizeY * _navmesh.GridNodeSize / 2) - 1) << 16;

				start.X.RawValue = FPMath.Clamp(start.X.RawValue, structureXLimit_negative, structureXLimit_positive);
				start.Z.RawValue = FPMath.Clamp(start.Z.RawValue, structureYLimit_negative, structureYLimit_positive);
				end.X.RawValue = FPMath.Clamp(end.X.RawValue, structureXLimit_negative, structureXLimit_positive);
				end.Z.RawValue = FPMath.Clamp(end.Z.RawValue, structureYLimit_negative, structureYLimit_positive);

				pop_end = false;
				find_done = false;
				_rawPathSize = 0;
				_funneledPathSize = 0;
				// All per-search outputs are cleared here so an early error return cannot expose
				// the previous search's path through PathSize.
				_open.Clear();

				// The start search radius is at least 0.25 even without correction, so a start
				// slightly off the mesh is still snapped. The end point gets only the caller's
				// correction radius.
				var radius = FP._0_25;
				radius.RawValue = System.Math.Max(radius.RawValue, automaticTargetCorrectionRadius.RawValue);
				if(!_navmesh.FindClosestTriangle(start, radius, regionMask, out tri_start, out pos_start, threadLocal.Mailbox))
					return FindPathResult.CreateError(FindPathResult.Code.InvalidStartPosition);

				if(!_navmesh.FindClosestTriangle(end, automaticTargetCorrectionRadius, regionMask, out tri_end, out pos_end, threadLocal.Mailbox))
					return FindPathResult.CreateError(FindPathResult.Code.InvalidEndPosition);

				// The marker vertices use indices outside the triangle range (-2 for the end, -1
				// for the start), so they never collide with _active entries. vertex_start becomes
				// the root parent of the search.
				vertex_end = GetNextActiveVertex((FrameBase)frame);
				vertex_end->Create(-2, pos_end);
				vertex_start = GetNextActiveVertex((FrameBase)frame);
				vertex_start->Create(-1, pos_start);

				// When start and end share a triangle, the raw path is just the two snapped
				// points. The open heap stays empty, so PathFindComplete does not search.
				if(tri_start == tri_end)
				{
					PathAdd(pos_start, vertex_start->Index);
					PathAdd(pos_end, vertex_end->Index);
				}
				else if(_navmesh.LineOfSight(pos_start, pos_end, regionMask, tri_start, tri_end, true))
				{
					// A clear straight line across the navmesh likewise needs no search; the raw
					// path is again just the two snapped endpoints.
					PathAdd(pos_start, vertex_start->Index);
					PathAdd(pos_end, vertex_end->Index);
				}
				else
				{
					NavMeshTriangle startTri = _navmesh.Triangles[tri_start];
					// Seeds the open heap with the start triangle, parented to the start marker.
					CreateOrUpdateVertex(tri_start, vertex_start, quality, (FrameBase)frame, _navmesh);
					find_done = false;
				}

				// The only failure PathFindComplete reports is a Fixed raw path overflow. An
				// exhausted open heap without reaching the goal leaves the raw path empty, and
				// that case surfaces below as NoPathFound.
				if(!PathFindComplete(quality, regionMask, (FrameBase)frame))
					return FindPathResult.CreateError(FindPathResult.Code.PathTooLong);

				// Funnel needs at least two raw points. Otherwise PathSize stays 0 and the check
				// below reports NoPathFound.
				Funnel(pos_start, pos_end, regionMask, Constants.GenerateFunnelPathNormals);

				if(PathSize > 1)
					return FindPathResult.CreateSuccess(pos_start, pos_end);				
				else
					return FindPathResult.CreateError(FindPathResult.Code.NoPathFound);
			}

			/// <summary>
			/// Runs A* until the goal triangle is popped or the open heap is empty, then converts
			/// the parent chain into _rawPath. Whatever happens, it ends by clearing the vertex
			/// bookkeeping. It returns false only when a Fixed raw path runs out of room.
			/// </summary>
			private bool PathFindComplete(PathQuality quality, in NavMeshRegionMask regionMask, FrameBase frame)
			{
				// Default success
				bool success = true;
				if(!find_done)
				{
					// Each search starts with every triangle open, because the bitset still holds
					// the previous search's bits.
					Photon.Deterministic.Native.Utils.Clear(_closedSet, _closedSetSize);
					while(_open.Size > 0)
					{
						// A popped triangle is closed immediately. Neighbour expansion skips
						// closed triangles, so each triangle is expanded at most once.
						ActiveVertex* currentActive = _open.Pop();
						byte* pcs = _closedSet + (currentActive->Index >> 3);
						*pcs |=	(byte)(1 << (currentActive->Index % 8));

						// Reaching the goal writes the snapped end first and then walks the Parent
						// chain backwards. The chain ends at the start marker, so the raw path is
						// built end-to-start and reversed afterwards.
						if(currentActive->Index == tri_end)
						{
							find_done = true;
							_rawPath[_rawPathSize].Index = -1;
							_rawPath[_rawPathSize].Point = pos_end;
							_rawPath[_rawPathSize].Link = -1;
							_rawPath[_rawPathSize].Normal.X.RawValue = 0;
							_rawPath[_rawPathSize].Normal.Y.RawValue = 0;
							_rawPath[_rawPathSize].Normal.Z.RawValue = 0;
							_rawPathSize++;
							// Each parent-chain vertex contributes its pivot, triangle and link.
							// The start marker contributes Index -1 and the snapped start
							// position.
							var prev = default(ActiveVertex*);
							while(currentActive != default)
							{
								_rawPath[_rawPathSize].Index = currentActive->Index;
								_rawPath[_rawPathSize].Point = currentActive->Pivot;
								_rawPath[_rawPathSize].Link = currentActive->Link;
								_rawPath[_rawPathSize].Normal.X.RawValue = 0;
								_rawPath[_rawPathSize].Normal.Y.RawValue = 0;
								_rawPath[_rawPathSize].Normal.Z.RawValue = 0;
								// A vertex reached through a link also gets the link's Start
								// point, tagged with the parent triangle. Because the list is
								// reversed later, Start ends up just before the link's End, which
								// is the vertex's own pivot.
								if(currentActive->Link >= 0 && currentActive->Parent != default)
								{
									// Insert link triangles
									if(++this._rawPathSize >= _rawPath.Length)
									{
										// Allocating doubles the array and continues. Fixed
										// abandons the path by zeroing the size and returning
										// failure, which FindPath reports as PathTooLong.
										if(_rawPathAllocationStrategy == RawPathAllocationStrategy.Allocating)
										{
											Array.Resize(ref _rawPath, _rawPath.Length * 2);
										}
										else
										{
											_rawPathSize = 0;
											success = false;
											break;
										}
									}

									_rawPath[_rawPathSize].Index = currentActive->Parent->Index;
									_rawPath[_rawPathSize].Point = _navmesh.Links[currentActive->Link].Start;
									_rawPath[_rawPathSize].Link = currentActive->Link;	
									_rawPath[_rawPathSize].Normal.X.RawValue = 0;
									_rawPath[_rawPathSize].Normal.Y.RawValue = 0;
									_rawPath[_rawPathSize].Normal.Z.RawValue = 0;
								}

								if(++this._rawPathSize >= _rawPath.Length)
								{
									if(_rawPathAllocationStrategy == RawPathAllocationStrategy.Allocating)
									{
										Array.Resize(ref _rawPath, _rawPath.Length * 2);
									}
									else
									{
										_rawPathSize = 0;
										success = false;
										break;
									}
								}

								prev = currentActive;
								currentActive = currentActive->Parent;
							}

							// An overflow left the raw path empty, so the loop stops without
							// reversing it.
							if(!success)
								break;

							// Reverse
							for(int a = 0, b = _rawPathSize - 1; a < b; a++, b--)
							{
								// In-place reversal into start-to-end order. For example, the
								// built order end, T3, T2, T1, start becomes start, T1, T2, T3,
								// end.
								var t = _rawPath[a];
								_rawPath[a] = _rawPath[b];
								_rawPath[b] = t;
							}

							// Skip one segment to prevent backtracking
							if(pop_end)
								_rawPathSize--;

							// The search stops once the goal is converted, even if vertices remain
							// queued.
							break;
						}

						if(!find_done)
						{
							// check all neighbors
							int cnt_portal = _navmesh.Triangles[currentActive->Index].Neighbors.Length;
							// Neighbours are scanned in a fixed reverse order. Because the
							// simulation must be deterministic, this order also decides how ties
							// between equal costs resolve.
							for(int i = cnt_portal-1; i >= 0; i--)
							{
								var triIndex = _navmesh.Triangles[currentActive->Index].Neighbors[i].Neighbor;
								// A neighbour is considered only if at least one of its regions is
								// in the caller's mask and it is not yet closed.
								if(_navmesh.Triangles[triIndex].Regions.Overlaps(regionMask) && (_closedSet[triIndex >> 3] & (1 << (triIndex % 8))) == 0)
								{
									int pvl = _navmesh.Triangles[currentActive->Index].Neighbors[i].LeftVertex;
									int pvr = _navmesh.Triangles[currentActive->Index].Neighbors[i].RightVertex;
									var currentVertex = _active[triIndex];
									if(currentVertex == default)
									{
										_active[triIndex] = currentVertex = GetNextActiveVertex(frame);
										// First time a triangle is reached: create its vertex,
										// place the pivot on the shared portal edge, and queue it.
										// G uses the cost factor of the triangle being left, not
										// the one being entered.
										var pivot = ActiveVertex.CreatePivot(triIndex, pvl, pvr, pos_start, pos_end, currentActive, quality, _navmesh);
										currentVertex->Create(triIndex, pivot, pvl, pvr, currentActive, quality);
										currentVertex->G = ActiveVertex.CalculateCost(pos_start, pivot, currentActive, quality, _navmesh.Triangles[currentActive->Index].Cost.RawValue);
										currentVertex->H = ActiveVertex.Distance(pos_end, pivot, quality);
										currentVertex->F = currentVertex->H + currentVertex->G;
										_open.Push(currentVertex);
									}
									else
									{
										// A triangle that has already been reached is re-scored
										// only when the candidate portal differs from the recorded
										// one. It is updated only if the new total G + H beats the
										// stored F.
										if(pvl != currentVertex->PortalLeft || pvr != currentVertex->PortalRight)
										{
											var newPivot = ActiveVertex.CreatePivot(triIndex, pvl, pvr, pos_start, pos_end, currentActive, quality, _navmesh);
											long newG = ActiveVertex.CalculateCost(pos_start, newPivot, currentActive, quality, _navmesh.Triangles[currentActive->Index].Cost.RawValue);
											long newH = ActiveVertex.Distance(pos_end, newPivot, quality);
											if(newG + newH < currentVertex->F)
											{
												currentVertex->Create(triIndex, newPivot, pvl, pvr, currentActive, quality, currentVertex->Slot);
												currentVertex->G = newG;
												currentVertex->H = newH;
												currentVertex->F = currentVertex->H + currentVertex->G;
												this._open.Update(currentVertex);
											}
										}
									}
								}
							}

							// Links are traversed after the ordinary neighbours. Each link's
							// region must be in the mask, and its destination triangle must be
							// allowed and still open.
							int cnt_link = _navmesh.Triangles[currentActive->Index].Links.Length;
							for(int i = cnt_link-1; i >= 0; i--)
							{
								var linkIndex = _navmesh.Triangles[currentActive->Index].Links[i];
								if(_navmesh.Links[linkIndex].Region.Overlaps(regionMask))
								{
									var pb = _navmesh.Links[linkIndex].Triangle;
									if(_navmesh.Triangles[pb].Regions.Overlaps(regionMask) && (_closedSet[pb >> 3] & (1 << (pb % 8))) == 0)
									{
										var currentVertex = _active[pb];
										if(currentVertex == default)
										{
											_active[pb] = currentVertex = GetNextActiveVertex(frame);
											// The link's CostOverride replaces the source
											// triangle's cost factor when it is zero or greater. A
											// zero override still adds the plain distance, because
											// CalculateCost ignores factors that are not positive.
											long cost = _navmesh.Triangles[currentActive->Index].Cost.RawValue;
											var costOverride = _navmesh.Links[linkIndex].CostOverride.RawValue;
											if(costOverride >= 0)
												cost = costOverride;
											// A link arrival pivots at the link's End point, with
											// the parent and link recorded. Unlike portal
											// neighbours, a link target that already exists is not
											// re-scored here.
											currentVertex->Create(pb, _navmesh.Links[linkIndex].End);
											currentVertex->Parent = currentActive;
											currentVertex->Link = linkIndex;												
											currentVertex->G = ActiveVertex.CalculateCost(pos_start, currentVertex->Pivot, currentActive, quality, cost);
											currentVertex->H = ActiveVertex.Distance(pos_end, currentVertex->Pivot, quality);
											currentVertex->F = currentVertex->H + currentVertex->G;
											_open.Push(currentVertex);
										}
									}
								}
							}
						}
					}
				}

				// Resetting the active table and vertex counter on every exit, success or not,
				// keeps a later search from following pointers into reused blocks.
				vertex_end = default;
				vertex_start = default;
				Photon.Deterministic.Native.Utils.Clear(_active, sizeof(ActiveVertex*)* _activeSize);
				_verticesCount = 0;

				return success;
			}

			/// <summary>
			/// Appends one point with no link and a zero normal. With the Fixed strategy it returns
			/// false and adds nothing when the array is full; with Allocating it doubles the array
			/// first.
			/// </summary>
			private bool PathAdd(FPVector3 point, int index)
			{
				PathVertex pv = new PathVertex();
				if(_rawPathSize >= _rawPath.Length)
				{
					switch(_rawPathAllocationStrategy)
					{
						case RawPathAllocationStrategy.Allocating:
							Array.Resize(ref _rawPath, _rawPath.Length * 2);
							break;
						case RawPathAllocationStrategy.Fixed:
						default:
							return false;
					}
				}
				pv.Point = point;
				pv.Index = index;
				pv.Normal = new FPVector3();
				pv.Link = -1;
				_rawPath[_rawPathSize++] = pv;
				return true;
			}

			/// <summary>
			/// Creates or improves the vertex for triangleIndex with current as its parent,
			/// treating the triangle as having no portal. The stored pivot is the parent's pivot,
			/// so the start triangle sits at the snapped start position. G and H are measured to
			/// CreatePivot's portal-less choice, the triangle centre.
			/// </summary>
			private void CreateOrUpdateVertex(int triangleIndex, ActiveVertex* current, PathQuality quality, FrameBase frame, NavMesh navmesh)
			{
				var currentActive = _active[triangleIndex];                
				if(currentActive != default)
				{
					var newPivot = ActiveVertex.CreatePivot(triangleIndex, -1, -1, pos_start, pos_end, current, quality, _navmesh);
					long newG = ActiveVertex.CalculateCost(pos_start, newPivot, current, quality, _navmesh.Triangles[triangleIndex].Cost.RawValue);
					if(newG < currentActive->G)
					{
						currentActive->Create(triangleIndex, current->Pivot, -1, -1, current, quality, currentActive->Slot);
						currentActive->G = newG;
						currentActive->H = ActiveVertex.Distance(pos_end, newPivot, quality);
						currentActive->F = currentActive->H + currentActive->G;
						this._open.Update(currentActive);
					}
				}
				else
				{
					_active[triangleIndex] = currentActive = GetNextActiveVertex(frame);
					var newPivot = ActiveVertex.CreatePivot(triangleIndex, -1, -1, pos_start, pos_end, current, quality, _navmesh);
					currentActive->Create(triangleIndex, current->Pivot, -1, -1, current, quality, currentActive->Slot);
					currentActive->G = ActiveVertex.CalculateCost(pos_start, newPivot, currentActive->Parent, quality, _navmesh.Triangles[triangleIndex].Cost.RawValue);
					currentActive->H = ActiveVertex.Distance(pos_end, newPivot, quality);
					currentActive->F = currentActive->H + currentActive->G;
					this._open.Push(currentActive);
				}
			}

			/// <summary>
			/// Maps a flat vertex number to its block and offset. For example, with 128 records per
			/// block, index 300 is block 2, offset 44.
			/// </summary>
			private ActiveVertex* GetActiveVertexFromIndex(int index)
			{
				int lst = index / Constants.ActiveVertexDefaultSize;
				int off = index % Constants.ActiveVertexDefaultSize;
				return _verticesBlocks[lst] + off;
			}

			/// <summary>
			/// Number of valid entries in Path after Funnel and CleanupFunnel. It is 0 when the
			/// last search failed before funnelling.
			/// </summary>
			public int PathSize
			{
				get { return _funneledPathSize; }
			}

			public PathVertex[] Path
			{
				get { return _funnel; }
			}

			/// <summary>
			/// Converts the raw triangle route into corner points with the funnel method. It pairs
			/// each consecutive triangle with the portal edge they share, adds link points as
			/// zero-width portals, adds the endpoints, and then lets FillFunneledPath pull the path
			/// taut.
			/// </summary>
			private void Funnel(FPVector3 start, FPVector3 end, in NavMeshRegionMask regionMask, bool calculateNormals)
			{
				if(_rawPathSize < 2)
					return;
                
				// Two raw points, start and end, need no funnelling and are copied through
				// unchanged.
				if(_rawPathSize == 2)
				{
					_funnel[0] = _rawPath[0];
					_funnel[1] = _rawPath[1];
					_funneledPathSize = _rawPathSize;
					return;
				}

				_funnelIndex = 0;

				// Portal 0 is the start point on both sides, so the funnel apex begins at the
				// start.
				this._funnelLeft[_funnelIndex].Point.X.RawValue = start.X.RawValue;
				this._funnelLeft[_funnelIndex].Point.Y.RawValue = start.Y.RawValue;
				this._funnelLeft[_funnelIndex].Point.Z.RawValue = start.Z.RawValue;
				this._funnelLeft[_funnelIndex].Normal.X.RawValue = 0;
				this._funnelLeft[_funnelIndex].Normal.Y.RawValue = 0;
				this._funnelLeft[_funnelIndex].Normal.Z.RawValue = 0;
				this._funnelRight[_funnelIndex].Point.X.RawValue = start.X.RawValue;
				this._funnelRight[_funnelIndex].Point.Y.RawValue = start.Y.RawValue;
				this._funnelRight[_funnelIndex].Point.Z.RawValue = start.Z.RawValue;
				this._funnelRight[_funnelIndex].Normal.X.RawValue = 0;
				this._funnelRight[_funnelIndex].Normal.Y.RawValue = 0;
				this._funnelRight[_funnelIndex].Normal.Z.RawValue = 0;
				this._funnelRight[_funnelIndex].RawPathIndex = 0;
				_funnelIndex++;

				// Each interior raw point i contributes at most one portal: the edge it shares
				// with point i + 1, or a degenerate portal at a link point. The first and last raw
				// points are represented by the start and end portals instead.
				for(int i = 1, l = _rawPathSize-1, fl; i < l; i++)
				{
					fl = i+1;
					NavMeshPortal[] neighs = _navmesh.Triangles[_rawPath[i].Index].Neighbors;
					for(int j = 0; j < neighs.Length; j++)
					{
						// A link point becomes a zero-width portal at its own position, pinning
						// the funnel there. RawPathIndex lets FillFunneledPath read the link back
						// from _rawPath.
						if(_rawPath[i].Link >= 0)
						{                           
							// Grows both arrays together while one slot is still free, so the
							// final end portal always fits.
							if(_funnelIndex+1 >= _funnelLeft.Length)
							{
								Array.Resize(ref _funnelLeft, _funnelLeft.Length * 2);
								Array.Resize(ref _funnelRight, _funnelRight.Length * 2);
							}

							this._funnelLeft[_funnelIndex].Point.X.RawValue = _rawPath[i].Point.X.RawValue;
							this._funnelLeft[_funnelIndex].Point.Y.RawValue = _rawPath[i].Point.Y.RawValue;
							this._funnelLeft[_funnelIndex].Point.Z.RawValue = _rawPath[i].Point.Z.RawValue;
							this._funnelLeft[_funnelIndex].Normal.X.RawValue = 0;
							this._funnelLeft[_funnelIndex].Normal.Y.RawValue = 0;
							this._funnelLeft[_funnelIndex].Normal.Z.RawValue = 0;
							this._funnelLeft[_funnelIndex].RawPathIndex = i;
							this._funnelRight[_funnelIndex].Point.X.RawValue = _rawPath[i].Point.X.RawValue;
							this._funnelRight[_funnelIndex].Point.Y.RawValue = _rawPath[i].Point.Y.RawValue;
							this._funnelRight[_funnelIndex].Point.Z.RawValue = _rawPath[i].Point.Z.RawValue;
							this._funnelRight[_funnelIndex].Normal.X.RawValue = 0;
							this._funnelRight[_funnelIndex].Normal.Y.RawValue = 0;
							this._funnelRight[_funnelIndex].Normal.Z.RawValue = 0;
							this._funnelRight[_funnelIndex].RawPathIndex = i;
							_funnelIndex++;
							break;
						}

						// The shared edge toward the next triangle. LeftVertex and RightVertex
						// become the two sides of the funnel at this step.
						if(neighs[j].Neighbor == _rawPath[fl].Index)
						{
							var v0 = neighs[j].LeftVertex;
							var v1 = neighs[j].RightVertex;

							if(_funnelIndex+1 >= _funnelLeft.Length)
							{
								Array.Resize(ref _funnelLeft, _funnelLeft.Length * 2);
								Array.Resize(ref _funnelRight, _funnelRight.Length * 2);
							}

							this._funnelLeft[_funnelIndex].Point.X.RawValue = _navmesh.Vertices[v0].Point.X.RawValue;
							this._funnelLeft[_funnelIndex].Point.Y.RawValue = _navmesh.Vertices[v0].Point.Y.RawValue;
							this._funnelLeft[_funnelIndex].Point.Z.RawValue = _navmesh.Vertices[v0].Point.Z.RawValue;
							this._funnelLeft[_funnelIndex].RawPathIndex = i;
							this._funnelRight[_funnelIndex].Point.X.RawValue = _navmesh.Vertices[v1].Point.X.RawValue;
							this._funnelRight[_funnelIndex].Point.Y.RawValue = _navmesh.Vertices[v1].Point.Y.RawValue;
							this._funnelRight[_funnelIndex].Point.Z.RawValue = _navmesh.Vertices[v1].Point.Z.RawValue;
							this._funnelRight[_funnelIndex].RawPathIndex = i;
							
							if(calculateNormals)
							{
								this._funnelLeft[_funnelIndex].Normal = NavMeshVertex.CalculateNormal(v0, _navmesh, regionMask);
								this._funnelRight[_funnelIndex].Normal = NavMeshVertex.CalculateNormal(v1, _navmesh, regionMask);
							}
							else
							{
								this._funnelLeft[_funnelIndex].Normal.X.RawValue = 0;
								this._funnelLeft[_funnelIndex].Normal.Y.RawValue = 0;
								this._funnelLeft[_funnelIndex].Normal.Z.RawValue = 0;
								this._funnelRight[_funnelIndex].Normal.X.RawValue = 0;
								this._funnelRight[_funnelIndex].Normal.Y.RawValue = 0;
								this._funnelRight[_funnelIndex].Normal.Z.RawValue = 0;
							}

							_funnelIndex++;
							break;
						}
					}
				}

				// The final portal is the end point on both sides, which closes the funnel onto
				// the snapped end.
				this._funnelLeft[_funnelIndex].Point.X.RawValue = end.X.RawValue;
				this._funnelLeft[_funnelIndex].Point.Y.RawValue = end.Y.RawValue;
				this._funnelLeft[_funnelIndex].Point.Z.RawValue = end.Z.RawValue;
				this._funnelLeft[_funnelIndex].Normal.X.RawValue = 0;
				this._funnelLeft[_funnelIndex].Normal.Y.RawValue = 0;
				this._funnelLeft[_funnelIndex].Normal.Z.RawValue = 0;
				this._funnelLeft[_funnelIndex].RawPathIndex = _rawPathSize-1;
				this._funnelRight[_funnelIndex].Point.X.RawValue = end.X.RawValue;
				this._funnelRight[_funnelIndex].Point.Y.RawValue = end.Y.RawValue;
				this._funnelRight[_funnelIndex].Point.Z.RawValue = end.Z.RawValue;
				this._funnelRight[_funnelIndex].Normal.X.RawValue = 0;
				this._funnelRight[_funnelIndex].Normal.Y.RawValue = 0;
				this._funnelRight[_funnelIndex].Normal.Z.RawValue = 0;
				this._funnelRight[_funnelIndex].Normal = FPVector3.Zero;
				this._funnelRight[_funnelIndex].RawPathIndex = _rawPathSize-1;
				_funnelIndex++;

				// The first output is the raw start point. FillFunneledPath appends the corners
				// and the raw end point, and CleanupFunnel then drops consecutive duplicates.
				int pfn = 0;
				_funnel[pfn++] = _rawPath[0];
				FillFunneledPath(_funnelLeft[0].Point, ref pfn);
				_funneledPathSize = CleanupFunnel(_funnel, _funneledPathSize);
			}

			/// <summary>
			/// Compacts funnel in place by dropping points equal to their predecessor and returns
			/// the reduced count. For example, A, A, B, C, C becomes A, B, C with count 3. When a
			/// dropped duplicate carries a link, its link and triangle move onto the point before
			/// it, so the link marker is not lost.
			/// </summary>
			internal static int CleanupFunnel(PathVertex[] funnel, int size)
			{
				int outputSize = 1;
				int funneledPathSize = size;
				for(int i = 1; i < size; i++)
				{
					if(funnel[i].Point.X.RawValue != funnel[i-1].Point.X.RawValue || funnel[i].Point.Y.RawValue != funnel[i-1].Point.Y.RawValue || funnel[i].Point.Z.RawValue != funnel[i-1].Point.Z.RawValue)
					{
						if(i != outputSize)
						{
							funnel[outputSize].Normal.X.RawValue = funnel[i].Normal.X.RawValue;
							funnel[outputSize].Normal.Y.RawValue = funnel[i].Normal.Y.RawValue;
							funnel[outputSize].Normal.Z.RawValue = funnel[i].Normal.Z.RawValue;
							funnel[outputSize].Point.X.RawValue = funnel[i].Point.X.RawValue;
							funnel[outputSize].Point.Y.RawValue = funnel[i].Point.Y.RawValue;
							funnel[outputSize].Point.Z.RawValue = funnel[i].Point.Z.RawValue;
							funnel[outputSize].Index = funnel[i].Index;
							funnel[outputSize].Link = funnel[i].Link;
						}
						outputSize++;
						continue;
					}
					else
					{
						if(funnel[i].Link >= 0)
						{
							funnel[i-1].Link = funnel[i].Link;
							funnel[i-1].Index = funnel[i].Index;
						}
						funneledPathSize--;
					}
				}
				return funneledPathSize;
			}

			/// <summary>
			/// Twice the signed XZ area of triangle a, b, c, as a raw value. The sign tells which
			/// side of a→b the point c lies on. For example, a = (0,0), b = (1,0), c = (0,1) gives
			/// -1.
			/// </summary>
			internal static long CalculateTriangleArea(ref FPVector3 a, ref FPVector3 b, ref FPVector3 c)
			{
				long abx = b.X.RawValue - a.X.RawValue;
				long abz = b.Z.RawValue - a.Z.RawValue;
				long acx = c.X.RawValue - a.X.RawValue;
				long acz = c.Z.RawValue - a.Z.RawValue;
				return (acx * abz + FP_0_50 >> FP.FRACTIONAL_BITS) - (abx * acz + FP_0_50 >> FP.FRACTIONAL_BITS);
			}

			/// <summary>
			/// Simple stupid funnel: keep an apex and the tightest left and right portal points
			/// seen so far. When one side would cross the other, emit that side's point as a corner
			/// and restart from it. Link portals force a corner and a restart as well. Output is
			/// capped at Constants.MaxFunnelPathSize.
			/// </summary>
			void FillFunneledPath(FPVector3 apex, ref int nextFunnelNode, int startFunnelIndex = 0)
			{
				// a and b are the portal indices that currently define the left and right funnel
				// sides.
				int a = 0;
				int b = 0;
				var portalApex = apex;
				var portalLeft = _funnelLeft[startFunnelIndex].Point;
				var portalRight = _funnelRight[startFunnelIndex].Point;
				var funnelCount = _funnelIndex;

				for(int i = 1; i < funnelCount && nextFunnelNode < Constants.MaxFunnelPathSize; i++)
				{
					// Both sides were just reset at the apex, so the portal at the apex is checked
					// for a link. A link point is emitted unchanged and becomes the new apex.
					if(a >= i - 1 && b >= i - 1)
					{
						// Link points are inserted into the output and the funnel restarts from them.

						if(_rawPath[_funnelRight[b].RawPathIndex].Link >= 0)
						{
							_funnel[nextFunnelNode++] = _rawPath[_funnelRight[b].RawPathIndex];
							portalRight = portalApex = portalLeft = _funnelRight[b].Point;
							a = b = i;
							continue;
						}
						if(_rawPath[_funnelLeft[a].RawPathIndex].Link >= 0)
						{
							_funnel[nextFunnelNode++] = _rawPath[_funnelLeft[a].RawPathIndex];
							portalRight = portalApex = portalLeft = _funnelLeft[a].Point;
							a = b = i;
							continue;
						}
					}

					// Update right vertex.
					var left  = _funnelLeft[i].Point;
					var right = _funnelRight[i].Point;
					// A non-positive area means the new right point does not widen the funnel. It
					// either narrows the right side or, if it crosses the left side, makes the
					// left point a corner.
					if(CalculateTriangleArea(ref portalApex, ref portalRight, ref right) <= 0)
					{
						if(portalApex == portalRight || CalculateTriangleArea(ref portalApex, ref portalLeft, ref right) > 0)
						{
							// Tighten the funnel.
							portalRight = right;
							b = i;
						}
						else
						{
							// Right crosses left: the left point becomes the new apex.
							_funnel[nextFunnelNode].Point.X.RawValue = portalLeft.X.RawValue;
							_funnel[nextFunnelNode].Point.Y.RawValue = portalLeft.Y.RawValue;
							_funnel[nextFunnelNode].Point.Z.RawValue = portalLeft.Z.RawValue;
							_funnel[nextFunnelNode].Normal = _funnelLeft[a].Normal;
							_funnel[nextFunnelNode].Link = _rawPath[_funnelLeft[a].RawPathIndex].Link;
							_funnel[nextFunnelNode].Index = _rawPath[_funnelLeft[a].RawPathIndex].Index;
							nextFunnelNode++;

							// Restarting at the new apex: setting i back to a means the loop's i++
							// resumes with the portal after the corner.
							portalApex = portalLeft;
							portalLeft = portalApex;
							portalRight = portalApex;
							b = a;
							i = a;
							continue;
						}
					}

					// Update left vertex.
					if(CalculateTriangleArea(ref portalApex, ref portalLeft, ref left) >= 0)
					{
						// Mirror of the right-side test: a non-negative area narrows the left side
						// unless the point crosses over the right side.
						if(portalApex == portalLeft || CalculateTriangleArea(ref portalApex, ref portalRight, ref left) < 0)
						{
							// Tighten the funnel.
							portalLeft = left;
							a = i;
						}
						else
						{
							// Left crosses right: the right point becomes the new apex.
							_funnel[nextFunnelNode].Point.X.RawValue = portalRight.X.RawValue;
							_funnel[nextFunnelNode].Point.Y.RawValue = portalRight.Y.RawValue;
							_funnel[nextFunnelNode].Point.Z.RawValue = portalRight.Z.RawValue;
							_funnel[nextFunnelNode].Normal = _funnelRight[b].Normal;
							_funnel[nextFunnelNode].Link = _rawPath[_funnelRight[b].RawPathIndex].Link;
							_funnel[nextFunnelNode].Index = _rawPath[_funnelRight[b].RawPathIndex].Index;
							nextFunnelNode++;

							// The right point becomes the apex and scanning resumes after portal
							// b. As on the left, any crossing restarts the funnel, so i can move
							// backwards.
							portalApex = portalRight;
							portalLeft = portalApex;
							portalRight = portalApex;
							a = b;
							i = b;
						}
					}
				}

				// The raw end point closes the path unless the output cap has been reached.
				// _funneledPathSize then records the final count.
				if(nextFunnelNode < Constants.MaxFunnelPathSize)
				{
					_funnel[nextFunnelNode++] = _rawPath[_rawPathSize - 1];
				}

				_funneledPathSize = nextFunnelNode;
			}

		}

		/// <summary>
		/// Per-tick snapshot of one navigation entity. It caches raw component pointers, the
		/// position, the region mask and the avoidance results, so the tasks share one record per
		/// entity instead of looking components up repeatedly.
		/// </summary>
		internal unsafe struct Entry
		{
			/// <summary>
			/// Bits exchanged between tasks within a tick. PreUpdate sets WaypointReached and
			/// SearchFailed, Task_PreUpdateAgents sets PreUpdateSuccessful,
			/// WaypointReachedDetection sets IsOnLink, and SearchPath sets Teleport for MoveEntity.
			/// UpdateThisTick gates line-of-sight checks, repath timers and avoidance
			/// recalculation.
			/// </summary>
			public enum AgentFlags : byte
			{
				PreUpdateSuccessful                     = 1 << 0,
				WaypointReached                         = 1 << 1,
				SearchFailed                            = 1 << 2,
				UpdateThisTick                          = 1 << 3,
				IsAvoidanceInternal                     = 1 << 4,
				ShowDebugAvoidance                      = 1 << 5,
				IsOnLink                                = 1 << 6,
				Teleport                                = 1 << 7
			}

			public EntityRef                    Entity;
			public FPVector3                    Position;
			public FP                           Rotation;
			public int                          EntryIndex;
			/// <summary>
			/// Nullable component pointers. Every consumer checks the pointer against default
			/// before using it, because an entity may carry only some of these components.
			/// </summary>
			public NavMeshPathfinder*           PathfinderAgent;
			public NavMeshAvoidanceAgent*       AvoidanceAgent;
			public NavMeshAvoidanceObstacle*    AvoidanceObstacle;
			public NavMeshSteeringAgent*        SteeringAgent;
			public Transform2D*                 Transform2D;
			public Transform3D*                 Transform3D;
			public PhysicsBody2D*               PhysicsBody2D;
			public PhysicsBody3D*               PhysicsBody3D;
			public CharacterController3D*       KCC3D;
			private byte                        _flags;
			public NavMeshRegionMask            RegionMask;
			/// <summary>
			/// The point the agent is heading for this tick. PreUpdate zeroes it, then loads it
			/// from the pathfinder's waypoints, and reach detection or line-of-sight skipping may
			/// advance it.
			/// </summary>
			public FPVector3                    CurrentWaypoint;
			/// <summary>
			/// Raw fixed-point radius, summed per pair in the broadphase and in ComputeHRVO.
			/// </summary>
			public int                          AvoidanceRadius;
			/// <summary>
			/// Head of this agent's linked list of velocity obstacles, walked through Next by
			/// CalculateAgentAvoidance.
			/// </summary>
			public VelocityObstacle*            VoStart;
			/// <summary>
			/// Heading toward CurrentWaypoint at full steering speed, from UpdateDesiredVelocity.
			/// The avoidance step later replaces DesiredDirection and DesiredSpeed.
			/// </summary>
			public FPVector2                    DesiredVelocity;
			public FPVector2                    DesiredDirection;
			public FP                           DesiredSpeed;

			public AgentFlags Flags { get { return (AgentFlags)_flags; } set { _flags = (byte)value;} }

			/// <summary>
			/// The agent config asset for entities with a pathfinder, otherwise default.
			/// </summary>
			public NavMeshAgentConfig TryGetConfig(FrameBase f)
			{
				if(PathfinderAgent != default)
					return f.FindAsset<NavMeshAgentConfig>(PathfinderAgent->ConfigId);
				return default;
			}

			/// <summary>
			/// Without an avoidance agent the mask is -1, with every bit set, so the entity accepts
			/// every layer in the broadphase and ComputeHRVO layer tests.
			/// </summary>
			public int AvoidanceMask
			{
				get {				
					if(AvoidanceAgent != default)
						return AvoidanceAgent->_avoidanceMask;
					return -1;
				}
			}

            /// <summary>
            /// Layer bit index that other agents test against their masks. The avoidance agent
            /// takes precedence over the obstacle, and the layer defaults to 0.
            /// </summary>
            public int AvoidanceLayer
            {
                get {
                    if (AvoidanceAgent != default)
                        return AvoidanceAgent->_avoidanceLayer;
                    if (AvoidanceObstacle != default)
                        return AvoidanceObstacle->_avoidanceLayer;
                    return 0;
                }
            }

            /// <summary>
            /// Pathfinder agents count as active when flagged so. Entities without one count as
            /// active only if an enabled avoidance obstacle is present.
            /// </summary>
            public bool IsActive
            {
                get {
                    if(PathfinderAgent != default)
                        return PathfinderAgent->_active == 1;
                    return AvoidanceObstacle != default && AvoidanceObstacle->_disabled == 0;
                }
            }
		}

		/// <summary>
		/// One velocity obstacle: a cone with apex Apex and unit edge directions Left and Right.
		/// Velocities inside the cone lead to collision. Next chains the obstacles of one agent,
		/// and a positive TruncationLength ignores candidate velocities no longer than that length.
		/// </summary>
		internal unsafe struct VelocityObstacle
		{
			public bool       IsValid;
			public FPVector2  Apex;
			public FPVector2  Left;
			public FPVector2  Right;
			public FP         TruncationLength;
			internal VelocityObstacle* Next;

			/// <summary>
			/// Zero vector built from raw fields, used as the origin of the preferred-velocity line
			/// in GetCandidates0.
			/// </summary>
			private static FPVector2 ZeroVector
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get
				{
				    FPVector2 result;
					result.X.RawValue = 0;
					result.Y.RawValue = 0;
				    return result;
				}
			}

			/// <summary>
			/// Raw factor of about 0.6 applied to the corrections of GetCandidates0. Candidates are
			/// sorted by ascending correction, so these speed-reducing options rank ahead of
			/// equally distant candidates from the other generators.
			/// </summary>
			const long CorrectionBiasCandidates0 = 39321;

			/// <summary>
			/// Speed-reducing candidates: where the line from the origin along preferredVelocity
			/// crosses the cone edge on the side facing it, the crossing keeps the heading at a
			/// lower speed. Each edge is treated as a segment from Apex of length five times
			/// preferredSpeed. Nothing is added once candidateIndex reaches maxCandidates.
			/// </summary>
			internal static void GetCandidates0(FPVector2 preferredVelocity, FP preferredSpeed, FP preferredDistanceSqr, int voIndex, VelocityObstacle* vo, ref int candidateIndex, VelocityCandidate[] candidates, int maxCandidates)
			{
				if(candidateIndex >= maxCandidates)
					return;

				// The sign of preferredVelocity × Apex picks which edge the preferred line can
				// meet. That edge is used only if the preferred direction also lies on the inner
				// side of it.
				var determinant = (preferredVelocity.X.RawValue * vo->Apex.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) - (preferredVelocity.Y.RawValue * vo->Apex.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
				if(determinant < 0)
				{
					var determinant2 = (preferredVelocity.X.RawValue * vo->Left.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) - (preferredVelocity.Y.RawValue * vo->Left.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
					if(determinant2 > 0)
					{
						FPVector2 error = new FPVector2();
						error.X.RawValue = vo->Apex.X.RawValue + (vo->Left.X.RawValue * (preferredSpeed.RawValue * 5) + FP_0_50 >> FP.FRACTIONAL_BITS);
						error.Y.RawValue = vo->Apex.Y.RawValue + (vo->Left.Y.RawValue * (preferredSpeed.RawValue * 5) + FP_0_50 >> FP.FRACTIONAL_BITS);
						if(FPCollision.LineIntersectsLine(ZeroVector, preferredVelocity, vo->Apex, error, out FPVector2 point) && candidateIndex < maxCandidates)
						{
							candidates[candidateIndex].Index1 = voIndex;
							candidates[candidateIndex].Index2 = voIndex;
							candidates[candidateIndex].Velocity.X.RawValue = point.X.RawValue;
							candidates[candidateIndex].Velocity.Y.RawValue = point.Y.RawValue;
							determinant = preferredVelocity.X.RawValue - point.X.RawValue;
							determinant2 = preferredVelocity.Y.RawValue - point.Y.RawValue;
							// Correction is the squared change from the preferred velocity, scaled
							// by the bias.
							candidates[candidateIndex].Correction.RawValue = ((determinant * determinant + FP_0_50 >> FP.FRACTIONAL_BITS) + (determinant2 * determinant2 + FP_0_50 >> FP.FRACTIONAL_BITS)) * CorrectionBiasCandidates0 + FP_0_50 >> FP.FRACTIONAL_BITS;
							candidateIndex++;
						}
					}
				}
				else if(determinant > 0)
				{
					var determinant2 = (preferredVelocity.X.RawValue * vo->Right.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) - (preferredVelocity.Y.RawValue * vo->Right.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
					if(determinant2 < 0)
					{
						FPVector2 error = new FPVector2();
						error.X.RawValue = vo->Apex.X.RawValue + (vo->Right.X.RawValue * (preferredSpeed.RawValue*5) + FP_0_50 >> FP.FRACTIONAL_BITS);
						error.Y.RawValue = vo->Apex.Y.RawValue + (vo->Right.Y.RawValue * (preferredSpeed.RawValue*5) + FP_0_50 >> FP.FRACTIONAL_BITS);
						if(FPCollision.LineIntersectsLine(ZeroVector, preferredVelocity, vo->Apex, error, out FPVector2 point) && candidateIndex < maxCandidates)
						{
							candidates[candidateIndex].Index1 = voIndex;
							candidates[candidateIndex].Index2 = voIndex;
							candidates[candidateIndex].Velocity.X.RawValue = point.X.RawValue;
							candidates[candidateIndex].Velocity.Y.RawValue = point.Y.RawValue;
							determinant = preferredVelocity.X.RawValue - point.X.RawValue;
							determinant2 = preferredVelocity.Y.RawValue - point.Y.RawValue;
							candidates[candidateIndex].Correction.RawValue = ((determinant * determinant + FP_0_50 >> FP.FRACTIONAL_BITS) + (determinant2 * determinant2 + FP_0_50 >> FP.FRACTIONAL_BITS)) * CorrectionBiasCandidates0 + FP_0_50 >> FP.FRACTIONAL_BITS;
							candidateIndex++;
						}
					}
				}
			}

			/// <summary>
			/// Projects the preferred velocity onto each edge ray. Where the preferred velocity
			/// lies inside that edge's half and the projection lands ahead of Apex, the projection
			/// is the nearest velocity on that edge. It is kept only if it is strictly slower than
			/// the preferred speed (squared compare).
			/// </summary>
			internal static void GetCandidates1(FPVector2 preferredVelocity, FP preferredDistanceSqr, int voIndex, VelocityObstacle* vo, ref int candidateIndex, VelocityCandidate[] candidates, int maxCandidates)
			{
				if(candidateIndex >= maxCandidates)
					return;

				// Offset of the preferred velocity from the apex, used for both dot and cross
				// products against each edge.
				var dvix = preferredVelocity.X.RawValue - vo->Apex.X.RawValue;
				var dviy = preferredVelocity.Y.RawValue - vo->Apex.Y.RawValue;

				var dpx = vo->Right.X.RawValue * dvix + FP_0_50 >> FP.FRACTIONAL_BITS;
				var dpy = vo->Right.Y.RawValue * dviy + FP_0_50 >> FP.FRACTIONAL_BITS;
				var dot0 = dpx + dpy;

				dpx = vo->Right.X.RawValue * dviy + FP_0_50 >> FP.FRACTIONAL_BITS;
				dpy = vo->Right.Y.RawValue * dvix + FP_0_50 >> FP.FRACTIONAL_BITS;
				var determinant0 = dpx - dpy;

				if(dot0 > 0 && determinant0 > 0)
				{
					// Project on right
					dpx = vo->Apex.X.RawValue + (dot0 * vo->Right.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
					dpy = vo->Apex.Y.RawValue + (dot0 * vo->Right.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);

					// The projection must lie strictly inside the circle of radius preferred
					// speed, since its squared length is compared against preferredDistanceSqr.
					var distanceSqr = (dpx * dpx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dpy * dpy + FP_0_50 >> FP.FRACTIONAL_BITS);
					if(distanceSqr < preferredDistanceSqr.RawValue)
					{
						candidates[candidateIndex].Index1 = voIndex;
						candidates[candidateIndex].Index2 = voIndex;
						candidates[candidateIndex].Velocity.X.RawValue = dpx;
						candidates[candidateIndex].Velocity.Y.RawValue = dpy;
						dpx = preferredVelocity.X.RawValue - dpx;
						dpy = preferredVelocity.Y.RawValue - dpy;
						candidates[candidateIndex].Correction.RawValue = (dpx * dpx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dpy * dpy + FP_0_50 >> FP.FRACTIONAL_BITS);
						if(++candidateIndex >= maxCandidates)
							return;
					}
				}

				dpx = vo->Left.X.RawValue * dvix + FP_0_50 >> FP.FRACTIONAL_BITS;
				dpy = vo->Left.Y.RawValue * dviy + FP_0_50 >> FP.FRACTIONAL_BITS;
				dot0 = dpx + dpy;

				dpx = vo->Left.X.RawValue * dviy + FP_0_50 >> FP.FRACTIONAL_BITS;
				dpy = vo->Left.Y.RawValue * dvix + FP_0_50 >> FP.FRACTIONAL_BITS;
				determinant0 = dpx - dpy;

				if(dot0 > 0 && determinant0 < 0)
				{
					// Project on left
					dpx = vo->Apex.X.RawValue + (dot0 * vo->Left.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
					dpy = vo->Apex.Y.RawValue + (dot0 * vo->Left.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);

					var distanceSqr = (dpx * dpx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dpy * dpy + FP_0_50 >> FP.FRACTIONAL_BITS);
					if(distanceSqr < preferredDistanceSqr.RawValue)
					{
						candidates[candidateIndex].Index1 = voIndex;
						candidates[candidateIndex].Index2 = voIndex;
						candidates[candidateIndex].Velocity.X.RawValue = dpx;
						candidates[candidateIndex].Velocity.Y.RawValue = dpy;
						dpx = preferredVelocity.X.RawValue - dpx;
						dpy = preferredVelocity.Y.RawValue - dpy;
						candidates[candidateIndex].Correction.RawValue = (dpx * dpx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dpy * dpy + FP_0_50 >> FP.FRACTIONAL_BITS);
						candidateIndex++;
					}
				}
			}

			/// <summary>
			/// Points where each edge line meets the circle of radius preferred speed, solved as a
			/// quadratic along the edge. Index1 is -1 because only one obstacle is involved.
			/// </summary>
			internal static void GetCandidates2(FPVector2 preferredVelocity, FP preferredDistanceSqr, int voIndex, VelocityObstacle* vo, ref int candidateIndex, VelocityCandidate[] candidates, int maxCandidates)
			{
				if(candidateIndex >= maxCandidates)
					return;

				// The perpendicular distance from the origin to the edge line comes from Apex ×
				// Right. If its square is not below the squared speed, the line misses the circle
				// and produces no candidate.
				var determinant = (vo->Apex.X.RawValue * vo->Right.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) - (vo->Apex.Y.RawValue * vo->Right.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
				var difference1 = preferredDistanceSqr.RawValue - (determinant * determinant + FP_0_50 >> FP.FRACTIONAL_BITS);
				if(difference1 > 0)
				{
					var distance1 = FPMath.SqrtRaw(difference1);

					// Project preferred on right line
					determinant = vo->Apex.X.RawValue * vo->Right.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS;
					var distance2 = vo->Apex.Y.RawValue * vo->Right.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS;
					// The two roots along the edge are -(Apex · Right) ± sqrt(r² - d²). Only roots
					// at or beyond the apex (dl >= 0) lie on the edge ray.
					var dl1 = -(determinant + distance2) + distance1;
					var dl2 = -(determinant + distance2) - distance1;

					if(dl1 >= 0)
					{
						determinant = vo->Apex.X.RawValue + (dl1 * vo->Right.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
						distance2 = vo->Apex.Y.RawValue + (dl1 * vo->Right.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
						candidates[candidateIndex].Index1 = -1;
						candidates[candidateIndex].Index2 = voIndex;
						candidates[candidateIndex].Velocity.X.RawValue = determinant;
						candidates[candidateIndex].Velocity.Y.RawValue = distance2;
						determinant = preferredVelocity.X.RawValue - determinant;
						distance2 = preferredVelocity.Y.RawValue - distance2;
						candidates[candidateIndex].Correction.RawValue = (determinant * determinant + FP_0_50 >> FP.FRACTIONAL_BITS) + (distance2 * distance2 + FP_0_50 >> FP.FRACTIONAL_BITS);
						if(++candidateIndex >= maxCandidates)
							return;
					}

					if(dl2 >= 0 && candidateIndex < maxCandidates)
					{
						determinant = vo->Apex.X.RawValue + (dl2 * vo->Right.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
						distance2 = vo->Apex.Y.RawValue + (dl2 * vo->Right.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
						candidates[candidateIndex].Index1 = -1;
						candidates[candidateIndex].Index2 = voIndex;
						candidates[candidateIndex].Velocity.X.RawValue = determinant;
						candidates[candidateIndex].Velocity.Y.RawValue = distance2;
						determinant = preferredVelocity.X.RawValue - determinant;
						distance2 = preferredVelocity.Y.RawValue - distance2;
						candidates[candidateIndex].Correction.RawValue = (determinant * determinant + FP_0_50 >> FP.FRACTIONAL_BITS) + (distance2 * distance2 + FP_0_50 >> FP.FRACTIONAL_BITS);
						if(++candidateIndex >= maxCandidates)
							return;
					}
				}

				determinant = (vo->Apex.X.RawValue * vo->Left.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) - (vo->Apex.Y.RawValue * vo->Left.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
				difference1 = preferredDistanceSqr.RawValue - (determinant * determinant + FP_0_50 >> FP.FRACTIONAL_BITS);
				if(difference1 > 0)
				{
					var distance1 = FPMath.SqrtRaw(difference1);
					determinant = vo->Apex.X.RawValue * vo->Left.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS;
					var distance2 = vo->Apex.Y.RawValue * vo->Left.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS;
					var dl1 = -(determinant + distance2) + distance1;
					var dl2 = -(determinant + distance2) - distance1;

					if(dl1 >= 0)
					{
						determinant = vo->Apex.X.RawValue + (dl1 * vo->Left.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
						distance2 = vo->Apex.Y.RawValue + (dl1 * vo->Left.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
						candidates[candidateIndex].Index1 = -1;
						candidates[candidateIndex].Index2 = voIndex;
						candidates[candidateIndex].Velocity.X.RawValue = determinant;
						candidates[candidateIndex].Velocity.Y.RawValue = distance2;
						determinant = preferredVelocity.X.RawValue - determinant;
						distance2 = preferredVelocity.Y.RawValue - distance2;
						candidates[candidateIndex].Correction.RawValue = (determinant * determinant + FP_0_50 >> FP.FRACTIONAL_BITS) + (distance2 * distance2 + FP_0_50 >> FP.FRACTIONAL_BITS);
						if(++candidateIndex >= maxCandidates)
							return;
					}

					if(dl2 >= 0 && candidateIndex < maxCandidates)
					{
						determinant = vo->Apex.X.RawValue + (dl2 * vo->Left.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
						distance2 = vo->Apex.Y.RawValue + (dl2 * vo->Left.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
						candidates[candidateIndex].Index1 = -1;
						candidates[candidateIndex].Index2 = voIndex;
						candidates[candidateIndex].Velocity.X.RawValue = determinant;
						candidates[candidateIndex].Velocity.Y.RawValue = distance2;
						determinant = preferredVelocity.X.RawValue - determinant;
						distance2 = preferredVelocity.Y.RawValue - distance2;
						candidates[candidateIndex].Correction.RawValue = (determinant * determinant + FP_0_50 >> FP.FRACTIONAL_BITS) + (distance2 * distance2 + FP_0_50 >> FP.FRACTIONAL_BITS);
						candidateIndex++;
					}
				}
			}

			/// <summary>
			/// Candidates where an edge of vo1 crosses an edge of vo2, for all four edge
			/// combinations, solved with 2D determinants. A crossing is kept when it lies ahead of
			/// both apexes and inside the preferred-speed circle.
			/// </summary>
			internal static void GetCandidates3(FPVector2 preferredVelocity, FP preferredDistanceSqr, int vo1Index, VelocityObstacle* vo1, int vo2Index, VelocityObstacle* vo2, ref int candidateIndex, VelocityCandidate[] candidates, int maxCandidates)
			{
				if(candidateIndex >= maxCandidates)
					return;

				var determinant = FPVector2.Determinant(vo1->Right, vo2->Right);

				// Edge pairs that are nearly parallel, with a determinant within 0.001, are
				// skipped to avoid dividing by almost zero.
				if(determinant < -FP.EN3 || determinant > FP.EN3)
				{
					// first and second are the distances along each edge to the crossing. Both
					// must be non-negative, otherwise the crossing lies behind an apex.
					var first = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo2->Right) / determinant;
					var second = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo1->Right) / determinant;

					if(first >= FP._0 && second >= FP._0)
					{
						FPVector2 point = vo1->Apex + first * vo1->Right;
						if(point.SqrMagnitude < preferredDistanceSqr)
						{
							candidates[candidateIndex].Index1 = vo1Index;
							candidates[candidateIndex].Index2 = vo2Index;
							candidates[candidateIndex].Correction = (preferredVelocity - point).SqrMagnitude;
							candidates[candidateIndex].Velocity = point;
							candidateIndex++;
						}
					}
				}

				if(candidateIndex >= maxCandidates)
					return;

				determinant = FPVector2.Determinant(vo1->Left, vo2->Right);

				if(determinant < -FP.EN3 || determinant > FP.EN3)
				{
					var first = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo2->Right) / determinant;
					var second = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo1->Left) / determinant;

					if(first >= FP._0 && second >= FP._0)
					{
						FPVector2 point = vo1->Apex + first * vo1->Left;
						if(point.SqrMagnitude < preferredDistanceSqr)
						{
							candidates[candidateIndex].Index1 = vo1Index;
							candidates[candidateIndex].Index2 = vo2Index;
							candidates[candidateIndex].Correction = (preferredVelocity - point).SqrMagnitude;
							candidates[candidateIndex].Velocity = point;
							candidateIndex++;
						}
					}
				}

				if(candidateIndex >= maxCandidates)
					return;

				determinant = FPVector2.Determinant(vo1->Right, vo2->Left);

				if(determinant < -FP.EN3 || determinant > FP.EN3)
				{
					var first = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo2->Left) / determinant;
					var second = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo1->Right) / determinant;

					if(first >= FP._0 && second >= FP._0)
					{
						FPVector2 point = vo1->Apex + first * vo1->Right;
						if(point.SqrMagnitude < preferredDistanceSqr)
						{
							candidates[candidateIndex].Index1 = vo1Index;
							candidates[candidateIndex].Index2 = vo2Index;
							candidates[candidateIndex].Correction = (preferredVelocity - point).SqrMagnitude;
							candidates[candidateIndex].Velocity = point;
							candidateIndex++;
						}
					}
				}

				if(candidateIndex >= maxCandidates)
					return;

				determinant = FPVector2.Determinant(vo1->Left, vo2->Left);

				if(determinant < -FP.EN3 || determinant > FP.EN3)
				{
					var first = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo2->Left) / determinant;
					var second = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo1->Left) / determinant;

					if(first >= FP._0 && second >= FP._0)
					{
						FPVector2 point = vo1->Apex + first * vo1->Left;
						if(point.SqrMagnitude < preferredDistanceSqr)
						{
							candidates[candidateIndex].Index1 = vo1Index;
							candidates[candidateIndex].Index2 = vo2Index;
							candidates[candidateIndex].Correction = (preferredVelocity - point).SqrMagnitude;
							candidates[candidateIndex].Velocity = point;
							candidateIndex++;
						}
					}
				}
			}

			[Conditional("DEBUG")]
			public void DrawDebug(ColorRGBA color, FPVector3 origin)
			{
				FP dlen = 10;
				FPVector3 a = origin + Apex.XOY;
				FPVector3 b = Left.XOY;
				FPVector3 c = Right.XOY;

				if(this.TruncationLength <= FP._0)
					return;

				FP d = FPMath.Max(FP._1, dlen - this.TruncationLength);
			}
		}

		/// <summary>
		/// A candidate velocity and its squared deviation from the preferred velocity. Index1 and
		/// Index2 name the obstacles whose edges produced it, and -1 marks an unused index. Those
		/// obstacles are skipped when the candidate is validated.
		/// </summary>
		internal unsafe struct VelocityCandidate
		{
			public int     Index1;
			public int     Index2;
			public FP      Correction;
			public FPVector2  Velocity;
		}

		/// <summary>
		/// One side of a funnel portal. RawPathIndex points back into _rawPath so links and
		/// triangle indices can be recovered for emitted corners.
		/// </summary>
		struct FunnelNode
		{
			public FPVector3  Point;
			public FPVector3  Normal;
			public int        RawPathIndex;
		}

		/// <summary>
		/// Per-waypoint markers set by SearchPath and LineOfSightLogic. Target marks the corrected
		/// destination, LinkStart and LinkEnd alternate on consecutive link points, and
		/// RepathWhenReached triggers a reset once that waypoint is passed.
		/// </summary>
		[Serializable]
		[Flags]
		public enum WaypointFlag : byte
		{
			Target              = 1 << 0,
			LinkStart           = 1 << 1,
			LinkEnd             = 1 << 2,
			RepathWhenReached   = 1 << 3,
		}

		/// <summary>
		/// Two entries found close by the broadphase, plus the obstacle each one sees from the
		/// other. ComputeHRVO fills the obstacles in place.
		/// </summary>
		internal unsafe struct EntryPair
		{
			public Entry*        A;
			public Entry*        B;
			public VelocityObstacle VoA;
			public VelocityObstacle VoB;
			public int           Index;
		}

		/// <summary>
		/// Per-worker-thread scratch state, indexed by the frame's thread number, so concurrent
		/// tasks never share a PathFinder, candidate buffer or mailbox.
		/// </summary>
		public class ThreadLocal
		{
			public PathFinder          PathFinder;
			internal VelocityCandidate[] VelocityCandidates;
			internal MailboxSet8       Mailbox;
			internal FPVector2         LineOfSightHit;

			internal Native.Allocator Allocator { get; private set; }

			/// <summary>
			/// Creates the thread's PathFinder with Constants.PathFinderSize open nodes and the
			/// configured raw path policy. The candidate buffer is created lazily in
			/// Task_UpdateAgents and the mailbox in AllocateMailboxBuffer.
			/// </summary>
			public ThreadLocal(Native.Allocator allocator, int rawPathSize, RawPathAllocationStrategy rawPathAllocationStrategy)
			{
				this.Allocator = allocator;
				this.PathFinder = new PathFinder(allocator, Constants.PathFinderSize, rawPathSize, rawPathAllocationStrategy);
			}

			/// <summary>
			/// Sizes the mailbox set to the larger of the navmesh's border count and triangle
			/// count. It is created on first use and only ever grown, so repeated calls for the
			/// same navmesh allocate nothing.
			/// </summary>
			public void AllocateMailboxBuffer(NavMesh navmesh)
			{
				var capacity = Math.Max(navmesh.BorderCount, navmesh.Triangles.Length);
				if (Mailbox == default)
				{
					Mailbox    = new MailboxSet8(capacity, Allocator);
				}
				else if (Mailbox.Capacity < capacity)
				{
					Mailbox.SetCapacity(capacity, Allocator);
				}
			}

			/// <summary>
			/// Disposes the PathFinder and mailbox and drops the allocator reference. Null checks
			/// make a repeated call harmless.
			/// </summary>
			public void Dispose() {
				if (this.PathFinder != null)
				{
					this.PathFinder.Dispose();
					this.PathFinder = default;
				}
				if(Mailbox != default)
				{
					Mailbox.Dispose(Allocator);
					Mailbox = default;
				}
				this.Allocator = default;
			}
		}

		unsafe partial class Updater : IDisposable
		{
			/// <summary>
			/// Starting capacities for the native entry, sweep endpoint and pair arrays.
			/// </summary>
			public const int DEFAULT_ENTRY_CAPACITY    = 128;
			public const int DEFAULT_ENDPOINT_CAPACITY = 256;
			public const int DEFAULT_PAIR_CAPACITY     = 1024;

			/// <summary>
			/// Sweep-and-prune state: endpoint records, a same-sized scratch buffer used by
			/// Radix.SortEndPoints, and the list of intervals currently open during the sweep.
			/// </summary>
			private Radix.EndPoint* _radixEndPoint;
			private Radix.EndPoint* _radixEndPointTemp;
			private int             _radixEndPointCount;
			private int             _radixEndPointCapacity;
			private Radix.ActiveEndPointList  _radixActiveEndPointList;
			private int*            _radixPref;
			private int*            _radixCount;

			internal FrameContext    _context;
			internal readonly ThreadLocal[] ThreadLocals;
			internal Config          _config;
			private FP               _deltaTime;
			private INavigationCallbacks _navigationCallbacks;

			/// <summary>
			/// Native arrays rebuilt every Update. Their counts are reset to 0 at the start of each
			/// tick, so pointers into them are only meaningful within that tick.
			/// </summary>
			private Entry*           _entries;
			private int              _entriesCount;
			private int              _entriesCapacity;
			private EntryPair*       _pairs;
			private int              _pairsCount;
			private int              _pairsCapacity;

			/// <summary>
			/// Task delegates registered once in the constructor and scheduled anew by every
			/// Update.
			/// </summary>
			private TaskDelegateHandle _taskCreateEntries;
			private TaskDelegateHandle _taskPreUpdateAgent;
			private TaskDelegateHandle _taskBroadphase;
			private TaskDelegateHandle _taskCreateAvoidanceData;
			private TaskDelegateHandle _taskIntegrateAvoidanceData;
			private TaskDelegateHandle _taskUpdateAgent;
			private TaskDelegateHandle _taskMoveAgentCallbacks;

			/// <summary>
			/// Work-claiming counters for the threaded tasks. Each worker increments one to take
			/// the next slice or pair, and Update resets all three to 0.
			/// </summary>
			private AtomicInt _createAvoidanceDataIndex;
			private AtomicInt _preUpdateBuckets;
			private AtomicInt _updateBuckets;

			[Conditional("DEBUG_NAVIGATION")]
			private static void DrawAgentPairs(Updater updater)
			{
				for(int i = 0; i < updater._pairsCount; i++)
				{
				}
			}

			[Conditional("DEBUG_NAVIGATION")]
			private static void VerifyNoDuplicatePairs(Updater updater)
			{
				for(int i = 0; i < updater._pairsCount; i++)
				{
					var p1 = updater._pairs + i;

					for(int j = 0; j < updater._pairsCount; j++)
					{
						if(j == i)
							continue;

						var p2 = updater._pairs + j;
					}
				}
			}

			/// <summary>
			/// Allocates the starting native arrays from the frame context allocator, registers the
			/// seven task delegates, and creates one ThreadLocal per task-context thread.
			/// </summary>
			internal Updater(Config config, FrameContext context)
			{
				_context = context;
				_config = config;
				_entries = (Entry *)context.Allocator.AllocAndClear(sizeof(Entry) * DEFAULT_ENTRY_CAPACITY);
				_entriesCapacity = DEFAULT_ENTRY_CAPACITY;
				_pairs = (EntryPair *)context.Allocator.AllocAndClear(sizeof(EntryPair) * DEFAULT_PAIR_CAPACITY);
				_pairsCapacity = DEFAULT_PAIR_CAPACITY;
				_radixEndPoint = (Radix.EndPoint *)context.Allocator.AllocAndClear(sizeof(Radix.EndPoint) * DEFAULT_ENDPOINT_CAPACITY);
				_radixEndPointTemp = (Radix.EndPoint *)context.Allocator.AllocAndClear(sizeof(Radix.EndPoint) * DEFAULT_ENDPOINT_CAPACITY);
				_radixEndPointCapacity = DEFAULT_ENDPOINT_CAPACITY;
				_radixActiveEndPointList.ResetAndEnsureCapacity(context.Allocator, DEFAULT_ENTRY_CAPACITY);
				_radixPref = (int *) context.Allocator.AllocAndClear(DEFAULT_PAIR_CAPACITY);
				_radixCount = (int *) context.Allocator.AllocAndClear(DEFAULT_PAIR_CAPACITY);

				context.TaskContext.RegisterDelegate(Task_CreateEntries, "Navigation.CreateEntries", ref _taskCreateEntries);
				context.TaskContext.RegisterDelegate(Task_PreUpdateAgents, "Navigation.PreUpdate", ref _taskPreUpdateAgent);
				context.TaskContext.RegisterDelegate(Task_Broadphase, "Navigation.BroadPhase", ref _taskBroadphase);
				context.TaskContext.RegisterDelegate(Task_CreateAvoidanceData, "Navigation.CreateAvoidanceData", ref _taskCreateAvoidanceData);
				context.TaskContext.RegisterDelegate(Task_IntegrateAvoidanceData, "Navigation.IntegrateAvoidanceData", ref _taskIntegrateAvoidanceData);
				context.TaskContext.RegisterDelegate(Task_UpdateAgents, "Navigation.AgentUpdate", ref _taskUpdateAgent);
				context.TaskContext.RegisterDelegate(Task_MoveAgentCallbacks, "Navigation.MoveAgentCallbacks", ref _taskMoveAgentCallbacks);

				ThreadLocals = new ThreadLocal[_context.TaskContext.ThreadCount];
				for (int i = 0; i < _context.TaskContext.ThreadCount; ++i)
				{
					ThreadLocals[i] = new ThreadLocal(_context.Allocator, _config.RawPathSize, _config.RawPathAllocationStrategy);
				}
			}

			/// <summary>
			/// Frees the sweep buffers, the ThreadLocals, the entries and the pairs. Pointers are
			/// nulled so a second call skips them.
			/// </summary>
			public void Dispose()
			{
				if (_radixCount != null)
				{
					_context.Allocator.Free(_radixCount);
					_radixCount = null;
				}
				if (_radixPref != null)
				{
					_context.Allocator.Free(_radixPref);
					_radixPref = null;
				}
				if (_radixEndPoint != null)
				{
					_context.Allocator.Free(_radixEndPoint);
					_radixEndPoint = null;
				}
				if (_radixEndPointTemp != null)
				{
					_context.Allocator.Free(_radixEndPointTemp);
					_radixEndPointTemp = null;
				}

				_radixActiveEndPointList.Free(_context.Allocator);
				_radixActiveEndPointList = default;

				for (int i = 0; i < ThreadLocals.Length; ++i)
				{
					ThreadLocals[i]?.Dispose();
					ThreadLocals[i] = default;
				}

				if (_entries != null)
				{
					_context.Allocator.Free(_entries);
					_entries = null;
				}

				if (_pairs != null)
				{
					_context.Allocator.Free(_pairs);
					_pairs = null;
				}
			}

			/// <summary>
			/// Resets the per-tick counters and schedules the pipeline as a dependency chain that
			/// starts after taskHandle. The returned handle completes when the last scheduled task
			/// does. Callbacks are kept only if the config enables them, which also decides whether
			/// MoveAgentCallbacks runs.
			/// </summary>
			public TaskHandle Update(FrameBase frame, FP deltaTime, INavigationCallbacks callbacks, TaskHandle taskHandle)
			{
				_pairsCount = 0;
				_entriesCount = 0;
				_radixEndPointCount = 0;
				_deltaTime = deltaTime;
				_navigationCallbacks = _config.EnableNavigationCallbacks ? callbacks : default;

				_createAvoidanceDataIndex.Exchange(0);
				_preUpdateBuckets.Exchange(0);
				_updateBuckets.Exchange(0);

				var taskContext = frame.Context.TaskContext;
				// Order matters: entries must exist before the pre-update, which computes
				// DesiredVelocity. Pairs come from the main-thread broadphase before the obstacles
				// are built, and the obstacles must be integrated before Task_UpdateAgents reads
				// VoStart.
				var endHandle = taskContext.AddMainThreadTask(_taskCreateEntries, default, taskHandle);
				endHandle = taskContext.AddThreadedTask(_taskPreUpdateAgent, default, endHandle);
				endHandle = taskContext.AddMainThreadTask(_taskBroadphase, default, endHandle);
				if(_config.EnableAvoidance)
				{
					endHandle = taskContext.AddThreadedTask(_taskCreateAvoidanceData, default, endHandle);
					endHandle = taskContext.AddMainThreadTask(_taskIntegrateAvoidanceData, default, endHandle);
				}
				endHandle = taskContext.AddThreadedTask(_taskUpdateAgent, default, endHandle);
				if(_navigationCallbacks != default)
					endHandle = taskContext.AddMainThreadTask(_taskMoveAgentCallbacks, default, endHandle);
				return endHandle;
			}

			/// <summary>
			/// Hands out the next endpoint slot, doubling capacity when full. The scratch buffer is
			/// freed and reallocated at the new size, because the sort needs it to match the
			/// endpoint array.
			/// </summary>
			private Radix.EndPoint* GetNextRadixEndPoint(FrameBase frame)
			{
				if(_radixEndPointCount == _radixEndPointCapacity)
				{
					int newCapacity = _radixEndPointCapacity * 2;
					_radixEndPoint = frame.Context.Allocator.ExpandArray(_radixEndPoint, _radixEndPointCapacity, newCapacity);
					_radixEndPointCapacity = newCapacity;
					frame.Context.Allocator.Free(_radixEndPointTemp);
					_radixEndPointTemp = (Radix.EndPoint *) frame.Context.Allocator.AllocAndClear(sizeof(Radix.EndPoint) * _radixEndPointCapacity);
				}
				return _radixEndPoint + _radixEndPointCount++;
			}

			/// <summary>
			/// Main-thread step that fills the entry array, then sizes the active interval list so
			/// it can hold every entry during the sweep.
			/// </summary>
			void Task_CreateEntries(FrameThreadSafe f, int start, int count, void* arg)
			{
				CreateEntries((FrameBase)f, f.Context.Navigation._updater._config);
				_radixActiveEndPointList.ResetAndEnsureCapacity(f.Context.Allocator, _entriesCount);
			}

			/// <summary>
			/// Threaded pre-update. Workers claim per-thread slices via _preUpdateBuckets, run
			/// PreUpdate on each active pathfinder agent whose navmesh resolves, record success in
			/// PreUpdateSuccessful, and compute the desired velocity for agents that steer.
			/// Exceptions are logged rather than rethrown, so a failing worker does not break the
			/// task chain.
			/// </summary>
			static void Task_PreUpdateAgents(FrameThreadSafe f, int start, int count, void* arg)
			{
				try
				{
					var updater = f.Context.Navigation._updater;

					TaskSlice* slices = stackalloc TaskSlice[f.Context.TaskContext.SlicePerThreadMaxCount];
					TaskSlicer slicer = f.Context.TaskContext.SlicePerThread(updater._entriesCount, slices);

					var heightThresholdRaw = updater._config.HeightThresholdForWaypoints.RawValue;

					while(slicer.Next(updater._preUpdateBuckets.IncrementPre() - 1, out var slice))
					{
						for(int i = slice.StartInclusive; i < slice.EndExclusive; ++i)
						{
							var entry = updater._entries + i;
							if(entry->PathfinderAgent != default && entry->PathfinderAgent->_active != 0)
							{
								var navmesh = f.FindAsset<NavMesh>(entry->PathfinderAgent->_navMeshID);
								if(navmesh.IsNull())
									continue;

								var nma = entry->TryGetConfig((FrameBase)f);
								var success = PreUpdate(f, entry, nma, navmesh, updater._deltaTime, heightThresholdRaw);
								if(success)
									entry->Flags |= Entry.AgentFlags.PreUpdateSuccessful;
								else
									entry->Flags &= ~Entry.AgentFlags.PreUpdateSuccessful;
								if(success && entry->SteeringAgent != default)
								{
									UpdateDesiredVelocity((FrameBase)f, entry);
								}
							}
						}
					}
				}
				catch(Exception e)
				{
					InternalLogStreams.LogException?.Log(e);
				}
			}

			/// <summary>
			/// Main-thread step: waypoint reach handling always runs, and the avoidance sweep runs
			/// only when avoidance is enabled.
			/// </summary>
			static void Task_Broadphase(FrameThreadSafe f, int start, int count, void* arg)
			{
				var updater = f.Context.Navigation._updater;
				WaypointReachedDetection(f, updater);
				if(updater._config.EnableAvoidance)
				{
					AvoidanceBroadphase((FrameBase)f, updater, updater._config);
				}
			}

			/// <summary>
			/// Sweep and prune along Z. After sorting the endpoints, each start endpoint tests its
			/// interval against every currently open interval and then opens its own, and each end
			/// endpoint closes one. Overlapping intervals go through a filter and an exact XZ
			/// distance test before a pair is written.
			/// </summary>
			static void AvoidanceBroadphase(FrameBase f, Updater updater, Config navigationConfig)
			{
				// Sort end points
				Radix.SortEndPoints(updater._radixEndPoint, updater._radixEndPointTemp, updater._radixEndPointCount, updater._radixPref, updater._radixCount);
				Radix.EndPoint* endPoints = updater._radixEndPoint;
				int             endPointCount = updater._radixEndPointCount;
				Entry*          entries = updater._entries;
				Radix.ActiveEndPointList active = updater._radixActiveEndPointList;

				for(int i = 0; i < endPointCount; ++i)
				{
					Radix.EndPoint* endPoint = endPoints + i;
					// The top bit of Index marks a start endpoint and the low 31 bits hold the
					// entry index. An endpoint without the bit closes its entry's interval.
					if((endPoint->Index & (1 << 31)) == 0)
					{
						// remove
						active.Remove(endPoint->Index);
						continue;
					}

					// add
					int endPointId = endPoint->Index & int.MaxValue;
					Entry* entry1 = entries + endPointId;
					// Z is clamped to the usable FP range before the offset below, so the interval
					// fits into 32-bit bounds.
					long position = entry1->Position.Z.RawValue;
					if(position > FP.UseableMax.RawValue)
						position = FP.UseableMax.RawValue;
					else if(position < FP.UseableMin.RawValue)
						position = FP.UseableMin.RawValue;
					position += (1 << 30) - 1; // Make sure position is always positive.
					// Interval half-width is twice this agent's radius plus the avoidance range.
					// For example, radius 0.5 and range 2 give 3.
					long range = entry1->AvoidanceRadius + entry1->AvoidanceRadius + navigationConfig.AvoidanceRange.RawValue;
					long min = position - range;
					long max = position + range;
					// Clamping keeps min in [0, int.MaxValue - 1] and max in [1, int.MaxValue],
					// and the equality check forces max > min, so every interval is non-empty for
					// the strict overlap test below.
					if(min > int.MaxValue - 1)
						min = int.MaxValue - 1;
					else if(min < 0)
						min = 0;
					if(max > int.MaxValue)
						max = int.MaxValue;
					else if(max < 1)
						max = 1;
					if(min == max)
						max = min + 1;
					for(int a = 0, n = active.Count; a < n; ++a)
					{
						// loop active (potentially colliding)
						Radix.ActiveEndPoint ae = active.Items[a];
						if(min < ae.Max &&
						   max > ae.Min)
						{
							// potentialy overlapping
							Entry* entry2 = entries + ae.Index;
							// A pair is skipped when neither entry is active, when neither is
							// updating this tick, or when either is traversing a link.
							if(!entry1->IsActive && !entry2->IsActive)
								continue;
							var f1 = entry1->Flags;
							var f2 = entry2->Flags;
							if((f1 & Entry.AgentFlags.UpdateThisTick) == 0 && (f2 & Entry.AgentFlags.UpdateThisTick) == 0)
								continue;
							if((f1 & Entry.AgentFlags.IsOnLink) == Entry.AgentFlags.IsOnLink || (f2 & Entry.AgentFlags.IsOnLink) == Entry.AgentFlags.IsOnLink)
							{
								continue;
							}

							// A pair counts if at least one side's avoidance mask includes the
							// other side's layer. One-way interest still creates the pair, and
							// ComputeHRVO then builds only the interested side's obstacle.
							var layer1 = 1 << entry2->AvoidanceLayer;
							var layer2 = 1 << entry1->AvoidanceLayer;

							if((entry1->AvoidanceMask & layer1) != 0 || (entry2->AvoidanceMask & layer2) != 0)
							{
								// Exact test: the squared XZ distance against (r1 + r2 + range)².
								// For example, radii 0.5 each and range 2 give 9, so agents 2
								// apart on both axes (8) are paired.
								long radius = entry1->AvoidanceRadius + entry2->AvoidanceRadius;
								long rangeSqr = radius + updater._config.AvoidanceRange.RawValue;
								rangeSqr = rangeSqr * rangeSqr + FP_0_50 >> FP.FRACTIONAL_BITS;
								long dx = entry1->Position.X.RawValue - entry2->Position.X.RawValue;
								long dy = entry1->Position.Z.RawValue - entry2->Position.Z.RawValue;
								long squaredDistance = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS);
								if (squaredDistance <= rangeSqr)
								{
									// add to final pairs
									EntryPair* pair = updater.GetNextPair(f);
									pair->A = entry1;
									pair->B = entry2;
								}
							}
						}
					}
					// The new entry's interval opens only after it has been compared, so an entry
					// is never paired with itself.
					Radix.ActiveEndPoint ae0;
					ae0.Min = (int) min;
					ae0.Max = (int) max;
					ae0.Index = endPointId;
					active.Add(ae0);
				}
			}

			/// <summary>
			/// Runs serially on the main thread so callbacks fire in entry order. It reports failed
			/// searches and, for each reached waypoint, notifies, advances the index, loads the
			/// next target, decides whether to repath, and refreshes the link flag.
			/// </summary>
			static void WaypointReachedDetection(FrameThreadSafe f, Updater updater)
			{
				for(int i = 0; i < updater._entriesCount; ++i)
				{
					Entry* entry = updater._entries + i;
					NavMeshPathfinder* agent = entry->PathfinderAgent;
					if(agent != default)
					{
						var nma = f.FindAsset<NavMeshAgentConfig>(agent->_configId);
						// Passed by reference to the callbacks, which may change it. A failed
						// search clears the agent by default, while a reached waypoint keeps going
						// unless the callback asks to clear.
						bool command_clear = true;

						if((entry->Flags & Entry.AgentFlags.SearchFailed) == Entry.AgentFlags.SearchFailed)
						{
							updater._navigationCallbacks?.OnSearchFailed(entry->Entity, ref command_clear);
							if(command_clear)
								agent->Clear((FrameBase)f, entry);
							entry->Flags &= ~Entry.AgentFlags.PreUpdateSuccessful;
							continue;
						}

						var flags = entry->Flags;

						if(agent->_active != 0 && (flags & Entry.AgentFlags.PreUpdateSuccessful) != 0)
						{
							if((flags & Entry.AgentFlags.WaypointReached) != 0)
							{
								command_clear = false;
								updater._navigationCallbacks?.OnWaypointReached(entry->Entity, agent->GetWaypoint((FrameBase)f, agent->WaypointIndex), agent->GetWaypointFlags((FrameBase)f, agent->WaypointIndex), ref command_clear);
								if(command_clear)
								{
									agent->Clear((FrameBase)f, entry);
									continue;
								}

								agent->_waypointIndex++;

								// A valid next waypoint becomes the target. Past the end, the
								// agent instead targets a point one unit away along the direction
								// computed from its rotation, so it has a steady heading while it
								// has no path.
								if(agent->_waypointIndex < agent->_waypointCapacity && agent->_waypointIndex <= agent->_waypointCount)
								{
									entry->CurrentWaypoint = agent->GetWaypoint((FrameBase)f, agent->_waypointIndex);
								}
								else
								{
									FPMath.SinCosRaw(entry->Rotation, out long x, out long y);
									entry->CurrentWaypoint.X.RawValue = entry->Position.X.RawValue - x;
									entry->CurrentWaypoint.Y.RawValue = entry->Position.Y.RawValue;
									entry->CurrentWaypoint.Z.RawValue = entry->Position.Z.RawValue + y;
								}

								// Resets after the last waypoint, the last usable capacity slot, a
								// final waypoint that starts a link, or a waypoint marked
								// RepathWhenReached that was just passed. Any other advance only
								// restarts the repath timer.
								if(agent->_waypointIndex >= agent->_waypointCount || agent->_waypointIndex >= agent->_waypointCapacity-1)
								{
									agent->ResetWaypoints((FrameBase)f);
								} 
								else if(agent->_waypointIndex == agent->_waypointCount-1 && ((agent->GetWaypointFlags((FrameBase)f, agent->_waypointIndex) & WaypointFlag.LinkStart) == WaypointFlag.LinkStart))
								{
									agent->ResetWaypoints((FrameBase)f);
								}
								else if((agent->GetWaypointFlags((FrameBase)f, agent->_waypointIndex - 1) & WaypointFlag.RepathWhenReached) == WaypointFlag.RepathWhenReached)
								{
									agent->ResetWaypoints((FrameBase)f);
								}
								else
								{
									agent->_ttl = default;
								}

								// Agents updating this tick immediately try to skip ahead by line
								// of sight from their new waypoint, using the squared XZ distance
								// to it.
								if((entry->Flags & Entry.AgentFlags.UpdateThisTick) == Entry.AgentFlags.UpdateThisTick)
								{
									var navmesh = f.FindAsset<NavMesh>(agent->_navMeshID);
									var threadLocal = Navigation.GetThreadLocal(f);
									long dx = entry->CurrentWaypoint.X.RawValue - entry->Position.X.RawValue;
									long dz = entry->CurrentWaypoint.Z.RawValue - entry->Position.Z.RawValue;
									long dd = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dz * dz + FP_0_50 >> FP.FRACTIONAL_BITS);
									LineOfSightLogic((FrameBase)f, agent, entry, dd, nma, navmesh, threadLocal);
								}

								// The link state is refreshed after advancing, so the broadphase
								// and movement see whether the agent is now between a link's start
								// and end.
								if(agent->IsOnLink((FrameBase)f))
								{
									entry->Flags |= Entry.AgentFlags.IsOnLink;
								}
								else
								{
									entry->Flags &= ~Entry.AgentFlags.IsOnLink;
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// Threaded obstacle construction. Workers claim pairs through an atomic index until
			/// every pair is taken, and skip pairs where neither entry uses internal avoidance. The
			/// radius sum is passed as ComputeHRVO's radiusSum. Errors are logged, not rethrown.
			/// </summary>
			static void Task_CreateAvoidanceData(FrameThreadSafe f, int start, int count, void* arg)
			{
				try
				{
					var updater = f.Context.Navigation._updater;
					var heightThresholdRaw = updater._config.HeightThresholdForAvoidance.RawValue;
					var velocityObstacleTruncationRaw = updater._config.VelocityObstacleTruncationFactor.RawValue;

					while(true)
					{
						int index = updater._createAvoidanceDataIndex.IncrementPre() - 1;
						if(index >= updater._pairsCount)
							break;

						var pair = updater._pairs + index;

						if((pair->A->Flags & Entry.AgentFlags.IsAvoidanceInternal) != Entry.AgentFlags.IsAvoidanceInternal &&
						   (pair->B->Flags & Entry.AgentFlags.IsAvoidanceInternal) != Entry.AgentFlags.IsAvoidanceInternal)
						{
							continue;
						}

						long rangeSqr = pair->A->AvoidanceRadius + pair->B->AvoidanceRadius;
						ComputeHRVO((FrameBase)f, pair->A, pair->B, rangeSqr, ref pair->VoA, ref pair->VoB, pair->A->DesiredVelocity, pair->B->DesiredVelocity, heightThresholdRaw, velocityObstacleTruncationRaw);
					}
				}
				catch(Exception e)
				{
					InternalLogStreams.LogException?.Log(e);
				}
			}

			/// <summary>
			/// Main-thread step that links each pair's obstacles into the entries' VoStart lists
			/// before Task_UpdateAgents reads them.
			/// </summary>
			static void Task_IntegrateAvoidanceData(FrameThreadSafe f, int start, int count, void* arg)
			{ f.Context.Navigation._updater.IntegrateAvoidanceData(); }

			/// <summary>
			/// Threaded final step over successful pathfinder agents: refresh the avoidance
			/// direction and speed, move transform-driven steering agents along a link or normally,
			/// then update waypoint detection from the distance moved.
			/// </summary>
			static void Task_UpdateAgents(FrameThreadSafe f, int start, int count, void* arg)
			{
				try
				{
					var updater = f.Context.Navigation._updater;
					var threadLocal = updater.ThreadLocals[f.Thread];
					// Each worker creates its candidate buffer on first use. The Math.Max
					// guarantees room for slot 0, which always holds the preferred velocity.
					if(threadLocal.VelocityCandidates == default)
					{
						threadLocal.VelocityCandidates = new VelocityCandidate[Math.Max(updater._config.MaxAvoidanceCandidates, 1)];
					}

					TaskSlice* slices = stackalloc TaskSlice[f.Context.TaskContext.SlicePerThreadMaxCount];
					TaskSlicer slicer = f.Context.TaskContext.SlicePerThread(updater._entriesCount, slices);

					var heightThresholdRaw = updater._config.HeightThresholdForWaypoints.RawValue;

					while(slicer.Next(updater._updateBuckets.IncrementPre() - 1, out var slice))
					{
						for(int i = slice.StartInclusive; i < slice.EndExclusive; ++i)
						{
							var entry = updater._entries + i;
							var pathfinderAgent = entry->PathfinderAgent;

							if(entry->PathfinderAgent != default && pathfinderAgent->_active != 0 && (entry->Flags & Entry.AgentFlags.PreUpdateSuccessful) != 0)
							{
								var nma = f.FindAsset<NavMeshAgentConfig>(entry->PathfinderAgent->ConfigId);

								if(entry->AvoidanceAgent != default)
								{
									// Update dynamic avoidance velocity
									if((entry->Flags & Entry.AgentFlags.UpdateThisTick) == Entry.AgentFlags.UpdateThisTick)
									{
										// Avoidance is recomputed only on ticks flagged for
										// update. On other ticks the direction and speed stored on
										// the avoidance component are reused.
										entry->AvoidanceAgent->_desiredDirection = RunAvoidanceOnAgent(f, entry, nma, updater._deltaTime, ref entry->AvoidanceAgent->_desiredSpeed);
									}
									entry->DesiredDirection = entry->AvoidanceAgent->_desiredDirection;
									entry->DesiredSpeed = entry->AvoidanceAgent->_desiredSpeed;
								}

								// Only Transform movement is applied here. Callback agents are
								// moved by Task_MoveAgentCallbacks and None moves nothing.
								if(entry->SteeringAgent != default && nma.MovementType != MovementType.Callback && nma.MovementType != MovementType.None)
								{
									// Update agent movement

									var wpw = entry->Position;
									// The pre-move position is kept so waypoint detection can
									// measure how far the agent moved this tick.
									if((entry->Flags & Entry.AgentFlags.IsOnLink) == Entry.AgentFlags.IsOnLink)
									{
										MoveEntityOverLink(f, entry, nma, updater._deltaTime, heightThresholdRaw);
									}
									else
									{
										MoveEntity(f, entry, nma, updater._deltaTime, heightThresholdRaw);
									}

									UpdatePathfinderWaypointDetection(f, entry, wpw, nma);
								}
							}
						}
					}
				}
				catch(Exception e)
				{
					InternalLogStreams.LogException?.Log(e);
				}
			}

			/// <summary>
			/// Main-thread pass for Callback movement. It hands each agent's final desired
			/// direction to OnMoveAgent and then measures the resulting displacement. It is
			/// scheduled only when callbacks are present, so the callback reference is non-null
			/// here.
			/// </summary>
			static void Task_MoveAgentCallbacks(FrameThreadSafe f, int start, int count, void* arg)
			{
				try
				{
					var updater = f.Context.Navigation._updater;

					for(int i = 0; i < updater._entriesCount; ++i)
					{
						var entry = updater._entries + i;
						var pathfinderAgent = entry->PathfinderAgent;

						if(entry->PathfinderAgent != default && pathfinderAgent->_active != 0 && (entry->Flags & Entry.AgentFlags.PreUpdateSuccessful) != 0)
						{
							if(entry->SteeringAgent != default)
							{
								var nma = f.FindAsset<NavMeshAgentConfig>(entry->PathfinderAgent->ConfigId);
								if(nma.MovementType == MovementType.Callback)
								{
									var wpw = entry->Position;

									updater._navigationCallbacks.OnMoveAgent(entry->Entity, entry->DesiredDirection);

									UpdatePathfinderWaypointDetection(f, entry, wpw, nma);
								}
							}
						}
					}
				}
				catch(Exception e)
				{
					InternalLogStreams.LogException?.Log(e);
				}
			}
		}

		/// <summary>
		/// The per-context updater, created with the navigation and released by Dispose. Most entry
		/// points dereference it, so they must not be used after disposal.
		/// </summary>
		private Updater _updater;

		internal Navigation(Config config, FrameContext context)
		{
			_updater = new Updater(config, context);
		}

		/// <summary>
		/// Null after Dispose.
		/// </summary>
		public Config NavigationConfig => _updater?._config;

		public void Dispose()
		{
			_updater?.Dispose();
			_updater = default;
		}

		/// <summary>
		/// Schedules one tick of navigation tasks after handle and returns the handle of the last
		/// one.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TaskHandle Update(FrameBase frame, FP deltaTime, INavigationCallbacks callbacks, TaskHandle handle)
		{
			return _updater.Update(frame, deltaTime, callbacks, handle);
		}

		/// <param name="start">Starting point of the path</param>
		/// <param name="end">End point of the path</param>
		/// <param name="navmesh">navmesh to use for the search (if null the default set navmesh will be used)</param>
		/// <param name="regionMask">
		/// Limits search to specified regions. Per default NavMesh supports 512 regions.
		/// </param>
		public FindPathResult FindPath(FrameThreadSafe frame, FPVector3 start, FPVector3 end, NavMesh navmesh, in NavMeshRegionMask regionMask)
		{
			// Each call reuses the calling thread's PathFinder. On success the result references
			// that PathFinder's buffers, so a later search on the same thread, including agent
			// searches in PreUpdate, overwrites the returned path.
			var threadLocal = _updater.ThreadLocals[frame.Thread];
			// With no navmesh argument, the mailbox is sized for the navmesh the thread's
			// PathFinder last used.
			threadLocal.AllocateMailboxBuffer(navmesh ?? threadLocal.PathFinder.Navmesh);
			// This overload always allows target correction with a radius of 1 and uses the
			// default quality.
			var queryResult = threadLocal.PathFinder.FindPath(frame, start, end, true, FP._1, regionMask, navmesh: navmesh);
			if (queryResult.Result == FindPathResult.Code.Success) queryResult.PathFinderData = threadLocal.PathFinder;
			return queryResult;
		}

		/// <param name="start">Starting point of the path</param>
		/// <param name="end">End point of the path</param>
		/// <param name="automaticTargetCorrectionRadius">
		/// Enables the feature that positions outside of the navmesh get corrected to be closer to some valid navmesh postion.
		/// If 0 outside position are never getting corrected.
		/// </param>
		/// <param name="quality">Determines the Path Finding Algorithm</param>
		/// <param name="navmesh">navmesh to use for the search (if null the default set navmesh will be used)</param>
		/// <param name="regionMask">
		/// Limits search to specified regions. Per default NavMesh supports 512 regions.
		/// </param>
		public FindPathResult FindPath(FrameThreadSafe frame, FPVector3 start, FPVector3 end, NavMesh navmesh, in NavMeshRegionMask regionMask, bool automaticTargetCorrection, FP automaticTargetCorrectionRadius, PathQuality quality = PathQuality.Good)
		{
			// Same as the simpler overload, but the caller controls target correction and path
			// quality.
			var threadLocal = _updater.ThreadLocals[frame.Thread];
			threadLocal.AllocateMailboxBuffer(navmesh ?? threadLocal.PathFinder.Navmesh);
			var queryResult = threadLocal.PathFinder.FindPath(frame, start, end, automaticTargetCorrection, automaticTargetCorrectionRadius, regionMask, quality, navmesh);
			if (queryResult.Result == FindPathResult.Code.Success) queryResult.PathFinderData = threadLocal.PathFinder;
			return queryResult;
		}

		/// <summary>
		/// NOTE: Uses the same underlying function as FindPath but discards the Y-Axis.
		/// </summary>
		/// <param name="start">Starting point of the path</param>
		/// <param name="end">End point of the path</param>
		/// <param name="navmesh">navmesh to use for the search (if null the default set navmesh will be used)</param>
		/// <param name="regionMask">
		/// Limits search to specified regions. Per default NavMesh supports 512 regions.
		/// </param>
		public FindPathResult FindPath(FrameThreadSafe frame, FPVector2 start, FPVector2 end, NavMesh navmesh, in NavMeshRegionMask regionMask)
		{
			// 2D overload that lifts the points into the XZ plane at height 0, with correction
			// radius 1.
			var threadLocal = _updater.ThreadLocals[frame.Thread];
			threadLocal.AllocateMailboxBuffer(navmesh ?? threadLocal.PathFinder.Navmesh);
			var queryResult = threadLocal.PathFinder.FindPath(frame, start.XOY, end.XOY, true, FP._1, regionMask, navmesh: navmesh);
			if (queryResult.Result == FindPathResult.Code.Success) queryResult.PathFinderData = threadLocal.PathFinder;
			return queryResult;
		}

		/// <summary>
		/// NOTE: Uses the same underlying function as FindPath but discards the Y-Axis.
		/// </summary>
		/// <param name="start">Starting point of the path</param>
		/// <param name="end">End point of the path</param>
		/// <param name="automaticTargetCorrectionRadius">
		/// Enables the feature that positions outside of the navmesh get corrected to be closer to some valid navmesh postion.
		/// If 0 outside position are never getting corrected.
		/// </param>
		/// <param name="quality">Determines the Path Finding Algorithm</param>
		/// <param name="navmesh">navmesh to use for the search (if null the default set navmesh will be used)</param>
		/// <param name="regionMask">
		/// Limits search to specified regions. Per default NavMesh supports 512 regions.
		/// </param>
		public FindPathResult FindPath(FrameThreadSafe frame, FPVector2 start, FPVector2 end, NavMesh navmesh, in NavMeshRegionMask regionMask, bool automaticTargetCorrection, FP automaticTargetCorrectionRadius, PathQuality quality)
		{
			// 2D overload with caller-controlled correction and quality.
			var threadLocal = _updater.ThreadLocals[frame.Thread];
			threadLocal.AllocateMailboxBuffer(navmesh ?? threadLocal.PathFinder.Navmesh);
			var queryResult = threadLocal.PathFinder.FindPath(frame, start.XOY, end.XOY, automaticTargetCorrection, automaticTargetCorrectionRadius, regionMask, quality, navmesh);
			if (queryResult.Result == FindPathResult.Code.Success) queryResult.PathFinderData = threadLocal.PathFinder;
			return queryResult;
		}

		/// <summary>
		/// Returns true if there exists a straight line between positionStart and positionDestination on the navmesh.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool LineOfSight(FPVector3 positionStart, FPVector3 positionDestination, in NavMeshRegionMask regionMask, NavMesh navmesh, int triangleStart = -1, int triangleDestination = -1)
		{
			// Thin forwarder to the navmesh. The optional triangle hints default to -1.
			return navmesh.LineOfSight(positionStart, positionDestination, regionMask, triangleStart, triangleDestination);
		}

		/// <summary>
		/// Returns true if there exists a straight line between positionStart and positionDestination on the navmesh.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool LineOfSight(FPVector2 positionStart, FPVector2 positionDestination, in NavMeshRegionMask regionMask, NavMesh navmesh, int triangleStart = -1, int triangleDestination = -1)
		{
			return navmesh.LineOfSight(positionStart.XOY, positionDestination.XOY, regionMask, triangleStart, triangleDestination);
		}

		/// <summary>
		/// The ray is cast in the XZ plane; the Y components of origin and direction are discarded.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Raycast2D(FrameThreadSafe frame, FPVector3 origin, FPVector3 direction, FP distance, in NavMeshRegionMask regionMask, NavMesh navmesh, out FPVector2 hit, out int borderIndex)
		{
			var threadLocal = _updater.ThreadLocals[frame.Thread];
			threadLocal.AllocateMailboxBuffer(navmesh);
			return navmesh.Raycast2D(origin.XZ, direction.XZ, distance, regionMask, threadLocal.Mailbox, out hit, out borderIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Raycast2D(FrameThreadSafe frame, FPVector2 origin, FPVector2 direction, FP distance, in NavMeshRegionMask regionMask, NavMesh navmesh, out FPVector2 hit, out int borderIndex)
		{
			var threadLocal = _updater.ThreadLocals[frame.Thread];
			threadLocal.AllocateMailboxBuffer(navmesh);
			return navmesh.Raycast2D(origin, direction, distance, regionMask, threadLocal.Mailbox, out hit, out borderIndex);
		}

		/// <summary>
		/// Obsolete: raycast should have an out parameter with the border index, use the overloaded raycast with border index instead
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining), Obsolete("Use Raycast2D() with the additional borderIndex output parameter")]
		public bool Raycast2D(FrameThreadSafe frame, FPVector3 origin, FPVector3 direction, FP distance, in NavMeshRegionMask regionMask, NavMesh navmesh, out FPVector2 hit)
		{
			return Raycast2D(frame, origin, direction, distance, regionMask, navmesh, out hit, out var _);
		}

		/// <summary>
		/// Obsolete: raycast should have an out parameter with the border index, use the overloaded raycast with border index instead
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining), Obsolete("Use Raycast2D() with the additional borderIndex output parameter")]
		public bool Raycast2D(FrameThreadSafe frame, FPVector2 origin, FPVector2 direction, FP distance, in NavMeshRegionMask regionMask, NavMesh navmesh, out FPVector2 hit)
		{
			return Raycast2D(frame, origin, direction, distance, regionMask, navmesh, out hit, out var _);
		}

		/// <summary>
		/// The ThreadLocal for the frame's worker thread. PathFinders and buffers are never shared
		/// across threads.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static ThreadLocal GetThreadLocal(FrameThreadSafe f)
		{
			return f.Context.Navigation._updater.ThreadLocals[f.Thread];
		}


		/// <summary>
		/// Exposes the thread's PathFinder as read-only path data, reflecting the last search run
		/// on that thread.
		/// </summary>
		public IPathFinderData GetPathFinderData(FrameThreadSafe f)
		{
			return f.Context.Navigation._updater.ThreadLocals[f.Thread].PathFinder;
		}

		/// <summary>
		/// The PathFinder of the given thread together with the Path value of its current navmesh,
		/// or null when none is set.
		/// </summary>
		public QTuple<PathFinder, string> GetDebugInformation(int threadIndex)
		{
			var pathFinder = _updater.ThreadLocals[threadIndex].PathFinder;
			return new QTuple<PathFinder, string>(pathFinder, pathFinder.Navmesh?.Path);
		}

		#region Helpers

		/// <summary>
		/// Builds hybrid reciprocal velocity obstacles for agents a and b in the XZ plane. Each
		/// side shares the avoidance effort by a priority factor. Stationary agents take no part,
		/// but they can truncate the other side's obstacle. It returns early without touching
		/// either obstacle when both agents are stationary, the height gap is too large, or the
		/// stationary checks find no conflict.
		/// </summary>
		static unsafe void ComputeHRVO(FrameBase f, Entry* a, Entry* b, long radiusSum, ref VelocityObstacle hrvoA, ref VelocityObstacle hrvoB, FPVector2 desiredVelocity, FPVector2 otherDesiredVelocity, long maxHeightDelta, long voTruncationFactor)
		{
			bool stationaryA = a->DesiredSpeed.RawValue < Epsilon;
			bool stationaryB = b->DesiredSpeed.RawValue < Epsilon;
			if(stationaryA && stationaryB)
				return;

			// Agents on different floors, whose height gap exceeds the avoidance threshold, are
			// ignored.
			if(Math.Abs(b->Position.Y.RawValue- a->Position.Y.RawValue) > maxHeightDelta)
				return;

			long dx;
			long dy;

			// Avoidance hack
			if(stationaryA)
			{
				// A stationary a only matters if b is heading into it. When b is nearer its
				// waypoint than to a, a counts only if it sits within the combined radius of that
				// waypoint. Otherwise b must not be moving away from a: a dot product below minus
				// half the radius sum skips the pair.
				dx = b->Position.X.RawValue - b->CurrentWaypoint.X.RawValue;
				dy = b->Position.Z.RawValue - b->CurrentWaypoint.Z.RawValue;
				long distb = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS);
				dx = b->Position.X.RawValue - a->Position.X.RawValue;
				dy = b->Position.Z.RawValue - a->Position.Z.RawValue;
				var dist = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS);

				if(distb < dist)
				{
					distb = radiusSum * radiusSum + FP_0_50 >> FP.FRACTIONAL_BITS;
					dx = a->Position.X.RawValue - b->CurrentWaypoint.X.RawValue;
					dy = a->Position.Z.RawValue - b->CurrentWaypoint.Z.RawValue;
					dist = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS);
					if(distb < dist)
					{
						return;
					}
				}
				else
				{
					dx = otherDesiredVelocity.X.RawValue * (a->Position.X.RawValue - b->Position.X.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS;
					dy = otherDesiredVelocity.Y.RawValue * (a->Position.Z.RawValue - b->Position.Z.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS;
					if(dx + dy < -(radiusSum >> 1))
					{
						return;
					}
				}
			}

			// Mirror of the stationary-a check for a stationary b.
			if(stationaryB)
			{
				dx = a->Position.X.RawValue - a->CurrentWaypoint.X.RawValue;
				dy = a->Position.Z.RawValue - a->CurrentWaypoint.Z.RawValue;
				long dista = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS);
				dx = a->Position.X.RawValue - b->Position.X.RawValue;
				dy = a->Position.Z.RawValue - b->Position.Z.RawValue;
				long dist = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS);

				if(dista < dist)
				{
					dista = radiusSum * radiusSum + FP_0_50 >> FP.FRACTIONAL_BITS;
					dx = b->Position.X.RawValue - a->CurrentWaypoint.X.RawValue;
					dy = b->Position.Z.RawValue - a->CurrentWaypoint.Z.RawValue;
					dist = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS);
					if(dista < dist)
					{
						return;
					}
				}
				else
				{
					dx = desiredVelocity.X.RawValue * (b->Position.X.RawValue - a->Position.X.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS;
					dy = desiredVelocity.Y.RawValue * (b->Position.Z.RawValue - a->Position.Z.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS;
					if(dx + dy < -(radiusSum >> 1))
					{
						return;
					}
				}
			}

			dx = a->Position.X.RawValue;
			dy = a->Position.Z.RawValue;
			long vx = b->Position.X.RawValue;
			long vy = b->Position.Z.RawValue;

			var px = vx - dx;
			var py = vy - dy;

			var xtm = (px * px + FP_0_50 >> FP.FRACTIONAL_BITS) + (py * py + FP_0_50 >> FP.FRACTIONAL_BITS);

			// Distance between centres. Coincident agents are nudged 0.01 apart in X, so the unit
			// direction and the tangent angles below stay defined.
			var sqrt = FPMath.SqrtRaw(xtm);
			if(sqrt == 0)
			{
				dx += FP.EN2.RawValue;
				px -= FP.EN2.RawValue;
				sqrt = FP.EN2.RawValue;
				xtm = FP.EN4.RawValue;
			}

			// Agents without an avoidance component default to priority 50.
			int priorityA = a->AvoidanceAgent == default ? 50 : a->AvoidanceAgent->_priority;
			int priorityB = b->AvoidanceAgent == default ? 50 : b->AvoidanceAgent->_priority;

			// True when that side's mask excludes the other's layer. That side then builds no
			// obstacle and the other side takes the plain, non-reciprocal form.
			var layera = ((a->AvoidanceMask & (1 << b->AvoidanceLayer)) == 0);
			var layerb = ((b->AvoidanceMask & (1 << a->AvoidanceLayer)) == 0);

			// Avoidance effort is shared between the two agents. The one with the lower priority
			// number takes 0.75 and the other 0.25; equal priorities split 0.5 and 0.5. The
			// factors scale the apex offsets below.
			long factora = FP_0_50;
			long factorb = FP_0_50;
			if(priorityA < priorityB)
			{
				factora = FP_0_75;
				factorb = FP_0_25;
			}
			else if(priorityA > priorityB)
			{
				factora = FP_0_25;
				factorb = FP_0_75;
			}

			long velax = 0;
			long velay = 0;
			long velbx = 0;
			long velby = 0;

			// Current velocities come from the steering agent, or else from the obstacle
			// component, and are zero when neither exists.
			if(a->SteeringAgent != default)
			{
				velax = a->SteeringAgent->_velocity.X.RawValue;
				velay = a->SteeringAgent->_velocity.Y.RawValue;
			}
			else if(a->AvoidanceObstacle != default)
			{
				velax = a->AvoidanceObstacle->_velocity.X.RawValue;
				velay = a->AvoidanceObstacle->_velocity.Y.RawValue;
			}

			if(b->SteeringAgent != default)
			{
				velbx = b->SteeringAgent->_velocity.X.RawValue;
				velby = b->SteeringAgent->_velocity.Y.RawValue;
			}
			else if(b->AvoidanceObstacle != default)
			{
				velbx = b->AvoidanceObstacle->_velocity.X.RawValue;
				velby = b->AvoidanceObstacle->_velocity.Y.RawValue;
			}

			// Overlapping agents (distance below the radius sum) get half-plane obstacles whose
			// edges both lie on the line perpendicular to the centre offset. The apex is shifted
			// by the penetration depth along that offset so the agents separate.
			if(xtm < (radiusSum * radiusSum + FP_0_50 >> FP.FRACTIONAL_BITS))
			{
				long icx = (px << FP.FRACTIONAL_BITS) / sqrt;
				long icy = (py << FP.FRACTIONAL_BITS) / sqrt;
				long ivelx = velax + velbx;
				long ively = velay + velby;

				long lastPosNormalizedX = 0;
				long lastPosNormalizedY = 0;

				{
					// The perpendicular of the offset (B - A) is (Bz - Az, Ax - Bx), normalised. A
					// zero length gives up without valid obstacles.
					long ox = dx;
					dx = vy - dy;
					dy = ox - vx;

					xtm = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS);
					xtm = FPMath.SqrtRaw(xtm);
					if(xtm == 0)
					{
						return;
					}

					lastPosNormalizedX = (dx << FP.FRACTIONAL_BITS) / xtm;
					lastPosNormalizedY = (dy << FP.FRACTIONAL_BITS) / xtm;
				}

				if (!(layera || stationaryA))
				{
					hrvoA.IsValid = true;
					hrvoA.Right.X.RawValue = lastPosNormalizedX;
					hrvoA.Right.Y.RawValue = lastPosNormalizedY;
					hrvoA.Left.X.RawValue = -lastPosNormalizedX;
					hrvoA.Left.Y.RawValue = -lastPosNormalizedY;
				}

				if (!(layerb || stationaryB))
				{
					hrvoB.IsValid = true;
					hrvoB.Right.X.RawValue = -lastPosNormalizedX;
					hrvoB.Right.Y.RawValue = -lastPosNormalizedY;
					hrvoB.Left.X.RawValue = lastPosNormalizedX;
					hrvoB.Left.Y.RawValue = lastPosNormalizedY;
				}

				if(hrvoA.IsValid)
				{
					// Apex = factor × (va + vb) minus the penetration depth along the unit offset,
					// with the opposite sign for b, so each agent is pushed away from the other.
					hrvoA.Apex.X.RawValue = (factora * ivelx + FP_0_50 >> FP.FRACTIONAL_BITS) - ((radiusSum - sqrt) * icx + FP_0_50 >> FP.FRACTIONAL_BITS);
					hrvoA.Apex.Y.RawValue = (factora * ively + FP_0_50 >> FP.FRACTIONAL_BITS) - ((radiusSum - sqrt) * icy + FP_0_50 >> FP.FRACTIONAL_BITS);
				}

				if(hrvoB.IsValid)
				{
					hrvoB.Apex.X.RawValue = (factorb * ivelx + FP_0_50 >> FP.FRACTIONAL_BITS) - ((radiusSum - sqrt) * -icx + FP_0_50 >> FP.FRACTIONAL_BITS);
					hrvoB.Apex.Y.RawValue = (factorb * ively + FP_0_50 >> FP.FRACTIONAL_BITS) - ((radiusSum - sqrt) * -icy + FP_0_50 >> FP.FRACTIONAL_BITS);
				}
			}
			else
			{
				// Separated agents: the cone around the offset direction has a half-angle of
				// asin(radiusSum / distance). For example, a radius sum of 1 at distance 2 gives
				// about 0.524 radians on each side.
				FP angle = FPMath.Atan2(FP.FromRaw(py), FP.FromRaw(px));
				FP leftTangentAngle = default;
				// The ratio is clamped through the table index: asin_lut is indexed by the raw
				// ratio plus one unit, so the valid ratios -1 to 1 cover the whole table.
				long angleDivision = (radiusSum << FP.FRACTIONAL_BITS) / sqrt;
				if(angleDivision < -FP._1.RawValue || angleDivision > FP._1.RawValue)
				{
					leftTangentAngle.RawValue = long.MinValue;
				}
				else
				{
					leftTangentAngle.RawValue = FPLut.asin_lut[angleDivision + FP._1.RawValue];
				}

				FP rightTangentAngle = default;
				rightTangentAngle.RawValue = angle.RawValue - leftTangentAngle.RawValue;
				leftTangentAngle.RawValue = angle.RawValue + leftTangentAngle.RawValue;

				// Project angle vector to a line
				FPVector2 right = default;
				FPVector2 left = default;

				// SinCos yields the edge unit vectors, with sine in Y and cosine in X. The
				// obstacle of b uses the negated edges because it looks from the other side.
				FPMath.SinCos(rightTangentAngle, out right.Y, out right.X);
				FPMath.SinCos(leftTangentAngle, out left.Y, out left.X);

				if (!(layera || stationaryA))
				{
					hrvoA.IsValid = true;
					hrvoA.Right.X.RawValue = right.X.RawValue;
					hrvoA.Right.Y.RawValue = right.Y.RawValue;
					hrvoA.Left.X.RawValue = left.X.RawValue;
					hrvoA.Left.Y.RawValue = left.Y.RawValue;
				}

				if (!(layerb || stationaryB))
				{
					hrvoB.IsValid = true;
					hrvoB.Right.X.RawValue = -right.X.RawValue;
					hrvoB.Right.Y.RawValue = -right.Y.RawValue;
					hrvoB.Left.X.RawValue = -left.X.RawValue;
					hrvoB.Left.Y.RawValue = -left.Y.RawValue;
				}

				// Against a stationary partner, the moving side's obstacle is truncated at
				// (distance - radiusSum) / truncation factor and there is no reciprocal apex. For
				// example, distance 5, radius sum 1 and factor 1.1 give about 3.64.
				if(stationaryA)
				{
					hrvoB.TruncationLength.RawValue = Math.Max(0, ((sqrt << FP.FRACTIONAL_BITS) / voTruncationFactor) - ((radiusSum << FP.FRACTIONAL_BITS) / voTruncationFactor));
				}
				if(stationaryB)
				{
					hrvoA.TruncationLength.RawValue = Math.Max(0, ((sqrt << FP.FRACTIONAL_BITS) / voTruncationFactor) - ((radiusSum << FP.FRACTIONAL_BITS) / voTruncationFactor));
				}

				if(stationaryA || stationaryB)
					return;

				// When only one side cares about the other's layer, that side gets a plain
				// velocity obstacle with its apex at the other agent's velocity.
				if(layera || layerb)
				{
					if(hrvoA.IsValid)
					{
						hrvoA.Apex.X.RawValue = velbx;
						hrvoA.Apex.Y.RawValue = velby;
					}
					else
					{
						hrvoB.Apex.X.RawValue = velax;
						hrvoB.Apex.Y.RawValue = velay;
					}
					return;
				}

				// Compute side of the relative desired velocity
				dx = desiredVelocity.X.RawValue - otherDesiredVelocity.X.RawValue;
				dy = desiredVelocity.Y.RawValue - otherDesiredVelocity.Y.RawValue;

				// side is the offset × relative desired velocity and says which way the agents
				// intend to pass. Each apex is then placed on the edge on that side, moved from
				// the other agent's velocity by the agent's share of the relative velocity's cross
				// product with the opposite edge.
				long side = ((px * dy + FP_0_50 >> FP.FRACTIONAL_BITS) - (py * dx + FP_0_50 >> FP.FRACTIONAL_BITS));
				long dot = 0;
				if(side > 0)
				{
					// hrvoA:
					px = velax - velbx;
					py = velay - velby;

					dot = ((px * hrvoA.Left.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) - (py * hrvoA.Left.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS));
					dot = (factora * dot + FP_0_50 >> FP.FRACTIONAL_BITS);
					hrvoA.Apex.X.RawValue = velbx + (dot * hrvoA.Right.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
					hrvoA.Apex.Y.RawValue = velby + (dot * hrvoA.Right.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);

					// hrvoB:
					px = (velbx - velax);
					py = (velby - velay);

					dot = ((px * hrvoB.Left.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) - (py * hrvoB.Left.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS));
					dot = (factorb * dot + FP_0_50 >> FP.FRACTIONAL_BITS);
					hrvoB.Apex.X.RawValue = velax + (dot * hrvoB.Right.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
					hrvoB.Apex.Y.RawValue = velay + (dot * hrvoB.Right.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
				}
				else
				{
					// hrvoA
					px = (velax - velbx);
					py = (velay - velby);

					dot = ((px * hrvoA.Right.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) - (py * hrvoA.Right.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS));
					dot = (factora * dot + FP_0_50 >> FP.FRACTIONAL_BITS);
					hrvoA.Apex.X.RawValue = velbx + (dot * hrvoA.Left.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
					hrvoA.Apex.Y.RawValue = velby + (dot * hrvoA.Left.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);

					// hrvoB
					px = (velbx - velax);
					py = (velby - velay);

					dot = ((px * hrvoB.Right.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) - (py * hrvoB.Right.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS));
					dot = (factorb * dot + FP_0_50 >> FP.FRACTIONAL_BITS);
					hrvoB.Apex.X.RawValue = velax + (dot * hrvoB.Left.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
					hrvoB.Apex.Y.RawValue = velay + (dot * hrvoB.Left.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
				}
			}
		}

		/// <summary>
		/// In-place quicksort of candidates by ascending Correction using Lomuto partitioning with
		/// the last element as pivot. Equal keys are not kept in their original order. Recursion
		/// depth grows with the range, which is bounded by MaxAvoidanceCandidates.
		/// </summary>
		static void Quicksort(VelocityCandidate[] A, int lo, int hi)
		{
			if(lo >= hi)
				return;

			// Select a pivot 'p' and partition the elements so that one side of 'p' has smaller elements then all elements on the opposing side (i.e. left side < p and right side > p)
			long p = A[hi].Correction.RawValue;
			// Elements strictly below the pivot are swapped to the front field by field, and
			// partitionIndex ends as the pivot's final position.
			int partitionIndex = lo;
			for(int k = lo; k < hi; k++)
			{
				if(!(A[k].Correction.RawValue < p))
					continue;
				// Move A[k] to A[partitionIndex]:
				var tempIndex1 = A[partitionIndex].Index1;
				var tempIndex2 = A[partitionIndex].Index2;
				var tempVelocity0 = A[partitionIndex].Correction.RawValue;
				var tempVelocity1 = A[partitionIndex].Velocity.X.RawValue;
				var tempVelocity2 = A[partitionIndex].Velocity.Y.RawValue;
				A[partitionIndex].Index1 = A[k].Index1;
				A[partitionIndex].Index2 = A[k].Index2;
				A[partitionIndex].Correction.RawValue = A[k].Correction.RawValue;
				A[partitionIndex].Velocity.X.RawValue = A[k].Velocity.X.RawValue;
				A[partitionIndex].Velocity.Y.RawValue = A[k].Velocity.Y.RawValue;
				A[k].Index1 = tempIndex1;
				A[k].Index2 = tempIndex2;
				A[k].Correction.RawValue = tempVelocity0;
				A[k].Velocity.X.RawValue = tempVelocity1;
				A[k].Velocity.Y.RawValue = tempVelocity2;
				partitionIndex++;
			}

			// Move pivot to its final place
			var insertSortIndex1 = A[partitionIndex].Index1;
			var insertSortIndex2 = A[partitionIndex].Index2;
			var insertSortVelocity0 = A[partitionIndex].Correction.RawValue;
			var insertSortVelocity1 = A[partitionIndex].Velocity.X.RawValue;
			var insertSortVelocity2 = A[partitionIndex].Velocity.Y.RawValue;
			A[partitionIndex].Index1 = A[hi].Index1;
			A[partitionIndex].Index2 = A[hi].Index2;
			A[partitionIndex].Correction.RawValue = A[hi].Correction.RawValue;
			A[partitionIndex].Velocity.X.RawValue = A[hi].Velocity.X.RawValue;
			A[partitionIndex].Velocity.Y.RawValue = A[hi].Velocity.Y.RawValue;
			A[hi].Index1 = insertSortIndex1;
			A[hi].Index2 = insertSortIndex2;
			A[hi].Correction.RawValue = insertSortVelocity0;
			A[hi].Velocity.X.RawValue = insertSortVelocity1;
			A[hi].Velocity.Y.RawValue = insertSortVelocity2;

			// Sort the two sides:
			Quicksort(A, lo, partitionIndex - 1);
			Quicksort(A, partitionIndex + 1, hi);
		}

		/// <summary>
		/// Returns the heading to steer along after avoidance and writes the matching speed through
		/// desiredSpeed. Without internal avoidance, or with no valid result, the desired direction
		/// is returned unchanged.
		/// </summary>
		unsafe static FPVector2 RunAvoidanceOnAgent(FrameThreadSafe f, Entry* entry, NavMeshAgentConfig config, FP deltaTime, ref FP desiredSpeed)
		{
			// The output speed is zeroed first, so an agent with no desired speed returns its
			// direction with speed 0.
			desiredSpeed.RawValue = 0;
			if(entry->DesiredSpeed.RawValue == 0)
			{
				return entry->DesiredDirection;
			}

			desiredSpeed = entry->DesiredSpeed;

			var avoidanceTarget = entry->CurrentWaypoint;
			var dirx = entry->DesiredDirection.X.RawValue;
			var diry = entry->DesiredDirection.Y.RawValue;

			switch(config.AvoidanceType)
			{
				case AvoidanceType.Internal:       // Default
					FPVector2 velocity = default;
					FPVector2 preferedVelocity = entry->DesiredVelocity;
					FP preferedSpeed = entry->DesiredSpeed;
					// The solver works on full desired velocities and starts from the pathing
					// velocity. A false result, meaning no obstacles or zero speed, falls back to
					// the pathing direction.
					if(CalculateAgentAvoidance(f, entry, config, deltaTime, preferedVelocity, preferedSpeed, ref velocity))
					{
						if(config.ReduceAvoidanceAtWaypoints && config.ReduceAvoidanceFactor.RawValue > 0)
						{
							// Predicted position after one step at the desired velocity, compared
							// with the current waypoint, to fade avoidance out near waypoints.
							long dx = entry->Position.X.RawValue + (entry->DesiredVelocity.X.RawValue * deltaTime.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) - avoidanceTarget.X.RawValue;
							long dy = entry->Position.Z.RawValue + (entry->DesiredVelocity.Y.RawValue * deltaTime.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) - avoidanceTarget.Z.RawValue;
							long dd = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS);

							long avoidanceRadius = Math.Max(0, config.AvoidanceRadius.RawValue);
							// Fade radius is ReduceAvoidanceFactor × AvoidanceRadius. Inside it,
							// the factor is (squared distance / fade radius)², clamped to
							// [deltaTime, 1]. For example, fade radius 2 and squared distance 1
							// give 0.5² = 0.25, so only a quarter of the avoidance correction is
							// applied.
							long falloffTargetRadius = config.ReduceAvoidanceFactor.RawValue * avoidanceRadius + FP_0_50 >> FP.FRACTIONAL_BITS;

							if(dd < (falloffTargetRadius * falloffTargetRadius + FP_0_50 >> FP.FRACTIONAL_BITS))
							{
								// Calculate squared factor
								long factor = ((dd << FP.FRACTIONAL_BITS) / falloffTargetRadius);
								factor = factor * factor + FP_0_50 >> FP.FRACTIONAL_BITS;

								if(factor < deltaTime.RawValue)
								{
									factor = deltaTime.RawValue;
								}
								else if(factor > FP._1.RawValue)
								{
									factor = FP._1.RawValue;
								}

								// Blends from the desired velocity toward the avoidance velocity
								// by factor.
								velocity.X.RawValue = entry->DesiredVelocity.X.RawValue + ((velocity.X.RawValue - entry->DesiredVelocity.X.RawValue) * factor + FP_0_50 >> FP.FRACTIONAL_BITS);
								velocity.Y.RawValue = entry->DesiredVelocity.Y.RawValue + ((velocity.Y.RawValue - entry->DesiredVelocity.Y.RawValue) * factor + FP_0_50 >> FP.FRACTIONAL_BITS);
							}
						}

						var avoidanceMag = (velocity.X.RawValue * velocity.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) + (velocity.Y.RawValue * velocity.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
						avoidanceMag = FPMath.SqrtRaw(avoidanceMag);

						// Update desired direction
						if(avoidanceMag > 0)
						{
							// The heading is the normalised avoidance velocity. Speed never rises
							// above the desired speed, so avoidance only slows agents down.
							dirx = (velocity.X.RawValue << FP.FRACTIONAL_BITS) / avoidanceMag;
							diry = (velocity.Y.RawValue << FP.FRACTIONAL_BITS) / avoidanceMag;

							desiredSpeed.RawValue = Math.Min(Math.Max(0, avoidanceMag), desiredSpeed.RawValue);
						}
						else
						{
							return entry->DesiredDirection;
						}
					}
					else
					{
						return entry->DesiredDirection;
					}
					break;
				case AvoidanceType.None:
					return entry->DesiredDirection;
			}

			FPVector2 output = default;
			output.X.RawValue = dirx;
			output.Y.RawValue = diry;
			return output;
		}

		/// <summary>
		/// Picks a new velocity from candidate velocities for the agent's obstacles. The first
		/// candidate outside every obstacle it was not built from wins. If none is clear, the
		/// candidate that stays outside the longest prefix of the obstacle list is used. Returns
		/// false only when there are no obstacles or the preferred speed is not positive.
		/// </summary>
		unsafe static bool CalculateAgentAvoidance(FrameThreadSafe f, Entry* entry, NavMeshAgentConfig config, FP deltaTime, FPVector2 preferredVelocity, FP preferredSpeed, ref FPVector2 newVelocity)
		{
			if(entry->VoStart == default)
				return false;

			if(preferredSpeed.RawValue <= 0)
				return false;

			FP preferredDistanceSqr = default;
			// Squared preferred speed, the radius of the circle that candidates must stay inside.
			preferredDistanceSqr.RawValue = preferredSpeed.RawValue * preferredSpeed.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS;

			ThreadLocal threadLocal = GetThreadLocal(f);

			// Candidate 0 is always the unchanged preferred velocity with zero correction, so it
			// is tried first and wins whenever it is already clear.
			threadLocal.VelocityCandidates[0].Index1 = -1;
			threadLocal.VelocityCandidates[0].Index2 = -1;
			threadLocal.VelocityCandidates[0].Correction.RawValue = 0;
			threadLocal.VelocityCandidates[0].Velocity.X.RawValue = preferredVelocity.X.RawValue;
			threadLocal.VelocityCandidates[0].Velocity.Y.RawValue = preferredVelocity.Y.RawValue;
			int candidateIndex = 1;

			VelocityObstacle* voptr = entry->VoStart;
			int id = 0;
			while(voptr != default) // Find candidates
			{
				// Obstacle ids are assigned in list order and recorded on each candidate, so
				// validation can skip the obstacles that produced it.
				VelocityObstacle.GetCandidates1(preferredVelocity, preferredDistanceSqr, id++, voptr, ref candidateIndex, threadLocal.VelocityCandidates, Math.Min(config.MaxAvoidanceCandidates, threadLocal.VelocityCandidates.Length));
				voptr = voptr->Next;
			}

			// Speed-reducing candidates need both Good quality and permission to reduce speed.
			// Circle intersections need Good, and pairwise edge crossings need Best.
			if(config.AvoidanceQuality >= AvoidanceQuality.Good && config.AvoidanceCanReduceSpeed)
			{
				voptr = entry->VoStart;
				id = 0;
				while(voptr != default) // Find candidates
				{
					VelocityObstacle.GetCandidates0(preferredVelocity, preferredSpeed, preferredDistanceSqr, id++, voptr, ref candidateIndex, threadLocal.VelocityCandidates, Math.Min(config.MaxAvoidanceCandidates, threadLocal.VelocityCandidates.Length));
					voptr = voptr->Next;
				}
			}

			if(config.AvoidanceQuality >= AvoidanceQuality.Good)
			{
				voptr = entry->VoStart;
				id = 0;
				while(voptr != default) // Find candidates
				{
					VelocityObstacle.GetCandidates2(preferredVelocity, preferredDistanceSqr, id++, voptr, ref candidateIndex, threadLocal.VelocityCandidates, Math.Min(config.MaxAvoidanceCandidates, threadLocal.VelocityCandidates.Length));
					voptr = voptr->Next;
				}
			}

			if(config.AvoidanceQuality >= AvoidanceQuality.Best)
			{
				voptr = entry->VoStart;
				int id1 = 0;
				while(voptr != default && voptr->Next != default)
				{
					var voptr2 = voptr->Next;
					int id2 = 0;
					while(voptr2 != default)
					{
						VelocityObstacle.GetCandidates3(preferredVelocity, preferredDistanceSqr, id1, voptr, id2, voptr2, ref candidateIndex, threadLocal.VelocityCandidates, Math.Min(config.MaxAvoidanceCandidates, threadLocal.VelocityCandidates.Length));
						id2++;
						voptr2 = voptr2->Next;
					}
					id1++;
					voptr = voptr->Next;
				}
			}

			// Sorting starts at index 1 so the preferred velocity stays first. The remaining
			// candidates are ordered by how little they change the preferred velocity.
			if(candidateIndex > 1)
				Quicksort(threadLocal.VelocityCandidates, 1, candidateIndex - 1);

			newVelocity.X.RawValue = preferredVelocity.X.RawValue;
			newVelocity.Y.RawValue = preferredVelocity.Y.RawValue;

			// maxIndex records the highest obstacle id at which a blocked candidate was first
			// stopped. The strict comparison keeps the earlier, cheaper candidate when ids tie.
			int maxIndex = -1;
			for(int i = 0; i < candidateIndex; i++)
			{
				bool clear = true;
				voptr = entry->VoStart;
				id = 0;

				while(voptr != default)
				{
					// Obstacles that generated this candidate are not tested against it, because
					// the candidate lies on their edges.
					if(threadLocal.VelocityCandidates[i].Index1 == id ||
					   threadLocal.VelocityCandidates[i].Index2 == id)
					{
						id++;
						voptr = voptr->Next;
						continue;
					}

					// A truncated obstacle ignores candidates whose length is at or under
					// TruncationLength, so slow velocities toward a stationary agent are allowed.
					if(voptr->TruncationLength.RawValue > 0)
					{
						var dx = threadLocal.VelocityCandidates[i].Velocity.X.RawValue;
						var dy = threadLocal.VelocityCandidates[i].Velocity.Y.RawValue;
						var distSq = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS);
						var lenSq = voptr->TruncationLength.RawValue * voptr->TruncationLength.RawValue;

						if(distSq <= (lenSq + FP_0_50 >> FP.FRACTIONAL_BITS))
						{
							id++;
							voptr = voptr->Next;
							continue;
						}
					}

					{
						// The candidate is inside the cone when it lies left of Right and right of
						// Left relative to Apex, as shown by the signs of the two cross products.
						var dx = threadLocal.VelocityCandidates[i].Velocity.X.RawValue - voptr->Apex.X.RawValue;
						var dy = threadLocal.VelocityCandidates[i].Velocity.Y.RawValue - voptr->Apex.Y.RawValue;
						var dx1 = (voptr->Right.X.RawValue * dy + FP_0_50 >> FP.FRACTIONAL_BITS) - (voptr->Right.Y.RawValue * dx + FP_0_50 >> FP.FRACTIONAL_BITS);
						if(dx1 > 0)
						{
							var dx2 = (voptr->Left.X.RawValue * dy + FP_0_50 >> FP.FRACTIONAL_BITS) - (voptr->Left.Y.RawValue * dx + FP_0_50 >> FP.FRACTIONAL_BITS);
							if(dx2 < 0)
							{
								// Candidate does not satisify all VOs
								clear = false;
								if(id > maxIndex)
								{
									maxIndex = id;
									newVelocity.X.RawValue = threadLocal.VelocityCandidates[i].Velocity.X.RawValue;
									newVelocity.Y.RawValue = threadLocal.VelocityCandidates[i].Velocity.Y.RawValue;
								}
								break;
							}
						}
					}

					id++;
					voptr = voptr->Next;
				}

				// The first clear candidate in sorted order wins and the search stops.
				if(clear)
				{
					newVelocity.X.RawValue = threadLocal.VelocityCandidates[i].Velocity.X.RawValue;
					newVelocity.Y.RawValue = threadLocal.VelocityCandidates[i].Velocity.Y.RawValue;
					break;
				}
			}

			return true;
		}

		/// <summary>
		/// Per-agent work before movement: search when there are no waypoints, load the current
		/// waypoint, decide whether it has been reached, and, for agents updating this tick, try
		/// line-of-sight skipping and the repath timeout. Returns false only when a search fails,
		/// after clearing the agent and flagging SearchFailed for the main-thread callback.
		/// </summary>
		unsafe static bool PreUpdate(FrameThreadSafe f, Entry* entry, NavMeshAgentConfig config, NavMesh navmesh, FP deltaTime, long maxHeightDelta)
		{
			NavMeshPathfinder* pathfinderAgent = entry->PathfinderAgent;

			entry->CurrentWaypoint.X.RawValue = 0;
			entry->CurrentWaypoint.Y.RawValue = 0;
			entry->CurrentWaypoint.Z.RawValue = 0;

			ThreadLocal threadLocal = GetThreadLocal(f);
			threadLocal.AllocateMailboxBuffer(navmesh);

			// No waypoints means no path yet, or a path that was reset, so a new search runs now
			// on this worker's PathFinder.
			if(pathfinderAgent->_waypointCount == 0)
			{
				if(!SearchPath(f, threadLocal.PathFinder, pathfinderAgent, entry, config, navmesh))
				{
					pathfinderAgent->Clear((FrameBase)f, entry);
					entry->Flags |= Entry.AgentFlags.SearchFailed;
					return false;
				}
			}

			entry->CurrentWaypoint = pathfinderAgent->GetWaypoint((FrameBase)f, pathfinderAgent->_waypointIndex);
			var currentWaypointFlags = pathfinderAgent->GetWaypointFlags((FrameBase)f, pathfinderAgent->_waypointIndex);

			long dx = 0;
			long dy = 0;
			long dz = 0;
			long dd = 0;

			// Toward the target, the distance is measured to the exact internal target; otherwise
			// it is measured to the waypoint. Horizontal distance is used unless the waypoint ends
			// a link, where height is included. Reach flags change only in the non-target branch.
			if((currentWaypointFlags & WaypointFlag.Target) == WaypointFlag.Target)
			{
				dx = pathfinderAgent->_internalTarget.X.RawValue - entry->Position.X.RawValue;
				dy = pathfinderAgent->_internalTarget.Y.RawValue - entry->Position.Y.RawValue;
				dz = pathfinderAgent->_internalTarget.Z.RawValue - entry->Position.Z.RawValue;
				dd = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dz * dz + FP_0_50 >> FP.FRACTIONAL_BITS);
				if((currentWaypointFlags & WaypointFlag.LinkEnd) == WaypointFlag.LinkEnd)
				{
					dd += (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS);
				}
			}
			else
			{
				dx = entry->CurrentWaypoint.X.RawValue - entry->Position.X.RawValue;
				dy = entry->CurrentWaypoint.Y.RawValue - entry->Position.Y.RawValue;
				dz = entry->CurrentWaypoint.Z.RawValue - entry->Position.Z.RawValue;
				dd = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dz * dz + FP_0_50 >> FP.FRACTIONAL_BITS);
				if((currentWaypointFlags & WaypointFlag.LinkEnd) == WaypointFlag.LinkEnd)
				{
					dd += (dy * dy + FP_0_50 >> FP.FRACTIONAL_BITS);
				}

				// The reach radius is the squared distance moved last tick, set by
				// UpdatePathfinderWaypointDetection. When the agent did not move it falls back to
				// the config's default detection distance.
				long range = pathfinderAgent->_waypointDetectionDistanceSqr.RawValue;
				if(range == 0)
				{
					range = config.DefaultWaypointDetectionDistance.RawValue * config.DefaultWaypointDetectionDistance.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS;
				}

				bool done = false;
				if(pathfinderAgent->WaypointIndex < pathfinderAgent->_waypointCount)
				{
					// Reached when within the reach radius and within the waypoint height
					// threshold.
					done = Math.Abs(dy) < maxHeightDelta && !(dd > range);

					// Axis detection, within WaypointDetectionAxisExtend: the waypoint counts as
					// passed once the agent crosses the line through a point shifted from the
					// waypoint toward the previous waypoint by the axis offset. For example,
					// waypoint (0,0), previous (-4,0) and offset 0.5 put that point at (-0.5,0);
					// an agent at (0.2,0) gives 0.7 × -3.5 < 0, which counts as reached.
					if(!done && config.EnableWaypointDetectionAxis)
					{
						if(dd <= (config.WaypointDetectionAxisExtend.RawValue * config.WaypointDetectionAxisExtend.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS))
						{
							var p = pathfinderAgent->GetWaypoint((FrameBase)f, pathfinderAgent->_waypointIndex - 1);
							long dx1 = p.X.RawValue - entry->CurrentWaypoint.X.RawValue;
							long dz1 = p.Z.RawValue - entry->CurrentWaypoint.Z.RawValue;
							long axisR1 = (dx1 * dx1 + FP_0_50 >> FP.FRACTIONAL_BITS) + (dz1 * dz1 + FP_0_50 >> FP.FRACTIONAL_BITS);
							if(axisR1 > 0)
							{
								axisR1 = FPMath.SqrtRaw(axisR1);
								dx1 = (dx1 << 16) / axisR1;
								dz1 = (dz1 << 16) / axisR1;
								long offset_x = entry->CurrentWaypoint.X.RawValue + (dx1 * config.WaypointDetectionAxisOffset.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
								long offset_z = entry->CurrentWaypoint.Z.RawValue + (dz1 * config.WaypointDetectionAxisOffset.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
								dx = (entry->Position.X.RawValue - offset_x) * (p.X.RawValue - offset_x) + FP_0_50 >> FP.FRACTIONAL_BITS;
								dz = (entry->Position.Z.RawValue - offset_z) * (p.Z.RawValue - offset_z) + FP_0_50 >> FP.FRACTIONAL_BITS;
								done = (dx + dz) < 0;
							}
						}
					}
				}

				if(done)
				{
					entry->Flags |= Entry.AgentFlags.WaypointReached;
				}
				else
				{
					entry->Flags &= ~Entry.AgentFlags.WaypointReached;
				}

			}

			// Agents still travelling, and updating this tick, try to skip ahead by line of sight
			// and advance the repath timer.
			if((entry->Flags & Entry.AgentFlags.WaypointReached) == 0 && (entry->Flags & Entry.AgentFlags.UpdateThisTick) == Entry.AgentFlags.UpdateThisTick)
			{
				LineOfSightLogic((FrameBase)f, pathfinderAgent, entry, dd, config, navmesh, threadLocal);                
				// A positive MaxRepathTimeout forces a new search once the time spent on one
				// waypoint reaches it. Waypoints that end a link are exempt, so an agent is never
				// re-pathed partway across a link.
				if(config.MaxRepathTimeout.RawValue > 0)
				{
					pathfinderAgent->_ttl.RawValue += deltaTime.RawValue;
					if(pathfinderAgent->_ttl.RawValue >= config.MaxRepathTimeout.RawValue)
					{
						if(!pathfinderAgent->CurrentWaypointHasFlag((FrameBase)f, WaypointFlag.LinkEnd))
						{
							pathfinderAgent->ResetWaypoints((FrameBase)f);
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Shortcut check: when dynamic line of sight is on, or the agent is within the configured
		/// range of its waypoint, advance to the next waypoint if it is directly visible. On the
		/// last waypoint of a longer path, collapse the path to position → target if the target is
		/// visible. Either success restarts the repath timer.
		/// </summary>
		internal unsafe static void LineOfSightLogic(FrameBase f, NavMeshPathfinder* pathfinderAgent, Entry* entry, long sqrDistanceRaw, NavMeshAgentConfig config, NavMesh navmesh, ThreadLocal threadLocal)
		{
			if(config.DynamicLineOfSight || sqrDistanceRaw < (config.DynamicLineOfSightWaypointRange.RawValue * config.DynamicLineOfSightWaypointRange.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS))
			{
				if(pathfinderAgent->_waypointIndex < pathfinderAgent->_waypointCount-1)
				{
					var next = pathfinderAgent->GetWaypoint(f, pathfinderAgent->_waypointIndex + 1);
					if(navmesh.LineOfSight(entry->Position, next, entry->RegionMask))
					{
						pathfinderAgent->_waypointIndex++;
						entry->CurrentWaypoint = next;
						pathfinderAgent->_ttl.RawValue = 0;
					}
				} else if(pathfinderAgent->_waypointCount > 2 && pathfinderAgent->CurrentWaypointHasFlag(f, WaypointFlag.Target))
				{
					// Replaces the remaining path with two waypoints, the current position and the
					// target, and points the index at the target.
					if(navmesh.LineOfSight(entry->Position, pathfinderAgent->_internalTarget, entry->RegionMask))
					{
						entry->CurrentWaypoint = pathfinderAgent->_internalTarget;
						pathfinderAgent->ResetWaypoints(f);
						pathfinderAgent->AddWaypoint(f, entry->Position, 0, -1);
						pathfinderAgent->AddWaypoint(f, pathfinderAgent->_internalTarget, WaypointFlag.Target, -1);
						pathfinderAgent->_waypointIndex = 1;
						pathfinderAgent->_ttl.RawValue = 0;
					}
				}
			}
		}

		/// <summary>
		/// Sets the desired heading and velocity toward the current waypoint in XZ at the steering
		/// agent's maximum speed. For example, a waypoint 3 and 4 away gives direction (0.6, 0.8),
		/// and a max speed of 2 gives velocity (1.2, 1.6).
		/// </summary>
		unsafe static void UpdateDesiredVelocity(FrameBase f, Entry* entry)
		{
			{
				// Assign a velocity for the agent
				var currentWaypoint = entry->CurrentWaypoint.XZ;

				long dx = currentWaypoint.X.RawValue - entry->Position.X.RawValue;
				long dz = currentWaypoint.Y.RawValue - entry->Position.Z.RawValue;
				var dist = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dz * dz + FP_0_50 >> FP.FRACTIONAL_BITS);
				dist = FPMath.SqrtRaw(dist);

				// Standing exactly on the waypoint gives no direction, so the current steering
				// velocity and speed are reused instead of dividing by zero.
				if(dist == 0)
				{
					entry->DesiredVelocity.X.RawValue = entry->SteeringAgent->Velocity.X.RawValue;
					entry->DesiredVelocity.Y.RawValue = entry->SteeringAgent->Velocity.Y.RawValue;
					entry->DesiredDirection = entry->SteeringAgent->Velocity.Normalized;
					entry->DesiredSpeed = entry->SteeringAgent->CurrentSpeed;
					return;
				}

				entry->DesiredDirection.X.RawValue = (dx << FP.FRACTIONAL_BITS) / dist;
				entry->DesiredDirection.Y.RawValue = (dz << FP.FRACTIONAL_BITS) / dist;

				entry->DesiredVelocity.X.RawValue = entry->DesiredDirection.X.RawValue * entry->SteeringAgent->MaxSpeed.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS;
				entry->DesiredVelocity.Y.RawValue = entry->DesiredDirection.Y.RawValue * entry->SteeringAgent->MaxSpeed.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS;
				entry->DesiredSpeed.RawValue = entry->SteeringAgent->MaxSpeed.RawValue;
			}
		}

		/// <summary>
		/// Runs a search from the entity's position to the pathfinder's internal target and
		/// converts the funnelled path into waypoints. It tags the target and link points, starts
		/// the agent at waypoint 1 (waypoint 0 is the snapped start), and flags Teleport when the
		/// start had to be moved. Returns false when the search fails.
		/// </summary>
		unsafe static bool SearchPath(FrameThreadSafe f, PathFinder pf, NavMeshPathfinder* pathfinderAgent, Entry* e, NavMeshAgentConfig config, NavMesh navmesh)
		{
			ThreadLocal threadLocal = GetThreadLocal(f);

			pathfinderAgent->ResetWaypoints((FrameBase)f);
			using (f.Context.ProfilerContext.GetProfilerForTaskThread(f.Thread).Scope("FindPath #13a0cf"))
			{
				var result = pf.FindPath(f, e->Position, pathfinderAgent->_internalTarget, config.AutomaticTargetCorrection, config.AutomaticTargetCorrectionRadius, e->RegionMask, config.PathQuality, navmesh);
				if(result.Result == FindPathResult.Code.Success)
				{
					// The corrected end becomes the internal target, so the exact-equality test
					// below can recognise the final waypoint.
					pathfinderAgent->_internalTarget = result.CorrectedEndPosition;
					var pathSize = pf.PathSize;
					var path = pf.Path;
					int i = 0;
					bool isLink = false;
					// Copies at most _waypointCapacity waypoints. Longer paths are truncated, and
					// reaching the end of the list later triggers a new search.
					while(pathfinderAgent->_waypointCount < pathfinderAgent->_waypointCapacity && i < pathSize)
					{
						// Line-of-sight funnelling: from the last added waypoint path[i - 1], jump
						// to the farthest later point still visible. For example, if P0 sees P2
						// and P3 but not P4, then i moves from 1 to 3 and P1 and P2 are dropped.
						if(config.LineOfSightFunneling && i > 0)    // Skip waypoints while line of sight exists
						{
							int lh = i + 1;
							while(lh < pathSize)
							{
								if(navmesh.LineOfSight(path[i - 1].Point, path[lh].Point, e->RegionMask, path[i - 1].Index, path[lh].Index))
									++lh;
								else
									break;
							}
							i = lh - 1;
						}

						var waypoint = path[i].Point;
						var flags = (WaypointFlag)0;
						if(waypoint.X.RawValue == pathfinderAgent->_internalTarget.X.RawValue && waypoint.Y.RawValue == pathfinderAgent->_internalTarget.Y.RawValue && waypoint.Z.RawValue == pathfinderAgent->_internalTarget.Z.RawValue)
						{
							flags = WaypointFlag.Target;
						}

						// Link points come in start and end pairs, so consecutive link points
						// alternate between LinkStart and LinkEnd. Any non-link point restarts the
						// alternation.
						if(path[i].Link >= 0)
						{
							if(isLink)
							{
								flags |= WaypointFlag.LinkEnd;
							}
							else
							{
								flags |= WaypointFlag.LinkStart;
							}
							isLink = !isLink;
						}
						else
						{
							isLink = false;
						}

						pathfinderAgent->AddWaypoint((FrameBase)f, waypoint, flags, path[i].Link);
						++i;
					}
					pathfinderAgent->_waypointIndex = 1;
					pathfinderAgent->_ttl = default;

					// A horizontally corrected start means the agent stood off the mesh.
					// MoveEntity then snaps it to waypoint 0.
					if(result.CorrectedStartPosition.X.RawValue != e->Position.X.RawValue || result.CorrectedStartPosition.Z.RawValue != e->Position.Z.RawValue)
						e->Flags |= Entry.AgentFlags.Teleport;
					else
						e->Flags &= ~Entry.AgentFlags.Teleport;

					return true;
				}
				else
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Measures how far the agent actually moved this tick and stores the squared distance as
		/// the next tick's waypoint reach radius. For Callback movement it also rebuilds the
		/// steering velocity from that displacement. For example, moving 0.1 in 1/60 s gives speed
		/// 6 and a reach radius² of 0.01.
		/// </summary>
		unsafe static void UpdatePathfinderWaypointDetection(FrameThreadSafe f, Entry* entry, FPVector3 previousPosition, NavMeshAgentConfig config)
		{
			FPVector2 actualMovementDirection = default;

			switch(config.MovementType)
			{
				case MovementType.Transform:
				case MovementType.Callback:
					{
						if(entry->Transform2D != default)
						{
							actualMovementDirection.X.RawValue = entry->Transform2D->Position.X.RawValue - previousPosition.X.RawValue;
							actualMovementDirection.Y.RawValue = entry->Transform2D->Position.Y.RawValue - previousPosition.Z.RawValue;
						}
						else if(entry->Transform3D != default)
						{
							actualMovementDirection.X.RawValue = entry->Transform3D->Position.X.RawValue - previousPosition.X.RawValue;
							actualMovementDirection.Y.RawValue = entry->Transform3D->Position.Z.RawValue - previousPosition.Z.RawValue;
						}
					}
					break;
			}

			// Callback movement never goes through MoveEntity, so velocity is inferred as
			// displacement / DeltaTime. It is skipped when DeltaTime is 0.
			if(config.MovementType == MovementType.Callback)
			{
				if(f.DeltaTime.RawValue > 0)
				{
					entry->SteeringAgent->_velocity.X.RawValue = (actualMovementDirection.X.RawValue << FP.FRACTIONAL_BITS) / f.DeltaTime.RawValue;
					entry->SteeringAgent->_velocity.Y.RawValue = (actualMovementDirection.Y.RawValue << FP.FRACTIONAL_BITS) / f.DeltaTime.RawValue;
				}
			}

			entry->PathfinderAgent->_waypointDetectionDistanceSqr.RawValue = (actualMovementDirection.X.RawValue * actualMovementDirection.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) + (actualMovementDirection.Y.RawValue * actualMovementDirection.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
		}

		/// <summary>
		/// Moves an agent along a link at maximum speed, clamped to the segment between the
		/// previous position and the link waypoint. Only Transform movement changes position here.
		/// </summary>
		unsafe static void MoveEntityOverLink(FrameThreadSafe f, Entry* entry, NavMeshAgentConfig config, FP deltaTime, long maxHeightDelta)
		{
			// The method reads the waypoint before the current one, so the index must be at least
			// 1.
			Assert.Always(entry->PathfinderAgent->WaypointIndex > 0, entry->PathfinderAgent->WaypointIndex);
			FPVector3 a = entry->Position;
			FPVector3 b = entry->PathfinderAgent->GetWaypoint((FrameBase)f, entry->PathfinderAgent->WaypointIndex);
			var tmp = b - a;
			// Within about 0.316 of the link point (squared distance below 0.1), the segment
			// starts at the previous waypoint instead, so the direction does not collapse to zero
			// near the end.
			if(tmp.SqrMagnitude < FP._0_10)
			{
				a = entry->PathfinderAgent->GetWaypoint((FrameBase)f, entry->PathfinderAgent->WaypointIndex - 1);
				tmp = b - a;
			}
			var velocity = tmp.Normalized * entry->SteeringAgent->MaxSpeed;
			entry->SteeringAgent->_velocity.X.RawValue = velocity.X.RawValue;
			entry->SteeringAgent->_velocity.Y.RawValue = velocity.Z.RawValue;

			switch(config.MovementType)
			{
				case MovementType.Transform:
					{
						var rotation = entry->Rotation;
						var dir = tmp.XZ.Normalized;
						if(dir.X.RawValue != 0 || dir.Y.RawValue != 0)
						{
							// The heading angle is measured from Up and wrapped into (-π, π].
							rotation = FPVector2.RadiansSignedSkipNormalize(FPVector2.Up, dir);
							while(rotation.RawValue > FP.Pi.RawValue)
								rotation.RawValue -= FP.PiTimes2.RawValue;
							while(rotation.RawValue <= -FP.Pi.RawValue)
								rotation.RawValue += FP.PiTimes2.RawValue;
						}

						if (entry->Transform2D != default)
						{
							if (f.Has<Transform2DVertical>(entry->Entity))
							{
								var transform2DVertical = f.GetPointer<Transform2DVertical>(entry->Entity);
								var position = ToVector3(entry->Transform2D->Position, transform2DVertical);

								position.X.RawValue += ((velocity.X.RawValue * deltaTime.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS);
								position.Y.RawValue += ((velocity.Y.RawValue * deltaTime.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS);
								position.Z.RawValue += ((velocity.Z.RawValue * deltaTime.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS);

								// After stepping, the position is projected back onto the link
								// segment so the agent cannot leave it, including in height for 2D
								// agents with vertical data.
								position = FPCollision.ClosestPointOnSegment(position, a, b);
								ApplyToTransform(position, entry->Transform2D, transform2DVertical);
								if(config.AngularSpeed.RawValue > 0)
								{
									entry->Transform2D->Rotation.RawValue = rotation.RawValue;
								}
							}
							else
							{
								entry->Transform2D->Position.X.RawValue += ((velocity.X.RawValue * deltaTime.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS);
								entry->Transform2D->Position.Y.RawValue += ((velocity.Z.RawValue * deltaTime.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS);
								entry->Transform2D->Position = FPCollision.ClosestPointOnSegment(entry->Transform2D->Position, a.XZ, b.XZ);
								if(config.AngularSpeed.RawValue > 0)
								{
									entry->Transform2D->Rotation.RawValue = rotation.RawValue;
								}
							}
						}
						else if (entry->Transform3D != default)
						{
							entry->Transform3D->Position.X.RawValue += ((velocity.X.RawValue * deltaTime.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS);
							entry->Transform3D->Position.Y.RawValue += ((velocity.Y.RawValue * deltaTime.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS);
							entry->Transform3D->Position.Z.RawValue += ((velocity.Z.RawValue * deltaTime.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS);
							entry->Transform3D->Position = FPCollision.ClosestPointOnSegment(entry->Transform3D->Position, a, b);
							if(config.AngularSpeed.RawValue > 0)
							{
								entry->Transform3D->Rotation = FPQuaternion.AngleAxis(rotation * FP.Rad2Deg, -FPVector3.Up);
							}
						}
					}
					break;
				case MovementType.DynamicBody:
				case MovementType.CharacterController3D:
				case MovementType.Callback:
					break;
			}
		}

		/// <summary>
		/// Angular speeds at or above 200, as raw fixed-point, rotate agents instantly toward their
		/// heading.
		/// </summary>
		const long AngularSpeedInstantRotationThreshold = 200 << FP.FRACTIONAL_BITS;

		/// <summary>
		/// Steps a Transform-moved agent. It snaps to the corrected start when flagged, derives a
		/// speed cap from avoidance and auto-braking, accelerates or sets velocity toward the
		/// desired direction, clamps to the cap, turns under the angular speed limit, and then
		/// moves, optionally clamping into the navmesh and resolving height.
		/// </summary>
		unsafe static void MoveEntity(FrameThreadSafe f, Entry* entry, NavMeshAgentConfig config, FP deltaTime, long maxHeightDelta)
		{
			// A search that moved the start puts the agent on waypoint 0, facing its desired
			// direction when rotation is enabled.
			if ((entry->Flags & Entry.AgentFlags.Teleport) == Entry.AgentFlags.Teleport)
			{
				var start = entry->PathfinderAgent->GetWaypoint((FrameBase)f, 0);
				var teleportDirection = FPVector2.RadiansSignedSkipNormalize(FPVector2.Up, entry->DesiredDirection);
				switch (config.MovementType)
				{
					case MovementType.Transform:
						if (entry->Transform2D != default)
						{
							entry->Transform2D->Position.X.RawValue = start.X.RawValue;
							entry->Transform2D->Position.Y.RawValue = start.Z.RawValue;
							if (config.AngularSpeed.RawValue > 0)
							{
							entry->Transform2D->Rotation.RawValue = teleportDirection.RawValue;
							}
						}
						else if (entry->Transform3D != default)
						{
							entry->Transform3D->Position.X.RawValue = start.X.RawValue; 
							entry->Transform3D->Position.Z.RawValue = start.Z.RawValue;
							if(config.AngularSpeed.RawValue > 0)
							{
								entry->Transform3D->Rotation = FPQuaternion.AngleAxis((teleportDirection * FP.Rad2Deg), -FPVector3.Up);
							}
						}
						break;
				}
			}

			// Calculate Velocity
			var maxSpeedRaw = entry->SteeringAgent->MaxSpeed.RawValue;

			// Avoidance may lower the cap to DesiredSpeed but never raise it above MaxSpeed.
			if(config.AvoidanceCanReduceSpeed)
			{
				maxSpeedRaw = Math.Max(0, Math.Min(entry->DesiredSpeed.RawValue, maxSpeedRaw)); // Avoidance can only reduce movment speed
			}

			// Approaching the target within the braking distance scales the cap by sqrt(distance /
			// braking distance). For example, braking distance 4 and distance 1 give a ratio of
			// 0.25 and half speed.
			if(config.AutoBraking && entry->PathfinderAgent->CurrentWaypointHasFlag((FrameBase)f, WaypointFlag.Target))
			{
				long dx = entry->PathfinderAgent->_internalTarget.X.RawValue - entry->Position.X.RawValue;
				long dy = entry->PathfinderAgent->_internalTarget.Y.RawValue - entry->Position.Y.RawValue;
				long dz = entry->PathfinderAgent->_internalTarget.Z.RawValue - entry->Position.Z.RawValue;

				bool heightCheck = Math.Abs(dy) < maxHeightDelta;
				if(heightCheck)
				{
					var distSqr = (dx * dx + FP_0_50 >> FP.FRACTIONAL_BITS) + (dz * dz + FP_0_50 >> FP.FRACTIONAL_BITS);
					if(distSqr <= config.AutoBrakingDistanceSqrRaw)
					{
						var dist = FPMath.SqrtRaw(distSqr);

						var ratioRaw = (dist << FP.FRACTIONAL_BITS) / config.AutoBrakingDistance.RawValue;
						ratioRaw = FPMath.SqrtRaw(ratioRaw);

						maxSpeedRaw = maxSpeedRaw * ratioRaw + FP_0_50 >> FP.FRACTIONAL_BITS;
					}
				}
			}

			// The desired heading as an angle from Up, wrapped into (-π, π].
			var direction = FPVector2.RadiansSignedSkipNormalize(FPVector2.Up, entry->DesiredDirection);
			while(direction.RawValue > FP.Pi.RawValue)
				direction.RawValue -= FP.PiTimes2.RawValue;
			while(direction.RawValue <= -FP.Pi.RawValue)
				direction.RawValue += FP.PiTimes2.RawValue;

			// Limited turning rate: only the part of the desired direction that lines up with the
			// vector built from the current rotation drives the agent, clamped to [0, 1]. An agent
			// facing away from its goal therefore turns before it speeds up.
			if(config.AngularSpeed.RawValue > 0 && config.AngularSpeed.RawValue < AngularSpeedInstantRotationThreshold)
			{
				FPVector2 right = default;
				FPMath.SinCos(entry->Rotation, out FP right0X, out FP right0Y);
				right.X.RawValue = -right0X.RawValue;
				right.Y.RawValue = right0Y.RawValue;

				long dot = (entry->DesiredDirection.X.RawValue * right.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) + (entry->DesiredDirection.Y.RawValue * right.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
				if(dot < 0) dot = 0; else if(dot > FP._1.RawValue) dot = FP._1.RawValue;

				if(entry->SteeringAgent->Acceleration.RawValue > 0)
				{
					// Acceleration is scaled by DeltaTime and config.UpdateInterval and added
					// along the rotation vector, not along the desired direction.
					var s = (((dot * entry->SteeringAgent->Acceleration.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) * f.DeltaTime.RawValue) + FP_0_50 >> FP.FRACTIONAL_BITS) * config.UpdateInterval;
					entry->SteeringAgent->_velocity.X.RawValue += (right.X.RawValue * s) + FP_0_50 >> FP.FRACTIONAL_BITS;
					entry->SteeringAgent->_velocity.Y.RawValue += (right.Y.RawValue * s) + FP_0_50 >> FP.FRACTIONAL_BITS;
				}
				else
				{
					var s = dot * maxSpeedRaw + FP_0_50 >> FP.FRACTIONAL_BITS;
					entry->SteeringAgent->_velocity.X.RawValue = (entry->DesiredDirection.X.RawValue * s) + FP_0_50 >> FP.FRACTIONAL_BITS;
					entry->SteeringAgent->_velocity.Y.RawValue = (entry->DesiredDirection.Y.RawValue * s) + FP_0_50 >> FP.FRACTIONAL_BITS;
				}
			}
			else
			{
				// Unlimited or instant turning: accelerate along the desired direction, or without
				// acceleration move at the capped speed directly.
				if(entry->SteeringAgent->Acceleration.RawValue > 0)
				{
					var s = (entry->SteeringAgent->Acceleration.RawValue * f.DeltaTime.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) * config.UpdateInterval;
					entry->SteeringAgent->_velocity.X.RawValue += (entry->DesiredDirection.X.RawValue * s) + FP_0_50 >> FP.FRACTIONAL_BITS;
					entry->SteeringAgent->_velocity.Y.RawValue += (entry->DesiredDirection.Y.RawValue * s) + FP_0_50 >> FP.FRACTIONAL_BITS;
				}
				else
				{
					entry->SteeringAgent->_velocity.X.RawValue = (entry->DesiredDirection.X.RawValue * maxSpeedRaw) + FP_0_50 >> FP.FRACTIONAL_BITS;
					entry->SteeringAgent->_velocity.Y.RawValue = (entry->DesiredDirection.Y.RawValue * maxSpeedRaw) + FP_0_50 >> FP.FRACTIONAL_BITS;
				}
			}

			{
				// A zero cap stops the agent. Otherwise velocity longer than the cap is rescaled
				// to it; for example, (3, 4) with cap 2 becomes (1.2, 1.6).
				if(maxSpeedRaw == 0)
				{
					entry->SteeringAgent->_velocity.X.RawValue = 0;
					entry->SteeringAgent->_velocity.Y.RawValue = 0;
				}
				else
				{
					var currentSpeedSqrRaw = (entry->SteeringAgent->_velocity.X.RawValue * entry->SteeringAgent->_velocity.X.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS) + (entry->SteeringAgent->_velocity.Y.RawValue * entry->SteeringAgent->_velocity.Y.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
					if(currentSpeedSqrRaw > (maxSpeedRaw * maxSpeedRaw + FP_0_50 >> FP.FRACTIONAL_BITS))
					{
						currentSpeedSqrRaw = FPMath.SqrtRaw(currentSpeedSqrRaw);
						if(currentSpeedSqrRaw > 0)
						{
							entry->SteeringAgent->_velocity.X.RawValue = (entry->SteeringAgent->_velocity.X.RawValue << FP.FRACTIONAL_BITS) / currentSpeedSqrRaw;
							entry->SteeringAgent->_velocity.Y.RawValue = (entry->SteeringAgent->_velocity.Y.RawValue << FP.FRACTIONAL_BITS) / currentSpeedSqrRaw;

							entry->SteeringAgent->_velocity.X.RawValue = entry->SteeringAgent->_velocity.X.RawValue * maxSpeedRaw + FP_0_50 >> FP.FRACTIONAL_BITS;
							entry->SteeringAgent->_velocity.Y.RawValue = entry->SteeringAgent->_velocity.Y.RawValue * maxSpeedRaw + FP_0_50 >> FP.FRACTIONAL_BITS;
						}
						else
						{
							entry->SteeringAgent->_velocity.X.RawValue = 0;
							entry->SteeringAgent->_velocity.Y.RawValue = 0;
						}
					}
				}
			}

			// Calculate angle
			if(config.AngularSpeed.RawValue >= AngularSpeedInstantRotationThreshold)    // instant rotation
			{
				if(entry->Transform2D != default)
				{
					entry->Transform2D->Rotation.RawValue = direction.RawValue;
				}
				else if(entry->Transform3D != default)
				{
					entry->Transform3D->Rotation = FPQuaternion.AngleAxis(direction * FP.Rad2Deg, -FPVector3.Up);
				}
			}
			else if(config.AngularSpeed.RawValue > 0)
			{
				if(entry->Transform2D != default)
				{
					long diff = 0;
					// Signed shortest angle to the heading, limited per tick to DeltaTime ×
					// AngularSpeed. For example, 3 rad/s at 1/60 s allows 0.05 radians.
					long targetDiff = FPMath.AngleBetweenRadiansRaw(entry->Rotation.RawValue, direction.RawValue);

					if(targetDiff > 0)
					{
						diff = f.DeltaTime.RawValue * config.AngularSpeed.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS;
						diff = Math.Min(diff, targetDiff);
					}
					else if(targetDiff < 0)
					{
						diff = -(f.DeltaTime.RawValue * config.AngularSpeed.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
						diff = Math.Max(diff, targetDiff);
					}

					entry->Transform2D->Rotation.RawValue += diff;
					var dir = entry->Transform2D->Up;
					// Velocity is projected onto the new facing, so a turning agent moves only
					// along where it faces.
					entry->SteeringAgent->_velocity = dir * FPVector2.Dot(dir, entry->SteeringAgent->_velocity);
				}
				else if(entry->Transform3D != default)
				{
					var rot = FPQuaternion.AngleAxis(direction * FP.Rad2Deg, -FPVector3.Up);
					// 3D agents turn with RotateTowards. The radian rate is converted to degrees,
					// and velocity is then projected onto the new forward direction in XZ.
					entry->Transform3D->Rotation = FPQuaternion.RotateTowards(entry->Transform3D->Rotation, rot, f.DeltaTime * config.AngularSpeed * FP.Rad2Deg);
					var dir = (entry->Transform3D->Rotation * FPVector3.Forward).XZ;
					entry->SteeringAgent->_velocity = dir * FPVector2.Dot(dir, entry->SteeringAgent->_velocity);
				}
			}

			// Move agent
			switch(config.MovementType)
			{
				case MovementType.Transform:
					{
						// The source position is read from whichever transform exists, with 2D Y
						// mapped to world Z.
						FPVector2 src = default;
						if(entry->Transform2D != default)
						{
							src.X.RawValue = entry->Transform2D->Position.X.RawValue;
							src.Y.RawValue = entry->Transform2D->Position.Y.RawValue;
						}
						else if(entry->Transform3D != default)
						{
							src.X.RawValue = entry->Transform3D->Position.X.RawValue;
							src.Y.RawValue = entry->Transform3D->Position.Z.RawValue;
						}

						FPVector2 dest = default;
						dest.X.RawValue = src.X.RawValue + (entry->SteeringAgent->_velocity.X.RawValue * deltaTime.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);
						dest.Y.RawValue = src.Y.RawValue + (entry->SteeringAgent->_velocity.Y.RawValue * deltaTime.RawValue + FP_0_50 >> FP.FRACTIONAL_BITS);

						NavMesh navmesh = default;
						ThreadLocal tl = default;
						// Unless the agent is on a link, the step is corrected back onto the
						// navmesh. The navmesh and thread-local fetched here are reused by the
						// vertical lookup below.
						if(config.ClampAgentToNavmesh && ((entry->Flags & Entry.AgentFlags.IsOnLink) == 0))
						{
							navmesh = f.FindAsset<NavMesh>(entry->PathfinderAgent->_navMeshID);
							tl = GetThreadLocal(f);
							tl.AllocateMailboxBuffer(navmesh);
							dest = navmesh.MovePositionIntoNavmesh(src, dest, config.ClampAgentToNavmeshCorrection, entry->RegionMask, tl.Mailbox); // To prevent drift over an edge or link
						}

						if(entry->Transform2D != default)
						{
							entry->Transform2D->Position.X.RawValue = dest.X.RawValue;
							entry->Transform2D->Position.Y.RawValue = dest.Y.RawValue;
							if(f.Has<Transform2DVertical>(entry->Entity))
							{
								var transform2DVertical = f.GetPointer<Transform2DVertical>(entry->Entity);
								var updatedPosition = ToVector3(dest, transform2DVertical);
								if(navmesh.IsNull())
									navmesh = f.FindAsset<NavMesh>(entry->PathfinderAgent->_navMeshID);

								// 2D agents with vertical data use their own height, but never
								// less than the navmesh's minimum agent radius.
								var height = Math.Max(navmesh.MinAgentRadius.RawValue, transform2DVertical->Height.RawValue);
							
								if (TryGetVerticalPositionRaw(f, entry, config.VerticalPositioning, updatedPosition, height, ref navmesh, ref tl, out long verticalPosition))
								{
									transform2DVertical->Position.RawValue = verticalPosition;
								}
							}
						}
						else if(entry->Transform3D != default)
						{
							entry->Transform3D->Position.X.RawValue = dest.X.RawValue;
							entry->Transform3D->Position.Z.RawValue = dest.Y.RawValue;
							if(navmesh.IsNull())
								navmesh = f.FindAsset<NavMesh>(entry->PathfinderAgent->_navMeshID);

							// radius + radius + radius / 4
							var height = navmesh.MinAgentRadius.RawValue + navmesh.MinAgentRadius.RawValue + (navmesh.MinAgentRadius.RawValue >> 2);
							// For example, a MinAgentRadius of 0.4 gives a lookup height of 0.9.
							// Only Y is written, and only when the lookup succeeds.
							if(TryGetVerticalPositionRaw(f, entry, config.VerticalPositioning, entry->Transform3D->Position, height, ref navmesh, ref tl, out long verticalPosition))
							{
								entry->Transform3D->Position.Y.RawValue = verticalPosition;
							}
						}	
					}
					break;
				case MovementType.DynamicBody:
				case MovementType.CharacterController3D:
				case MovementType.Callback:
					break;
			}
		}

		/// <summary>
		/// Finds a height for position without changing it. The Navmesh mode takes the closest
		/// navmesh point within half of heightRaw; the Physics mode casts 100 units down from
		/// heightRaw above. Navmesh and thread-local are fetched lazily through the refs so the
		/// caller can reuse them. Returns false when nothing is found or positioning is None.
		/// </summary>
		unsafe static bool TryGetVerticalPositionRaw(FrameThreadSafe f, Entry* entry, VerticalPositioningType verticalPositioningType, FPVector3 position, long heightRaw, ref NavMesh navmesh, ref ThreadLocal threadLocal, out long result)
		{
			result = 0;
			switch(verticalPositioningType)
			{
				case VerticalPositioningType.Navmesh:
					{
						if(navmesh.IsNull())
							navmesh = f.FindAsset<NavMesh>(entry->PathfinderAgent->_navMeshID);

						if(threadLocal == default)
						{
							threadLocal = GetThreadLocal(f);
							threadLocal.AllocateMailboxBuffer(navmesh);
						}

						FP height = FP.FromRaw(heightRaw >> 1);
						if(navmesh.FindClosestTriangle(position, height, entry->RegionMask, out var triangleIndex, out var closestPoint, threadLocal.Mailbox))
						{
							result = closestPoint.Y.RawValue;
							return true;
						}
					}
					break;
				case VerticalPositioningType.Physics:
					{
						position.Y.RawValue += heightRaw;
						var raycast = f.Physics3D.Raycast(position, FPVector3.Down, FP._100);
						if(raycast != null)
						{
							result = raycast.Value.Point.Y.RawValue;
							return true;
						}
					}
					break;
			}
			return false;
		}

		/// <summary>
		/// Maps a 2D position plus vertical height to world space: X stays X, the vertical height
		/// becomes Y, and 2D Y becomes Z.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe static FPVector3 ToVector3(FPVector2 position, Transform2DVertical* transform2DVertical)
		{
			FPVector3 result = default;
			result.X.RawValue = position.X.RawValue;
			result.Y.RawValue = transform2DVertical->Position.RawValue;
			result.Z.RawValue = position.Y.RawValue;
			return result;
		}

		/// <summary>
		/// Inverse of ToVector3: writes world X and Z to the 2D transform and world Y to the
		/// vertical component.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe static void ApplyToTransform(FPVector3 position, Transform2D* transform, Transform2DVertical* transform2DVertical)
		{
			transform->Position.X.RawValue = position.X.RawValue;
			transform2DVertical->Position.RawValue = position.Y.RawValue;
			transform->Position.Y.RawValue = position.Z.RawValue;
		}



		#endregion
	}
}

#pragma warning restore 1591
