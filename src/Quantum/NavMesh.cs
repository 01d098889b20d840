using System;
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using Quantum;

namespace Quantum {
  [Quantum.Migration.IgnoreInAssetObjectCheck]
  public partial class NavMesh : AssetObject {
    /// <summary>
    /// The name of the navmesh.
    /// </summary>
    public string Name;

    /// <summary>
    /// The mode the navmesh was baked in.
    /// </summary>
    public NavMeshSerializeType SerializeType;

    /// <summary>
    /// The reference to the binary data.
    /// </summary>
    public AssetRef<BinaryData> DataAsset;

    /// <summary>
    /// The size of the grid this navmesh was baked for.
    /// </summary>
    public int GridSizeX;

    public int GridSizeY;

    /// <summary>
    /// The size of the performance optimized navigation grid's cells.
    /// </summary>
    public int GridNodeSize;

    /// <summary>
    /// The offset of the navigation grid.
    /// </summary>
    public FPVector2 WorldOffset;

    /// <summary>
    /// The minimum agent size that can path or connect around this navmesh.
    /// </summary>
    public FP MinAgentRadius;

    /// <summary>
    /// Temporary. Saves memory while processing the asset.
    /// </summary>
    [NonSerialized]
    public NavMeshTriangle[] Triangles;

    /// <summary>
    /// The optimized 2D grid with pointers to the contained triangles.
    /// </summary>
    [NonSerialized]
    public NavMeshTriangleNode[] TrianglesGrid;

    /// <summary>
    /// Temporary. Saves memory while processing the asset.
    /// </summary>
    [NonSerialized]
    public NavMeshVertex[] Vertices;

    [NonSerialized]
    public NavMeshBorderNode[] BorderGrid;

    /// <summary>
    /// The optimized grid with pointers to the contained triangles.
    /// </summary>
    [NonSerialized]
    public NavMeshTriangleCenterGridNode[] TrianglesCenterGrid;

    /// <summary>
    /// Temporary. Saves memory while processing the asset.
    /// </summary>
    [NonSerialized]
    public NavMeshBorder[] Borders;

    [NonSerialized]
    public NavMeshLink[] Links;

    [ReadOnly]
    public int RegionMaskBlockCount = 2;

    [NonSerialized]
    public NavMeshBakeData BakeData = new NavMeshBakeData();

    [Obsolete("No longer needed, access asset properties directly.")]
    public NavMesh Settings => this;
    
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject => this;
    
    [Obsolete("No longer needed, access asset properties directly.")]
    public NavMesh AssetObjectT => this;
    
    [Obsolete("No longer needed, access asset properties directly.")]
    public NavMesh GetUnityAsset() => this;

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static NavMesh Create() {
      return AssetObject.Create<NavMesh>();
    }
    
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static NavMesh Create(Action<NavMesh> initializer) {
      return AssetObject.Create<NavMesh>(initializer);
    }

    /// <summary>
    /// Number of borders.
    /// </summary>
    public int BorderCount => Borders?.Length ?? 0;

    /// <inheritdoc/>
    public override void Loaded(IResourceManager assets, Native.Allocator allocator) {
      // An unset data reference leaves the mesh empty without logging. Only a set reference that
      // fails to resolve logs a warning.
      if (DataAsset.Id.IsValid) {
        BinaryData data = (BinaryData)assets.GetAsset(DataAsset.Id);
        if (data.IsNotNull()) {
          try {
            using (var stream = data.CreateByteStream()) {
              Serialize(stream, false);
            }
          } catch (Exception) {
            InternalLogStreams.LogError?.Log(this, $"Deserializing the asset with guid {DataAsset.Id} for navmesh {Name} {Identifier} caused an error");
            
            // rethrow
            throw;
          } finally {
            // Static binary data is released once parsed, even when parsing throws, since the mesh
            // keeps its own arrays. Dynamic assets are left to their owner.
            if (DataAsset.Id.IsDynamic == false) {
              assets.DisposeAsset(DataAsset.Id);
            }
          }
          
          return;
        }
        
        InternalLogStreams.LogWarn?.Log(this, "NavMesh cannot load data file from " + DataAsset.Id);
      }
    }

    internal int CalculateNodeGridIndex(FP positionX, FP positionZ) {
      // Shifts the grid half-extent into 16.16 raw units and adds the raw X so the mesh center
      // lands mid-grid, then drops the fraction. Example: GridSizeX 100, GridNodeSize 2 gives
      // half-extent 100; a position of -100 maps to column 0, and 99.5 maps to column 99.
      var x = (int)(((((GridSizeX * GridNodeSize) / 2) << 16) + positionX.RawValue) >> 16) / GridNodeSize;
      var y = (int)(((((GridSizeY * GridNodeSize) / 2) << 16) + positionZ.RawValue) >> 16) / GridNodeSize;
      
      // The index is not clamped, so a position outside the grid can give a negative index or one
      // past the end. Callers must range-check it before indexing.
      return y * GridSizeX + x;
    }

    internal void CalculateNodeGridPosition(FP positionX, FP positionZ, out int x, out int z) {
      // Uses the same half-extent shift as CalculateNodeGridIndex. The results are not clamped,
      // and callers clamp them to 0..GridSize-1 themselves.
      x = (int)(((((GridSizeX * GridNodeSize) / 2) << 16) + positionX.RawValue) >> 16) / GridNodeSize;
      z = (int)(((((GridSizeY * GridNodeSize) / 2) << 16) + positionZ.RawValue) >> 16) / GridNodeSize;
    }

