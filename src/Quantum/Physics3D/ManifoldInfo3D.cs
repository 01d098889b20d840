/*
 * Bundles a manifold header with pointers to its two entries so they travel together, without
 * CollisionManifoldInfo3D's triangle pointer.
 */
namespace Quantum.Physics3D {
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;

  unsafe struct ManifoldInfo3D {
    public ManifoldData3D* Manifold;
    public Entry3D* EntryA;
    public Entry3D* EntryB;

    public ManifoldInfo3D(ManifoldData3D* m, Entry3D* entryA, Entry3D* entryB) {
      Manifold = m;
      EntryA = entryA;
      EntryB = entryB;
    }
  }
}
