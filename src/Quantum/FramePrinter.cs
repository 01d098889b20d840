/*
 * Renders the memory of a deterministic frame as indented text, walking unmanaged structs through
 * raw pointers and managed objects through reflection. Reset binds a frame and clears the text,
 * then callers add lines, pointers or objects, and ToString returns everything gathered so far.
 * For each struct type, GetReflectStruct builds and caches a ReflectStructType. It holds either a
 * printer delegate or one descriptor per field, carrying a byte offset, collection info read from
 * attributes, and PrintIf conditions. AddPointerInternal recurses through these descriptors, and
 * AddStructCollection follows Ptr fields into the frame heap or steps through inline arrays.
 * Indentation is shared state: every ScopeBegin needs a matching ScopeEnd, and each level adds two
 * spaces.
 */
namespace Quantum {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using System.Runtime.CompilerServices;
  using System.Text;
  using Photon.Deterministic;
  using Quantum.Collections;
  using Quantum.Core;

  public unsafe class FramePrinter {
    /// <summary>
    /// Names the PrimitivePrinter&lt;T&gt; instantiation for T directly, which GetReflectStruct
    /// otherwise reaches only through MakeGenericMethod.
    /// </summary>
    public static unsafe void EnsurePrimitiveNotStripped<T>() where T : unmanaged {
      PrimitivePrinter<T>(default, default, default);
    }

    /// <summary>
    /// Lists CLR primitives, the pretty-print names, several enums and closed AssetRef types, all
    /// of which GetReflectStruct can bind to PrimitivePrinter.
    /// </summary>
    public static void EnsureNotStripped() {
      EnsurePrimitiveNotStripped<bool>();
      EnsurePrimitiveNotStripped<QBoolean>();
      EnsurePrimitiveNotStripped<byte>();
      EnsurePrimitiveNotStripped<sbyte>();
      EnsurePrimitiveNotStripped<short>();
      EnsurePrimitiveNotStripped<ushort>();
      EnsurePrimitiveNotStripped<int>();
      EnsurePrimitiveNotStripped<uint>();
      EnsurePrimitiveNotStripped<long>();
      EnsurePrimitiveNotStripped<ulong>();
      EnsurePrimitiveNotStripped<nint>();
      EnsurePrimitiveNotStripped<nuint>();
      EnsurePrimitiveNotStripped<char>();
      EnsurePrimitiveNotStripped<double>();
      EnsurePrimitiveNotStripped<float>();
      EnsurePrimitiveNotStripped<FP>();
      EnsurePrimitiveNotStripped<FPVector2>();
      EnsurePrimitiveNotStripped<FPVector3>();
      EnsurePrimitiveNotStripped<FPQuaternion>();
      EnsurePrimitiveNotStripped<FPBounds2>();
      EnsurePrimitiveNotStripped<NullableFP>();
      EnsurePrimitiveNotStripped<NullableNonNegativeFP>();
      EnsurePrimitiveNotStripped<NullableFPVector2>();
      EnsurePrimitiveNotStripped<NullableFPVector3>();
      EnsurePrimitiveNotStripped<EntityRef>();
      EnsurePrimitiveNotStripped<PlayerRef>();
      EnsurePrimitiveNotStripped<Button>();
      EnsurePrimitiveNotStripped<RNGSession>();
      EnsurePrimitiveNotStripped<AssetRef>();
      EnsurePrimitiveNotStripped<Shape2DType>();
      EnsurePrimitiveNotStripped<Shape3DType>();
      EnsurePrimitiveNotStripped<Physics2D.JointType>();
      EnsurePrimitiveNotStripped<Physics3D.JointType3D>();
      EnsurePrimitiveNotStripped<EntityFlags>();
      EnsurePrimitiveNotStripped<PhysicsCommon.PhysicsBodyStatus>();
      EnsurePrimitiveNotStripped<QHashCollection.EntryState>();

      // Generic closures have names such as AssetRef`1, which IsPrimitive matches by its
      // "AssetRef" prefix, so they are printed as single values too.
      EnsurePrimitiveNotStripped<AssetRef<CharacterController2DConfig>>();
      EnsurePrimitiveNotStripped<AssetRef<CharacterController3DConfig>>();
      EnsurePrimitiveNotStripped<AssetRef<EntityPrototype>>();
      EnsurePrimitiveNotStripped<AssetRef<EntityView>>();
      EnsurePrimitiveNotStripped<AssetRef<Map>>();
      EnsurePrimitiveNotStripped<AssetRef<NavMesh>>();
      EnsurePrimitiveNotStripped<AssetRef<NavMeshAgentConfig>>();
      EnsurePrimitiveNotStripped<AssetRef<PhysicsMaterial>>();
      EnsurePrimitiveNotStripped<AssetRef<PolygonCollider>>();
      EnsurePrimitiveNotStripped<AssetRef<TerrainCollider>>();
    }

