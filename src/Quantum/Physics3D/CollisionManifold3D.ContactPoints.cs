namespace Quantum.Physics3D {
  using Photon.Deterministic;

  unsafe partial struct CollisionManifold3D {
    static FPVector3* ContactPoints(CollisionManifold3D* m) => (FPVector3*)m->_contactPoints;

    /// <summary>
    /// Adds a contact point; once MAX_CONTACT_POINTS are stored, further points are dropped.
    /// </summary>
    internal static void AddContactPoint(CollisionManifold3D* m, ref FPVector3 point) {
      if (m->_contactPointsCount < MAX_CONTACT_POINTS) {
        ContactPoints(m)[m->_contactPointsCount++] = point;
      }
    }

    internal static FPVector3 GetContactPoint(CollisionManifold3D* m, int index) => ContactPoints(m)[index];

    /// <summary>
    /// The mean of the contact points; zero when there are none.
    /// </summary>
    internal static FPVector3 GetAverageContactPoint(CollisionManifold3D* m) {
      var count = m->_contactPointsCount;
      if (count <= 1) {
        return count == 1 ? ContactPoints(m)[0] : default;
      }
      FPVector3 sum = default;
      for (int i = 0; i < count; i++) {
        sum += ContactPoints(m)[i];
      }
      return sum / count;
    }
  }
}
