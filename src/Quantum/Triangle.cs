/*
 * Builds and queries triangle meshes for deterministic fixed-point collision.
 * MeshTriangleVerticesCcw.Create transforms input vertices by a matrix, sets the winding from the
 * sign of the scale, drops degenerate triangles and stores index triples. GetTriangle then expands
 * one triple into a TriangleCCW holding its three vertex positions. TriangleCCW caches edges, unit
 * directions, normal, center and a bounding radius in ComputeMetadata, and the ray test and
 * support query read that cache, so it must be computed after the vertices are set and before
 * those queries. Serialization writes only identifiers and vertices and rebuilds the cache on
 * read.
 */
namespace Quantum {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using Quantum.Physics3D;

  /// <summary>
  /// Counter clock wise triangle used as a reference in a shared MeshCollider asset
  /// </summary>
  [Serializable]
  public readonly struct TriangleVerticesCcw {
    /// <summary>
    /// Triangle vertex A index
    /// </summary>
    public readonly Int32 VertexA;
    /// <summary>
    /// Triangle vertex B index
    /// </summary>
    public readonly Int32 VertexB;
    /// <summary>
    /// Triangle vertex C index
    /// </summary>
    public readonly Int32 VertexC;

    /// <summary>
    /// Counter clock wise triangle used as a reference in a shared MeshCollider asset
    /// </summary>
    public TriangleVerticesCcw(Int32 vertexA, Int32 vertexB, Int32 vertexC) {
      // Values are stored as given; nothing here checks that they are valid indices into a vertex
      // array.
      VertexA = vertexA;
      VertexB = vertexB;
      VertexC = vertexC;
    }
  }

  /// <summary>
  /// MeshColliderTriangleCcw is a component of a MeshCollider. It contains counter clockwise triangles that make up the entire mesh.
  /// </summary>
  [Serializable]
  public class MeshTriangleVerticesCcw {
    /// <summary>
    /// Index of MeshCollider in the collider data  
    /// </summary>
    public Int32                  MeshColliderIndex;
    /// <summary>
    /// Array of triangle content
    /// </summary>
    public FPVector3[]            Vertices                = System.Array.Empty<FPVector3>();
    /// <summary>
    /// Array of counter clockwise triangles
    /// </summary>
    public TriangleVerticesCcw[]  Triangles               = System.Array.Empty<TriangleVerticesCcw>();

    /// <summary>
    /// Retrieves a specific triangle from dataAsset using the index.
    /// </summary>
    /// <param name="triIndex">Triangle index</param>
    /// <param name="triCcw">Output of the triangle data</param>
    /// <returns>True if the triangle was found.</returns>
    public Boolean TryGetTriangle(Int32 triIndex, out TriangleCCW triCcw) {
      // Only the triangle index is bounds-checked; vertex indices inside the triple are assumed to
      // lie within Vertices, otherwise GetTriangle throws IndexOutOfRangeException.
      if (Triangles == null || triIndex < 0 || triIndex >= Triangles.Length) {
        triCcw = default;
        return false;
      }
      
      // The returned triangle has its vertices set but its metadata not computed, so call
      // ComputeMetadata before ray or support queries.
      triCcw = GetTriangle(triIndex);
      return true;
    }

    /// <summary>
    /// Retrieves a specific triangle from dataAsset using the index.
    /// </summary>
    /// <param name="triIndex">Index of the triangle to get.</param>
    /// <returns></returns>
    public TriangleCCW GetTriangle(Int32 triIndex) {
      // triIndex refers to the compacted Triangles array, so after Create skipped degenerate
      // triangles it can differ from the triangle's position in the source index list. Setting A,
      // B and C through their properties leaves IsMetadataComputed false.
      return new TriangleCCW() {
        StaticDataIndex         = MeshColliderIndex, 
        TriIndexInStaticData    = triIndex,
        A                       = Vertices[Triangles[triIndex].VertexA],
        B                       = Vertices[Triangles[triIndex].VertexB],
        C                       = Vertices[Triangles[triIndex].VertexC],
      };
    }

