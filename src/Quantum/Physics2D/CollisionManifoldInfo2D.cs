/*
 * Bundles a collision manifold pointer with pointers to its two entries, so callers need not
 * resolve entry indices through the scene again.
 */
namespace Quantum.Physics2D {
  using System.Diagnostics;

  internal struct CollisionManifoldInfo2D {

    public unsafe CollisionManifold2D* Manifold;
    public unsafe Entry2D* EntryA;
    public unsafe Entry2D* EntryB;

    public unsafe CollisionManifoldInfo2D(CollisionManifold2D* m, Entry2D* entryA, Entry2D* entryB) {
      Manifold = m;
      EntryA = entryA;
      EntryB = entryB;
    }

    /// <summary>
    /// Swaps A and B in the manifold and in the cached pointers, then toggles NormalInverted; the
    /// Normal vector itself is left unchanged.
    /// </summary>
    public unsafe void InvertEntries(Scene2D* scene) {
      Manifold->SetEntries(scene, Manifold->EntryIndexB, Manifold->EntryIndexA);
      var tmp = EntryA;
      EntryA = EntryB;
      EntryB = tmp;
      Manifold->NormalInverted = !Manifold->NormalInverted;
    }

    [Conditional("DEBUG")]
    public unsafe void AssertManifoldInfo(Scene2D* scene) {
    }
  }
}
