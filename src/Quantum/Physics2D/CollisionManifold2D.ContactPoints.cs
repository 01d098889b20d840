namespace Quantum.Physics2D {
  using Photon.Deterministic;

  unsafe partial struct CollisionManifold2D {
    static FPVector2* ContactPoints(CollisionManifold2D* m) => (FPVector2*)m->_contactPoints;

    /// <summary>
    /// Adds a contact point; once MAX_CONTACT_POINTS are stored, further points are dropped.
    /// </summary>
    internal static void AddContactPoint(CollisionManifold2D* m, ref FPVector2 point) {
      if (m->_contactPointsCount < MAX_CONTACT_POINTS) {
        ContactPoints(m)[m->_contactPointsCount++] = point;
      }
    }

    internal static FPVector2 GetContactPoint(CollisionManifold2D* m, int index) => ContactPoints(m)[index];

    /// <summary>
    /// The mean of the contact points; zero when there are none.
    /// </summary>
    internal static FPVector2 GetAverageContactPoint(CollisionManifold2D* m) {
      var count = m->_contactPointsCount;
      if (count <= 1) {
        return count == 1 ? ContactPoints(m)[0] : default;
      }
      FPVector2 sum = default;
      for (int i = 0; i < count; i++) {
        sum += ContactPoints(m)[i];
      }
      return sum / count;
    }
  }
}
