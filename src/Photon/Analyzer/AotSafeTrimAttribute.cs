namespace Photon.Analyzer {
  using System;

  /// <summary>
  /// Tells the analyzer that the marked generic member is safe to trim in ahead-of-time builds.
  /// </summary>
  public class AotSafeTrimAttribute : Attribute {
  }
}
