namespace Quantum {
  using System;

  /// <summary>
  /// Which asset database a path lookup searches: the static one, the frame's dynamic one, or both.
  /// </summary>
  [Flags]
  public enum DatabaseType {
    AssetDB = 1 << 0,
    DynamicDB = 1 << 1,
  }
}
