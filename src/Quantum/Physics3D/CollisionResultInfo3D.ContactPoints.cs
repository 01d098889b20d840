namespace Quantum.Physics3D {
  using Photon.Deterministic;

  public unsafe partial struct CollisionResultInfo3D {
    /// <summary>
    /// The contact point storage holds four points.
    /// </summary>
    public const int MAX_CONTACT_POINTS = 4;

    internal static FPVector3* ContactPoints(CollisionResultInfo3D* result) => (FPVector3*)result->_contactPoints;

    /// <summary>
    /// Adds a contact point; once the storage is full, further points are dropped.
    /// </summary>
    internal static void AddContactPoint(CollisionResultInfo3D* result, FPVector3 point) {
      if (result->_cpCount < MAX_CONTACT_POINTS) {
        ContactPoints(result)[result->_cpCount++] = point;
      }
    }
  }
}
