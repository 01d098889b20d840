/*
 * Holds the cursor and match criteria for walking entities whose components satisfy a with, any
 * and without set, block by block through a ComponentBlockIterator. The constructor precomputes
 * shortcut flags and picks which variant of the iteration methods runs: the 512 one only when the
 * frame's component mask has 8 blocks and some set has rank above 4, otherwise a 256 one.
 * NextUnsafe and NextUnsafeSingle dispatch to those variants, and Reset clears the per-block
 * cursor so the next call starts from a fresh block.
 */
using System.Runtime.CompilerServices;
using Photon.Deterministic;

namespace Quantum.Core {
	internal ref partial struct ComponentFilterState {
		
		/// <summary>
		/// Set to true up front when the any set is empty, because an empty set imposes no
		/// condition. The without flag below works the same way.
		/// </summary>
		private readonly bool				_anySuccess;
		private readonly bool				_withoutSuccess;
		public bool							_cullingSuccess;
		
		private readonly FrameBase 			_registry;
		private          int       			_blockIndex;
		private          int       			_blockCount;
		private unsafe   byte*     			_blockComponentData;
		private unsafe   EntityRef* 		_blockEntityHandles;
		private          ComponentBlockIterator _blockIterator;
		
		private readonly ComponentSet		_any;
		private readonly ComponentSet		_with;
		private readonly ComponentSet		_without;
		
		private readonly int				_t0BlockIndex;
		private readonly int				_t0BitIndex;
		private readonly bool				_use256Path;
		private readonly bool				_useFullComponentSet;

		public unsafe ComponentFilterState(FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without, ComponentBlockIterator blockIterator) {
			_t0BlockIndex       = 0;
			_t0BitIndex         = 0;
			
			_registry       = f;
			_any            = any;
			_with           = with;
			_without        = without;
			_anySuccess     = any.IsEmpty;
			_withoutSuccess = without.IsEmpty;
			_cullingSuccess = f.IsVerified;

			_blockIndex            = 0;
			_blockCount            = 0;
			_blockComponentData    = null;
			_blockEntityHandles    = null;
			_blockIterator         = blockIterator;

			// Eight mask blocks select the full ComponentSet type. Any other count makes both Next
			// methods fall back to ComponentSet256.
			_useFullComponentSet = _registry._componentMaskBlockCount == 8;
			// Only consulted when the full set is in use: if no set has rank above 4, the 256
			// variant still suffices.
			_use256Path          = with.Rank <= 4 && any.Rank <= 4 && without.Rank <= 4;
		}
		
		/// <summary>
		/// Single-component form: the with set stays empty and the component index is split into a
		/// 64-bit word and a bit, e.g. index 130 gives block 2, bit 2.
		/// </summary>
		public ComponentFilterState(FrameBase f, int with, ComponentSet any, ComponentSet without, ComponentBlockIterator blockIterator) : this(f, default(ComponentSet), any, without, blockIterator) {
			_t0BlockIndex = with / 64;
			_t0BitIndex   = with % 64;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool NextUnsafe(out EntityRef entity) {
			if (_useFullComponentSet)
				return _use256Path ? NextUnsafeMany256<ComponentSet         >(out entity) :
					                 NextUnsafeMany512<ComponentSet         >(out entity);
			else
				return                NextUnsafeMany256<ComponentSet256       >(out entity);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool NextUnsafeSingle(out EntityRef entity) {
			if (_useFullComponentSet) {
				if (_use256Path)
					return NextUnsafeSingle256<ComponentSet         >(out entity);
				else
					return NextUnsafeSingle512<ComponentSet         >(out entity);
			}
			else {
				return NextUnsafeSingle256<ComponentSet256       >(out entity);
			}
		}

		public unsafe void Reset() {
			_blockIndex = 0;
			_blockCount = 0;
			_blockComponentData = null;
			_blockEntityHandles = null;
			_blockIterator.Reset();
		}

		/// <summary>
		/// Same as Reset, but it limits the iterator to count items from offset and returns
		/// whatever the iterator reports.
		/// </summary>
		public unsafe bool Reset(int offset, int count) {
			_blockIndex = 0;
			_blockCount = 0;
			_blockComponentData = null;
			_blockEntityHandles = null;
			return _blockIterator.Reset(offset, count);
		}
	}
}