    public void ClampToGrid(ref FPVector2 position) {
      var max = new FPVector2(GridSizeX * GridNodeSize / 2, GridSizeY * GridNodeSize / 2);
      var min = -max;
      
      position = FPVector2.Clamp(position, min, max);
    }

    public void ClampToGrid(ref FPVector3 position) {
      var max = new FPVector2(GridSizeX * GridNodeSize / 2, GridSizeY * GridNodeSize / 2);
      var min = -max;

      position.X = FPMath.Clamp(position.X, min.X, max.X);
      position.Z = FPMath.Clamp(position.Z, min.Y, max.Y);
    }

    public static long GetHeightAtTriangleRaw(FPVector3 p, FPVector3 normal, FPVector3 v0) {
      // Each product of two 16.16 raw values is rescaled by >> 16, and 32768 (half of 1 << 16) is
      // added first so the result rounds rather than truncates. Operator precedence applies the
      // shift after the addition.
      long dot = 32768L + normal.X.RawValue * v0.X.RawValue >> 16;
      dot += 32768L + normal.Y.RawValue * v0.Y.RawValue >> 16;
      dot += 32768L + normal.Z.RawValue * v0.Z.RawValue >> 16;

      // A vertical triangle has no defined height, so the input height is returned unchanged. This
      // also avoids dividing by zero below.
      if (normal.Y.RawValue == 0L) {
        return p.Y.RawValue;
      }
      
      // Solves the plane equation n·p = n·v0 for Y. The numerator is shifted back up by 16 before
      // dividing by a raw value, so the quotient stays in 16.16.
      return (dot - (32768L + normal.X.RawValue * p.X.RawValue >> 16) - (32768L + normal.Z.RawValue * p.Z.RawValue >> 16) << 16) / normal.Y.RawValue;
    }

    /// <summary>
    /// Finds the closest triangle and sets the result as the nearest position to the source within the triangle. Triangle index is -1 and position is zero if none is found.
    /// </summary>
    /// <param name="frame">A frame to handle the thread local data.</param>
    /// <param name="sourcePosition">The position to search from.</param>
    /// <param name="radius">The max distance to search.</param>
    /// <param name="regionMask">The region to filter triangles by.</param>
    /// <param name="triangle">The closest triangle found.</param>
    /// <param name="closestPosition">The closest triangle position.</param>
    /// <returns>If a triangle was found.</returns>
    public bool FindClosestTriangle(FrameThreadSafe frame, FPVector3 sourcePosition, FP radius, in NavMeshRegionMask regionMask, out int triangle, out FPVector3 closestPosition) {
      var threadLocal = Navigation.GetThreadLocal(frame);
      threadLocal.AllocateMailboxBuffer(this);
      return FindClosestTriangle(sourcePosition, radius, regionMask, out triangle, out closestPosition, threadLocal.Mailbox);
    }
    
    /// <summary>
    /// Finds the closest triangle and sets the result as the nearest position to the source within the triangle. Triangle index is -1 and position is zero if none is found.
    /// </summary>
    /// <param name="frame">A frame to handle the thread local data.</param>
    /// <param name="sourcePosition">The position to search from.</param>
    /// <param name="radius">The max distance to search.</param>
    /// <param name="regionMask">The region to filter triangles by.</param>
    /// <param name="triangle">The closest triangle found.</param>
    /// <param name="closestPosition">The closest triangle position.</param>
    /// <returns>If a triangle was found.</returns>
    public bool FindClosestTriangle(Core.FrameBase frame, FPVector3 sourcePosition, FP radius, in NavMeshRegionMask regionMask, out int triangle, out FPVector3 closestPosition) {
      var threadLocal = Navigation.GetThreadLocal(frame);
      threadLocal.AllocateMailboxBuffer(this);
      return FindClosestTriangle(sourcePosition, radius, regionMask, out triangle, out closestPosition, threadLocal.Mailbox);
    }

