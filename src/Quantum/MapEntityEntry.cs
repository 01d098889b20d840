namespace Quantum
{
  using Core;
  using System;
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;

  /// <summary>
  /// Used to store a serialized entity with the components on it. 
  /// </summary>
  [Serializable]
  public class MapEntityEntry
  {
    /// <summary>
    /// The serialized components on the entity.
    /// </summary>
    [SerializeReference]
    public ComponentPrototype[] Components;
  }

  /// <summary>
  /// Struct referencing a <see cref="MapData"/> entity (still serialized).
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct MapEntityId : System.IEquatable <MapEntityId>
  {
    /// <summary>
    /// The size of the struct in bytes.
    /// </summary>
    public const int SIZE = 4;
    /// <summary>
    /// The index of the entity in MapData.
    /// </summary>
    [FieldOffset(0)]
    public int   SceneIndexPlusOne;

    /// <summary>
    /// The index of the entity in MapData.
    /// </summary>
    public readonly Int32 SceneIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)]  get => SceneIndexPlusOne - 1; }

    /// <summary>
    /// Is this a valid entity. 
    /// </summary>
    public readonly Boolean IsValid { [MethodImpl(MethodImplOptions.AggressiveInlining)]  get => SceneIndexPlusOne > 0; }

    /// <summary>
    /// Returns an invalid entity.
    /// </summary>
    public static MapEntityId Invalid{ [MethodImpl(MethodImplOptions.AggressiveInlining)] get => default;}

    /// <summary>
    /// Create Struct reference from the indexes.
    /// </summary>
    public static MapEntityId Create(int sceneIndex)
    {
      // Create(0) gives SceneIndexPlusOne 1, which is valid. Create(-1) gives Invalid.
      return new MapEntityId()
      {
        SceneIndexPlusOne = sceneIndex + 1,
      };
    }

    /// <summary>
    /// Writes the struct to a <see cref="FramePrinter"/>.
    /// </summary>
    public unsafe static void Print(void* ptr, FramePrinter printer)
    {
      MapEntityId* _ptr = (MapEntityId*) ptr;
      printer.ScopeBegin();
      printer.AddLine($"{nameof(SceneIndexPlusOne)}: {_ptr->SceneIndexPlusOne}");
      printer.ScopeEnd();
    }

    /// <summary>
    /// Returns a human readable string.
    /// </summary>
    public override readonly string ToString()
    {
      // Prints the scene index, so Invalid prints -1.
      return $"{SceneIndexPlusOne - 1}";
    }

    /// <summary>
    /// Returns whether this and the other object are equal.
    /// </summary>
    public readonly bool Equals(MapEntityId other)
    {
      return SceneIndexPlusOne == other.SceneIndexPlusOne;
    }

    /// <summary>
    /// Returns the hash code.
    /// </summary>
    public override readonly int GetHashCode()
    {
      // The raw stored value serves as the hash, which matches Equals comparing only that field.
      return SceneIndexPlusOne;
    }

    /// <summary>
    /// Returns whether the other object is equal to this one. 
    /// </summary>
    public override readonly bool Equals(object obj)
    {
      // Null or any other type compares unequal.
      return obj is MapEntityId && Equals((MapEntityId)obj);
    }

    /// <summary>
    /// Returns whether both objects are equal.
    /// </summary>
    public static bool operator ==(MapEntityId left, MapEntityId right) => left.Equals(right);

    /// <summary>
    /// Returns whether both objects are not equal.
    /// </summary>
    public static bool operator !=(MapEntityId left, MapEntityId right) => !(left == right);
  }
}
