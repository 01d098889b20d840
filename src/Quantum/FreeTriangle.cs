/*
 * Holds a start index and a count; the mesh editing scope records vacated triangle spans with it
 * in the map's free pool.
 */
using System;

namespace Quantum
{
  [Serializable]
  public struct FreeTriangle
  {
    public int Start;
    public int Count;

    public FreeTriangle(int start, int count)
    {
      Start = start;
      Count = count;
    }
  }
}
