using System;
using Photon.Deterministic;

namespace Quantum {
  /// <summary>
  /// The runtime <see cref="PhysicsMaterial"/> instance.
  /// </summary>
  [Serializable]
  [Quantum.Migration.IgnoreInAssetObjectCheck]
  public class PhysicsMaterial : AssetObject {
    /// <summary>
    /// Bounciness factor. Will be inlined during compilation.
    /// </summary>
    public FP Restitution = FP._0;
    /// <summary>
    /// Defines how restitution of two objects get combined. Will be inlined during compilation.
    /// </summary>
    public PhysicsCombineFunction RestitutionCombineFunction = PhysicsCombineFunction.Average;
    /// <summary>
    /// Static friction resistance factor. Will be inlined during compilation.
    /// </summary>
    public FP FrictionStatic = FP._0_50 + FP._0_10;
    /// <summary>
    /// Dynamic friction resistance factor. Will be inlined during compilation.
    /// </summary>
    public FP FrictionDynamic = FP._0_50 + FP._0_10;
    /// <summary>
    /// Defines how friction of two objects get combined. Will be inlined during compilation.
    /// </summary>
    public PhysicsCombineFunction FrictionCombineFunction = PhysicsCombineFunction.Average;

    /// <summary>
    /// The unique material id.
    /// </summary>
    [Obsolete("Use the default asset that is set inside the SimulationConfig.")]
    public const Int64 DEFAULT_ID = 1;

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public PhysicsMaterial Settings { get { return this; } }

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject { get { return this; } }

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public PhysicsMaterial AssetObjectT { get { return this; } }

    /// <summary>
    /// Not used.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public PhysicsMaterial GetUnityAsset() { return this; }

    /// <summary>
    /// Create a new asset.
    /// </summary>
    /// <remarks>
    /// The new asset id needs to be set manually to avoid collisions with existing assets.
    /// </remarks>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static PhysicsMaterial Create() {
      return AssetObject.Create<PhysicsMaterial>();
    }

    /// <summary>
    /// Create a new asset.
    /// </summary>
    /// <remarks>
    /// The new asset id needs to be set manually to avoid collisions with existing assets.
    /// </remarks>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static PhysicsMaterial Create(Action<PhysicsMaterial> initializer) {
      return AssetObject.Create(initializer);
    }

    /// <summary>
    /// Points to the compiled material data. Please see the Manual's chapter about "Asset Loading" for more information about this pointer's life-time management.
    /// </summary>
    public unsafe PhysicsMaterialData* MaterialData { get; private set; }

    /// <summary>
    /// Called by Quantum when the asset is loaded.
    /// </summary>
    public override unsafe void Loaded(IResourceManager assets, Native.Allocator allocator) {
      // The native block is allocated only once, so a repeated Loaded reuses it and only refreshes
      // its contents. A pointer is non-null only between Loaded and Disposed.
      if (MaterialData == null) {
        // Cleared memory means no field of the block is left uninitialized before the assignment
        // below.
        MaterialData = allocator.AllocAndClear<PhysicsMaterialData>();
      }

      *MaterialData = new PhysicsMaterialData(
        Restitution, 
        RestitutionCombineFunction,
        FrictionStatic,
        FrictionDynamic,
        FrictionCombineFunction);
    }

    /// <summary>
    /// Called by Quantum when the asset is disposed.
    /// </summary>
    public override unsafe void Disposed(IResourceManager resourceManager, Native.Allocator allocator) {
      // Setting the pointer to null after freeing makes a second Disposed call a no-op and lets a
      // later Loaded allocate again.
      if (MaterialData != null) {
        allocator.Free(MaterialData);
        MaterialData = null;
      }
      // Base disposal runs after the native block has been released.
      base.Disposed(resourceManager, allocator);
    }
  }
}
