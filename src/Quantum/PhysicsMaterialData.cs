namespace Quantum {
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// The compiled values of a <see cref="PhysicsMaterial"/>, kept in native memory so physics
  /// entries can point at it.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct PhysicsMaterialData {
    public const int SIZE = 32;

    [FieldOffset(0)] public FP Restitution;
    [FieldOffset(8)] public FP FrictionStatic;
    [FieldOffset(16)] public FP FrictionDynamic;
    [FieldOffset(24)] public PhysicsCombineFunction RestitutionCombineFunction;
    [FieldOffset(25)] public PhysicsCombineFunction FrictionCombineFunction;

    public PhysicsMaterialData(FP restitution, PhysicsCombineFunction restitutionCombine, FP frictionStatic, FP frictionDynamic, PhysicsCombineFunction frictionCombine) {
      Restitution = restitution;
      FrictionStatic = frictionStatic;
      FrictionDynamic = frictionDynamic;
      RestitutionCombineFunction = restitutionCombine;
      FrictionCombineFunction = frictionCombine;
    }

    /// <summary>
    /// The values a new <see cref="PhysicsMaterial"/> has, used for entries without a material.
    /// </summary>
    public static PhysicsMaterialData GetDefaultPhysicsMaterialData() {
      return new PhysicsMaterialData(FP._0, PhysicsCombineFunction.Average, FP._0_50 + FP._0_10, FP._0_50 + FP._0_10, PhysicsCombineFunction.Average);
    }

    public static FP CombineRestitution(PhysicsMaterialData* a, PhysicsMaterialData* b) =>
      Combine(a->Restitution, b->Restitution, Pick(a->RestitutionCombineFunction, b->RestitutionCombineFunction));

    public static FP CombineStaticFriction(PhysicsMaterialData* a, PhysicsMaterialData* b) =>
      Combine(a->FrictionStatic, b->FrictionStatic, Pick(a->FrictionCombineFunction, b->FrictionCombineFunction));

    public static FP CombineDynamicFriction(PhysicsMaterialData* a, PhysicsMaterialData* b) =>
      Combine(a->FrictionDynamic, b->FrictionDynamic, Pick(a->FrictionCombineFunction, b->FrictionCombineFunction));

    /// <summary>
    /// When the two materials ask for different functions, the one later in the enum wins, so the
    /// result does not depend on which body is A.
    /// </summary>
    static PhysicsCombineFunction Pick(PhysicsCombineFunction a, PhysicsCombineFunction b) => a > b ? a : b;

    static FP Combine(FP a, FP b, PhysicsCombineFunction function) {
      switch (function) {
        case PhysicsCombineFunction.Max: return a > b ? a : b;
        case PhysicsCombineFunction.Min: return a < b ? a : b;
        case PhysicsCombineFunction.Multiply: return a * b;
        default: return (a + b) * FP._0_50;
      }
    }
  }
}
