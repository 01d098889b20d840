namespace Quantum.Physics3D {
  using Photon.Deterministic;

  internal static partial class Gjk3D {
    public unsafe partial struct SimplexDataPointers3D {
      /// <summary>
      /// Points the slots at the simplex's lambdas and vertices in their stored order and empties
      /// the simplex.
      /// </summary>
      internal static void ResetPointers(SimplexDataPointers3D* ptrs, SimplexData3D* simplex) {
        ptrs->UsedCount = 0;
        ptrs->_simplexAddr = (long)simplex;
        ptrs->_lambdasAddr = (long)&simplex->Lambda0;
        ptrs->_vertexPtr0 = (long)&simplex->Vertex0;
        ptrs->_vertexPtr1 = (long)&simplex->Vertex1;
        ptrs->_vertexPtr2 = (long)&simplex->Vertex2;
        ptrs->_vertexPtr3 = (long)&simplex->Vertex3;
      }

      /// <summary>
      /// The four vertex slots, in the order the simplex uses them.
      /// </summary>
      internal static SimplexVertex3D** GetVertexPointers(SimplexDataPointers3D* ptrs) => (SimplexVertex3D**)&ptrs->_vertexPtr0;
    }

    /// <summary>
    /// The closest point on B: the support points of B of the used vertices weighted by their
    /// lambdas (16.16 barycentric weights).
    /// </summary>
    static unsafe void GetWitnessPointB(SimplexDataPointers3D* ptrs, out FPVector3 witnessPoint) {
      witnessPoint = default;
      var vertices = SimplexDataPointers3D.GetVertexPointers(ptrs);
      var lambdas = SimplexDataPointers3D.GetLambdasPtr(ptrs);
      for (int i = 0; i < ptrs->UsedCount; i++) {
        var support = vertices[i]->SupportB;
        witnessPoint.X.RawValue += support.X.RawValue * lambdas[i].RawValue + 32768L >> 16;
        witnessPoint.Y.RawValue += support.Y.RawValue * lambdas[i].RawValue + 32768L >> 16;
        witnessPoint.Z.RawValue += support.Z.RawValue * lambdas[i].RawValue + 32768L >> 16;
      }
    }
  }
}