    /// <summary>
    /// Finds the closest triangle and sets the result as the nearest position to the source within the triangle. Triangle index is -1 and position is zero if none is found.
    /// </summary>
    /// <param name="sourcePosition">The position to search from.</param>
    /// <param name="radius">The max distance to search.</param>
    /// <param name="regionMask">The region to filter triangles by.</param>
    /// <param name="triangle">The closest triangle found.</param>
    /// <param name="closestPosition">The closest triangle position.</param>
    /// <param name="mailbox">This creates a set of integers that is used to compare them against.</param>
    /// <returns>If a triangle was found.</returns>
    public bool FindClosestTriangle(FPVector3 sourcePosition, FP radius, in NavMeshRegionMask regionMask, out int triangle, out FPVector3 closestPosition, MailboxSet8 mailbox = null) {
      triangle = -1;
      closestPosition.X.RawValue = 0L;
      closestPosition.Y.RawValue = 0L;
      closestPosition.Z.RawValue = 0L;
      
      FPVector3 result;
      
      // Clears the set of triangles already visited. Triangles spanning several cells are listed
      // in each of them, and without this reset a reused mailbox would skip triangles seen in an
      // earlier query.
      mailbox?.StartSearch();
      
      // Distance and height keep separate bests. A direct hit resets bestDistance to 0, so after
      // one hit no edge-distance candidate can replace it, and only a closer height among
      // containing triangles wins.
      long bestDistance = FP.UseableMax.RawValue;
      long bestHeight = FP.UseableMax.RawValue;
      CalculateNodeGridPosition(sourcePosition.X, sourcePosition.Z, out var x, out var y);
      
      x = FPMath.Clamp(x, 0, GridSizeX - 1);
      y = FPMath.Clamp(y, 0, GridSizeY - 1);
      
      // The radius is measured in half-node steps, so the ring count is twice radius /
      // GridNodeSize. Example: radius 3 with GridNodeSize 2 gives 3 rings around the start cell.
      var radiusNodes = FPMath.RoundToInt(radius / (GridNodeSize >> 1));
      
      for (var step = 0; step <= radiusNodes; ++step) {
        for (var k = -step; k <= step; k++) {
          for (var h = -step; h <= step; h++) {
            // only consider boundaries when stepping
            if (System.Math.Abs(h) != step && System.Math.Abs(k) != step) {
              continue;
            }
            
            // check if any is in range
            if (x + h < 0 || x + h > GridSizeX - 1 || y + k < 0 || y + k > GridSizeY - 1) {
              continue;
            }
            
            var i = x + h + (y + k) * GridSizeX;
            
            if (TrianglesGrid[i].Triangles == null) {
              continue;
            }
            
            for (var t = 0; t < TrianglesGrid[i].Triangles.Length; ++t) {
              var triangleIndex = TrianglesGrid[i].Triangles[t];

              if (mailbox != null && mailbox.AlreadyChecked(triangleIndex)) {
                continue;
              }

              if (!Triangles[triangleIndex].Regions.Overlaps(regionMask)) {
                continue;
              }

              var v0 = Vertices[Triangles[triangleIndex].Vertex0].Point;
              var v1 = Vertices[Triangles[triangleIndex].Vertex1].Point;
              var v2 = Vertices[Triangles[triangleIndex].Vertex2].Point;
              
              // direct hit check
              if (FPCollision.TriangleContainsPointInclusive(sourcePosition, v0, v1, v2)) {
                var height = GetHeightAtTriangleRaw(sourcePosition, Triangles[triangleIndex].Normal, v0);
                var heightAbsolute = System.Math.Abs(sourcePosition.Y.RawValue - height);
                
                // A radius of zero accepts any contained triangle by height alone. Otherwise the
                // vertical gap must also lie within the radius. Operator precedence makes this
                // (zero && closer) || (within && closer).
                if (radius.RawValue == 0L && heightAbsolute < bestHeight || heightAbsolute <= radius.RawValue && heightAbsolute < bestHeight) {
                  triangle = triangleIndex;
                  bestDistance = 0L;
                  bestHeight = heightAbsolute;
                  closestPosition = sourcePosition;
                  closestPosition.Y.RawValue = height;
                }
                
                continue;
              }
                
              // With a zero radius only triangles containing the point in 2D count. This lets
              // LineOfSight call with FP._0 as a strict containment lookup.
              if (radius.RawValue <= 0L) {
                continue;
              }

              var distance = FPCollision.ClosestDistanceToTriangle(sourcePosition, v0, v1, v2, out result, out _);
              
              if (distance.RawValue >= bestDistance) {
                continue;
              }

              triangle = triangleIndex;
              bestDistance = distance.RawValue;
              closestPosition = result;
            }
          }
        }
      }

      return triangle != -1;
    }

    /// <summary>
    /// Finds the closest triangle fast. It uses the AABB center grid. This is a little bit more than twice as fast as the FindClosestTriangle.
    /// </summary>
    /// <param name="position">The position.</param>
    /// <param name="regionMask">The region mask.</param>
    /// <returns></returns>
    public int FindClosestTriangleFast(FPVector3 position, in NavMeshRegionMask regionMask) {
      // The center grid is optional bake output. Without it there is no fallback, so the method
      // throws rather than returning -1.
      if (TrianglesCenterGrid == null || TrianglesCenterGrid.Length == 0) {
        throw new InvalidOperationException("NavMesh does not have a triangle center grid, please bake the NavMesh with the closest triangle calculation set to something greater than None");
      }
      
      var node = CalculateNodeGridIndex(position.X, position.Z);
      
      // The node index is not clamped, so positions off the grid are rejected here and return -1.
      if (node >= 0 && node < TrianglesCenterGrid.Length) {
        // Returns the first region-matching triangle listed for the cell, not the geometrically
        // nearest one. The order of the baked list decides the result.
        for (int i = 0; i < TrianglesCenterGrid[node].Triangles.Length; i++) {
          var index = TrianglesCenterGrid[node].Triangles[i];
          var bits = Triangles[index].Regions;
          
          if (bits.Overlaps(regionMask)) {
            return index;
          }
        }
      }
      
      return -1;
    }

    /// <summary>
    /// Finds a random point on a triangle.
    /// </summary>
    /// <param name="triangle">The triangle index.</param>
    /// <param name="rngSession">The RNGSession to use.</param>
    /// <param name="result">The resulting position.</param>
    /// <returns>If the result is valid.</returns>
    public unsafe bool FindRandomPointOnTriangle(int triangle, RNGSession* rngSession, out FPVector3 result) {
      if (triangle < 0 || triangle >= Triangles.Length) {
        result = FPVector3.Zero;
        return false;
      }
      
      // Two uniform samples in [0,1) are drawn as barycentric weights for edges v0→v1 and v0→v2.
      var u = rngSession->Next();
      var v = rngSession->Next();

      // Points with u+v ≥ 1 fall in the mirrored half of the parallelogram. Reflecting them folds
      // them back into the triangle, which keeps the distribution uniform. Example: u 0.7, v 0.6
      // becomes 0.3, 0.4.
      if ((u + v) >= FP._1) {
        u = FP._1 - u;
        v = FP._1 - v;
      }

      result = Vertices[Triangles[triangle].Vertex0].Point + u * (Vertices[Triangles[triangle].Vertex1].Point - Vertices[Triangles[triangle].Vertex0].Point) + v * (Vertices[Triangles[triangle].Vertex2].Point - Vertices[Triangles[triangle].Vertex0].Point);
      
      return true;
    }
    
