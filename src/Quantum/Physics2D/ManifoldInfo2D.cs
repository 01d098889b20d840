/*
 * Groups a ManifoldData2D pointer with its two entry pointers, like CollisionManifoldInfo2D does
 * for full manifolds.
 */
namespace Quantum.Physics2D {

  internal struct ManifoldInfo2D {

    public unsafe ManifoldData2D* Manifold;
    public unsafe Entry2D* EntryA;
    public unsafe Entry2D* EntryB;

    public unsafe ManifoldInfo2D(ManifoldData2D* m, Entry2D* entryA, Entry2D* entryB) {
      Manifold = m;
      EntryA = entryA;
      EntryB = entryB;
    }
  }
}
