/*
 * Refers to a triangle by index, with a flag saying the reference covers more than one triangle.
 * The index is stored plus one, so a zeroed default value reads as invalid. Equality and hashing
 * compare the two raw fields.
 */
namespace Quantum {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using Photon.Deterministic;

    /// <summary>Index of a triangle with a utility flag for more than one triangle.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct TriangleReference : System.IEquatable<TriangleReference> {
        public const Int32 SIZE = 8;
        public const Int32 ALIGNMENT = 4;

        [FieldOffset(0)]
        private Int32 _index;

        [FieldOffset(4)]
        private Int32 _many;

        public Boolean IsValid {
            get {
                // A zeroed struct has _index 0 and so is invalid, and its Index reads as -1.
                return _index > 0;
            }
        }

        public Boolean IsMany {
            get {
                return _many == 1;
            }
        }

        public Int32 Index {
            get {
                return _index - 1;
            }
        }

        public TriangleReference(Int32 index, Boolean isMany) {
            // The index is shifted by one: index 0 is stored as 1, so it stays valid and Index
            // returns 0.
            _index = index + 1;
            _many = isMany ? 1 : 0;
        }

        public Boolean Equals(TriangleReference other)
            => _index == other._index && _many == other._many;

        public override Boolean Equals(Object obj)
            => obj is TriangleReference other && Equals(other);

        public override Int32 GetHashCode() {
            unchecked {
                // Multiplication binds tighter than XOR, and unchecked lets a large index wrap
                // around instead of throwing.
                return _index * 397 ^ _many;
            }
        }

        public static Boolean operator ==(TriangleReference a, TriangleReference b) {
            // Compares the stored fields, so two references to the same index with different
            // IsMany flags are not equal.
            return a._index == b._index && a._many == b._many;
        }

        public static Boolean operator !=(TriangleReference a, TriangleReference b) {
            return a._index != b._index || a._many != b._many;
        }
    }
}