    /// <summary>
    /// Finds a random point on the navmesh. Will return true if a point could be returned.
    /// </summary>
    /// <param name="frame">A frame to handle the thread local data.</param>
    /// <param name="position">The center position.</param>
    /// <param name="radius">The radius to stay within.</param>
    /// <param name="rngSession">The RNGSession to use.</param>
    /// <param name="regionMask">The region to filter search by.</param>
    /// <param name="result">The resulting position.</param>
    /// <returns>If the result is valid.</returns>
    public unsafe bool FindRandomPointOnNavmesh(Core.FrameBase frame, FPVector3 position, FP radius, RNGSession* rngSession, in NavMeshRegionMask regionMask, out FPVector3 result) {
      var threadLocal = Navigation.GetThreadLocal(frame);
      threadLocal.AllocateMailboxBuffer(this);
      return FindRandomPointOnNavmesh(position, radius, rngSession, regionMask, out result, threadLocal.Mailbox);
    }
    
    /// <summary>
    /// Finds any random point on the navmesh within a radius. Will return true if a point could be returned.
    /// </summary>
    /// <param name="frame">A frame to handle the thread local data.</param>
    /// <param name="position">The center position.</param>
    /// <param name="radius">The radius to stay within.</param>
    /// <param name="rngSession">The RNGSession to use.</param>
    /// <param name="regionMask">The region to filter search by.</param>
    /// <param name="result">The resulting position.</param>
    /// <returns>If the result is valid.</returns>
    public unsafe bool FindAnyRandomPointOnNavmesh(Core.FrameBase frame, FPVector3 position, FP radius, RNGSession* rngSession, in NavMeshRegionMask regionMask, out FPVector3 result) {
      var threadLocal = Navigation.GetThreadLocal(frame);
      threadLocal.AllocateMailboxBuffer(this);
      return FindAnyRandomPointOnNavmesh(position, radius, rngSession, regionMask, out result, threadLocal.Mailbox);
    }

    /// <summary>
    /// Finds any random point on the navmesh within a radius. Will return true if a point could be returned.
    /// </summary>
    /// <param name="position">The center position.</param>
    /// <param name="radius">The radius to stay within.</param>
    /// <param name="rngSession">The RNGSession to use.</param>
    /// <param name="regionMask">The region to filter search by.</param>
    /// <param name="result">The resulting position.</param>
    /// <param name="mailbox">This creates a set of integers that is used to compare them against.</param>
    /// <returns>If the result is valid.</returns>
    public unsafe bool FindAnyRandomPointOnNavmesh(FPVector3 position, FP radius, RNGSession* rngSession, in NavMeshRegionMask regionMask, out FPVector3 result, MailboxSet8 mailbox = null) {
      result.X.RawValue = 0L;
      result.Y.RawValue = 0L;
      result.Z.RawValue = 0L;
      
      // The search box covers the circle's square bounds and is clamped to the grid, so a radius
      // far larger than the mesh still only scans existing cells.
      CalculateNodeGridPosition(position.X - radius, position.Z - radius, out var x1, out var y1);
      CalculateNodeGridPosition(position.X + radius, position.Z + radius, out var x2, out var y2);
      
      x1 = FPMath.Clamp(x1, 0, GridSizeX - 1);
      x2 = FPMath.Clamp(x2, 0, GridSizeX - 1);
      y1 = FPMath.Clamp(y1, 0, GridSizeY - 1);
      y2 = FPMath.Clamp(y2, 0, GridSizeY - 1);

      var bestIndex = -1;
      var totalWeight = FP._0;
      var weight = FP._0;
      
      mailbox?.StartSearch();
      
      for (var y = y1; y <= y2; ++y) {
        for (var x = x1; x <= x2; ++x) {
          var node = x + y * GridSizeX;
          
          // Unlike FindClosestTriangle, empty cells are not skipped. Every TrianglesGrid cell
          // inside the box must hold a non-null array here.
          for (var t = 0; t < TrianglesGrid[node].Triangles.Length; ++t) {
            var triangleIndex = TrianglesGrid[node].Triangles[t];

            if (mailbox != null && mailbox.AlreadyChecked(triangleIndex)) {
              continue;
            }
              
            if (!Triangles[triangleIndex].Regions.Overlaps(regionMask)) {
              continue;
            }

            var v0 = Vertices[Triangles[triangleIndex].Vertex0].Point;
            var v1 = Vertices[Triangles[triangleIndex].Vertex1].Point;
            var v2 = Vertices[Triangles[triangleIndex].Vertex2].Point;
            
            if (!FPCollision.CircleIntersectsTriangle(position.XZ, radius, v0.XZ, v1.XZ, v2.XZ)) {
              continue;
            }
            
            // The height is solved at the query point on the triangle's plane, using its center as
            // the plane point. Its vertical distance to the query point is compared against the radius.
            var height = GetHeightAtTriangleRaw(position, Triangles[triangleIndex].Normal, Triangles[triangleIndex].Center);

            // out of bounds if true
            if (System.Math.Abs(position.Y.RawValue - height) > radius.RawValue) {
              continue;
            }

            // Area is used as the weight so larger triangles are chosen proportionally more often.
            weight.RawValue = Navigation.PathFinder.CalculateTriangleArea(ref v0, ref v1, ref v2);
            totalWeight += weight;

            // Single-pass weighted reservoir sampling: each candidate replaces the pick with
            // probability weight/totalWeight. Example: areas 2 then 6 give the second a 6/8 chance
            // of winning. Every result depends on grid scan order and RNG calls, which keeps it
            // deterministic.
            if (rngSession->Next() * totalWeight <= weight) {
              bestIndex = triangleIndex;
            }
          }
        }
      }

      if (bestIndex < 0) {
        return false;
      }

      // Uses the same RNG session again, so the call count per query stays fixed for a given
      // input.
      return FindRandomPointOnTriangle(bestIndex, rngSession, out result);
    }
    
