/*
 * Stores an entity's 3D joints in a frame-heap buffer that grows by doubling, with the struct
 * holding only a Ptr and 16-bit count and capacity. Joints are added at the end. They are removed
 * in one of three ways: by tag with swap-with-last, at an index keeping order, or at an index by
 * moving the last joint into the gap. Readers get either a raw pointer plus count or a struct
 * iterator that walks backwards by default. OnRemoved frees the buffer and zeroes all fields, so a
 * removed component keeps no stale heap reference.
 */
namespace Quantum {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using Photon.Deterministic;
    using Quantum.Core;
    using Quantum.Physics3D;
    using static FramePrinter;
    
    [StructLayout(LayoutKind.Explicit)]
    public unsafe partial struct PhysicsJoints3D : IComponent {
        public const Int32 SIZE = 8;
        private const Int32 DEFAULT_CAPACITY = 4;
        
        /// <summary>
        /// FramePrinter reads _count entries of Joint3D from this buffer.
        /// </summary>
        [FieldOffset(0)] [PtrBuffer(typeof(Joint3D), nameof(_count))]
        private Ptr _jointsBuffer;
        
        [FieldOffset(4)]
        private UInt16 _count;
        
        [FieldOffset(6)]
        private UInt16 _capacity;
        
        public readonly UInt16 Count {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _count;
        }
        
        public readonly UInt16 Capacity {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _capacity;
        }
        
        public void AddJoint(FrameBase f, ref Joint3D joint) {
            var jointsPtr = EnsureCapacity(f);
            // EnsureCapacity has already guaranteed a free slot at index _count, so the
            // post-increment writes there and then counts it.
            jointsPtr[_count++] = joint;
        }
        
        public Boolean RemoveJoints(FrameBase f, Int32? userTag = null) {
            var jointsPtr = (Joint3D*)f.Heap.Void(_jointsBuffer);
            
            // The pointer above is only read after this test, so an unallocated buffer, whose
            // count is 0, is never dereferenced.
            if (_count == 0) {
                return false;
            }
            Boolean removed = false;
            if (userTag.HasValue) {
                var tag = userTag.Value;
                // Walking from the end keeps swap-with-last correct: the joint moved into slot i
                // comes from a higher index that was already checked.
                for (Int32 i = _count - 1; i >= 0; i--) {
                    Joint3D* j = (jointsPtr + i);
                    if (j->UserTag == tag) {
                        _count--;
                        removed = true;
                        if (i < _count) {
                            *j = jointsPtr[_count];
                        }
                    }
                }
            } else {
                // Clearing without a tag keeps the buffer and its capacity for later adds.
                _count = 0;
                removed = true;
            }
            
            return removed;
        }

        public void RemoveAt(FrameBase f, Int32 index) {
            if (_jointsBuffer.Offset == 0) {
                throw new System.NullReferenceException("The joints buffer is not allocated.");
            }
            
            if ((UInt32)index >= _count) {
                throw new System.ArgumentOutOfRangeException($"Index {index} is outside the valid range: [0, {_count}).");
            }

            _count--;
            
            if (index < _count) {
                var ptr = (Byte*)f.Heap.Void(_jointsBuffer);
                // The byte math shifts the trailing joints down by one. With count 5 and index 1,
                // the count becomes 4, and the 3 joints at 2 to 4 move down to 1 to 3, copying
                // 4*size − 1*size bytes.
                var tail = index * sizeof(Joint3D);
                Native.Utils.Move(ptr + tail, ptr + tail + sizeof(Joint3D), _count * sizeof(Joint3D) - tail);
            }
        }

        public void RemoveAtUnordered(FrameBase f, Int32 index) {
            if (_jointsBuffer.Offset == 0) {
                throw new System.NullReferenceException("The joints buffer is not allocated.");
            }
            
            if ((UInt32)index >= _count) {
                throw new System.ArgumentOutOfRangeException($"Index {index} is outside the valid range: [0, {_count}).");
            }
           
            _count--;
            
            if (index < _count) {
                var ptr = (Joint3D*)f.Heap.Void(_jointsBuffer);
                // Only the last joint moves, so removal takes constant time but changes the order.
                // Removing the last index needs no copy at all.
                ptr[index] = ptr[_count];
            }
        }
        
        
        /// <summary>
        /// Returns true whenever a buffer exists, even if every joint was removed and the count is
        /// 0.
        /// </summary>
        public Boolean TryGetJoints(FrameBase f, out Joint3D* joints, out Int32 count) {
            if (_jointsBuffer.Offset == 0) {
                count  = 0;
                joints = null;
                return false;
            }
            
            count  = _count;
            joints = (Joint3D*)f.Heap.Void(_jointsBuffer);
            return true;
        }

        /// <summary>
        /// Unlike TryGetJoints, this throws when no buffer was ever allocated.
        /// </summary>
        public Joint3D* GetJoints(FrameBase f, out Int32 count) {
            if (_jointsBuffer.Offset == 0) {
                throw new System.NullReferenceException("The joints buffer is not allocated.");
            }
            count = _count;
            return (Joint3D*)f.Heap.Void(_jointsBuffer);
        }

