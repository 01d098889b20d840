/*
 * Gives trigger callbacks a view of one 2D trigger contact by holding raw pointers to its manifold
 * and both entries, plus the map for static collider lookups. The inverse flag decides which entry
 * is reported as Entity and which as Other. The static flag marks a contact with a static
 * collider, for which Other is None and its tag is 0.
 */
namespace Quantum
{
    using System.Runtime.CompilerServices;
    using Photon.Deterministic;
    using Quantum.Physics2D;

    public unsafe struct TriggerInfo2D
    {
        private Map _map;
        private bool _isStatic;
        private bool _isInverse;

        private ManifoldData2D* _manifold;
        private Entry2D* _entryA;
        private Entry2D* _entryB;

        /// <summary>
        /// Reads and writes go through the manifold pointer, so setting this changes the contact
        /// itself rather than a copy.
        /// </summary>
        public bool IgnoreTrigger { get => _manifold->Ignore; set => _manifold->Ignore = value; }

        public bool IsSpeculativeCcdCollision { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _manifold->IsSpeculativeCcdCollision(_entryA, _entryB); }

        public bool IsStatic => _isStatic;

        public EntityRef Entity => _isInverse ? _entryB->Ref : _entryA->Ref;
        public ushort EntityShapeUserTag => _isInverse ? _entryB->Shape->UserTag : _entryA->Shape->UserTag;

        public EntityRef Other => _isStatic ? EntityRef.None : (_isInverse ? _entryA->Ref : _entryB->Ref);

        public ushort OtherShapeUserTag => _isStatic ? (ushort)0 : (_isInverse ? _entryA->Shape->UserTag : _entryB->Shape->UserTag);

        /// <summary>
        /// Checks entry A first, then B; when both entries are dynamic it returns the default
        /// StaticColliderData.
        /// </summary>
        public StaticColliderData StaticData => !_entryA->IsDynamic ? _map.StaticColliders2D[_entryA->StaticColliderIndex].StaticData :
                                                !_entryB->IsDynamic ? _map.StaticColliders2D[_entryB->StaticColliderIndex].StaticData :
                                                default;

        internal TriggerInfo2D(ManifoldData2D* manifold, Entry2D* entryA, Entry2D* entryB, Map map, bool isStatic, bool isInverse)
        {
            _map = map;
            _manifold = manifold;
            _entryA = entryA;
            _entryB = entryB;
            _isStatic = isStatic;
            _isInverse = isInverse;
        }

    }
}