    /// <summary>
    /// XOR treats a border as active when exactly one side matches the mask. If the mask covers
    /// both the on-mesh and off-mesh regions, the edge is open and not a wall.
    /// </summary>
    public bool IsBorderActive(int borderIndex, in NavMeshRegionMask regionMask) {
      // A region set with no valid regions never counts as matching, even when Overlaps would
      // report true.
      return (Borders[borderIndex].Regions.HasValidRegions && Borders[borderIndex].Regions.Overlaps(regionMask)) ^
             (Borders[borderIndex].RegionsOffmesh.HasValidRegions && Borders[borderIndex].RegionsOffmesh.Overlaps(regionMask));
    }

    /// <summary>
    /// Finds the triangle index underneath a position on the 2D plane. Returns -1 if un-successful.
    /// </summary>
    /// <param name="position">The position to search from.</param>
    /// <param name="regionMask">The region to filter search by.</param>
    /// <param name="inclusive">Set if the search should include edges and vertices.</param>
    /// <returns>The triangle index.</returns>
    public int FindTriangle2D(FPVector3 position, in NavMeshRegionMask regionMask, bool inclusive = false) {
      var node = CalculateNodeGridIndex(position.X, position.Z);
      
      // CalculateNodeGridIndex does not clamp, so positions off the grid end here with -1.
      if (node < 0 || node >= TrianglesGrid.Length) {
        return -1;
      }

      var triangles = TrianglesGrid[node].Triangles;

      if (triangles == null) {
        return -1;
      }

      // Only triangles registered in this cell are tested. The first matching one is returned, so
      // on shared edges with inclusive=true the cell list order picks the winner.
      for (var i = 0; i < triangles.Length; ++i) {
        var triangle = triangles[i];
        
        if (!Triangles[triangle].Regions.Overlaps(regionMask)) {
          continue;
        }
        
        if (inclusive) {
          if (FPCollision.TriangleContainsPointInclusive(position, Vertices[Triangles[triangle].Vertex0].Point, Vertices[Triangles[triangle].Vertex1].Point, Vertices[Triangles[triangle].Vertex2].Point)) {
            return triangle;
          }
        } else {
          if (FPCollision.TriangleContainsPointExclusive(position, Vertices[Triangles[triangle].Vertex0].Point, Vertices[Triangles[triangle].Vertex1].Point, Vertices[Triangles[triangle].Vertex2].Point)) {
            return triangle;
          }
        }
      }

      return -1;
    }

    /// <summary>
    /// Checks if position overlaps with navmesh grid within the regionMask.
    /// </summary>
    /// <param name="position">The position to check.</param>
    /// <param name="regionMask">The region to filter by.</param>
    /// <param name="inclusive">Set if the search should include edges and vertices.</param>
    /// <returns>If the position is within boundaries.</returns>
    public bool Contains(FPVector3 position, in NavMeshRegionMask regionMask, bool inclusive = false) {
      return FindTriangle2D(position, regionMask, inclusive) >= 0;
    }

    /// <summary>
    /// Runs a line of sight test between start and destination. Returns true if successful.
    /// </summary>
    internal bool LineOfSight(FPVector3 positionStart, FPVector3 positionDestination, in NavMeshRegionMask regionMask, int triangleStart = -1, int triangleDestination = -1, bool considerCost = false) {
      // return since nothing to search
      if (positionStart.X.RawValue == positionDestination.X.RawValue && positionStart.Y.RawValue == positionDestination.Y.RawValue && positionStart.Z.RawValue == positionDestination.Z.RawValue) {
        return true;
      }

      // Uses a zero radius, so each endpoint must lie inside a triangle in 2D. An endpoint off the
      // mesh fails the test. Passing triangle indices skips these lookups.
      if (triangleStart < 0 && FindClosestTriangle(positionStart, FP._0, regionMask, out triangleStart, out _) == false) {
        return false;
      }
      
      if (triangleDestination < 0 && FindClosestTriangle(positionDestination, FP._0, regionMask, out triangleDestination, out _) == false) {
        return false;
      }
      
      // With considerCost the walk may only cross into triangles whose cost equals the start
      // triangle's cost.
      var cost = Triangles[triangleStart].Cost.RawValue;
      var current = triangleStart;
      var previous = -1;
      // Bounds the portal walk to 1000 triangle steps so a degenerate mesh or a cycle through
      // colinear portals cannot hang the simulation.
      var safeGuard = 1000;
      // perform visibility test until destination is reached or none found or no more possible portals to check
      while (current != triangleDestination) {
        var found = false;
        
        for (int i = 0; i < Triangles[current].Neighbors.Length; i++) {
          var neighbor = Triangles[current].Neighbors[i];
          
          if (!Triangles[neighbor.Neighbor].Regions.Overlaps(regionMask)) {
            continue;
          }
      
          if (considerCost && Triangles[neighbor.Neighbor].Cost.RawValue != cost) {
            continue;
          }
          
          // Never steps straight back to the previous triangle. Without this the walk could bounce
          // between two triangles until the safeguard fires.
          if (neighbor.Neighbor == previous) {
            continue;
          }

          // A destination exactly on a portal vertex counts as visible, since the area signs below
          // would be zero and the crossing test unreliable.
          if (positionDestination.X.RawValue == Vertices[neighbor.LeftVertex].Point.X.RawValue && positionDestination.Y.RawValue == Vertices[neighbor.LeftVertex].Point.Y.RawValue && positionDestination.Z.RawValue == Vertices[neighbor.LeftVertex].Point.Z.RawValue
              || positionDestination.X.RawValue == Vertices[neighbor.RightVertex].Point.X.RawValue
              && positionDestination.Y.RawValue == Vertices[neighbor.RightVertex].Point.Y.RawValue
              && positionDestination.Z.RawValue == Vertices[neighbor.RightVertex].Point.Z.RawValue) {
            return true;
          }

          var leftArea = Navigation.PathFinder.CalculateTriangleArea(ref positionStart, ref Vertices[neighbor.LeftVertex].Point, ref positionDestination);
          var rightArea = Navigation.PathFinder.CalculateTriangleArea(ref positionStart, ref Vertices[neighbor.RightVertex].Point, ref positionDestination);

          // The portal is crossed only when its left vertex lies on or left of the
          // start→destination line and its right vertex on or right of it. Zero areas count, so
          // grazing a vertex passes.
          if (leftArea >= 0L && rightArea <= 0L) {
            previous = current;
            current = neighbor.Neighbor;
            found = true;
            break;
          }
        }

        if (!found) {
          return false;
        }
        
        --safeGuard;
        
        if (safeGuard <= 0) {
          InternalLogStreams.LogWarn?.Log(this, $"Triggered safeguard to prevent infinite loop inside NavMesh.LineOfSight() checking start:{positionStart} dest:{positionDestination} triangleStart:{triangleStart} triangleDest:{triangleDestination}");
          return false;
        }
      }

      return true;
    }

