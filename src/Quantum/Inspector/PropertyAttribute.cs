namespace Quantum {
  using System;

  /// <summary>
  /// Base of the attributes that tell an inspector how to show a field.
  /// </summary>
  public abstract class PropertyAttribute : Attribute {
  }

  /// <summary>
  /// Adds to the way a field is drawn; <see cref="Collection"/> tells whether it applies to a
  /// collection as a whole rather than to each element.
  /// </summary>
  public abstract class DecoratingPropertyAttribute : PropertyAttribute {
    protected DecoratingPropertyAttribute(bool collection) {
      Collection = collection;
    }

    public bool Collection { get; }
  }

  /// <summary>
  /// Replaces the way a field is drawn; <see cref="Collection"/> tells whether it applies to a
  /// collection as a whole rather than to each element.
  /// </summary>
  public abstract class DrawerPropertyAttribute : PropertyAttribute {
    protected DrawerPropertyAttribute(bool collection) {
      Collection = collection;
    }

    public bool Collection { get; }
  }
}
