/*
 * Describes one 3D physics collider: a shape, a collision layer, a material reference and two flag
 * bits. Create builds an instance with defaults, and OnRemoved releases what Create allocated.
 * Create gives a compound shape its own persistent copy, so each collider owns that compound, and
 * OnRemoved frees it when the component is removed.
 */
namespace Quantum {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using Photon.Deterministic;
    using Quantum.Core;
    
    [StructLayout(LayoutKind.Explicit)]
    public unsafe partial struct PhysicsCollider3D : IComponent {
        public const Int32 SIZE = 120;
        
        [FieldOffset(0)]
        private Flags _flags;
        
        [FieldOffset(4)]
        private Int32 _layer;
        
        /// <summary>
        /// Create writes this field directly, so the validity assertion in the Material setter does
        /// not run there.
        /// </summary>
        [FieldOffset(8)]
        public AssetRef<PhysicsMaterial> _material;
        
        [FieldOffset(16)]
        public Shape3D Shape;
        
        public Int32 Layer { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _layer;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _layer = FPMath.Clamp(value, 0, 31);
        }
        
        public Boolean IsTrigger {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => (_flags & Flags.IsTrigger) == Flags.IsTrigger;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _flags = (_flags & ~Flags.IsTrigger) | (value ? Flags.IsTrigger : default);
        }
    
        public AssetRef<PhysicsMaterial> Material { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _material;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                Assert.Check(value.Id.IsValid);
                _material = value;
            }
        }
        
        public Boolean Enabled {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get =>  (_flags & Flags.IsDisabled) == 0;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _flags = value ? _flags & ~Flags.IsDisabled : _flags | Flags.IsDisabled;
        }
    
        public static PhysicsCollider3D Create(FrameBase f, Shape3D shape, PhysicsMaterial material = null, Boolean isTrigger = false, Int32 layer = 0) {
            var collider = new PhysicsCollider3D {
                IsTrigger = isTrigger,
                Layer     = layer,
                _material = new AssetRef<PhysicsMaterial> {
                    Id = material?.Guid ?? f.Context.PhysicsConfig.DefaultPhysicsMaterial.Id
                },
            };
            
            // Shapes that are not compound are copied by value. A compound is copied into a new
            // persistent compound, so the caller's shape can still be freed or changed afterwards.
            if (shape._type == Shape3DType.Compound) {
                collider.Shape = Shape3D.CreatePersistentCompound();
                collider.Shape.Compound.CopyFrom(f, ref shape);
            } else {
                collider.Shape = shape;
            }
        
            return collider;
        }
        
        internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
        }

        internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
            var ptr = (PhysicsCollider3D*)component;
            // Only compounds hold the persistent allocation made in Create, so other shape types
            // need no cleanup.
            if (ptr->Shape._type == Shape3DType.Compound) {
                ptr->Shape.Compound.FreePersistent(f, true);
            }
        }
        
        [System.Flags]
        internal enum Flags {
            IsTrigger  = 1 << 0,
            IsDisabled = 1 << 1,
        }
    }
}