        private Joint3D* EnsureCapacity(FrameBase f) {
            if (_count == _capacity) {
                if (_jointsBuffer.Offset != 0) {
                    var oldPtr  = (Joint3D*)f.Heap.Void(_jointsBuffer);
                    // The old buffer is handed to the frame metadata's TrackAllocationInternal
                    // rather than freed here.
                    f.FrameMetaData->TrackAllocationInternal(f, _jointsBuffer);
                    var newSize = _capacity * 2;
                    var newPtr  = (Joint3D*)f.Heap.AllocateAndClear(sizeof(Joint3D) * newSize);
                    // Copies the whole old capacity, because the buffer is full when this branch
                    // runs.
                    Native.Utils.Copy(newPtr, oldPtr,sizeof(Joint3D) * _capacity);
                    oldPtr = newPtr;
                    _capacity = (UInt16)newSize;
                    _jointsBuffer = f.Heap.Void(oldPtr);
                } else {
                    _capacity = DEFAULT_CAPACITY;
                    _jointsBuffer = f.Heap.AllocateAndClearPtr(sizeof(Joint3D) * DEFAULT_CAPACITY);
                }
            }
        
            return (Joint3D*)f.Heap.Void(_jointsBuffer);
        }

        internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
        }
        
        internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
            
            // Works on the component memory directly, since the callback receives only a raw
            // pointer.
            var p = (PhysicsJoints3D*)component;
            
            // free joints (could be none)
            if (p->_jointsBuffer.Offset != 0) {
                f.Heap.Free(p->_jointsBuffer);
                p->_jointsBuffer = default;
            }
            
            p->_capacity = 0;
            p->_count    = 0;
            
        }

        /// <summary>
        /// Get a struct iterator for manual loops.
        /// </summary>
        /// <returns>A JointsIterator3D. By default joints are iterated in reverse to allow removing joints while iterating.</returns>
        public JointsIterator3D GetIterator(FrameBase f, Boolean reverseOrder = true) {
            if (_jointsBuffer.Offset != 0) {
                Joint3D* ptr = (Joint3D*)f.Heap.Void(_jointsBuffer);
                return new JointsIterator3D(ptr, _count, reverseOrder);
            }
            // A default iterator has count 0 and step 0, so MoveNext returns false at once and a
            // foreach over it runs no times.
            return default;
        }

        /// <summary>
        /// The iterator copies the pointer and the count when it is created, so joints added or
        /// removed later are not reflected in its bounds.
        /// </summary>
        public struct JointsIterator3D : IEnumerator<Joint3D> {
            private unsafe Joint3D* _buffer;
            private UInt16 _count;

            private Int16 _curIndex;
            private readonly Int16 _inc;

            internal unsafe JointsIterator3D(Joint3D* buffer, UInt16 count, Boolean reverseOrder) {
                // Each start point sits one step outside the range, so the first MoveNext lands on
                // the first element. In reverse with a count of 3, the iterator visits 2, 1 and 0,
                // then stops at -1.
                if (reverseOrder) {
                    _inc = -1;
                    _curIndex = (Int16)count;
                } else {
                    _inc = +1;
                    _curIndex = -1;
                }
                _count   = count;
                _buffer  = buffer;
            }

            /// <summary>
            /// Return the enumerator so can be enumerated with a foreach loop.
            /// </summary>
            public JointsIterator3D GetEnumerator() => this;

            /// <summary>
            /// Move the iterator to the next element and return if the iterator moved to a valid element.
            /// </summary>
            /// <returns>Return false if the cursor exceeded the list boundaries.</returns>
            public Boolean MoveNext() {
                // Steps first and then checks, so a cursor that has left the range stays invalid.
                _curIndex += _inc;
                return _curIndex >= 0 && _curIndex < _count;
            }

            /// <summary>
            /// Reset the cursor to the start or the end based on the reverse order flag. Unneeded in foreach loops.
            /// </summary>
            public void Reset() {
                // The step sign, fixed at construction, tells which end to reset to.
                if (_inc == 1) {
                    _curIndex = -1;
                } else {
                    _curIndex = (Int16)_count;
                }
            }
            
            /// <summary>
            /// Return the current joint by unsafe pointer.
            /// </summary>
            /// <exception cref="System.NullReferenceException">Thrown when the buffer is not allocated.</exception>
            /// <exception cref="System.ArgumentOutOfRangeException">Thrown when iterator is not cursoring over a valid element.</exception>
            public readonly unsafe Joint3D* CurrentUnsafe {
                get {
                    if (_buffer == null) {
                        throw new System.NullReferenceException("The iterator buffer is null.");
                    }
                    if (_curIndex < 0 || _curIndex >= _count) {
                        throw new System.ArgumentOutOfRangeException($"The current index {_curIndex} is outside the valid range [0, {_count}). ");
                    }
                    // Points straight into the heap buffer, so writes through it change the stored
                    // joint.
                    return _buffer + _curIndex;
                }
            }

            /// <summary>
            /// Return the current joint struct. 
            /// </summary>
            /// <exception cref="System.NullReferenceException">Thrown when the buffer is not allocated.</exception>
            /// <exception cref="System.ArgumentOutOfRangeException">Thrown when iterator is not cursoring over a valid element.</exception>
            public readonly unsafe Joint3D Current { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => *CurrentUnsafe; }

            /// <summary>
            /// The current index of the iterator.
            /// </summary>
            public readonly Int32 CurrentIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _curIndex; }
            /// <summary>
            /// The non-generic interface boxes a copy of the current joint.
            /// </summary>
            Object IEnumerator.Current => Current;
            public void Dispose() { /* nothing is allocated */ }
        }
    }
}
