namespace Quantum {
  using System;

  /// <summary>
  /// Checks that hold in every build; a failing one throws an AssertException carrying its message.
  /// </summary>
  public static class Assert {
    public static void Check(bool condition) {
      if (!condition) {
        throw new AssertException("Assertion failed");
      }
    }

    /// <summary>
    /// The message is the format filled with args (or the plain text when there are none).
    /// </summary>
    public static void Always(bool condition, string format, params object[] args) {
      if (!condition) {
        throw new AssertException(args.Length == 0 ? format : string.Format(format, args));
      }
    }

    /// <summary>
    /// The values that explain the failure make its message.
    /// </summary>
    public static void Always(bool condition, object value) {
      if (!condition) {
        throw new AssertException($"Assertion failed: {value}");
      }
    }

    public static void Always(bool condition, object value0, object value1) {
      if (!condition) {
        throw new AssertException($"Assertion failed: {value0}, {value1}");
      }
    }
  }

  public class AssertException : Exception {
    public AssertException(string message) : base(message) { }
  }
}
