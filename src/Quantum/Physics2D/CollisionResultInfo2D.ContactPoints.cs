namespace Quantum.Physics2D {
  using Photon.Deterministic;

  public unsafe partial struct CollisionResultInfo2D {
    /// <summary>
    /// The contact point storage holds two points.
    /// </summary>
    public const int MAX_CONTACT_POINTS = 2;

    internal static FPVector2* ContactPoints(CollisionResultInfo2D* result) => (FPVector2*)result->_contactPoints;

    /// <summary>
    /// Adds a contact point; once the storage is full, further points are dropped.
    /// </summary>
    internal static void AddContactPoint(CollisionResultInfo2D* result, FPVector2 point) {
      if (result->_cpCount < MAX_CONTACT_POINTS) {
        ContactPoints(result)[result->_cpCount++] = point;
      }
    }
  }
}
