/*
 * Gathers the simulation-wide core state into one struct whose fields sit at explicit byte
 * offsets. This keeps its size and layout fixed at SIZE bytes with 8-byte alignment, and
 * GetHashCode folds every field into a single hash.
 */
using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum
{
	[StructLayout(LayoutKind.Explicit)]
	public struct GlobalsCore
	{
		[FieldOffset(0)]
		public AssetRef<Map> Map;

		[FieldOffset(8)]
		public FP DeltaTime;

		[FieldOffset(16)]
		public NavMeshRegionMask NavMeshRegions;

		[FieldOffset(80)]
		public PhysicsEngineState PhysicsState2D;

		[FieldOffset(96)]
		public PhysicsEngineState PhysicsState3D;

		[FieldOffset(112)]
		public RNGSession RngSession;

		[FieldOffset(128)]
		public FrameMetaData FrameMetaData;

		[FieldOffset(176)]
		public BitSet1024 Systems;

		[FieldOffset(304)]
		public PhysicsSceneSettings PhysicsSettings;

		[FieldOffset(600)]
		public Int32 PlayerConnectedCount;

		/// <summary>
		/// PlayerConnectedCount starts at offset 600 and ends at 604; rounding up to the 8-byte
		/// ALIGNMENT gives 608.
		/// </summary>
		public const Int32 SIZE = 608;

		public const Int32 ALIGNMENT = 8;

		public override Int32 GetHashCode()
		{
			unchecked
			{
				// Each field is folded in as hash times 31 plus its own hash, starting from 151,
				// and unchecked lets that wrap on overflow instead of throwing.
				var hash = 151; // PRIME
				hash = hash * 31 + Map.GetHashCode();
				hash = hash * 31 + DeltaTime.GetHashCode();
				hash = hash * 31 + NavMeshRegions.GetHashCode();
				hash = hash * 31 + PhysicsState2D.GetHashCode();
				hash = hash * 31 + PhysicsState3D.GetHashCode();
				hash = hash * 31 + RngSession.GetHashCode();
				hash = hash * 31 + FrameMetaData.GetHashCode();
				hash = hash * 31 + Systems.GetHashCode();
				hash = hash * 31 + PhysicsSettings.GetHashCode();
				hash = hash * 31 + PlayerConnectedCount.GetHashCode();
				return hash;
			}
		}
	}
}
