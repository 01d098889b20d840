/*
 * Holds one solver constraint in a fixed 552-byte explicit layout: a flags word, an island link,
 * two per-body impulse slots, and a union starting at byte 128. The collision and joint constraint
 * kinds in that union share the same bytes, so writing one kind overwrites the others. The Boolean
 * properties each read or write a single bit of Flags, and the joint solvers use them to mark a
 * constraint to be skipped or to report that no correction was needed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics3D
{
    [StructLayout(LayoutKind.Explicit)]
    unsafe internal struct ConstraintData
    {
        /// <summary>
        /// Matches the FieldOffset of every union member below; the offsets before it leave 56
        /// bytes for each impulse slot.
        /// </summary>
        internal const Int32 OverlapStart = 128;

        /// <summary>
        /// Leaves 424 bytes after OverlapStart for the union; DistanceJointConstraint.SIZE is 224,
        /// for example.
        /// </summary>
        public const Int32 SIZE = 552;
        [FieldOffset(0)] public ConstraintFlags Flags;
        [FieldOffset(8)] public Int64 NextInIslandAdr;
        /// <summary>
        /// Body A's linear and angular impulse from the latest solve call; the distance joint
        /// writes ImpulsesB only when B has a dynamic body.
        /// </summary>
        [FieldOffset(16)] public EntrySolverImpulses ImpulsesA;
        [FieldOffset(72)] public EntrySolverImpulses ImpulsesB;
        [FieldOffset(128), Quantum.Core.FieldOverlap(128)] public CollisionConstraintData CollisionCst;
        [FieldOffset(128), Quantum.Core.FieldOverlap(128)] public JointConstraint JointCst;
        [FieldOffset(128), Quantum.Core.FieldOverlap(128)] public DistanceJointConstraint DistanceJointCst;
        [FieldOffset(128), Quantum.Core.FieldOverlap(128)] public SpringJointConstraint SpringJointCst;
        [FieldOffset(128), Quantum.Core.FieldOverlap(128)] public HingeJointConstraint HingeJointCst;

        /// <summary>
        /// Each setter ORs the bit in or ANDs with its complement, so the other flags keep their
        /// values; each getter tests that one bit.
        /// </summary>
        public Boolean IgnoreVelocitySolver
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => (Flags & ConstraintFlags.IgnoreVelocitySolver) == ConstraintFlags.IgnoreVelocitySolver;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Flags = value ? (Flags | ConstraintFlags.IgnoreVelocitySolver) : (Flags & ~ConstraintFlags.IgnoreVelocitySolver);
        }

        public Boolean IgnorePositionSolver
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => (Flags & ConstraintFlags.IgnorePositionSolver) == ConstraintFlags.IgnorePositionSolver;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Flags = value ? (Flags | ConstraintFlags.IgnorePositionSolver) : (Flags & ~ConstraintFlags.IgnorePositionSolver);
        }

        public Boolean WasSolved
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => (Flags & ConstraintFlags.WasSolved) == ConstraintFlags.WasSolved;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Flags = value ? (Flags | ConstraintFlags.WasSolved) : (Flags & ~ConstraintFlags.WasSolved);
        }

        public Boolean HasDynamicBodyA
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => (Flags & ConstraintFlags.HasDynamicBodyA) == ConstraintFlags.HasDynamicBodyA;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Flags = value ? (Flags | ConstraintFlags.HasDynamicBodyA) : (Flags & ~ConstraintFlags.HasDynamicBodyA);
        }

        public Boolean HasDynamicBodyB
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => (Flags & ConstraintFlags.HasDynamicBodyB) == ConstraintFlags.HasDynamicBodyB;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Flags = value ? (Flags | ConstraintFlags.HasDynamicBodyB) : (Flags & ~ConstraintFlags.HasDynamicBodyB);
        }
    }
}