    /// <summary>
    /// Creates a MeshColliderTriangleCcw from vertices and triangle indices.
    /// </summary>
    /// <param name="vertices">Mesh vertices. Not required to be in a specific layout.</param>
    /// <param name="indices">Triangle indices.</param>
    /// <param name="matrix4X4">Matrix of mesh and collider offset</param>
    /// <returns>Mesh collider data container.</returns>
    public static MeshTriangleVerticesCcw Create(IList<FPVector3> vertices, IList<int> indices = null, FPMatrix4x4? matrix4X4 = null) {
      // A null matrix means the vertices are used untransformed.
      matrix4X4 ??= FPMatrix4x4.Identity;

      var         data                  = new MeshTriangleVerticesCcw();
      var         matrix4               = matrix4X4.Value;
      // A negative product of the three scale components means the matrix mirrors the mesh, which
      // flips the winding of every triangle. For example, scale (-1, 1, 1) gives -1, so the flag
      // is true; scale (-1, -1, 1) gives 1, so it is false.
      var         isCwOrientation       = matrix4.LossyScale.X * matrix4.LossyScale.Y * matrix4.LossyScale.Z < 0;
      var         addedTriangles        = 0;

      data.Vertices        = new FPVector3[vertices.Count];
      // Without an index list, every three consecutive vertices form one triangle, so 7 vertices
      // give 2 triangles and the seventh vertex is transformed but never referenced. The array is
      // sized for the maximum and shrunk later if triangles are skipped.
      var trianglesCount   = indices != null ? indices.Count / 3 : vertices.Count / 3;
      var indicesCount     = trianglesCount * 3;
      data.Triangles       = new TriangleVerticesCcw[trianglesCount];
      
      for (var i = 0; i < vertices.Count; i++) {
        // Every vertex is transformed once into collider space here. The degenerate check below
        // reads these transformed positions, so it judges triangles after scaling.
        data.Vertices[i] = matrix4.MultiplyPoint(vertices[i]);
      }

      // Any trailing one or two indices that do not complete a group of three are ignored, since
      // the loop only walks whole triangles.
      for (var i = 0; i < indicesCount; i += 3) {
        Int32 index0, index1, index2;
        if (indices != null) {
          index0 = indices[i];
          index1 = indices[i + 1];
          index2 = indices[i + 2];
        } else {
          index0 = i;
          index1 = i + 1;
          index2 = i + 2;
        }

        TriangleVerticesCcw triangle;
        // Without mirroring, the input order is reversed and indices {0, 1, 2} become the triple
        // (2, 1, 0). With a mirroring matrix the input order is kept, because the mirror has
        // already flipped the winding.
        if (isCwOrientation) {
          triangle = new TriangleVerticesCcw(index0, index1, index2);
        } else {
          triangle = new TriangleVerticesCcw(index2, index1, index0);
        }

        var a = data.Vertices[triangle.VertexA];
        var b = data.Vertices[triangle.VertexB];
        var c = data.Vertices[triangle.VertexC];
        var edgeAB = b - a;
        var edgeBC = c - b;
        var edgeCA = a - c;

        // The triangle is rejected if the normal normalizes to zero (collinear or coincident
        // points) or if any edge has zero squared length.
        var normal = FPVector3.Cross(edgeAB, edgeCA).Normalized;
        if (normal == default || edgeAB.SqrMagnitude == 0 || edgeBC.SqrMagnitude == 0 || edgeCA.SqrMagnitude == 0) {
          // The logged positions are recomputed from the untransformed inputs in index0, index1,
          // index2 order, which differs from the stored triple order when the winding was
          // reversed.
          InternalLogStreams.LogWarn?.Log("Degenerate triangle detected. Triangle vertices in world space: \n" +
                                          $"Vertex A: index {index0}, value {matrix4.MultiplyPoint(vertices[index0])} \n" +
                                          $"Vertex B: index {index1}, value {matrix4.MultiplyPoint(vertices[index1])} \n" +
                                          $"Vertex C: index {index2}, value {matrix4.MultiplyPoint(vertices[index2])}.");

          // Skip adding degenerate triangle to the mesh
          continue;
        }

        // addedTriangles counts only accepted triangles, so accepted ones are packed at the front
        // of the array with no gaps.
        data.Triangles[addedTriangles++] = triangle;
      }

      // Truncate triangle array if some triangles are degenerate and have been skipped from the import
      if (addedTriangles < data.Triangles.Length) {
        // For example, 4 input triangles with 1 degenerate leave addedTriangles at 3, and the
        // array is resized to length 3.
        Array.Resize(ref data.Triangles, addedTriangles);
      }

      return data;
    }
  }