    internal bool Raycast2D(FPVector2 origin, FPVector2 direction, FP distance, in NavMeshRegionMask regionMask, MailboxSet8 mailbox, out FPVector2 hit, out int borderIndex) {
      hit.X.RawValue = 0L;
      hit.Y.RawValue = 0L;
      borderIndex = -1;
      
      mailbox?.StartSearch();
      
      var target = new FPVector2();
      // The ray end is origin + direction * distance in raw 16.16 with rounding. The direction is
      // expected to be normalized for distance to mean length.
      target.X.RawValue = origin.X.RawValue + (32768L + direction.X.RawValue * distance.RawValue >> 16);
      target.Y.RawValue = origin.Y.RawValue + (32768L + direction.Y.RawValue * distance.RawValue >> 16);

      var o = new FPVector2();
      // Grid coordinates here are taken relative to WorldOffset, unlike the half-extent scheme in
      // CalculateNodeGridIndex.
      o.X.RawValue = -WorldOffset.X.RawValue + origin.X.RawValue;
      o.Y.RawValue = -WorldOffset.Y.RawValue + origin.Y.RawValue;

      var t = new FPVector2();
      t.X.RawValue = -WorldOffset.X.RawValue + target.X.RawValue;
      t.Y.RawValue = -WorldOffset.Y.RawValue + target.Y.RawValue;
      
      // Dividing the raw value by the node size before the shift yields the cell column. Negative
      // coordinates round down through the arithmetic shift and are then clamped to 0.
      var x0 = (int) (o.X.RawValue / GridNodeSize >> 16);
      var y0 = (int) (o.Y.RawValue / GridNodeSize >> 16);
      var x1 = (int) (t.X.RawValue / GridNodeSize >> 16);
      var y1 = (int) (t.Y.RawValue / GridNodeSize >> 16);
      
      // Only the bounding rectangle of the segment's cells is scanned and clamped to the grid, so
      // long rays touch many cells that the line never crosses.
      var gridXMin = System.Math.Max(System.Math.Min(x0, x1), 0);
      var gridXMax = System.Math.Min(System.Math.Max(x0, x1), GridSizeX - 1);
      var gridYMin = System.Math.Max(System.Math.Min(y0, y1), 0);
      var gridYMax = System.Math.Min(System.Math.Max(y0, y1), GridSizeY - 1);
      
      var measured_x = 0L;
      var measured_y = 0L;
      // max possible distance
      var bestDistance = FP.UseableMax.RawValue;
      var bestBorderIndex = 0;
      
      for (var y = gridYMin; y <= gridYMax; ++y) {
        for (var x = gridXMin; x <= gridXMax; ++x) {
          var node = y * GridSizeX + x;
          var gridNode = BorderGrid[node];

          if (gridNode.Borders == null) {
            continue;
          }
          
          for (var i = 0; i < gridNode.Borders.Length; ++i) {
            var borderIdx = gridNode.Borders[i];
            
            if (mailbox != null && mailbox.AlreadyChecked(borderIdx)) {
              continue;
            }
            
            if (IsBorderActive(borderIdx, regionMask) == false) {
              continue;
            }
            
            var border = Borders[borderIdx];
            var v0 = Vertices[border.V0];
            var v1 = Vertices[border.V1];

            var a2 = new FPVector2();
            var b2 = new FPVector2();
            
            a2.X.RawValue = v0.Point.X.RawValue;
            a2.Y.RawValue = v0.Point.Z.RawValue;
            b2.X.RawValue = v1.Point.X.RawValue;
            b2.Y.RawValue = v1.Point.Z.RawValue;

            // Writes into the out parameter hit on every intersection. The best point is kept
            // separately in measured_x/measured_y and copied back at the end.
            if (!FPCollision.LineIntersectsLine(origin, target, a2, b2, out hit, out var _)) {
              continue;
            }
            
            var sub1 = hit.X.RawValue - origin.X.RawValue;
            
            var sub2 = hit.Y.RawValue - origin.Y.RawValue;

            // FPVector2.DistanceSquared(hit, origin)
            var estimatedDistDist = (sub1 * sub1 + 32768L >> 16) + (sub2 * sub2 + 32768L >> 16);
            
            if (estimatedDistDist >= bestDistance) {
              continue;
            }
            
            bestDistance = estimatedDistDist;
            measured_x = hit.X.RawValue;
            measured_y = hit.Y.RawValue;
            bestBorderIndex = borderIdx;
          }
        }
      }

      // max distance check
      var maxDist = distance.RawValue * distance.RawValue + 32768L >> 16;
      
      if (bestDistance < FP.UseableMax.RawValue && bestDistance < maxDist) {
        hit.X.RawValue = measured_x;
        hit.Y.RawValue = measured_y;
        borderIndex = bestBorderIndex;
        return true;
      }

      return false;
    }
    