    /// <summary>
    /// Nothing in this class reads this attribute; pointer lists are recognized by their QListPtr
    /// generic type instead.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    [Obsolete("No longer functional")]
    [LastSupportedVersion("3.0")]
    public class PtrQListAttribute : Attribute {
      public Type Type { get; }
      public PtrQListAttribute(Type type) {
        Type = type;
      }
    }

    /// <summary>
    /// Not read here; hash set fields are recognized by their QHashSetPtr generic type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    [Obsolete("No longer functional")]
    [LastSupportedVersion("3.0")]
    public class PtrQHashSetAttribute : Attribute {
      public Type Type { get; }
      public PtrQHashSetAttribute(Type type) {
        Type = type;
      }
    }

    /// <summary>
    /// Not read here; dictionary fields are recognized by their QDictionaryPtr generic type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    [Obsolete("No longer functional")]
    [LastSupportedVersion("3.0")]
    public class PtrQDictionaryAttribute : Attribute {
      public Type KeyType { get; }
      public Type ValueType { get; }
      public PtrQDictionaryAttribute(Type keyType, Type valueType) {
        KeyType = keyType;
        ValueType = valueType;
      }
    }

    /// <summary>
    /// Describes heap data behind a Ptr field. Several instances on one field describe consecutive
    /// sub-buffers within the same allocation, linked into a chain by GetReflectStructCollection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = true)]
    public class PtrBufferAttribute : Attribute {
      public Type Type { get; }
      public string CountFieldName { get; }
      public int Count { get; }
      /// <summary>
      /// Capacity or the capacity field sets how far the next sub-buffer starts from this one; when
      /// neither is given, the element count is used.
      /// </summary>
      public string CapacityFieldName { get; set; }
      public int Capacity { get; set; }
      public string Label { get; set; }
      public int Order { get; set; } // Used to sort the buffers in case there are multiple ones on the same field.
      /// <summary>
      /// Count -1 means no fixed count; GetReflectStructCollection copies only counts above zero,
      /// so the count is read from the named sibling field at print time.
      /// </summary>
      public PtrBufferAttribute(Type type, string countFieldName) {
        Type = type;
        CountFieldName = countFieldName;
        Count = -1;
      }
      /// <summary>
      /// A fixedCount of zero or less is not copied by GetReflectStructCollection.
      /// </summary>
      public PtrBufferAttribute(Type type, int fixedCount) {
        Type = type;
        CountFieldName = null;
        Count = fixedCount;
      }
    }

    /// <summary>
    /// Marks a Ptr field that points to exactly one element; it becomes a ReflectStructBuffer with
    /// IsSingle set and Count 1.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public class PtrAttribute : Attribute {
      public Type Type { get; }
      public PtrAttribute(Type type) {
        Type = type;
      }
    }

