/*
 * Keeps a per-entity list of collision callback entries in a growable buffer on the frame heap,
 * with the struct holding only a heap Ptr, a count and a capacity. EnsureListCapacity grows that
 * buffer and returns a writable pointer, but it does not change the count; the count moves only
 * through ListCount and UpdateFrame. UpdateFrame drops the whole list when a frame number is
 * skipped. The two IsCollidingWith overloads scan the live entries in order, and SetEntryIsActive
 * flags one entry by index.
 */
namespace Quantum {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using Quantum.Core;
    
    [StructLayout(LayoutKind.Explicit)]
    public unsafe partial struct PhysicsCallbacks3D : IComponent {
        /// <summary>
        /// Matches the explicit layout: the last field starts at offset 16 and is four bytes wide.
        /// </summary>
        public const Int32 SIZE = 20;
        private const Int32 DEFAULT_LIST_CAPACITY = 4;
        
        [FieldOffset(0)]
        public CallbackFlags Flags;
        
        [FieldOffset(4)]
        [FramePrinter.PtrBuffer(typeof(PhysicsCommon.CollisionCallbackInfo), nameof(_listCount))]
        private Ptr _listBufferPtr;
        
        [FieldOffset(8)]
        private uint _listCount;
        
        [FieldOffset(12)]
        private uint _listCapacity;
        
        [FieldOffset(16)]
        private Int32 _frameNumber;
        
        /// <summary>
        /// Grows only when the buffer is full: the first allocation is a cleared buffer of 4
        /// entries, and later ones double it through ExpandArray, so capacity runs 4, 8, 16 and so
        /// on. The Ptr is stored again because the expanded array can live at a new address.
        /// </summary>
        private PhysicsCommon.CollisionCallbackInfo* EnsureListCapacity(FrameBase f) {
            if (_listCount == _listCapacity) {
                if (_listBufferPtr.Offset != 0) {
                    var ptr = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
                    ptr = f.Heap.ExpandArray(ptr, (int)_listCapacity, (int)_listCapacity * 2);
                    _listCapacity *= 2;
                    _listBufferPtr = f.Heap.Void(ptr);
                } else {
                    _listCapacity = DEFAULT_LIST_CAPACITY;
                    _listBufferPtr = f.Heap.AllocateAndClearPtr(sizeof(PhysicsCommon.CollisionCallbackInfo) * DEFAULT_LIST_CAPACITY);
                }
            }
            return (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
        }
        
        internal void UpdateFrame(Int32 frame) {
            // The list survives only across consecutive frames: if the last frame was 10, frame 11
            // keeps the entries and frame 12 clears them. A repeated or lower frame number also
            // keeps them.
            if (frame > _frameNumber + 1) {
                _listCount = 0;
            }
        
            _frameNumber = frame;
        }

        public Boolean IsCollidingWith(FrameBase f, EntityRef entity, out Int32 index) {
            // With no entries the buffer is never dereferenced, so an unallocated Ptr is not
            // touched.
            if (_listCount > 0) {
                var ptr = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
                for (int i = 0; i < _listCount; i++, ptr++) {
                    // Compares raw entity values, and the first match wins, so with duplicates the
                    // lowest index is returned.
                    if ((*ptr).Entity.Raw == entity.Raw) {
                        index = i;
                        return true;
                    }
                }
            }
            index = -1;
            return false;
        }

        public Boolean IsCollidingWith(FrameBase f, AssetGuid mapGuid, Int32 staticColliderId, out Int32 index) {
            if (_listCount > 0) {
                var ptr = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
                for (int i = 0; i < _listCount; i++, ptr++) {
                    // A static match needs all three: the IsStatic flag, the same collider index
                    // and the same map GUID value.
                    if ((*ptr).IsStatic && (*ptr).StaticColliderIndex == staticColliderId && (*ptr).MapGuid.Value == mapGuid.Value) {
                        index = i;
                        return true;
                    }
                }
            }
            index = -1;
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SetEntryIsActive(FrameBase f, Int32 entryIdx, Boolean isActive) {
        
            // Casting to unsigned folds the negative case into one test: -1 becomes 4294967295 and
            // fails just as an index equal to the count does.
            if ((UInt32)entryIdx >= _listCount) {
                throw new System.IndexOutOfRangeException($"Index {entryIdx} is out of valid range: [0, {_listCount}).");
            }
            var ptr = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
            ptr[entryIdx].IsActive = isActive;
            
        }

        public Int32 ListCount {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (Int32)_listCount;
            // Writes the count directly with no bounds check against _listCapacity.
            [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _listCount = (uint)value;
        }

        public readonly Ptr ListBufferPtr => _listBufferPtr;
    }
}
