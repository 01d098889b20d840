/*
 * Declares the stored fields of navmesh elements and serializes them through ByteStream. Each
 * Serialize method both writes and reads depending on the write flag, so its field order defines
 * the format. Index fields and index arrays point into other navmesh arrays. Triangles and borders
 * either store their derived normal and center, or recompute them on read from the vertices, which
 * must already be loaded. Region masks are 512-bit sets held in eight 64-bit blocks, and the
 * NavMesh block count decides how many blocks go into the stream.
 */
namespace Quantum
{
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Core;
  using Collections;
  using Quantum.Inspector;
  using Quantum.Physics2D;
  using Quantum.Physics3D;
  using Quantum.Collections;

  [System.Serializable]
    public partial struct NavMeshPortal
    {
      public Int32 LeftVertex;
      public Int32 RightVertex;
      public Int32 Neighbor;
      public void Serialize(ByteStream stream, Boolean write)
      {
        LeftVertex = ByteStreamExtension.Serialize(stream, write, LeftVertex, true);
        RightVertex = ByteStreamExtension.Serialize(stream, write, RightVertex, true);
        Neighbor = ByteStreamExtension.Serialize(stream, write, Neighbor, true);
      }
    }

    public unsafe partial struct NavMeshTriangle
    {
        public Int32 Vertex0;
        public Int32 Vertex1;
        public Int32 Vertex2;
      public NavMeshPortal[] Neighbors;
      public Int32[] Links;
      public Int32[] Borders;
      public Int32 Area;
      public NavMeshRegionMask Regions;
      public FP Cost;
      public FPVector3 Normal;
      public FPVector3 Center;
      public void Serialize(ByteStream stream, Boolean write, NavMesh navMesh)
      {
          Vertex0 = ByteStreamExtension.Serialize(stream, write, Vertex0, true);
          Vertex1 = ByteStreamExtension.Serialize(stream, write, Vertex1, true);
          Vertex2 = ByteStreamExtension.Serialize(stream, write, Vertex2, true);
        // SerializeArrayLength handles only the length, and its result is the array whose elements
        // are then serialized one by one. Neighbors[i] names the array element itself, so values
        // read into it are kept rather than lost in a copy.
        Neighbors = ByteStreamExtension.SerializeArrayLength(stream, write, Neighbors, true);
        if (Neighbors != null)
        {
            for (int i = 0; i < Neighbors.Length; ++i)
            {
                Neighbors[i].Serialize(stream, write);
            }
        }
        Links = ByteStreamExtension.SerializeIntArray(stream, write, Links, true);
        Borders = ByteStreamExtension.SerializeIntArray(stream, write, Borders, true);
        // The mask uses the mesh's block count, so a mesh with fewer blocks stores a shorter mask.
        Regions.Serialize(stream, write, navMesh.RegionMaskBlockCount);
        // Cost goes through the stream as its raw value cast to Int32. Only costs whose raw value
        // fits in 32 bits round-trip unchanged.
        int rawCost = (int)Cost.RawValue;
        rawCost = ByteStreamExtension.Serialize(stream, write, rawCost, true);
        Cost.RawValue = rawCost;
            // With FullWithMetaData, normal and center are stored as raw ints. Otherwise nothing
            // extra is written, and a read recomputes both values, which needs navMesh.Vertices
            // already deserialized.
            if (navMesh.SerializeType == NavMeshSerializeType.FullWithMetaData)
            {
            FPVector3RawInt normalRaw = Normal;
            normalRaw = FPVector3RawInt.Serialize(stream, write, normalRaw);
            Normal = normalRaw;
            FPVector3RawInt centerRaw = Center;
            centerRaw = FPVector3RawInt.Serialize(stream, write, centerRaw);
            Center = centerRaw;
        }
            else if (!write)
            {
            ComputeNormal(navMesh);
            ComputeCenter(navMesh);
        }
      }
      }

    public partial struct NavMeshVertex
    {
      public FPVector3 Point;
      public Int32[] Borders;
      public void Serialize(ByteStream stream, Boolean write)
      {
          FPVector3RawInt pointRaw = Point;
          pointRaw = FPVector3RawInt.Serialize(stream, write, pointRaw);
          Point = pointRaw;
        Borders = ByteStreamExtension.SerializeIntArray(stream, write, Borders, true);
      }
    }

    public partial struct NavMeshBorder
    {
      public Int32 V0;
      public Int32 V1;
      public NavMeshRegionMask Regions;
      public NavMeshRegionMask RegionsOffmesh;
      public FPVector3 Normal;
      public void Serialize(ByteStream stream, Boolean write, NavMesh navMesh)
      {
        V0 = ByteStreamExtension.Serialize(stream, write, V0, true);
        V1 = ByteStreamExtension.Serialize(stream, write, V1, true);
      Regions.Serialize(stream, write, navMesh.RegionMaskBlockCount);
      RegionsOffmesh.Serialize(stream, write, navMesh.RegionMaskBlockCount);
        // The border normal follows the same store-or-recompute rule as the triangles.
        if (navMesh.SerializeType == NavMeshSerializeType.FullWithMetaData)
        {
            FPVector3RawInt normalRaw = Normal;
            normalRaw = FPVector3RawInt.Serialize(stream, write, normalRaw);
            Normal = normalRaw;
        }
            else if (!write)
            {
            ComputeNormal(navMesh);
        }
      }
    }

