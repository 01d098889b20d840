/*
 * Holds one solver constraint in a fixed 288-byte block: a flag word, a link value for the next
 * constraint in the same island, one impulse record per body, and a union region from offset 80
 * where the collision or joint layouts overlap. Solvers write their results into ImpulsesA and
 * ImpulsesB and report convergence through the WasSolved bit.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Quantum.Core;

namespace Quantum.Physics2D {
  [StructLayout(LayoutKind.Explicit)]
  unsafe internal struct ConstraintData {
    /// <summary>
    /// 288 is the union start of 80 plus HingeJointConstraint.SIZE of 208, so the hinge layout
    /// fills the union exactly; DistanceJointConstraint needs only 168.
    /// </summary>
    public const Int32 SIZE = 288;

    [FieldOffset(0)]  public ConstraintFlags Flags;
    [FieldOffset(8)]  public long            NextInIslandAdr;
    /// <summary>
    /// Each impulse record spans 32 bytes (16 to 48 and 48 to 80), so the union begins right after
    /// ImpulsesB.
    /// </summary>
    [FieldOffset(16)] public EntrySolverImpulses ImpulsesA;
    [FieldOffset(48)] public EntrySolverImpulses ImpulsesB;

    internal const Int32 OverlapStart = 80;
    /// <summary>
    /// All five views start at the same offset, so writing through one overwrites the bytes seen by
    /// the others; read only the view that matches how the constraint was filled.
    /// </summary>
    [FieldOffset(OverlapStart)]             [FieldOverlap(OverlapStart)]public CollisionConstraintData CollisionCst;
    [FieldOffset(OverlapStart)]             [FieldOverlap(OverlapStart)]public JointConstraint JointCst;
    [FieldOffset(OverlapStart)]             [FieldOverlap(OverlapStart)]public DistanceJointConstraint DistanceJointCst;
    [FieldOffset(OverlapStart)]             [FieldOverlap(OverlapStart)]public SpringJointConstraint SpringJointCst;
    [FieldOffset(OverlapStart)]             [FieldOverlap(OverlapStart)]public HingeJointConstraint HingeJointCst;


    /// <summary>
    /// Each flag property tests one bit; the setter sets or clears only that bit and keeps the
    /// other flags.
    /// </summary>
    public bool IgnoreVelocitySolver {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Flags & ConstraintFlags.IgnoreVelocitySolver) == ConstraintFlags.IgnoreVelocitySolver;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Flags = value ? Flags | ConstraintFlags.IgnoreVelocitySolver : Flags & (~ConstraintFlags.IgnoreVelocitySolver);
    }
    public bool IgnorePositionSolver {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Flags & ConstraintFlags.IgnorePositionSolver) == ConstraintFlags.IgnorePositionSolver;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Flags = value ? Flags | ConstraintFlags.IgnorePositionSolver : Flags & (~ConstraintFlags.IgnorePositionSolver);
    }
    public bool WasSolved {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Flags & ConstraintFlags.WasSolved) == ConstraintFlags.WasSolved;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Flags = value ? Flags | ConstraintFlags.WasSolved : Flags & (~ConstraintFlags.WasSolved);
    }
  }
}
