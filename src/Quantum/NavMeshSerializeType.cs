namespace Quantum {
  /// <summary>
  /// What a navmesh's binary data holds: the baked mesh, or only the bake input that is baked when
  /// the data is read.
  /// </summary>
  public enum NavMeshSerializeType : byte {
    Full,
    Baked,
    BakeDataOnly,
    FullWithMetaData,
  }
}
