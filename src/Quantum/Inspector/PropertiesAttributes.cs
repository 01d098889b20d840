using System;
using Photon.Deterministic;

namespace Quantum.Inspector
{
  /// <summary>
  /// Display an FP in degrees.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false), Obsolete("Use [Unit(Units.Degrees)] and [Rotation2D], if applied on a single FP field", true)]
  public sealed class DegreesAttribute : PropertyAttribute
  {
      /// <summary>
      /// The Obsolete error flag makes any use of this attribute a compile error.
      /// </summary>
      public DegreesAttribute() { }
  }

  /// <summary>
  /// Allows editing a binary enum bitfield.
  /// </summary>
  /// <remarks>
  /// <code>
  /// public enum LayerMask {
  ///   None   = 0,
  ///   Ground = 1 &lt;&lt; 0,
  ///   Player = 1 &lt;&lt; 1,
  ///   Power  = 1 &lt;&lt; 2,
  /// }
  /// public partial struct Brick
  /// {
  ///   [EnumFlags]
  ///   public LayerMask LayerMask;
  /// }
  /// </code>
  /// </remarks>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = true), Obsolete]
  public class EnumFlagsAttribute : PropertyAttribute
  {
      public readonly string Tooltip;

      public EnumFlagsAttribute()
      {
        // With no tooltip given, it defaults to empty rather than null.
        Tooltip = string.Empty;
      }

      public EnumFlagsAttribute(string tooltip)
      {
        this.Tooltip = tooltip;
      }
  }
  
  /// <summary>
  /// Mark a collection as reorderable.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false), Obsolete("All collections are reorderable by default. To disable, use NonReorderableAttribute")]
  public class ReorderableAttribute : PropertyAttribute
  {
      /// <summary>
      /// Kept only for compatibility; collections are reorderable unless marked NonReorderable.
      /// </summary>
      public ReorderableAttribute() { }
  }
}
