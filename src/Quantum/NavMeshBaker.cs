namespace Quantum {
  using System;
  using System.Collections.Generic;
  using Photon.Deterministic;

  /// <summary>
  /// Builds the navmesh the path finder reads from a triangle soup: vertices at the same position
  /// are merged, every triangle is turned to face up, triangles sharing an edge become neighbours
  /// over a portal, edges of one triangle only become borders, and the triangle and border grids
  /// list what lies in each cell.
  /// </summary>
  public static class NavMeshBaker {
    public static void BakeIntoExistingNavMesh(NavMeshBakeData data, NavMesh navmesh) {
      navmesh.BakeData = data;
      if (!string.IsNullOrEmpty(data.Name)) {
        navmesh.Name = data.Name;
      }
      navmesh.MinAgentRadius = data.AgentRadius;

      var vertexIds = new Dictionary<FPVector3, int>();
      var points = new List<FPVector3>();
      var map = new int[data.Vertices.Length];
      for (int i = 0; i < map.Length; ++i) {
        if (!vertexIds.TryGetValue(data.Vertices[i], out map[i])) {
          vertexIds.Add(data.Vertices[i], map[i] = points.Count);
          points.Add(data.Vertices[i]);
        }
      }

      // Facing up means a positive area in the path finder's XZ convention; flat or vertical
      // triangles are dropped.
      var triangles = new List<NavMeshTriangle>();
      for (int t = 0; t + 2 < data.Triangles.Length; t += 3) {
        int a = map[data.Triangles[t]], b = map[data.Triangles[t + 1]], c = map[data.Triangles[t + 2]];
        FPVector3 pa = points[a], pb = points[b], pc = points[c];
        var area = Navigation.PathFinder.CalculateTriangleArea(ref pa, ref pb, ref pc);
        if (area == 0) {
          continue;
        }
        triangles.Add(new NavMeshTriangle {
          Vertex0 = a, Vertex1 = area > 0 ? b : c, Vertex2 = area > 0 ? c : b,
          Regions = NavMeshRegionMask.MainArea, Cost = FP._1, Links = Array.Empty<int>()
        });
      }

      var edges = new Dictionary<(int, int), List<int>>();
      for (int t = 0; t < triangles.Count; ++t) {
        for (int k = 0; k < 3; ++k) {
          Edge(triangles[t], k, out var a, out var b);
          var key = (Math.Min(a, b), Math.Max(a, b));
          if (!edges.TryGetValue(key, out var list)) {
            edges.Add(key, list = new List<int>());
          }
          list.Add(t);
        }
      }

      // Walking out of an up-facing triangle over edge (a, b), a is on the left and b on the right;
      // a border from a to b has its normal pointing into the triangle.
      var borders = new List<NavMeshBorder>();
      var vertexBorders = new List<int>[points.Count];
      var tris = triangles.ToArray();
      for (int t = 0; t < tris.Length; ++t) {
        var portals = new List<NavMeshPortal>();
        var triangleBorders = new List<int>();
        for (int k = 0; k < 3; ++k) {
          Edge(tris[t], k, out var a, out var b);
          var list = edges[(Math.Min(a, b), Math.Max(a, b))];
          if (list.Count == 1) {
            triangleBorders.Add(borders.Count);
            (vertexBorders[a] ??= new List<int>()).Add(borders.Count);
            (vertexBorders[b] ??= new List<int>()).Add(borders.Count);
            borders.Add(new NavMeshBorder { V0 = a, V1 = b, Regions = tris[t].Regions, RegionsOffmesh = NavMeshRegionMask.Empty });
            continue;
          }
          foreach (var other in list) {
            if (other != t) {
              portals.Add(new NavMeshPortal { LeftVertex = a, RightVertex = b, Neighbor = other });
            }
          }
        }
        tris[t].Neighbors = portals.ToArray();
        tris[t].Borders = triangleBorders.ToArray();
      }

      navmesh.Vertices = new NavMeshVertex[points.Count];
      for (int i = 0; i < points.Count; ++i) {
        navmesh.Vertices[i] = new NavMeshVertex { Point = points[i], Borders = vertexBorders[i]?.ToArray() ?? Array.Empty<int>() };
      }
      navmesh.Triangles = tris;
      navmesh.Borders = borders.ToArray();
      navmesh.Links = Array.Empty<NavMeshLink>();
      navmesh.TrianglesCenterGrid = Array.Empty<NavMeshTriangleCenterGridNode>();
      for (int t = 0; t < tris.Length; ++t) {
        tris[t].ComputeNormal(navmesh);
        tris[t].ComputeCenter(navmesh);
      }
      for (int i = 0; i < navmesh.Borders.Length; ++i) {
        navmesh.Borders[i].ComputeNormal(navmesh);
      }

      BuildGrids(navmesh, points);
    }

    static void Edge(in NavMeshTriangle triangle, int k, out int a, out int b) {
      a = k == 0 ? triangle.Vertex0 : k == 1 ? triangle.Vertex1 : triangle.Vertex2;
      b = k == 0 ? triangle.Vertex1 : k == 1 ? triangle.Vertex2 : triangle.Vertex0;
    }

    /// <summary>
    /// The grid is centred on the origin and reaches at least one unit past every vertex (queries
    /// clamp to one unit inside it); cells are at least 2 units wide, as the closest triangle search
    /// steps in half cells. Grid settings already on the navmesh are kept when they are large
    /// enough.
    /// </summary>
    static void BuildGrids(NavMesh navmesh, List<FPVector3> points) {
      long maxAbs = 0;
      foreach (var p in points) {
        maxAbs = Math.Max(maxAbs, Math.Max(Math.Abs(p.X.RawValue), Math.Abs(p.Z.RawValue)));
      }
      var half = (int)((maxAbs + FP._1.RawValue - 1) >> FP.FRACTIONAL_BITS) + 1;
      if (navmesh.GridNodeSize < 2) {
        navmesh.GridNodeSize = Math.Max(2, (2 * half + 63) / 64);
      }
      var node = navmesh.GridNodeSize;
      var cells = (2 * half + node - 1) / node;
      navmesh.GridSizeX = Math.Max(navmesh.GridSizeX, cells);
      navmesh.GridSizeY = Math.Max(navmesh.GridSizeY, cells);
      navmesh.WorldOffset = new FPVector2(-(navmesh.GridSizeX * node / 2), -(navmesh.GridSizeY * node / 2));

      var triangleCells = new List<int>[navmesh.GridSizeX * navmesh.GridSizeY];
      var borderCells = new List<int>[triangleCells.Length];
      for (int t = 0; t < navmesh.Triangles.Length; ++t) {
        var tri = navmesh.Triangles[t];
        AddToCells(navmesh, triangleCells, t, points[tri.Vertex0], points[tri.Vertex1], points[tri.Vertex2]);
      }
      for (int i = 0; i < navmesh.Borders.Length; ++i) {
        AddToCells(navmesh, borderCells, i, points[navmesh.Borders[i].V0], points[navmesh.Borders[i].V1], points[navmesh.Borders[i].V1]);
      }

      navmesh.TrianglesGrid = new NavMeshTriangleNode[triangleCells.Length];
      navmesh.BorderGrid = new NavMeshBorderNode[borderCells.Length];
      for (int i = 0; i < triangleCells.Length; ++i) {
        navmesh.TrianglesGrid[i].Triangles = triangleCells[i]?.ToArray() ?? Array.Empty<int>();
        navmesh.BorderGrid[i].Borders = borderCells[i]?.ToArray() ?? Array.Empty<int>();
      }
    }

    /// <summary>
    /// Lists the item in every cell its XZ bounds touch.
    /// </summary>
    static void AddToCells(NavMesh navmesh, List<int>[] cells, int item, FPVector3 a, FPVector3 b, FPVector3 c) {
      navmesh.CalculateNodeGridPosition(FPMath.Min(a.X, FPMath.Min(b.X, c.X)), FPMath.Min(a.Z, FPMath.Min(b.Z, c.Z)), out var x0, out var z0);
      navmesh.CalculateNodeGridPosition(FPMath.Max(a.X, FPMath.Max(b.X, c.X)), FPMath.Max(a.Z, FPMath.Max(b.Z, c.Z)), out var x1, out var z1);
      for (int z = Math.Max(z0, 0); z <= Math.Min(z1, navmesh.GridSizeY - 1); ++z) {
        for (int x = Math.Max(x0, 0); x <= Math.Min(x1, navmesh.GridSizeX - 1); ++x) {
          (cells[z * navmesh.GridSizeX + x] ??= new List<int>()).Add(item);
        }
      }
    }
  }
}
