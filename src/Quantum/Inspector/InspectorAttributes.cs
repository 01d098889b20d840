namespace Quantum {
  using System;

  /// <summary>
  /// Shows the member's documentation as help text beside it.
  /// </summary>
  public class InlineHelpAttribute : Attribute {
  }

  /// <summary>
  /// Shows the member but lets nobody edit it.
  /// </summary>
  public class ReadOnlyAttribute : Attribute {
  }

  /// <summary>
  /// Draws the members of a nested object in place, without a foldout.
  /// </summary>
  public class DrawInlineAttribute : Attribute {
  }

  /// <summary>
  /// Shows the member under <see cref="Name"/> instead of its own name.
  /// </summary>
  public class DisplayNameAttribute : Attribute {
    public DisplayNameAttribute(string name) {
      Name = name;
    }

    public string Name { get; }
  }

  /// <summary>
  /// An int field that holds a physics layer index, picked from the layer names.
  /// </summary>
  public class LayerAttribute : Attribute {
  }

  /// <summary>
  /// An int array that holds, for each layer, the mask of the layers it collides with.
  /// </summary>
  public class LayerMatrixAttribute : Attribute {
  }

  /// <summary>
  /// A byte array field that is shown as binary data rather than as a list of bytes.
  /// </summary>
  public class BinaryDataAttribute : Attribute {
  }

  /// <summary>
  /// The field is saved by reference, so it keeps the actual type of the object it holds.
  /// </summary>
  public class SerializeReferenceAttribute : Attribute {
  }

  /// <summary>
  /// Offers the types that derive from <see cref="Types"/> to fill a by-reference field;
  /// <see cref="GroupTypesByNamespace"/> groups the offered types by their namespace.
  /// </summary>
  public class SerializeReferenceTypePickerAttribute : Attribute {
    public SerializeReferenceTypePickerAttribute(Type[] types) {
      Types = types;
    }

    public Type[] Types { get; }
    public bool GroupTypesByNamespace { get; set; } = true;
  }

  /// <summary>
  /// A collection field of a component whose memory is freed when the component is removed.
  /// </summary>
  public class FreeOnComponentRemovedAttribute : Attribute {
  }

  /// <summary>
  /// Marks a prototype whose fields are drawn by a custom view.
  /// </summary>
  public class CustomViewAttribute : Attribute {
  }
}
