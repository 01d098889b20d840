namespace Quantum.Physics2D {
  using Photon.Deterministic;

  internal static unsafe partial class Gjk2D {
    public unsafe partial struct SimplexDataPointers2D {
      /// <summary>
      /// Points the slots at the simplex's lambdas and vertices in their stored order and empties
      /// the simplex.
      /// </summary>
      internal static void ResetPointers(SimplexDataPointers2D* ptrs, SimplexData2D* simplex) {
        ptrs->_usedCount = 0;
        ptrs->Data = simplex;
        ptrs->Lambdas = &simplex->Lambda0;
        var vertices = (SimplexVertex2D**)ptrs->VertexPointers;
        vertices[0] = &simplex->Vertex0;
        vertices[1] = &simplex->Vertex1;
        vertices[2] = &simplex->Vertex2;
      }
    }

    /// <summary>
    /// The closest point on B: the support points of B of the used vertices weighted by their
    /// lambdas (16.16 barycentric weights).
    /// </summary>
    static void GetWitnessPointB(SimplexDataPointers2D* ptrs, out FPVector2 witnessPoint) {
      witnessPoint = default;
      var vertices = (SimplexVertex2D**)ptrs->VertexPointers;
      var lambdas = ptrs->Lambdas;
      for (int i = 0; i < ptrs->UsedCount; i++) {
        var support = vertices[i]->SupportB;
        witnessPoint.X.RawValue += support.X.RawValue * lambdas[i].RawValue + 32768L >> 16;
        witnessPoint.Y.RawValue += support.Y.RawValue * lambdas[i].RawValue + 32768L >> 16;
      }
    }
  }
}
