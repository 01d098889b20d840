namespace Quantum.Physics3D {
  /// <summary>
  /// One entry (or one mesh triangle, when TriIndex is not -1) found by a query in one bucket;
  /// items of a query in a bucket form a list through NextInBucket, and 0 ends it.
  /// </summary>
  internal struct QueryManifold3D {
    public int Entry;
    public int NextInBucket;
    public int TriIndex;
  }
}
