namespace Photon.Analyzer {
  using System;

  /// <summary>
  /// Tells the analyzer that the marked member may be called from several threads at once.
  /// </summary>
  public class ThreadSafeAttribute : Attribute {
  }
}
