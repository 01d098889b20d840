namespace Quantum {
  using System;

  /// <summary>
  /// Provides a drop down of components in the editor.
  /// Add this attribute to a string variable that has a type name value.
  /// The editor will then expose a filterable drop down menu to let the user select any ComponentType in the Quantum user assembly.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  [Obsolete("Use ComponentTypeRef instead")]
  public sealed class ComponentTypeNameAttribute : DrawerPropertyAttribute {
    public ComponentTypeNameAttribute() : base(false) {
    }
  }
  
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public sealed class DictionaryAttribute : DecoratingPropertyAttribute {
    public DictionaryAttribute() : base(collection: true) {
    }
  }
  
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public sealed class DynamicCollectionAttribute : DecoratingPropertyAttribute {
    public DynamicCollectionAttribute() : base(collection: true) {
    }
  }
  
  [AttributeUsage(AttributeTargets.Field)]
  public class LocalReferenceAttribute : PropertyAttribute {
  }
  
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public class OptionalAttribute : DecoratingPropertyAttribute {
    /// <summary>
    /// base(collection: true) passes collection as true, the same as DictionaryAttribute and
    /// DynamicCollectionAttribute.
    /// </summary>
    public OptionalAttribute(string enabledPropertyPath) : base(collection: true) {
      this.EnabledPropertyPath = enabledPropertyPath;
    }

    /// <summary>
    /// Path of the property that switches this field on or off.
    /// </summary>
    public string EnabledPropertyPath { get; }
  }

  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public class Rotation2DAttribute : Attribute {
  }
}
