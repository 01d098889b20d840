/*
 * Each serializer here fits ComponentSerializeDelegate and moves one component's data between
 * memory at ptr and the serializer's stream, in whichever direction the serializer is set to. The
 * same call therefore both writes and reads the component. The frame's Serialize runs these only
 * for entries whose component is still present.
 */
namespace Quantum {
  using Quantum.Collections;

  // The serializers of the game's components, registered with their types in Frame. Components of plain
  // values go as their bytes; a list handle goes through the serializer, which resolves heap pointers.

  public unsafe partial struct GroundComponent {
    /// <summary>
    /// SerializeBuffer copies exactly SIZE bytes, so the component's whole layout goes as it sits
    /// in memory, padding included.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
    }
  }

  public unsafe partial struct LobbyComponent {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
    }
  }

  public unsafe partial struct MainComponent {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
    }
  }

  public unsafe partial struct PlayerComponent {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
    }
  }

  public unsafe partial struct PlayerForceMove {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
    }
  }

  public unsafe partial struct RoomComponent {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
    }
  }

  public unsafe partial struct SwordComponent {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
    }
  }

  public unsafe partial struct WallComponent {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
    }
  }

  public unsafe partial struct IngameEntity {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.Stream.SerializeBuffer((byte*)ptr, SIZE);
    }
  }

  public unsafe partial struct GameComponent {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      // The list handle cannot be copied as bytes, so QList.Serialize walks it and hands each
      // element to IngameEntity.Serialize. After that, the 2 * EntityRef.SIZE bytes from
      // loserEntity on are streamed raw. This covers loserEntity and whatever field directly
      // follows it in layout.
      var p = (GameComponent*)ptr;
      QList.Serialize(&p->ingameEntityList, serializer, IngameEntity.Serialize);
      serializer.Stream.SerializeBuffer((byte*)&p->loserEntity, 2 * EntityRef.SIZE);
    }
  }

  public unsafe partial struct TutorComponent {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      // Only the Input field is streamed, through Input.Serialize.
      Input.Serialize(&((TutorComponent*)ptr)->Input, serializer);
    }
  }
}