  [Serializable]
  public struct TriangleCCW {
    public const int SIZE                 = 208;
    public const int ALIGNMENT            = 4;
    public const int SERIALIZED_SIZE      = 44;

    /// <summary>
    /// Reference to the static data of the mesh collider asset in PhysicsMaterial-datas.
    /// </summary>
    public int StaticDataIndex;
    
    /// <summary>
    /// Index in TriangleVerticesCcw[] TMeshColliderStaticData.
    /// </summary>
    public int TriIndexInStaticData;

    /// <summary>
    /// Set to 1 only by ComputeMetadata and reset to 0 by the A, B and C setters. A default
    /// instance starts at 0. Writes to RawA, RawB and RawC go around the setters and do not reset
    /// it.
    /// </summary>
    int _isMetadataComputed;

    // Actual storage
    internal int RawBroadRadius;
    /// <summary>
    /// Lengths and the broad radius hold FP raw values truncated to 32-bit ints. The vector fields
    /// are assigned from FPVector3 values in ComputeMetadata, and the property getters below
    /// convert them back.
    /// </summary>
    internal int RawLengthEdgeAB;
    internal int RawLengthEdgeBC;
    internal int RawLengthEdgeCA;
    internal FPVector3RawInt RawA;
    internal FPVector3RawInt RawB;
    internal FPVector3RawInt RawC;
    internal FPVector3RawInt RawCenterToA;
    internal FPVector3RawInt RawCenterToB;
    internal FPVector3RawInt RawCenterToC;
    internal FPVector3RawInt RawEdgeAB;
    internal FPVector3RawInt RawEdgeBC;
    internal FPVector3RawInt RawEdgeCA;
    internal FPVector3RawInt RawDirectionAB;
    internal FPVector3RawInt RawDirectionBC;
    internal FPVector3RawInt RawDirectionCA;
    internal FPVector3RawInt RawNormal;
    internal FPVector3RawInt RawInverseNormal;
    internal FPVector3RawInt RawCenter;

    #region Convenient Public Property Accessor

    /// <summary>
    /// Changing any vertex invalidates every cached value, because edges, normal, center and radius
    /// all depend on all three vertices.
    /// </summary>
    public FPVector3 A {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => RawA;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        RawA = value;
        _isMetadataComputed = 0;
      }
    }

