/*
 * Checks that registered structs match the expected memory layout, reporting problems as a list of
 * messages instead of throwing. Verify stores the type registry, then checks every type's size
 * against the platform and after that walks each type's fields recursively. A field's offset comes
 * from its [FieldOffset] attribute and must equal the platform's reported offset. Fields may share
 * bytes only when both carry the same FieldOverlap value. Field sizes come from the primitive
 * table, the registry, an enum's underlying type or a fixed-buffer attribute. GetFieldSize reads
 * the registry that Verify stores, so layout checks depend on Verify having set it first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Quantum.Core;

namespace Quantum {
  /// <summary>
  /// Validates the layout of structs for grid-aligned memory.
  /// </summary>
  public class MemoryLayoutVerifier {
    /// <summary>
    /// The static platform to be used for platform-specific traits such as struct sizes and field offsets.
    /// Can be overriden if runtime platform is cross compiled but not running on native hardware e.g. in Unity.
    /// </summary>
    public static IPlatform Platform;

    /// <summary>
    /// Only these eight integer types pass as primitives; any other primitive, such as bool, float
    /// or char, makes the layout or size check throw.
    /// </summary>
    private Dictionary<Type, int> _validPrimitives;
    /// <summary>
    /// Assigned on each Verify call and read by GetFieldSize for registered and special generic
    /// types.
    /// </summary>
    private ReadOnlyDictionary<Type, int> _typeRegistryTypes;
    private IPlatform _platform;

    public MemoryLayoutVerifier(IPlatform platform) {
      _platform = platform;
      _validPrimitives = new Dictionary<Type, int>();
      _validPrimitives.Add(typeof(byte), 1);
      _validPrimitives.Add(typeof(sbyte), 1);
      _validPrimitives.Add(typeof(short), 2);
      _validPrimitives.Add(typeof(ushort), 2);
      _validPrimitives.Add(typeof(int), 4);
      _validPrimitives.Add(typeof(uint), 4);
      _validPrimitives.Add(typeof(long), 8);
      _validPrimitives.Add(typeof(ulong), 8);
    }

    /// <summary>
    /// Sizes are checked for all types before any layouts, and each failure is caught per type, so
    /// one bad type does not stop the rest and a type can add both a size and a layout message. An
    /// empty list means every check passed.
    /// </summary>
    public List<string> Verify(ReadOnlyDictionary<Type, int> types) {
      _typeRegistryTypes = types;

      var errors = new List<string>();
      foreach (var t in types) {
        try {
          VerifyTypeSize(t.Key, t.Value);
        } catch (Exception ex) {
          errors.Add(ex.Message);
        }
      }

      foreach (var t in types) {
        try {
          VerifyTypeLayout(t.Key);
        } catch (Exception ex) {
          errors.Add(ex.Message);
        }
      }

      return errors;
    }

    void VerifyTypeSize(Type type, int expected) {
      var actual = _platform.SizeOf(type);
      if (actual != expected) {
        throw new Exception(string.Format("{0} (expected: {1}, actual: {2})", type.Name, expected, actual));
      }
    }

    void VerifyTypeLayout(Type type) {
      // Reference types are rejected at any depth, including a class-typed field reached through
      // the recursion below.
      if (!type.IsValueType) {
        throw new Exception(string.Format("{0} is not a value type", type));
      }

      if (type.IsEnum) {
        // known layout; ignore
        return;
      }

      if (type.IsPrimitive) {
        if (!_validPrimitives.ContainsKey(type)) {
          ThrowNonSupportedPrimitive(type);
        }
        return;
      }

      // GetFieldOffset throws for any field without [FieldOffset] outside its special cases, so
      // such a field fails the whole type with that one message.
      var fields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                       .Select(x => new FieldData(x, 
                                                  GetFieldOffset(x), 
                                                  GetFieldSize(x), // adjusted for certain Quantum types 
                                                  GetFieldOverlap(x),
                                                  IsFixedBuffer(x), 
                                                  _platform.FieldOffset(x)))
                       .OrderBy(x => x.OffsetAttribute)
                       .ToArray();

      // Holds the first byte past the furthest field end seen so far in offset order.
      var offset = 0;

      // check for overlapping fields and ensure [FieldOffset] values match platform layout
      for (int i = 0; i < fields.Length; i++) {
        var current = fields[i];
        if (current.OffsetAttribute != current.OffsetPlatform) {
          throw new Exception(string.Format("{0} offset attribute ({1}) did not match platforms reported offset ({2})", current, current.OffsetAttribute, current.OffsetPlatform));
        }

        // A field starting before that end is an overlap, compared only with the field just before
        // it in sorted order. Example: two fields at offset 0, sizes 1 and 4, both marked
        // FieldOverlap(0), pass; if either lacks the attribute or the values differ, the type
        // fails.
        if (current.OffsetAttribute < offset) {
          var previous = fields[i - 1];
          if (!current.AllowFieldOverlap || !previous.AllowFieldOverlap || current.FieldOverlap != previous.FieldOverlap) {
            throw new Exception(string.Format("{0} overlaps previous field {1} on type {2}", current, previous, type));
          }
        } else {
          // update byte offset
          offset = Math.Max(offset, current.OffsetAttribute + current.Size);
        }
      }

      // check recursively
      for (int i = 0; i < fields.Length; i++) {
        // Nested struct fields are verified with the same rules; fixed buffers are skipped because
        // their elements are primitives.
        if (!fields[i].IsFixedBuffer) {
          // fixed buffers can only have primitive types
          VerifyTypeLayout(fields[i].Field.FieldType);
        }
      }
    }

    int GetFieldSize(FieldInfo field) {
      var type = field.FieldType;

      if (type.IsPrimitive) {
        return GetPrimitiveSize(type);
      }

      // The generic wrappers are sized from the registry entry of their non-generic counterpart;
      // the dictionary indexer throws if that counterpart is not registered.
      if (type.IsGenericType) {
        var typeDef = type.GetGenericTypeDefinition();
        // Special case for AssetRef since it is registered as its own special type
        // in the codegen based on its inner argument type.
        if (typeDef == typeof(AssetRef<>)) {
          return _typeRegistryTypes[typeof(AssetRef)];
        }

        // Special cases for QList, QDictionary and QHashSet
        // They are all of Ptr type
        if (typeDef == typeof(Collections.QListPtr<>) || typeDef == typeof(Collections.QDictionaryPtr<,>) || typeDef == typeof(Collections.QHashSetPtr<>)) {
          return _typeRegistryTypes[typeof(Ptr)];
        }

        // Special case for UnsafeBuffer<T>
        if (typeDef == typeof(PhysicsCommon.UnsafeBuffer<>) || typeDef == typeof(PhysicsCommon.UnsafePointerBuffer<>)) {
          return _typeRegistryTypes[typeof(PhysicsCommon.UnsafeBuffer)];
        }
      }

      int s;
      // The registry is consulted before the enum rule, so a registered enum uses its registered
      // size.
      if (_typeRegistryTypes.TryGetValue(type, out s)) {
        return s;
      }

      if (type.IsEnum) {
        // enums use the size of their underlying type
        return GetPrimitiveSize(type.GetEnumUnderlyingType());
      }

      var fixedBufferAttrs = field.GetCustomAttributes(typeof(FixedBufferAttribute), false);
      // Size is element count times element size, e.g. a buffer of 4 int elements is 16 bytes.
      if (fixedBufferAttrs.Length == 1) {
        var buffer = (FixedBufferAttribute)fixedBufferAttrs[0];
        return buffer.Length * GetPrimitiveSize(buffer.ElementType);
      }

      throw new Exception(string.Format("{0} could not resolve size", type));
    }

    private int GetPrimitiveSize(Type type) {
      int size;

      if (_validPrimitives.TryGetValue(type, out size)) {
        return size;
      }

      // This call always throws, so the return value below is never used.
      ThrowNonSupportedPrimitive(type);
      return Int32.MaxValue;
    }

    public static bool IsFixedBuffer(FieldInfo field) {
      var fixedBufferAttrs = field.GetCustomAttributes(typeof(FixedBufferAttribute), false);
      return fixedBufferAttrs.Length == 1;
    }

    public static int GetFieldOffset(FieldInfo field) {
      // These named fields of the listed generic wrappers count as offset 0 without needing a
      // [FieldOffset] attribute.
      if (field.DeclaringType?.IsGenericType == true) {
        if (field.Name == nameof(AssetRef.Id) && field.DeclaringType.GetGenericTypeDefinition() == typeof(AssetRef<>)) {
          return 0;
        }
        if (field.Name == "Ptr" && field.DeclaringType.GetGenericTypeDefinition() is { } typeDef1 && (typeDef1 == typeof(Collections.QListPtr<>) || typeDef1 == typeof(Collections.QDictionaryPtr<,>) || typeDef1 == typeof(Collections.QHashSetPtr<>))) {
          return 0;
        }

        // _buffer inside UnsafeBuffer<T> is positioned at offset 0
        if (field.Name == "_buffer" && field.DeclaringType.GetGenericTypeDefinition() is { } typeDef2 && typeDef2 == typeof(PhysicsCommon.UnsafeBuffer<>)) {
          return 0;
        }

        // _buffer inside UnsafePointerBuffer<T> is positioned at offset 0
        if (field.Name == "_buffer" && field.DeclaringType.GetGenericTypeDefinition() is { } typeDef3 && typeDef3 == typeof(PhysicsCommon.UnsafePointerBuffer<>)) {
          return 0;
        }
      }

      var attrs = field.GetCustomAttributes(typeof(FieldOffsetAttribute), false);
      if (attrs.Length == 1) {
        return ((FieldOffsetAttribute)attrs[0]).Value;
      }

      throw new Exception(field.DeclaringType.Name + "." + field.Name + " does not have [FieldOffset] attribute");
    }

    /// <summary>
    /// Null means the field may not overlap any other; a value is the group it may share bytes
    /// with.
    /// </summary>
    public static int? GetFieldOverlap(FieldInfo field) {
      var attrs = field.GetCustomAttributes(typeof(FieldOverlapAttribute), false);
      if (attrs.Length == 1) {
        return (attrs[0] as FieldOverlapAttribute).Offset;
      }
      return null;
    }

    private static void ThrowNonSupportedPrimitive(Type type) {
      throw new Exception(string.Format("{0} is not a supported primitive type", type));
    }


    /// <summary>
    /// Supplies the layout facts the attributes are checked against, so a different platform can
    /// report sizes and offsets other than the running one's.
    /// </summary>
    public interface IPlatform {
      int FieldOffset(FieldInfo field);
      int SizeOf(Type type);
    }

    public class DefaultPlatform : IPlatform {
      [Obsolete] public bool CanResolveEnumSize => false;

      public int FieldOffset(FieldInfo field) => Marshal.OffsetOf(field.DeclaringType, field.Name).ToInt32();

      /// <summary>
      /// Enums are measured through their underlying type rather than passed to Marshal.SizeOf
      /// directly.
      /// </summary>
      public int SizeOf(Type type) {
        if (type.IsEnum) { 
          return SizeOf(Enum.GetUnderlyingType(type));
        }
        return Marshal.SizeOf(type);
      }
    }

    /// <summary>
    /// Holds one field's attribute offset, platform offset, size, overlap group and fixed-buffer
    /// flag for the checks above.
    /// </summary>
    private class FieldData {
      private readonly int? _overlap;
      public readonly FieldInfo Field;
      public readonly int OffsetAttribute;
      public readonly int OffsetPlatform;
      public readonly int Size;
      public readonly bool IsFixedBuffer;
      /// <summary>
      /// Reading this without an overlap value throws; the check at 749 reads it only after both
      /// AllowFieldOverlap tests pass.
      /// </summary>
      public int FieldOverlap => _overlap.Value;
      public bool AllowFieldOverlap => _overlap.HasValue;

      public FieldData(FieldInfo field, int offsetAttribute, int size, int? overlap, bool isFixed, int offsetPlatform) {
        Field = field;
        Size = size;
        OffsetAttribute = offsetAttribute;
        OffsetPlatform = offsetPlatform;
        IsFixedBuffer = isFixed;
        _overlap = overlap;
      }

      /// <summary>
      /// Used as the field name in error messages.
      /// </summary>
      public override string ToString() => Field.DeclaringType.Name + "." + Field.Name;
    }
  }
}
