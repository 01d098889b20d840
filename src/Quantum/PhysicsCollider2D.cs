namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;


  /// <summary>
  /// The PhysicsCollider used in 2D games.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public partial struct PhysicsCollider2D : Quantum.IComponent {
    /// <summary>
    /// The as bytes size.
    /// </summary>
    public const Int32 SIZE = 88;

    /// <summary>
    /// Available flags.
    /// </summary>
    [Flags]
    internal enum Flags {
      /// <summary>
      /// Is a non solid collider.
      /// </summary>
      IsTrigger  = 1 << 0,
      /// <summary>
      /// Stored inverted as IsDisabled so that a zero-initialised collider starts enabled.
      /// </summary>
      IsDisabled = 1 << 1,
    }

    [FieldOffset(0)]
    private Flags _flags;

    [FieldOffset(4)]
    private Int32 _layer;

    [FieldOffset(8)]
    private AssetRef<PhysicsMaterial> _material;

    [FieldOffset(16)]
    public Shape2D Shape;


    /// <summary>
    /// The layer used to filter the collider in detection, such as in queries or ray casts.
    /// </summary>
    /// <remarks>
    /// Between 0 and 31.
    /// </remarks>
    public Int32 Layer {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _layer;
      // Out-of-range values are clamped, not rejected: -3 becomes 0 and 40 becomes 31.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _layer = FPMath.Clamp(value, 0, 31);
    }

    /// <summary>
    /// Configure the collider to behave like a <see cref="Frame.OnTriggerEnter2D">trigger</see> that
    /// does not bounce with other colliders.
    /// </summary>
    public Boolean IsTrigger {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (_flags & Flags.IsTrigger) == Flags.IsTrigger;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = value ? (_flags | Flags.IsTrigger) : (_flags & ~Flags.IsTrigger);
    }

    public AssetRef<PhysicsMaterial> Material {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _material;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        _material = value;
      }
    }

    public Boolean Enabled {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (_flags & Flags.IsDisabled) == 0;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = value ? (_flags & ~Flags.IsDisabled) : (_flags | Flags.IsDisabled);
    }

    /// <summary>
    /// A null material falls back to the default material from the physics config. Layer goes
    /// through the clamping setter.
    /// </summary>
    public static PhysicsCollider2D Create(Quantum.Core.FrameBase f, Shape2D shape, PhysicsMaterial material = null, Boolean isTrigger = false, Int32 layer = 0) {
      var result = new PhysicsCollider2D() {
        IsTrigger = isTrigger,
        Layer = layer,
        _material = new AssetRef<PhysicsMaterial>() {
          Id = material?.Guid ?? f.Context.PhysicsConfig.DefaultPhysicsMaterial.Id
        }
      };

      // A compound shape is copied into its own persistent storage so the component does not share
      // the caller's compound buffer; other shapes are copied by value.
      if (shape._type == Shape2DType.Compound) {
        result.Shape = Shape2D.CreatePersistentCompound();
        result.Shape.Compound.CopyFrom(f, ref shape);
      } else {
        result.Shape = shape;
      }

      return result;
    }

    internal static unsafe void OnAdded(Quantum.Core.FrameBase f, EntityRef entity, void* component) {
    }

    /// <summary>
    /// Only compound shapes own heap memory, so only they need freeing when the component is
    /// removed.
    /// </summary>
    internal static unsafe void OnRemoved(Quantum.Core.FrameBase f, EntityRef entity, void* component) {
      // Free shape allocations
      var collider = (PhysicsCollider2D*)component;
      if (collider->Shape._type == Shape2DType.Compound) {
        collider->Shape.Compound.FreePersistent(f, true);
      }
    }
  }
}
