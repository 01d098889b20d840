/*
 * Marker attribute for classes only; it carries no data or behavior.
 */
namespace Quantum.Migration {
  using System;

  [AttributeUsage(AttributeTargets.Class)]
  public class IgnoreInAssetObjectCheckAttribute : Attribute {
  }
}
