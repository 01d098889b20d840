/*
 * Identifies a component type by a 32-bit hash of its simple type name, so the same name always
 * yields the same value; zero marks an invalid or unset type.
 */
using System;
using System.Runtime.InteropServices;

namespace Quantum {
    /// <summary>
    /// The type of a <see cref="ComponentAttribute"/>
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Explicit)]
    public struct ComponentTypeRef : IEquatable<ComponentTypeRef> {
        public const int SIZE = sizeof(uint);

        [FieldOffset(offset: 0)]
        public uint RawValue;
        
        public static ComponentTypeRef FromRaw(uint rawValue) {
          return new() {
            RawValue = rawValue,
          };
        }

        public static ComponentTypeRef FromType<T>() where T : unmanaged, IComponent {
            return FromTypeName(typeof(T).Name);
        }
        
        public static ComponentTypeRef FromType(Type type) {
            // A null type gives a null name, which hashes to 0 and so yields an invalid ref.
            return FromTypeName(type?.Name);
        }

        public static ComponentTypeRef FromTypeName(string typeName) {
            return new() {
                RawValue = GetNameHash(typeName)
            };
        }
        
        public bool Is<T>() where T : unmanaged, IComponent {
            return RawValue == FromType<T>().RawValue;
        }

        public bool Is(Type type) {
            return RawValue == FromType(type).RawValue;
        }

        public bool IsValid => RawValue != 0;
        
        public bool Equals(ComponentTypeRef other) {
            return RawValue == other.RawValue;
        }

        public override bool Equals(object obj) {
            return obj is ComponentTypeRef other && Equals(other);
        }

        public override int GetHashCode() {
            // Reinterprets the raw hash bits as an int.
            return unchecked((int)RawValue);
        }

        public static bool operator ==(ComponentTypeRef a, ComponentTypeRef b) => a.Equals(b);
        public static bool operator !=(ComponentTypeRef a, ComponentTypeRef b) => !a.Equals(b);

        private static uint GetNameHash(string typeName) {
            if (typeName == null) {
                return 0;
            }
            
            // Starts at 17 and, for each character, multiplies by 31 and adds the character code.
            // Example: "AB" gives 17*31+65=592, then 592*31+66=18418. Only the simple name is
            // hashed, so types with the same name in different namespaces share a value.
            uint hash = 17;
            foreach (var c in typeName) {
                hash = (hash * 31) + c;
            }
            return hash;
        }
    }
}
