namespace Quantum.Physics2D {
  /// <summary>
  /// One entry found by a query in one bucket; items of a query in a bucket form a list through
  /// NextInBucket, and 0 ends it.
  /// </summary>
  internal struct QueryManifold {
    public int Entry;
    public int NextInBucket;
  }
}
