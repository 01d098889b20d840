/*
 * Derives geometry for navmesh elements and provides raw serialization and native-memory helpers.
 * Triangle normals, triangle centers and border normals are derived from vertex positions looked
 * up in the NavMesh, so the vertices must be filled first. A vertex normal averages the normals of
 * its active borders. Polygon collider runtime data owns two unmanaged buffers that Create
 * allocates and Free releases.
 */
namespace Quantum {
  using Photon.Deterministic;
  using Quantum.Physics3D;
  
	[System.Serializable]
  public partial struct NavMeshTriangle {
    /// <summary>
    /// The normal is the cross product of the two edges leaving Vertex0, so the winding
    /// Vertex0→Vertex1→Vertex2 sets its side. The cross is normalized again because two unit edges
    /// at an angle give a shorter vector. On a degenerate triangle, Normal keeps its previous
    /// value.
    /// </summary>
    public void ComputeNormal(NavMesh navMesh) {
      try {
        FPVector3 v0 = navMesh.Vertices[Vertex0].Point;
        FPVector3 v1 = navMesh.Vertices[Vertex1].Point;
        FPVector3 v2 = navMesh.Vertices[Vertex2].Point;

        FPVector3 e0 = FPVector3.Normalize(v1 - v0);
        FPVector3 e1 = FPVector3.Normalize(v2 - v0);
        FPVector3 no = FPVector3.Cross(e0, e1);
        Normal = FPVector3.Normalize(no);
      } catch (System.ArgumentException) {
        // Math.Normalize throws an exception if the normal is invalid 
        InternalLogStreams.LogWarn?.Log($"Failed to find triangle normal for triangle: v0 {Vertex0} v1 {Vertex1} v2 {Vertex2}");
      }
    }

    public void ComputeCenter(NavMesh navMesh) {
      // This is the plain average of the three corners. For example, (0,0,0), (3,0,0) and (0,0,3)
      // give (1,0,1).
      Center = (navMesh.Vertices[Vertex0].Point + navMesh.Vertices[Vertex1].Point + navMesh.Vertices[Vertex2].Point) / FP._3;
    }
  }

