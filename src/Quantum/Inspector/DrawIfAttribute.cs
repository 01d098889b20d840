namespace Quantum {
  using System;

  public enum DrawIfMode {
    ReadOnly,
    Hide,
  }

  public enum CompareOperator {
    Equal,
    NotEqual,
    Greater,
  }

  /// <summary>
  /// Shows a member as editable only while the member named <see cref="ConditionMember"/>
  /// compares to <see cref="Value"/> as <see cref="Compare"/> says; otherwise it is drawn as
  /// <see cref="Mode"/> says. A leading '^' in the name looks the member up on the parent.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = true)]
  public class DrawIfAttribute : Attribute {
    public DrawIfAttribute(string conditionMember, long value, CompareOperator compare, DrawIfMode mode) {
      ConditionMember = conditionMember;
      Value = value;
      Compare = compare;
      Mode = mode;
    }

    /// <summary>
    /// A bool condition compares as 1 (true) or 0 (false).
    /// </summary>
    public DrawIfAttribute(string conditionMember, bool value, CompareOperator compare = CompareOperator.Equal, DrawIfMode mode = DrawIfMode.ReadOnly)
      : this(conditionMember, value ? 1 : 0, compare, mode) {
    }

    public string ConditionMember { get; }
    public long Value { get; }
    public CompareOperator Compare { get; set; }
    public DrawIfMode Mode { get; set; }
    public bool ErrorOnConditionMemberNotFound { get; set; } = true;

    /// <summary>
    /// Shorthand for <see cref="Mode"/> being <see cref="DrawIfMode.Hide"/>.
    /// </summary>
    public bool Hide {
      get => Mode == DrawIfMode.Hide;
      set => Mode = value ? DrawIfMode.Hide : DrawIfMode.ReadOnly;
    }
  }
}
