namespace Quantum {
  using System;

  public enum Units {
    Degrees,
    Seconds,
    Frames,
  }

  /// <summary>
  /// Names the unit a number field is given in.
  /// </summary>
  public class UnitAttribute : Attribute {
    public UnitAttribute(Units unit) {
      Unit = unit;
    }

    public Units Unit { get; }
  }
}
