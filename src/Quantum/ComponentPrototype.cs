using System;
using System.Reflection;
using Quantum.Prototypes;

namespace Quantum
{
    /// <summary>
    /// The base class for proto defined components that.
    /// </summary>
    [Serializable]
    public abstract class ComponentPrototype : IPrototype
    {
        /// <summary>
        /// 0 means not resolved yet. It is not serialized, so each deserialized instance resolves
        /// it on first read.
        /// </summary>
        [NonSerialized]
        private int _componentTypeId;
        
        /// <summary>
        /// The runtime <see cref="IComponent"/> type that this <see cref="ComponentPrototype"/>
        /// </summary>
        public abstract Type ComponentType { get; }
        
        /// <summary>
        /// Materializes this prototype into an entity.
        /// </summary>
        /// <returns>True if the prototype was successfully materialized</returns>
        public abstract bool AddToEntity(Core.FrameBase f, EntityRef entity, in PrototypeMaterializationContext context);
        
        /// <summary>
        /// The <see cref="ComponentTypeId"/> the <see cref="ComponentType"/>.
        /// This value is cached internally and will always return the same value across all simulations.
        /// </summary>
        public int ComponentTypeId {
            get {
                // Lazy lookup by ComponentType. A result of 0 leaves the cache unset and the
                // assert below fails.
                if (_componentTypeId == 0) {
                    _componentTypeId = Quantum.ComponentTypeId.GetComponentIndex(ComponentType);
                }

                // Valid component type ids start at 1.
                Assert.Always(_componentTypeId > 0, "Component type must be greater than 0");
                return _componentTypeId;
            }
        }

        /// <summary>
        /// This allows ComponentPrototypes to be materialized to the entity, previously we had to call a method on the EntityPrototypeAsset.
        /// This call is not 100% equivelant because we're sending a default PrototypeMaterializationContext this won't you'd be able to configure
        /// Multi-components, call this method.
        /// </summary>
        public bool AddToEntity(Core.FrameBase f, EntityRef entity) {
          // Passes a context carrying only the entity and this type id; the other arguments are
          // default or null.
          return this.AddToEntity(f, entity, new PrototypeMaterializationContext(entity, default, default, this.ComponentTypeId, null, null));
        }

        /// <summary>
        /// Resolves the runtime <see cref="IComponent"/> type of a given <see cref="PrototypeAttribute"/> that this prototype belongs to
        /// </summary>
        public static Type PrototypeTypeToComponentType(Type prototypeType) {
            if (prototypeType == null) {
                throw new ArgumentNullException(nameof(prototypeType));
            }
            
            // IsSubclassOf is strict, so ComponentPrototype itself is rejected as well as
            // unrelated types.
            if (!prototypeType.IsSubclassOf(typeof(ComponentPrototype))) {
                throw new ArgumentException($"Type {prototypeType} is not a subclass of {typeof(ComponentPrototype)}", nameof(prototypeType));
            }
            
            // The type comes from the PrototypeAttribute rather than ComponentType, so no instance
            // is needed.
            var attribute = prototypeType.GetCustomAttribute<PrototypeAttribute>();
            if (attribute == null) {
                throw new ArgumentException($"Type {prototypeType} is does not have an attribute of type {typeof(PrototypeAttribute)}", nameof(prototypeType));
            }
            
            return attribute.Type;
        }
    }

    /// <summary>
    /// The base class for proto defined components that.
    /// <remarks> A <see cref="ComponentPrototype"/> typically represents a component that has no logic.
    /// If you'd like to control the way the component is assembled see <see cref="IEntityPrototypeMaterializedListener"/> </remarks>
    /// </summary>
    /// <typeparam name="T">The runtime <see cref="IComponent"/> type that this <see cref="ComponentPrototype"/></typeparam>
    [Serializable]
    public abstract class ComponentPrototype<T> : ComponentPrototype where T : IComponent {
        /// <inheritdoc cref="ComponentPrototype.ComponentType"/>
        public override Type ComponentType => typeof(T);
    }
}