    /// <summary>
    /// Moves a position based off its original position into a new position while checking borders so that the new position stays within the navmesh.
    /// </summary>
    /// <param name="frame">A frame to handle the thread local data.</param>
    /// <param name="position">The original position to move from.</param>
    /// <param name="newPosition">The new position to move to.</param>
    /// <param name="correction">How close the position is to a border before stopping (0-1).</param>
    /// <param name="regionMask">The region to filter borders by.</param>
    /// <returns>The resulting position.</returns>
    public FPVector2 MovePositionIntoNavmesh(Core.FrameBase frame, FPVector2 position, FPVector2 newPosition, FP correction, in NavMeshRegionMask regionMask) {
      var threadLocal = Navigation.GetThreadLocal(frame);
      threadLocal.AllocateMailboxBuffer(this);
      return MovePositionIntoNavmesh(position, newPosition, correction, regionMask, threadLocal.Mailbox);
    }
    
    /// <summary>
    /// Moves a position based off its original position into a new position while checking borders so that the new position stays within the navmesh.
    /// </summary>
    /// <param name="frame">A frame to handle the thread local data.</param>
    /// <param name="position">The original position to move from.</param>
    /// <param name="newPosition">The new position to move to.</param>
    /// <param name="correction">How close the position is to a border before stopping (0-1).</param>
    /// <param name="regionMask">The region to filter borders by.</param>
    /// <returns>The resulting position.</returns>
    public FPVector2 MovePositionIntoNavmesh(FrameThreadSafe frame, FPVector2 position, FPVector2 newPosition, FP correction, in NavMeshRegionMask regionMask) {
      var threadLocal = Navigation.GetThreadLocal(frame);
      threadLocal.AllocateMailboxBuffer(this);
      return MovePositionIntoNavmesh(position, newPosition, correction, regionMask, threadLocal.Mailbox);
    }

    /// <summary>
    /// Moves a position based off its original position into a new position while checking borders so that the new position stays within the navmesh.
    /// </summary>
    /// <param name="position">The original position to move from.</param>
    /// <param name="newPosition">The new position to move to.</param>
    /// <param name="correction">How close the position is to a border before stopping (0-1).</param>
    /// <param name="regionMask">The region to filter borders by.</param>
    /// <param name="mailbox">This creates a set of integers that is used to compare them against.</param>
    /// <returns>The resulting position.</returns>
    internal FPVector2 MovePositionIntoNavmesh(FPVector2 position, FPVector2 newPosition, FP correction, in NavMeshRegionMask regionMask, MailboxSet8 mailbox) {
      var x1 = position.X.RawValue;
      var y1 = position.Y.RawValue;
      var x2 = newPosition.X.RawValue;
      var y2 = newPosition.Y.RawValue;
      
      // Cell bounds span the box between the old and new positions, measured from WorldOffset.
      var x_max = -WorldOffset.X.RawValue + System.Math.Max(x1, x2);
      var x_min = -WorldOffset.X.RawValue + System.Math.Min(x1, x2);
      var y_max = -WorldOffset.Y.RawValue + System.Math.Max(y1, y2);
      var y_min = -WorldOffset.Y.RawValue + System.Math.Min(y1, y2);

      // Only the upper bound is clamped here and x_min only the lower. A box entirely off one side
      // of the grid yields an empty or out-of-range loop range.
      x_max = (x_max >> 16) / GridNodeSize;
      if (x_max >= GridSizeX) {
        x_max = GridSizeX - 1;
      }

      x_min = (x_min >> 16) / GridNodeSize;
      if (x_min < 0) {
        x_min = 0;
      }

      y_max = (y_max >> 16) / GridNodeSize;
      if (y_max >= GridSizeY) {
        y_max = GridSizeY - 1;
      }

      y_min = (y_min >> 16) / GridNodeSize;
      if (y_min < 0) {
        y_min = 0;
      }

      var modified = false;
      var outside = false;
      var checked_outside = false;
      var bestDistX = 0L;
      var bestDistY = 0L;
      var bestDist = FP.UseableMax.RawValue;
      
      mailbox?.StartSearch();
      
      for (var x = x_min; x <= x_max; ++x) {
        for (var y = y_min; y <= y_max; ++y) {
          var node = (int) (x + y * GridSizeX);
          
          // Every BorderGrid cell scanned here must hold a non-null array. Raycast2D tolerates
          // null cells, but this loop does not.
          for (var i = 0; i < BorderGrid[node].Borders.Length; ++i) {
            var borderIndex = BorderGrid[node].Borders[i];
            
            if (mailbox != null && mailbox.AlreadyChecked(borderIndex)) {
              continue;
            }
            
            if (IsBorderActive(borderIndex, regionMask) == false) {
              continue;
            }
            
            var border = Borders[borderIndex];
            var v0 = Vertices[border.V0];
            var v1 = Vertices[border.V1];
            var a = new FPVector2();
            var b = new FPVector2();
            
            a.X.RawValue = v0.Point.X.RawValue;
            a.Y.RawValue = v0.Point.Z.RawValue;
            b.X.RawValue = v1.Point.X.RawValue;
            b.Y.RawValue = v1.Point.Z.RawValue;
            
            // newPosition not in polygon?
            if (!checked_outside) {
              outside = !Contains(newPosition.XOY, regionMask);
              checked_outside = true;
            }

            // only check closest point if the new position is NOT in the navmesh
            if (!outside) {
              continue;
            }

            // closest line point
            var closest = FPCollision.ClosestPointOnSegment(newPosition, a, b);
            var sub1 = closest.X.RawValue - newPosition.X.RawValue;
            var sub2 = closest.Y.RawValue - newPosition.Y.RawValue;

            // FPVector2.DistanceSquared(c, newPosition)
            var measured_distance = (sub1 * sub1 + 32768L >> 16) + (sub2 * sub2 + 32768L >> 16);
            
            if (measured_distance >= bestDist) {
              continue;
            }

            modified = true;
            bestDist = measured_distance;
            bestDistX = sub1;
            bestDistY = sub2;
          }
        }
      }

      if (!modified) {
        return newPosition;
      }

      var v3 = new FPVector2();

      v3.X.RawValue = newPosition.X.RawValue + bestDistX;
      v3.Y.RawValue = newPosition.Y.RawValue + bestDistY;

      // Correction below 1 moves only part of the way toward the border. Example: 0.5 stops
      // halfway between the outside point and the edge. Values of 1 or above snap fully onto the
      // edge.
      if (correction < 1) {
        return FPVector2.Lerp(newPosition, v3, correction);
      }

      return v3;
    }

