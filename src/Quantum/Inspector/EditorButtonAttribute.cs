namespace Quantum {
  using System;

  public enum EditorButtonVisibility {
    Always,
  }

  /// <summary>
  /// Shows a button labelled <see cref="Label"/> that calls the method it is put on.
  /// <see cref="DirtyObject"/> marks the edited object as changed after the call.
  /// </summary>
  public class EditorButtonAttribute : Attribute {
    public EditorButtonAttribute(string label, EditorButtonVisibility visibility) {
      Label = label;
      Visibility = visibility;
    }

    public string Label { get; }
    public EditorButtonVisibility Visibility { get; }
    public bool DirtyObject { get; set; }
  }

  /// <summary>
  /// Shows a button labelled <see cref="Label"/> below a field that calls the method named
  /// <see cref="MethodName"/>.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
  public class FieldEditorButtonAttribute : Attribute {
    public FieldEditorButtonAttribute(string label, string methodName) {
      Label = label;
      MethodName = methodName;
    }

    public string Label { get; }
    public string MethodName { get; }
  }
}