  [System.Serializable]
  public partial struct NavMeshVertex {
    /// <summary>
    /// Sums the normals of the vertex's borders that are active for regionMask, divides by their
    /// count and rescales the result to unit length. For example, active normals (1,0,0) and
    /// (0,0,1) average to (0.5,0,0.5), which has squared length 0.5 and is rescaled to about
    /// (0.707,0,0.707). With no active border, or with opposite normals that cancel, the zero
    /// vector is returned.
    /// </summary>
    public static FPVector3 CalculateNormal(int vertexIndex, NavMesh navmesh, in NavMeshRegionMask regionMask) {
      FPVector3 normal = FPVector3.Zero;
      int borders = 0;
      for (int j = 0; j < navmesh.Vertices[vertexIndex].Borders.Length; ++j) {
        int border = navmesh.Vertices[vertexIndex].Borders[j];
        if (navmesh.IsBorderActive(border, regionMask)) {
          var borderNormal = navmesh.Borders[border].Normal;
          normal.X.RawValue += borderNormal.X.RawValue;
          normal.Y.RawValue += borderNormal.Y.RawValue;
          normal.Z.RawValue += borderNormal.Z.RawValue;
          borders++;
        }
      }

      if (borders > 0) {
        normal.X.RawValue /= borders;
        normal.Y.RawValue /= borders;
        normal.Z.RawValue /= borders;
        // This is the squared length in raw fixed point. Each raw product carries twice the
        // fractional bits, so adding the raw half and shifting right by FP.FRACTIONAL_BITS rounds
        // it back to one FP value.
        var sqrMagnitude = (normal.X.RawValue * normal.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (normal.Y.RawValue * normal.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (normal.Z.RawValue * normal.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
        // Rescaling is skipped for a zero vector and when the squared length is already within
        // FP.EN3 of one.
        if (sqrMagnitude > 0 && System.Math.Abs(sqrMagnitude - FP._1.RawValue) > FP.EN3.RawValue) {
          // sqrMagnitude is reused to hold the reciprocal length. Dividing one shifted by twice
          // the fractional bits by the raw root gives 1/length in raw form, which the next lines
          // multiply in with the same rounding.
          sqrMagnitude = (((long)1) << (FP.FRACTIONAL_BITS * 2)) / FPMath.SqrtRaw(sqrMagnitude);
          normal.X.RawValue = normal.X.RawValue * sqrMagnitude + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
          normal.Y.RawValue = normal.Y.RawValue * sqrMagnitude + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
          normal.Z.RawValue = normal.Z.RawValue * sqrMagnitude + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
        }
      }

      return normal;
    }
  }

    [System.Serializable]
  public partial struct NavMeshBorder
  {
    public void ComputeNormal(NavMesh navMesh)
    {
      // The direction runs from V1 to V0, and crossing it with Up gives (-z, 0, x), a horizontal
      // perpendicular. For example, V1 (0,0,0) and V0 (0,0,1) give (-1,0,0). The final normalize
      // restores the length lost when the edge slopes.
      var dir = navMesh.Vertices[V0].Point - navMesh.Vertices[V1].Point;
      dir = dir.Normalized;
      var cross  = FPVector3.Cross(dir, FPVector3.Up);
      Normal = cross.Normalized;
    }
  }

  [System.Serializable]
  public partial struct NavMeshLink {
    /// <summary>
    /// One routine serves both reading and writing, so reads consume the fields in exactly the
    /// order that writes produce them.
    /// </summary>
    public void Serialize(ByteStream stream, bool write, int regionBlockCount = NavMeshRegionMask.BLOCK_COUNT) {
      FPVector3RawInt startRaw = Start;
      startRaw = FPVector3RawInt.Serialize(stream, write, startRaw);
      Start = startRaw;
      FPVector3RawInt endRaw = End;
      endRaw = FPVector3RawInt.Serialize(stream, write, endRaw);
      End = endRaw;
  
      Triangle = ByteStreamExtension.Serialize(stream, write, Triangle, true);
      CostOverride = ByteStreamExtension.SerializeRaw(stream, write, CostOverride);
      Region.Serialize(stream, write, regionBlockCount);
      Name = ByteStreamExtension.SerializeString(stream, write, Name);
    }

  }
    
  public readonly unsafe partial struct PolygonColliderRuntimeData
  {
    public bool IsValid => VerticesBuffer != null && NormalsBuffer != null;

    public PolygonColliderRuntimeData(FPVector2* verticesBuffer, FPVector2* normalsBuffer) {
      VerticesBuffer = verticesBuffer;
      NormalsBuffer = normalsBuffer;
    }

    /// <summary>
    /// Allocates a new runtime data instance.
    /// </summary>
    /// <remarks>
    /// This allocates memory outside of the game logic, since it is not deterministic!
    /// </remarks>
    /// <param name="vertices">Vertices buffer</param>
    /// <param name="normals">Normal buffer</param>
    /// <param name="allocator">Allocator to be used</param>
    public static PolygonColliderRuntimeData Create(FPVector2[] vertices, FPVector2[] normals, Native.Allocator allocator) {
      FPVector2* verticesBuffer = vertices.ToNativeBuffer(allocator);
      FPVector2* normalsBuffer = normals.ToNativeBuffer(allocator);

      return new PolygonColliderRuntimeData(verticesBuffer, normalsBuffer);
    }

    /// <summary>
    /// Deallocates the runtime data instance using the specified allocator.
    /// </summary>
    /// <remarks>
    /// This frees memory that was allocated outside of the game logic.
    /// </remarks>
    /// <param name="allocator">Allocator</param>
    public PolygonColliderRuntimeData Free(Native.Allocator allocator) {
      // Free buffers and invalidate struct then return.
      if (VerticesBuffer != null) {
        allocator.Free(VerticesBuffer);
      }

      if (NormalsBuffer != null) {
        allocator.Free(NormalsBuffer);
      }

      // The struct is readonly, so the caller must keep this returned default for IsValid to
      // report false.
      return default;
    }
  }
}