    public void Serialize(ByteStream stream, bool write) {
      // The type byte is read into a local, but the switch uses the field. When reading, the
      // stored type byte is never applied to SerializeType, so the asset's own setting decides the
      // layout.
      var serializeType = (byte)SerializeType;
      stream.Serialize(write, ref serializeType);

      switch (SerializeType) {
        case NavMeshSerializeType.Full:
        case NavMeshSerializeType.Baked:
          SerializeFull(stream, write);
          break;
        
        case NavMeshSerializeType.BakeDataOnly:
          // Only the bake input is stored. On read the mesh is rebuilt by baking at load time,
          // which trades load time for asset size.
          BakeData.Serialize(stream, write);
          
          if (!write) {
            NavMeshBaker.BakeIntoExistingNavMesh(BakeData, this);
          }
          
          break;
      }
    }
    
    private void SerializeFull(ByteStream stream, bool write) {
      // serialize vertices first
      SerializeVertices(stream, write);
      // triangles come after since they are referencing vertices
      SerializeTriangles(stream, write);
      // The grids and borders store indices into Triangles and Vertices. Readers and writers must
      // keep this exact order or the stream will misalign.
      SerializeTrianglesGrid(stream, write);
      SerializeTriangleCenterGrid(stream, write);
      SerializeBorders(stream, write);
      SerializeBorderGrid(stream, write);
      SerializeLinks(stream, write);
    }

    private void SerializeTriangles(ByteStream stream, bool write) {
      Triangles = stream.SerializeArrayLength(write, Triangles);

      if (Triangles != null) {
        for (var i = 0; i < Triangles.Length; ++i) {
          Triangles[i].Serialize(stream, write, this);
        }
      }
    }

    private void SerializeLinks(ByteStream stream, bool write) {
      Links = stream.SerializeArrayLength(write, Links);

      if (Links != null) {
        // Link count is limited to Int16.MaxValue, presumably because links are addressed by a
        // 16-bit index elsewhere. The assert fires on both read and write.
        Assert.Always(Links.Length <= Int16.MaxValue, Links.Length);

        for (var i = 0; i < Links.Length; ++i) {
          Links[i].Serialize(stream, write, this.RegionMaskBlockCount);
        }
      }
    }
    
    private void SerializeBorders(ByteStream stream, bool write) {
      Borders = stream.SerializeArrayLength(write, Borders);

      if (Borders != null) {
        for (var i = 0; i < Borders.Length; ++i) {
          Borders[i].Serialize(stream, write, this);
        }
      }
    }

    private void SerializeTriangleCenterGrid(ByteStream stream, bool write) {
      TrianglesCenterGrid = stream.SerializeArrayLength(write, TrianglesCenterGrid);

      if (TrianglesCenterGrid != null) {
        for (var i = 0; i < TrianglesCenterGrid.Length; ++i) {
          TrianglesCenterGrid[i].Serialize(stream, write);
        }
      }
    }

    private void SerializeBorderGrid(ByteStream stream, bool write) {
      BorderGrid = stream.SerializeArrayLength(write, BorderGrid);

      if (BorderGrid != null) {
        for (var i = 0; i < BorderGrid.Length; ++i) {
          BorderGrid[i].Serialize(stream, write);
        }
      }
    }

    private void SerializeVertices(ByteStream stream, bool write) {
      Vertices = stream.SerializeArrayLength(write, Vertices);

      if (Vertices != null) {
        for (var i = 0; i < Vertices.Length; ++i) {
          Vertices[i].Serialize(stream, write);
        }
      }
    }

    private void SerializeTrianglesGrid(ByteStream stream, bool write) {
      TrianglesGrid = stream.SerializeArrayLength(write, TrianglesGrid);

      if (TrianglesGrid != null) {
        for (var i = 0; i < TrianglesGrid.Length; ++i) {
          TrianglesGrid[i].Serialize(stream, write);
        }
      }
    }
  }
}