    /// <summary>
    /// Describes elements stored inline at the field's own offset, not on the heap.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public class FixedArrayAttribute : Attribute {
      public Type Type { get; }
      public int Length { get; }
      public FixedArrayAttribute(Type type, int length) {
        Type = type;
        Length = length;
      }
    }

    /// <summary>
    /// The field prints only when a named sibling integer field satisfies the comparison; with
    /// several attributes, all of them must hold.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = true)]
    public class PrintIfAttribute : Attribute {
      public enum CompareOperator {
        Equal,
        NotEqual,
        Less,
        LessOrEqual,
        GreaterOrEqual,
        Greater,
      }
      public string Field { get; }
      public int Value { get; }
      public CompareOperator Compare { get; }
      /// <summary>
      /// The test reads as "sibling value &lt;Compare&gt; Value", e.g. Less with Value 3 prints the
      /// field while the sibling holds 0, 1 or 2.
      /// </summary>
      public PrintIfAttribute(string fieldName, int value, CompareOperator compare = CompareOperator.Equal) {
        Field = fieldName;
        Value = value;
        Compare = compare;
      }
    }
    /// <summary>
    /// Structs implementing this are printed through CustomPrinter, which calls Print with the
    /// field name.
    /// </summary>
    public interface IPrintable {
      void Print(string name, FramePrinter printer);
    }

    public Core.FrameBase Frame => _frame;
    /// <summary>
    /// When true, IsPrimitive keeps only the _prettyPrintAlwaysTypes names as single values, so FP
    /// and vector types are expanded into their raw fields. Results are cached per type at first
    /// lookup, so changing this later does not affect types already cached.
    /// </summary>
    public bool IsRawPrintEnabled { get; set; }

    /// <summary>
    /// The builder starts with room for 10 * 1024 * 1024 characters. The two static generic
    /// printers are looked up once, so GetReflectStruct can close them over each type.
    /// </summary>
    public FramePrinter() {
      _sb = new StringBuilder(1024 * 1024 * 10);
      _reflectObjectLookup = new Dictionary<Type, ReflectObjectType>();
      _reflectStructLookup = new Dictionary<Type, ReflectStructType>();
      _primitivePrinter = GetType().GetMethod(nameof(PrimitivePrinter), BindingFlags.Static | BindingFlags.Public);
      _customPrinter = GetType().GetMethod(nameof(CustomPrinter), BindingFlags.Static | BindingFlags.Public);
      Assert.Always(_primitivePrinter != null, _primitivePrinter);
    }

    /// <summary>
    /// Must run before printing anything that reads Frame, such as heap pointers or EntityRef
    /// names. The reflection caches are kept across resets.
    /// </summary>
    public void Reset(FrameBase frame) {
      _frame = frame;
      _sb.Clear();
      _scope = 0;
      _scopeString = default;
    }

    /// <summary>
    /// LineBegin, LineWrite and LineEnd build one line in pieces; only LineBegin adds indentation.
    /// </summary>
    public void LineBegin() {
      _sb.Append(_scopeString);
    }

    public void LineBegin(string text) {
      _sb.Append(_scopeString + text);
    }

    /// <summary>
    /// Null text is written as "NULL".
    /// </summary>
    public void LineWrite(string text) {
      _sb.Append(text ?? "NULL");
    }

    /// <summary>
    /// Appends count characters from the raw buffer with no indentation or line end.
    /// </summary>
    public unsafe void LineWrite(char* c, int count) {
      _sb.Append(c, count);
    }

    public void LineWrite(object text) {
      LineWrite(text == null ? "NULL" : text.ToString());
    }

    public void LineEnd() {
      _sb.AppendLine();
    }

    public void LineEnd(string text) {
      _sb.AppendLine(text);
    }

    /// <summary>
    /// Ends the current line or adds an empty one, without indentation.
    /// </summary>
    public void AddLine() {
      _sb.AppendLine();
    }

    /// <summary>
    /// Writes one complete indented line in a single call; null becomes "NULL".
    /// </summary>
    public void AddLine(string line) {
      _sb.AppendLine(_scopeString + (line ?? "NULL"));
    }

    public unsafe void AddLine(char* c, int count) {
      _sb.Append(_scopeString);
      _sb.Append(c, count);
      _sb.AppendLine();
    }

    public void AddLine(object value) {
      AddLine(value == null ? "NULL" : value.ToString());
    }

    /// <summary>
    /// The result of string.Format is never null, so the "NULL" substitution in AddLine does not
    /// apply here.
    /// </summary>
    public void AddLine(string line, params object[] args) {
      AddLine(string.Format(line, args));
    }

    public unsafe void AddPointer<T>(string name, T* ptr) where T : unmanaged {
      AddPointer(name, ptr, typeof(T));
    }

    /// <summary>
    /// Writes "name:" at the current indentation; AddPointerInternal then prints the contents one
    /// level deeper.
    /// </summary>
    public unsafe void AddPointer(string name, void* ptr, Type type) {
      AddLine(name + ":");
      AddPointerInternal((byte*)ptr, type);
    }

    /// <summary>
    /// True when the type has no printer delegate and is expanded field by field.
    /// </summary>
    public bool IsComplexPointerType(Type type) {
      return GetReflectStruct(type).Fields != null;
    }

    /// <summary>
    /// Opens one indentation level for the struct's contents. A type with a printer gets a single
    /// line with an empty name, e.g. PrimitivePrinter writes ": 5" for an int 5.
    /// </summary>
    private unsafe void AddPointerInternal(byte* ptr, Type type) {
      ScopeBegin();
      
      var rs = GetReflectStruct(type);
      if (rs.Printer != null) {
        rs.Printer("", ptr, this);
      } else {
        foreach (var rf in rs.Fields) {
          // Fields whose PrintIf conditions fail are skipped entirely, with no line at all.
          if (rf.ShouldPrint(ptr) == false) {
            continue;
          }

          if (rf.Collection == null) {
            var rs2 = GetReflectStruct(rf.Type);
            if (rs2.Printer == null) {
              AddLine(rf.Name + ": ");
              // Offsets are relative to the start of the containing struct, e.g. a field at offset
              // 8 of a struct at ptr is read at ptr + 8. Nested structs without a printer recurse
              // one level deeper.
              AddPointerInternal(ptr + rf.Offset, rf.Type);
            } else {
              rs2.Printer(rf.Name, ptr + rf.Offset, this);
            }
          } else {
            AddStructCollection(ptr, rf);
          }
        }
      }

      ScopeEnd();
    }

    /// <summary>
    /// Reads the Ptr handle stored inside the struct; Frame.Heap.Void turns it into an address
    /// later.
    /// </summary>
    private unsafe Ptr ResolvePtrField(byte* ptr, ReflectStructField rf) {
      return *(Ptr*)(ptr + rf.Offset);
    }

    /// <summary>
    /// Widens a one-, two- or four-byte integer field, or an enum of such an underlying type, to
    /// int. A uint is cast unchecked, so 0xFFFFFFFF reads as -1. Any other type throws, and
    /// PrintConditional treats that throw as "print anyway".
    /// </summary>
    private static unsafe int ReadPrimitiveFieldValue(byte* ptr, ReflectStructField rf) {
      var type = rf.Type.IsEnum ? rf.Type.GetEnumUnderlyingType() : rf.Type;
      if (type == typeof(byte)) {
        return ptr[rf.Offset];
      } else if (type == typeof(sbyte)) {
        return *(sbyte*)(ptr + rf.Offset);
      } else if (type == typeof(short)) {
        return *(short*)(ptr + rf.Offset);
      } else if (type == typeof(ushort)) {
        return *(ushort*)(ptr + rf.Offset);
      } else if (type == typeof(int)) {
        return *(int*)(ptr + rf.Offset);
      } else if (type == typeof(uint)) {
        return (int)*(uint*)(ptr + rf.Offset);
      } else {
        throw new InvalidOperationException();
      }
    }

    /// <summary>
    /// Each branch tests the collection's runtime type, so exactly one matching kind prints for a
    /// given field.
    /// </summary>
    private unsafe void AddStructCollection(byte* p, ReflectStructField rf) {
      // Walks the chain of sub-buffers that share one heap allocation, advancing ofs past each
      // one.
      if (rf.Collection is ReflectStructBuffer rsb) {
        var ptr = ResolvePtrField(p, rf);
        int ofs = 0;
        while (rsb != null) {
          // With a null handle, every sub-buffer in the chain still gets its own "label: NULL"
          // line.
          if (ptr == default) {
            AddLine((rsb.Label ?? rf.Name) + ": NULL");
          } else {
            AddLine((rsb.Label ?? rf.Name) + ": ");

            var bptr = (byte*)Frame.Heap.Void(ptr) + ofs;
            // The count field is read from the owning struct (p), not from the heap data.
            var count = rsb.Count.HasValue ? rsb.Count.Value : ReadPrimitiveFieldValue(p, rsb.CountField!);
            // The element size from the platform layout is used as the stride between elements.
            var size = MemoryLayoutVerifier.Platform.SizeOf(rsb.Type);

            var rs = GetReflectStruct(rsb.Type);
            if (rs.Printer == null) {
              // A single element is printed directly under the label, without an [i] index.
              if (rsb.IsSingle) {
                AddPointerInternal(bptr, rsb.Type);
              } else {
                ScopeBegin();
                for (int i = 0; i < count; i++) {
                  AddPointer($"[{i}]", bptr + size * i, rsb.Type);
                }
                ScopeEnd();
              }
            } else {
              if (rsb.IsSingle) {
                rs.Printer("", bptr, this);
              } else {
                ScopeBegin();
                for (int i = 0; i < count; i++) {
                  rs.Printer($"[{i}]", bptr + size * i, this);
                }
                ScopeEnd();
              }
            }

            // The next sub-buffer starts after this one's capacity. For example, count 3, no
            // capacity and element size 16 moves ofs by 48; a Capacity of 8 moves it by 128.
            if (rsb.Next != null) {
              var capacity = rsb.Capacity.HasValue ? rsb.Capacity.Value : rsb.CapacityField != null ? ReadPrimitiveFieldValue(p, rsb.CapacityField!) : count;
              ofs += capacity * size;
            }
          }

          rsb = rsb.Next;
        }
      }

      // Lists, hash sets and dictionaries delegate element printing to the collection's own static
      // Print, passing the element types.
      if (rf.Collection is ReflectStructList rsl) {
        var ptr = ResolvePtrField(p, rf);
        if (ptr == default) {
          AddLine(rf.Name + ": NULL");
        } else {
          AddLine(rf.Name + ": ");
          QListInternal.Print(ptr, this, rsl.Type);
        }
      }

      if (rf.Collection is ReflectStructHashSet rshs) {
        var ptr = ResolvePtrField(p, rf);
        if (ptr == default) {
          AddLine(rf.Name + ": NULL");
        } else {
          AddLine(rf.Name + ": ");
          QHashCollection.Print(ptr, this, rshs.Type);
        }
      }

      if (rf.Collection is ReflectStructDictionary rsd) {
        var ptr = ResolvePtrField(p, rf);
        if (ptr == default) {
          AddLine(rf.Name + ": NULL");
        } else {
          AddLine(rf.Name + ": ");
          QDictionaryInternal.Print(ptr, this, rsd.KeyType, rsd.ValueType);
        }
      }

      // The array lies inline at p + Offset, and its length comes from the attribute rather than
      // from a count field.
      if (rf.Collection is ReflectFixedArray rfa) {
        AddLine(rf.Name + ": ");
        ScopeBegin();

        var ptr = p + rf.Offset;
        var size = MemoryLayoutVerifier.Platform.SizeOf(rfa.Type);

        var rs = GetReflectStruct(rfa.Type);
        if (rs.Printer == null) {
          for (int i = 0; i < rfa.Length; ++i) {
            AddPointer($"[{i}]", ptr + i * size, rfa.Type);
          }
        } else {
          for (int i = 0; i < rfa.Length; ++i) {
            rs.Printer($"[{i}]", ptr + i * size, this);
          }
        }

        ScopeEnd();
      }

      // A C# fixed-size buffer field, with element type and length taken from its
      // FixedBufferAttribute; it prints the same way as a fixed array.
      if (rf.Collection is ReflectFixedBuffer rfb) {
        AddLine(rf.Name + ": ");
        ScopeBegin();

        var ptr = p + rf.Offset;
        var size = MemoryLayoutVerifier.Platform.SizeOf(rfb.Type);

        var rs = GetReflectStruct(rfb.Type);
        if (rs.Printer == null) {
          for (int i = 0; i < rfb.Length; ++i) {
            AddPointer($"[{i}]", ptr + i * size, rfb.Type);
          }
        } else {
          for (int i = 0; i < rfb.Length; ++i) {
            rs.Printer($"[{i}]", ptr + i * size, this);
          }
        }

        ScopeEnd();
      }
    }

    /// <summary>
    /// value must not be null, since GetType is called on it first. Primitive-like types print as
    /// one "name: value" line. Other types print every non-pointer instance field recursively, and
    /// an empty or whitespace name skips the header but still indents.
    /// </summary>
    public void AddObject(string name, object value) {
      var rs = GetReflectObject(value.GetType());
      if (rs == null) {
        AddLine($"{name}: {value}");
        return;
      }

      if (!string.IsNullOrWhiteSpace(name)) {
        AddLine(name + ": ");
      }
      ScopeBegin();

      foreach (var rf in rs.Fields) {
        // Any failure while reading or printing a field becomes a single "THREW EXCEPTION" line,
        // so the remaining fields are still printed.
        try {
          AddObject(rf.Name, rf.GetValue(value));
        } catch (Exception) {
          AddLine(rf.Name + ": THREW EXCEPTION");
        }
      }

      ScopeEnd();
    }

    /// <summary>
    /// Indentation is two spaces per level, e.g. scope 3 gives six spaces.
    /// </summary>
    public void ScopeBegin() {
      ++_scope;
      UpdateScopeString();
    }

    /// <summary>
    /// A scope at or below zero gives an empty indent string.
    /// </summary>
    public void ScopeEnd() {
      --_scope;
      UpdateScopeString();
    }

    public override string ToString() {
      return _sb.ToString();
    }

    private void UpdateScopeString() {
      if (_scope > 0) {
        _scopeString = new string(' ', _scope * 2);
      } else {
        _scopeString = string.Empty;
      }
    }

    /// <summary>
    /// Copies the value out of memory and prints it with ToString.
    /// </summary>
    public static unsafe void PrimitivePrinter<T>(string name, void* ptr, FramePrinter printer) where T : unmanaged {
      T value = *(T*)ptr;
      printer.AddLine(name + ": " + value.ToString());
    }

    /// <summary>
    /// Print runs on a local copy of the struct, not on the frame memory.
    /// </summary>
    public static unsafe void CustomPrinter<T>(string name, void* ptr, FramePrinter printer) where T : unmanaged, IPrintable {
      T value = *(T*)ptr;
      value.Print(name, printer);
    }

    /// <summary>
    /// Names are matched on Type.Name alone, without namespace, so any type sharing one of these
    /// simple names is matched too.
    /// </summary>
    private HashSet<String> _prettyPrintAlwaysTypes = new HashSet<String> { "EntityRef", "PlayerRef", "Button", "RNGSession" };

    private HashSet<String> _prettyPrintTypes = new HashSet<String> { "FP", "FPVector2", "FPVector3",
      "FPQuaternion", "FPBounds2", "NullableFP", "NullableNonNegativeFP", "NullableFPVector2", "NullableFPVector3",
      "EntityRef", "PlayerRef", "Button", "RNGSession", "QBoolean"};

    /// <summary>
    /// Decides whether a type is printed as one value rather than expanded. CLR primitives, enums
    /// and AssetRef-prefixed types qualify in both modes. The name sets and QString types qualify
    /// depending on IsRawPrintEnabled.
    /// </summary>
    private bool IsPrimitive(Type t) {
      if (t.IsPrimitive)
        return true;
      if (t.IsEnum)
        return true;
      if (IsRawPrintEnabled) {
        if (_prettyPrintAlwaysTypes.Contains(t.Name)) {
          return true;
        }
      } else {
        if (_prettyPrintTypes.Contains(t.Name))
          return true;
        // Requires exactly one of IQString or IQStringUtf8 among the type's interfaces.
        if (t.Name.StartsWith("QString"))
          if (t.FindInterfaces((type, _) => type == typeof(IQString) || type == typeof(IQStringUtf8), null).Length == 1)
            return true;
      }

      if (t.Name.StartsWith("AssetRef"))
        return true;
      return false;
    }

    private class ReflectObjectType {
      public FieldInfo[] Fields;
    }

    /// <summary>
    /// Returns null for primitive-like types so AddObject prints them directly. Otherwise it caches
    /// every instance field, public or not, leaving out pointer-typed ones.
    /// </summary>
    private ReflectObjectType GetReflectObject(Type t) {
      if (IsPrimitive(t)) {
        return null;
      }

      var ro = default(ReflectObjectType);
      if (_reflectObjectLookup.TryGetValue(t, out ro) == false) {
        ro = new ReflectObjectType();
        ro.Fields = t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
          .Where(x => !x.FieldType.IsPointer)
          .ToArray();
        _reflectObjectLookup.Add(t, ro);
      }
      return ro;
    }

    /// <summary>
    /// Attached to ReflectStructField.Collection; AddStructCollection chooses how to print based on
    /// the runtime subclass.
    /// </summary>
    public abstract class ReflectStructCollection {
    }

    /// <summary>
    /// One link in a sub-buffer chain. The count is either fixed in Count or read through
    /// CountField, and Capacity or CapacityField gives the step to Next.
    /// </summary>
    public unsafe class ReflectStructBuffer : ReflectStructCollection {
      public Type Type;
      public ReflectStructField CountField;
      public int? Count;
      public bool IsSingle;
      public ReflectStructField CapacityField;
      public int? Capacity;
      public string Label;
      public ReflectStructBuffer Next;
    }

    public unsafe class ReflectStructList : ReflectStructCollection {
      public Type Type;
    }

    public unsafe class ReflectStructHashSet : ReflectStructCollection {
      public Type Type;
    }

    public unsafe class ReflectStructDictionary : ReflectStructCollection {
      public Type KeyType;
      public Type ValueType;
    }

    /// <summary>
    /// Built from FixedArrayAttribute and printed like ReflectFixedBuffer.
    /// </summary>
    public unsafe class ReflectFixedArray : ReflectStructCollection {
      public Type Type;
      public int Length;
    }

    public unsafe class ReflectFixedBuffer : ReflectStructCollection {
      public Type Type;
      public int Length;
    }

    /// <summary>
    /// Reads the sibling field at its offset within the same struct and compares it with Value. A
    /// read that throws, or an unknown operator, lets the field print.
    /// </summary>
    public unsafe class PrintConditional {
      public ReflectStructField Field;
      public int Value;
      public PrintIfAttribute.CompareOperator Compare;
      public bool ShouldPrint(byte* ptr) {
        int value;
        try {
          value = ReadPrimitiveFieldValue(ptr, Field);
        } catch {
          return true;
        }
        switch (Compare) {
          case PrintIfAttribute.CompareOperator.Equal: return value.Equals(Value);
          case PrintIfAttribute.CompareOperator.NotEqual: return !value.Equals(Value);
          case PrintIfAttribute.CompareOperator.Less: return value < Value;
          case PrintIfAttribute.CompareOperator.LessOrEqual: return value <= Value;
          case PrintIfAttribute.CompareOperator.GreaterOrEqual: return value >= Value;
          case PrintIfAttribute.CompareOperator.Greater: return value > Value;
          default: return true;
        }
      }
    }

    /// <summary>
    /// Offset is in bytes from the start of the declaring struct, as reported by
    /// MemoryLayoutVerifier.Platform.
    /// </summary>
    public unsafe class ReflectStructField {
      public int Offset;
      public Type Type;
      public string Name;
      public PrintConditional[] PrintConditionals;
      public ReflectStructCollection Collection;

      /// <summary>
      /// All conditions must hold; a field without conditions always prints.
      /// </summary>
      public bool ShouldPrint(byte* ptr) {
        if (PrintConditionals == null) {
          return true;
        }
        foreach (var printConditional in PrintConditionals) {
          if (!printConditional.ShouldPrint(ptr)) {
            return false;
          }
        }
        return true;
      }
    }

    /// <summary>
    /// Used by AddPointerInternal: a set Printer wins, and otherwise Fields is walked in order.
    /// </summary>
    public unsafe class ReflectStructType {
      public ReflectStructField[] Fields;
      public ReflectStructPrinter Printer;
    }

    /// <summary>
    /// This signature matches PrimitivePrinter and CustomPrinter, so CreateDelegate can bind their
    /// closed generic forms.
    /// </summary>
    public unsafe delegate void ReflectStructPrinter(string name, void* ptr, FramePrinter printer);

    /// <summary>
    /// Per-type caches that are filled lazily and survive Reset.
    /// </summary>
    private readonly Dictionary<Type, ReflectObjectType> _reflectObjectLookup;
    private readonly Dictionary<Type, ReflectStructType> _reflectStructLookup;
    private int _scope;
    private string _scopeString;
    private FrameBase _frame;
    private readonly StringBuilder _sb;
    private readonly MethodInfo _primitivePrinter;
    private readonly MethodInfo _customPrinter;

    /// <summary>
    /// Precedence is EntityRef first, then IPrintable, then IsPrimitive, then field expansion.
    /// EntityRef therefore prints its name from the frame even though it also appears in the
    /// pretty-print sets.
    /// </summary>
    public unsafe ReflectStructType GetReflectStruct(Type t) {
      var rs = default(ReflectStructType);

      if (_reflectStructLookup.TryGetValue(t, out rs) == false) {
        rs = new ReflectStructType();

        if (t == typeof(EntityRef)) {
          rs.Printer = (name, ptr, printer) => {
            var value = *(EntityRef*)ptr;
            // Needs printer.Frame, so Reset must have been called with a frame.
            printer.AddLine(name + ": " + value.GetName(printer.Frame));
          };
        } else if (t.GetInterface("IPrintable") != null) {
          try {
            rs.Printer = (ReflectStructPrinter)Delegate.CreateDelegate(typeof(ReflectStructPrinter), _customPrinter.MakeGenericMethod(t));
          } catch (Exception exn) {
            // A failed delegate binding is logged under the type's full name.
            InternalLogStreams.LogException?.Log(t.FullName ?? "", exn);
          }
        } else if (IsPrimitive(t)) {
          try {
            rs.Printer = (ReflectStructPrinter)Delegate.CreateDelegate(typeof(ReflectStructPrinter), _primitivePrinter.MakeGenericMethod(t));
          } catch (Exception exn) {
            InternalLogStreams.LogException?.Log(t.FullName ?? "", exn);
          }
        } else {
          // Covers all instance fields of any visibility, in the order reflection returns them.
          var fields = t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
          rs.Fields = new ReflectStructField[fields.Length];
          for (int i = 0; i < fields.Length; ++i) {
            rs.Fields[i] = GetReflectStructField(t, fields[i]);
          }
        }

        _reflectStructLookup.Add(t, rs);
      }
      return rs;
    }

    /// <summary>
    /// Builds one field descriptor in three steps. It records the offset, detects a collection from
    /// the field's type or attributes, and resolves PrintIf conditions into descriptors of sibling
    /// fields.
    /// </summary>
    private ReflectStructField GetReflectStructField(Type type, FieldInfo field) {
      var rf = new ReflectStructField();
      rf.Type = field.FieldType;
      rf.Name = field.Name;
      rf.Offset = MemoryLayoutVerifier.Platform.FieldOffset(field);

      var ft = field.FieldType;
      if (rf.Type.IsGenericType) {
        var gt = rf.Type.GetGenericTypeDefinition();
        if (gt == typeof(QListPtr<>)) {
          rf.Collection = new ReflectStructList() {
            Type = ft.GetGenericArguments()[0],
          };
        } else if (gt == typeof(QHashSetPtr<>)) {
          rf.Collection = new ReflectStructHashSet() {
            Type = ft.GetGenericArguments()[0],
          };
        } else if (gt == typeof(QDictionaryPtr<,>)) {
          var types = ft.GetGenericArguments();
          rf.Collection = new ReflectStructDictionary() {
            KeyType = types[0],
            ValueType = types[1],
          };
        }
      } else if (rf.Type == typeof(Ptr)) {
        // A Ptr without any recognized attribute keeps a null Collection and is then expanded as
        // an ordinary struct.
        rf.Collection = GetReflectStructCollection(type, field);
      }

      if (rf.Collection == null) {
        // The fixed-buffer check runs only when nothing else already set a collection.
        var fixedBufferAttributes = (FixedBufferAttribute[])field.GetCustomAttributes(typeof(FixedBufferAttribute), false);
        if (fixedBufferAttributes.Length != 0) {
          rf.Collection = GetReflectStructCollection(type, field);
        }
      }

      var printConditionals = (PrintIfAttribute[])field.GetCustomAttributes(typeof(PrintIfAttribute), false);
      if (printConditionals.Length != 0) {
        rf.PrintConditionals = new PrintConditional[printConditionals.Length];
        for (int i = 0; i < printConditionals.Length; i++) {
          var attr = printConditionals[i];
          // The condition's field is looked up by name on the same declaring type, and its
          // descriptor is built recursively.
          rf.PrintConditionals[i] = new PrintConditional() {
            Field = GetReflectStructField(type, type.GetField(attr.Field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)),
            Value = attr.Value,
            Compare = attr.Compare
          };
        }
      }

      return rf;
    }

    /// <summary>
    /// Checks PtrBuffer, then Ptr, then FixedArray, then FixedBuffer, and returns the first match;
    /// null means the field is not a collection.
    /// </summary>
    private ReflectStructCollection GetReflectStructCollection(Type type, FieldInfo field) {
      
      var ptrBufferAttributes = (PtrBufferAttribute[])field.GetCustomAttributes(typeof(PtrBufferAttribute), false);
      if (ptrBufferAttributes.Length >= 1) {
        // Make sure the attributes are sorted correctly.
        if (ptrBufferAttributes.Length > 1) {
          // Sorts in descending Order, and the loop below links each new buffer in front of the
          // previous one. For example, Orders 0 and 1 give a chain 0 then 1, with Order 0 at
          // offset 0.
          Array.Sort(ptrBufferAttributes, (a,b) => b.Order - a.Order);
        }
        ReflectStructBuffer next = null;
        foreach (var attribute in ptrBufferAttributes) {
          var buffer = new ReflectStructBuffer() {
            Next = next,
            Type = attribute.Type,
            Label = attribute.Label
          };
          if (attribute.CountFieldName != null) {
            buffer.CountField = GetReflectStructField(type, type.GetField(attribute.CountFieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
          }
          // Only positive counts become fixed; the -1 set by the count-field constructor is
          // excluded.
          if (attribute.Count > 0) {
            buffer.Count = attribute.Count;
          }
          if (attribute.CapacityFieldName != null) {
            buffer.CapacityField = GetReflectStructField(type, type.GetField(attribute.CapacityFieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
          }
          if (attribute.Capacity > 0) {
            buffer.Capacity = attribute.Capacity;
          }
          next = buffer;
        }
        return next;
      }

      {
        var ptrAttributes = (PtrAttribute[])field.GetCustomAttributes(typeof(PtrAttribute), false);
        // AllowMultiple is false for this attribute, so at most one is present.
        if (ptrAttributes.Length == 1) {
          var attribute = ptrAttributes[0];

          return new ReflectStructBuffer() {
            Type = attribute.Type,
            IsSingle = true,
            Count = 1
          };
        }
      }

      {
        var ptrArrayAttributes = (FixedArrayAttribute[])field.GetCustomAttributes(typeof(FixedArrayAttribute), false);
        if (ptrArrayAttributes.Length == 1) {
          var attribute = ptrArrayAttributes[0];

          return new ReflectFixedArray() {
            Type = attribute.Type,
            Length = attribute.Length         
          };
        }
      }

      {
        var fixedBufferAttributes = (FixedBufferAttribute[])field.GetCustomAttributes(typeof(FixedBufferAttribute), false);
        if (fixedBufferAttributes.Length == 1) {
          var attribute = fixedBufferAttributes[0];

          return new ReflectFixedBuffer() {
            Type = attribute.ElementType,
            Length = attribute.Length
          };
        }
      }

      // The caller then leaves Collection null and prints the field as an ordinary struct.
      return null;
    }
  }
}
