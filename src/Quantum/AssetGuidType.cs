namespace Quantum {
  /// <summary>
  /// The kind of an <see cref="AssetGuid"/>, kept in its top two bits. Codes from DynamicAsset up
  /// are dynamic; the legacy dynamic bit (63) reads as DynamicSequential and the legacy runtime bit
  /// (62) as RuntimeGenerated.
  /// </summary>
  public enum AssetGuidType {
    Regular = 0,
    RuntimeGenerated = 1,
    DynamicAsset = 2,
    DynamicSequential = 2,
    DynamicExplicit = 3,
  }
}
