namespace Quantum {
  using System;

  /// <summary>
  /// Names the last version that still supports the marked member.
  /// </summary>
  public class LastSupportedVersionAttribute : Attribute {
    public LastSupportedVersionAttribute(string version) {
      Version = version;
    }

    public string Version { get; }
  }
}