    public FPVector3 B {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => RawB;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        RawB = value;
        _isMetadataComputed = 0;
      }
    }

    public FPVector3 C {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => RawC;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        RawC = value;
        _isMetadataComputed = 0;
      }
    }

    /// <summary>
    /// When this is false, every cached property below still holds values from an earlier
    /// ComputeMetadata call, or zero.
    /// </summary>
    public readonly bool IsMetadataComputed => _isMetadataComputed == 1;
    
    public readonly FP BroadRadius {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => FP.FromRaw(RawBroadRadius);
    }

    public readonly FPVector3 CenterToA {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawCenterToA;
    }

    public readonly FPVector3 CenterToB {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawCenterToB;
    }

    public readonly FPVector3 CenterToC {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawCenterToC;
    }

    public readonly FPVector3 EdgeAB {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawEdgeAB;
    }

    public readonly FPVector3 EdgeBC {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawEdgeBC;
    }

    public readonly FPVector3 EdgeCA {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawEdgeCA;
    }

    public readonly FP LengthEdgeAB {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => FP.FromRaw(RawLengthEdgeAB);
    }

    public readonly FP LengthEdgeBC {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => FP.FromRaw(RawLengthEdgeBC);
    }

    public readonly FP LengthEdgeCA {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => FP.FromRaw(RawLengthEdgeCA);
    }

    public readonly FPVector3 DirectionAB {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawDirectionAB;
    }

    public readonly FPVector3 DirectionBC {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawDirectionBC;
    }

    public readonly FPVector3 DirectionCA {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawDirectionCA;
    }

    public readonly FPVector3 Normal {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawNormal;
    }

    public readonly FPVector3 InverseNormal {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawInverseNormal;
    }

    public readonly FPVector3 Center {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawCenter;
    }

    #endregion

    #region Quantum Inspector Properties: Min/Max

    /// <summary>
    /// Comparing raw values gives the same order as comparing the FP values, because each raw value
    /// is the FP value at a fixed scale.
    /// </summary>
    public readonly FP MinX => FP.FromRaw(Math.Min(Math.Min(RawA.RawIntX, RawB.RawIntX), RawC.RawIntX));

    public readonly FP MaxX => FP.FromRaw(Math.Max(Math.Max(RawA.RawIntX, RawB.RawIntX), RawC.RawIntX));

    public readonly FP MinY => FP.FromRaw(Math.Min(Math.Min(RawA.RawIntY, RawB.RawIntY), RawC.RawIntY));

    public readonly FP MaxY => FP.FromRaw(Math.Max(Math.Max(RawA.RawIntY, RawB.RawIntY), RawC.RawIntY));

    public readonly FP MinZ => FP.FromRaw(Math.Min(Math.Min(RawA.RawIntZ, RawB.RawIntZ), RawC.RawIntZ));

    public readonly FP MaxZ => FP.FromRaw(Math.Max(Math.Max(RawA.RawIntZ, RawB.RawIntZ), RawC.RawIntZ));

    #endregion

    #region Obsolete Code References

    [Obsolete("Renamed to EdgeAB")]
    public readonly FPVector3 EdgeA => EdgeAB;

    [Obsolete("Renamed to EdgeBC")]
    public readonly FPVector3 EdgeB => EdgeBC;

    [Obsolete("Renamed to EdgeCA")]
    public readonly FPVector3 EdgeC => EdgeCA;

    [Obsolete("Renamed to LengthEdgeAB")]
    public readonly FP LengthEdgeA => LengthEdgeAB;

    [Obsolete("Renamed to LengthEdgeBC")]
    public readonly FP LengthEdgeB => LengthEdgeBC;

    [Obsolete("Renamed to LengthEdgeCA")]
    public readonly FP LengthEdgeC => LengthEdgeCA;

    [Obsolete("Renamed to MinXZ")]
    public FPVector2 Min() => MinXZ();

    [Obsolete("Renamed to MaxXZ")]
    public FPVector2 Max() => MaxXZ();

    [Obsolete("Renamed to ComputeMetadata")]
    public void ComputeNormal() => ComputeMetadata();

    #endregion

    [Conditional("DEBUG")]
    private readonly void AssertCheckMetadataIsComputed() {
    }

    /// <summary>
    /// Edge vectors run A to B, B to C and C to A, so EdgeAB + EdgeBC + EdgeCA is zero. The lengths
    /// come from the same Normalize calls that produce the unit directions.
    /// </summary>
    public void ComputeMetadata() {
      // normalized edges
      var edgeAB = B - A;
      var edgeBC = C - B;
      var edgeCA = A - C;
      var directionAB = FPVector3.Normalize(edgeAB, out var lengthEdgeAB);
      var directionBC = FPVector3.Normalize(edgeBC, out var lengthEdgeBC);
      var directionCA = FPVector3.Normalize(edgeCA, out var lengthEdgeCA);
      // The cross product uses unit directions rather than raw edges, so its inputs have length at
      // most one whatever the triangle size. A degenerate triangle gives a zero or undefined
      // normal here, which Create filters out before triangles are built.
      var normal = FPVector3.Cross(directionAB, directionCA).Normalized;
      var inverseNormal = -normal;

      // calculate support direction offset
      // triangle center
      FPVector3 center = (A + B + C)/3;
      FPVector3 centerToA = A - center;
      FPVector3 centerToB = B - center;
      FPVector3 centerToC = C - center;

      // The triangle is convex, so its farthest point from the center is a vertex, and a sphere of
      // this radius around Center encloses it. In the example above the offsets have lengths of
      // about 1.414, 2.236 and 2.236, giving a radius of about 2.236.
      FP broadRadius = FPMath.Max(centerToA.Magnitude, centerToB.Magnitude, centerToC.Magnitude);
      
      RawEdgeAB = edgeAB;
      RawEdgeBC = edgeBC;
      RawEdgeCA = edgeCA;
      RawDirectionAB = directionAB;
      RawDirectionBC = directionBC;
      RawDirectionCA = directionCA;
      RawNormal = normal;
      RawInverseNormal = inverseNormal;
      RawCenter = center;
      RawCenterToA = centerToA;
      RawCenterToB = centerToB;
      RawCenterToC = centerToC;
      RawLengthEdgeAB = (int)lengthEdgeAB.RawValue;
      RawLengthEdgeBC = (int)lengthEdgeBC.RawValue;
      RawLengthEdgeCA = (int)lengthEdgeCA.RawValue;
      RawBroadRadius = (int)broadRadius.RawValue;
      // This flag is set last, after every cached field is written.
      _isMetadataComputed = 1;
    }

    /// <summary>
    /// Only the two indices and the three vertices go through the stream, in that fixed order,
    /// which reader and writer must share. On read, all derived fields are rebuilt, so they never
    /// need to be stored.
    /// </summary>
    public void Serialize(ByteStream stream, bool write) {
      StaticDataIndex = ByteStreamExtension.Serialize(stream, write, StaticDataIndex, false);
      TriIndexInStaticData = ByteStreamExtension.Serialize(stream, write, TriIndexInStaticData, false);
      ByteStreamExtension.Serialize(stream, write, ref RawA);
      ByteStreamExtension.Serialize(stream, write, ref RawB);
      ByteStreamExtension.Serialize(stream, write, ref RawC);
      if (write == false) {
        ComputeMetadata();
      }
    }
    /// <summary>
    /// Vertices go through the mapper instead of the stream directly. Apart from that, the field
    /// order and the metadata rebuild on read match the plain overload.
    /// </summary>
    public void Serialize(ByteStream stream, bool write, VertexHashMapper vertexHashMapper) {
      StaticDataIndex = ByteStreamExtension.Serialize(stream, write, StaticDataIndex, false);
      TriIndexInStaticData = ByteStreamExtension.Serialize(stream, write, TriIndexInStaticData, false);
      vertexHashMapper.SerializeVertices(stream, write, ref this);
      if (write == false) {
        ComputeMetadata();
      }
    }

    /// <summary>
    /// The returned FPVector2 holds the X minimum in its first component and the Z minimum in its
    /// second. Y is ignored.
    /// </summary>
    public FPVector2 MinXZ() {
      var x = FP.FromRaw(Math.Min(Math.Min(RawA.RawIntX, RawB.RawIntX), RawC.RawIntX));
      var z = FP.FromRaw(Math.Min(Math.Min(RawA.RawIntZ, RawB.RawIntZ), RawC.RawIntZ));
      return new FPVector2(x, z);
    }

    public FPVector2 MaxXZ() {
      var x = FP.FromRaw(Math.Max(Math.Max(RawA.RawIntX, RawB.RawIntX), RawC.RawIntX));
      var z = FP.FromRaw(Math.Max(Math.Max(RawA.RawIntZ, RawB.RawIntZ), RawC.RawIntZ));
      return new FPVector2(x, z);
    }

    /// <summary>
    /// Get minimum XYZ.
    /// </summary>
    /// <returns>X,Y,Z minimum</returns>
    public FPVector3 Min3() {
      // B is compared with C first, and the result is then compared with A, separately for each
      // axis. The result can mix components taken from different vertices, forming the lower
      // corner of the axis-aligned bounds.
      FPVector3 min = default;
      min.X.RawValue = RawB.RawIntX < RawC.RawIntX ? RawB.RawIntX : RawC.RawIntX;
      min.Y.RawValue = RawB.RawIntY < RawC.RawIntY ? RawB.RawIntY : RawC.RawIntY;
      min.Z.RawValue = RawB.RawIntZ < RawC.RawIntZ ? RawB.RawIntZ : RawC.RawIntZ;

      min.X.RawValue = RawA.RawIntX < min.X.RawValue ? RawA.RawIntX : min.X.RawValue;
      min.Y.RawValue = RawA.RawIntY < min.Y.RawValue ? RawA.RawIntY : min.Y.RawValue;
      min.Z.RawValue = RawA.RawIntZ < min.Z.RawValue ? RawA.RawIntZ : min.Z.RawValue;
      return min;
    }

    /// <summary>
    /// Get maximum XYZ.
    /// </summary>
    /// <returns>X,Y,Z maximum</returns>
    public FPVector3 Max3() {
      // Mirrors Min3 with the comparisons flipped, giving the upper corner of the axis-aligned
      // bounds.
      FPVector3 max = default;
      max.X.RawValue = RawB.RawIntX > RawC.RawIntX ? RawB.RawIntX : RawC.RawIntX;
      max.Y.RawValue = RawB.RawIntY > RawC.RawIntY ? RawB.RawIntY : RawC.RawIntY;
      max.Z.RawValue = RawB.RawIntZ > RawC.RawIntZ ? RawB.RawIntZ : RawC.RawIntZ;

      max.X.RawValue = RawA.RawIntX > max.X.RawValue ? RawA.RawIntX : max.X.RawValue;
      max.Y.RawValue = RawA.RawIntY > max.Y.RawValue ? RawA.RawIntY : max.Y.RawValue;
      max.Z.RawValue = RawA.RawIntZ > max.Z.RawValue ? RawA.RawIntZ : max.Z.RawValue;
      return max;
    }

    /// <summary>
    /// <b>No Draw Calls in Pure Deterministic Code.</b>
    /// </summary>
    public void Debug(ColorRGBA? color = null) {
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long MultiplyRaw(long a, long b) {
      // Fixed-point multiply with round-to-nearest: adding half of 2^16 before shifting right 16
      // bits rounds the product. With 16 fractional bits, 1.5 (raw 98304) squared is 9663676416,
      // plus 32768, shifted right 16 gives 147456, which is 2.25.
      return (a * b + 32768L) >> 16;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long DotRaw(FPVector3 a, FPVector3 b) {
      // Each product is rounded separately before the sum, so the result can differ from
      // FPVector3.Dot in the last raw units.
      return MultiplyRaw(a.X.RawValue, b.X.RawValue) + MultiplyRaw(a.Y.RawValue, b.Y.RawValue) + MultiplyRaw(a.Z.RawValue, b.Z.RawValue);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long DotRaw(FPVector3 a, FPVector3RawInt b) {
      return MultiplyRaw(a.X.RawValue, b.RawIntX) + MultiplyRaw(a.Y.RawValue, b.RawIntY) + MultiplyRaw(a.Z.RawValue, b.RawIntZ);
    }

    /// <summary>
    /// dir is taken as the full cast segment: a hit counts only if it lies within |dir| of origin.
    /// normalizedDist is the hit distance as a fraction of |dir|. origin is passed by ref but is
    /// only read.
    /// </summary>
    public bool RayIntersectsTriangle(ref FPVector3 origin, FPVector3 dir, out FPVector3 intersectionPoint, out FP normalizedDist, bool includeHitsAtCastOrigin) {
      var dd = DotRaw(dir, dir);
      var magnitude = FPMath.SqrtRaw(dd);
      // A zero-length direction would make the scale factor below divide by zero.
      if (magnitude == 0) {
        intersectionPoint = default;
        normalizedDist = default;
        return false;
      }

      // Cheeky normalize trick to improve precision
      // instead re-use the square root we need anyway
      long scaleFactor = (FP._1.RawValue << FP.FRACTIONAL_BITS) / magnitude;
      dir.X.RawValue = MultiplyRaw(dir.X.RawValue, scaleFactor);
      dir.Y.RawValue = MultiplyRaw(dir.Y.RawValue, scaleFactor);
      dir.Z.RawValue = MultiplyRaw(dir.Z.RawValue, scaleFactor);

      // Relies on RawNormal from ComputeMetadata.
      var ndr = DotRaw(dir, RawNormal);

      // Return near-miss for backside hits.
      if (ndr > -7) {
        intersectionPoint = default;
        normalizedDist    = default;
        return false;
      }

      FPVector3 toA = RawA - origin;
      // This is the signed plane distance along the now unit-length dir, divided as a fixed-point
      // quotient by shifting the numerator left before dividing.
      var distanceRaw = (DotRaw(toA, RawNormal) << FP.FRACTIONAL_BITS) / ndr;
      var distance    = FP.FromRaw(distanceRaw);

      // Rejects hits behind or within 0.0001 of the origin, and hits beyond the segment end, by
      // comparing squared distance with the squared original length.
      if (distance < FP.EN4 || dd < MultiplyRaw(distanceRaw, distanceRaw)) {
        intersectionPoint = default;
        normalizedDist    = default;
        return false;
      }

      // The hit point lies on the triangle's plane. The three edge tests below decide whether it
      // lies inside the triangle.
      intersectionPoint.X.RawValue = origin.X.RawValue + MultiplyRaw(dir.X.RawValue, distanceRaw);
      intersectionPoint.Y.RawValue = origin.Y.RawValue + MultiplyRaw(dir.Y.RawValue, distanceRaw);
      intersectionPoint.Z.RawValue = origin.Z.RawValue + MultiplyRaw(dir.Z.RawValue, distanceRaw);

      FPVector3 p = default;
      FPVector3 cross = default;
      // does it intersect the vertical projection of line A?
      p = intersectionPoint - RawA;
      // This is the cross product of p with edge AB, computed component by component in rounded
      // raw arithmetic. Its dot with the normal is negative when the point lies on the outer side
      // of that edge.
      cross.X.RawValue = MultiplyRaw(p.Y.RawValue, RawEdgeAB.RawIntZ) - MultiplyRaw(p.Z.RawValue, RawEdgeAB.RawIntY);
      cross.Y.RawValue = MultiplyRaw(p.Z.RawValue, RawEdgeAB.RawIntX) - MultiplyRaw(p.X.RawValue, RawEdgeAB.RawIntZ);
      cross.Z.RawValue = MultiplyRaw(p.X.RawValue, RawEdgeAB.RawIntY) - MultiplyRaw(p.Y.RawValue, RawEdgeAB.RawIntX);
        
      // A dot product of exactly zero passes, so points on an edge or vertex count as hits.
      if (DotRaw(cross, RawNormal) < 0) {
        intersectionPoint = default;
        normalizedDist = default;
        return false;
      }

      // Same inside test for edge BC, measured from vertex B.
      p = intersectionPoint - RawB;
      cross.X.RawValue = MultiplyRaw(p.Y.RawValue, RawEdgeBC.RawIntZ) - MultiplyRaw(p.Z.RawValue, RawEdgeBC.RawIntY);
      cross.Y.RawValue = MultiplyRaw(p.Z.RawValue, RawEdgeBC.RawIntX) - MultiplyRaw(p.X.RawValue, RawEdgeBC.RawIntZ);
      cross.Z.RawValue = MultiplyRaw(p.X.RawValue, RawEdgeBC.RawIntY) - MultiplyRaw(p.Y.RawValue, RawEdgeBC.RawIntX);
      if (DotRaw(cross, RawNormal) < 0) {
        intersectionPoint = default;
        normalizedDist = default;
        return false;
      }

      // does it intersect the vertical projection of line C?
      p = intersectionPoint - RawC;
      cross.X.RawValue = MultiplyRaw(p.Y.RawValue, RawEdgeCA.RawIntZ) - MultiplyRaw(p.Z.RawValue, RawEdgeCA.RawIntY);
      cross.Y.RawValue = MultiplyRaw(p.Z.RawValue, RawEdgeCA.RawIntX) - MultiplyRaw(p.X.RawValue, RawEdgeCA.RawIntZ);
      cross.Z.RawValue = MultiplyRaw(p.X.RawValue, RawEdgeCA.RawIntY) - MultiplyRaw(p.Y.RawValue, RawEdgeCA.RawIntX);
      if (DotRaw(cross, RawNormal) < 0) {
        intersectionPoint = default;
        normalizedDist = default;
        return false;
      }

      // The distance is divided by the original raw length. For example, a hit 1.0 along a
      // direction of length 2.0 gives 0.5.
      normalizedDist.RawValue = (distanceRaw << FP.FRACTIONAL_BITS) / magnitude;
      
      // In this case the method returns false even though intersectionPoint and normalizedDist
      // have already been written.
      if (normalizedDist == FP._0 && includeHitsAtCastOrigin == false) {
        return false;
      }

      return true;
    }

    /// <summary>
    /// The result is the vertex offset from Center that lies farthest along worldDir, taken from
    /// the cached CenterToA, CenterToB and CenterToC, so ComputeMetadata must have run first. The
    /// world support point is Center plus this offset.
    /// </summary>
    public void GetSupportOffset(FPVector3 worldDir, out FPVector3 supportOffset) {
      // get distance projected on dir for a, b, c
      FP d1 = FP.FromRaw(DotRaw(worldDir, RawCenterToA));
      ref FPVector3RawInt furthestPoint = ref RawCenterToA;
      {
        FP d = FP.FromRaw(DotRaw(worldDir, RawCenterToB));
        // The comparison is strict, so ties keep the earlier vertex in A, B, C order.
        if (d.RawValue > d1.RawValue) {
          furthestPoint = ref RawCenterToB;
          d1 = d;
        }
      }
      {
        FP d = FP.FromRaw(DotRaw(worldDir, RawCenterToC));
        if (d.RawValue > d1.RawValue) {
          // d1 is not updated here because no further comparison follows.
          furthestPoint = ref RawCenterToC;
        }
      }
      // return as FPVector3 because multiplication will result in rawValues overflow much faster
      supportOffset = furthestPoint;
    }

    /// <summary>
    /// Holds objects using a custom hashing function that calculates values based on the triangle vertices.
    /// It is more optimal than using a dictionary because values can be easily deserialized.
    /// </summary>
    public class VertexHashMapper {
      readonly ByteSerializerHashMapper<FPVector3RawInt> _hashMapper;

      /// <summary>Initializes a new instance of the <see cref="VertexHashMapper"/> class</summary>
      /// <param name="capacity">HashMapper buffer size. Must be a power of 2.</param>
      public VertexHashMapper(int capacity = 256) {
        // The capacity is passed straight to the underlying mapper.
        _hashMapper = new ByteSerializerHashMapper<FPVector3RawInt>(capacity);
      }

      /// <summary>Frees all hashmap entries (does not set them to zero)</summary>
      public void Clear() {
        _hashMapper.Clear();
      }

      /// <summary>
      /// Vertices pass through the mapper in A, B, C order, matching the order the plain Serialize
      /// overload uses. The ref parameter lets the mapper write the vertices directly into the
      /// triangle's raw fields when reading.
      /// </summary>
      public void SerializeVertices(ByteStream stream, bool write, ref TriangleCCW tri) {
        _hashMapper.Serialize(stream, ref tri.RawA, write);
        _hashMapper.Serialize(stream, ref tri.RawB, write);
        _hashMapper.Serialize(stream, ref tri.RawC, write);
      }
    }
  }
}
