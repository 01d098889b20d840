namespace Quantum {
  using System;
  using Photon.Deterministic;

  /// <summary>
  /// The input a navmesh is baked from: a triangle soup and the agent radius.
  /// </summary>
  [Serializable]
  public class NavMeshBakeData {
    public string Name;
    public FP AgentRadius;
    public FPVector3[] Vertices = Array.Empty<FPVector3>();
    /// <summary>
    /// Three vertex indices per triangle.
    /// </summary>
    public int[] Triangles = Array.Empty<int>();

    public void Serialize(ByteStream stream, bool write) {
      Name = stream.SerializeString(write, Name);
      AgentRadius = stream.SerializeRaw(write, AgentRadius);
      Vertices = stream.SerializeArrayLength(write, Vertices);
      for (int i = 0; Vertices != null && i < Vertices.Length; ++i) {
        Vertices[i].X = stream.SerializeRaw(write, Vertices[i].X);
        Vertices[i].Y = stream.SerializeRaw(write, Vertices[i].Y);
        Vertices[i].Z = stream.SerializeRaw(write, Vertices[i].Z);
      }
      Triangles = stream.SerializeIntArray(write, Triangles);
    }
  }
}