  [System.Serializable]
    public partial struct NavMeshBorderNode
    {
      public Int32[] Borders;
      public void Serialize(ByteStream stream, Boolean write)
      {
        Borders = ByteStreamExtension.SerializeIntArray(stream, write, Borders, true);
      }
    }

  [System.Serializable]
    public partial struct NavMeshTriangleNode
    {
      public Int32[] Triangles;
      public void Serialize(ByteStream stream, Boolean write)
      {
        Triangles = ByteStreamExtension.SerializeIntArray(stream, write, Triangles, true);
      }
    }

    public partial struct NavMeshLink
    {
      public FPVector3 Start;
      public FPVector3 End;
      public Int32 Triangle;
      public FP CostOverride;
      public NavMeshRegionMask Region;
      public String Name;
    }

  [System.Serializable]
    public partial struct NavMeshTriangleCenterGridNode
    {
      public Int32[] Triangles;
      public void Serialize(ByteStream stream, Boolean write)
      {
        Triangles = ByteStreamExtension.SerializeIntArray(stream, write, Triangles, true);
      }
    }

  [StructLayout(LayoutKind.Explicit)]
    public unsafe partial struct NavMeshRegionMask : System.IEquatable<NavMeshRegionMask>
    {
      /// <summary>
      /// SIZE is the number of bits per 64-bit block. MAX_REGIONS is 64 × 8 = 512, one bit per
      /// region across all blocks.
      /// </summary>
      public const Int32 SIZE = 64;
      public const Int32 MAX_REGIONS = SIZE * 8;
      public const Int32 BLOCK_COUNT = 8;
      const Int32 BITS_PER_BLOCK = SIZE;
      [FieldOffset(0)]
      internal fixed UInt64 _regions[BLOCK_COUNT];
      public static NavMeshRegionMask Default
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get
        {
          // Every bit in every block is set, so every region is included.
          return new NavMeshRegionMask(0xFFFFFFFFFFFFFFFF, 0xFFFFFFFFFFFFFFFF, 0xFFFFFFFFFFFFFFFF, 0xFFFFFFFFFFFFFFFF, 0xFFFFFFFFFFFFFFFF, 0xFFFFFFFFFFFFFFFF, 0xFFFFFFFFFFFFFFFF, 0xFFFFFFFFFFFFFFFF);
        }
      }
      public static NavMeshRegionMask MainArea
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get
        {
          // Only the lowest bit of the first block is set.
          return new NavMeshRegionMask(1, 0, 0, 0, 0, 0, 0, 0);
        }
      }
      public static NavMeshRegionMask Empty
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get
        {
          return new NavMeshRegionMask(0, 0, 0, 0, 0, 0, 0, 0);
        }
      }
      /// <summary>
      /// Starts from the all-zero default, so the result holds only the regions that Add puts in.
      /// </summary>
      public static NavMeshRegionMask Create(Int32 region)
      {
        var result = new NavMeshRegionMask();
        result.Add(region);
        return result;
      }
      /// <summary>
      /// A null list yields an empty mask.
      /// </summary>
      public static NavMeshRegionMask Create(Int32[] regionList)
      {
        var result = new NavMeshRegionMask();
        if (regionList != null)
        {
          for (int i = 0; i < regionList.Length; ++i)
          {
            result.Add(regionList[i]);
          }
        }
        return result;
      }
      public static NavMeshRegionMask Create(System.Collections.Generic.List<Int32> regionList)
      {
        var result = new NavMeshRegionMask();
        if (regionList != null)
        {
          for (int i = 0; i < regionList.Count; ++i)
          {
            result.Add(regionList[i]);
          }
        }
        return result;
      }
      public override readonly Boolean Equals(System.Object obj)
      {
        // Delegates to the runtime's value-type equality on the boxed object.
        return base.Equals(obj);
      }
      /// <summary>
      /// Sends the first blockCount blocks, each as two Int32 values through the pointer cast,
      /// after clamping blockCount to 0..8. For example, blockCount 3 gives length 3·8/4 = 6 ints
      /// covering blocks 0–2. Blocks 3–7 are neither written nor changed on read, so they keep
      /// whatever the struct held.
      /// </summary>
      public void Serialize(ByteStream stream, Boolean write, Int32 blockCount = BLOCK_COUNT)
      {
        blockCount = System.Math.Clamp(blockCount, 0, BLOCK_COUNT);
        unsafe
        {
          fixed (UInt64* regionsPtr = _regions)
          {
            var ptr = (Int32*)regionsPtr;
            var length = blockCount * sizeof(UInt64) / sizeof(Int32);
            for (Int32 i = 0; i < length; ++i)
            {
              ptr[i] = ByteStreamExtension.Serialize(stream, write, ptr[i], true);
            }
          }
        }
      }
      /// <summary>
      /// Returns only the first block, which is the first 64 bits of the mask.
      /// </summary>
      [System.Obsolete("The underlying data type changed to multiple ulong and is not accessible like this anymore")]
      public readonly UInt64 Mask => _regions[0];
    }

    public readonly unsafe partial struct PolygonColliderRuntimeData
    {
      /// <summary>
      /// These are unmanaged pointers, so every copy of the struct shares the same buffers.
      /// </summary>
      public readonly FPVector2* VerticesBuffer;
      public readonly FPVector2* NormalsBuffer;
    }

}
