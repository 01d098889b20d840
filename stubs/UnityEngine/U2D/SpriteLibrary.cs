// Stand-in for the host game engine's sprite library component: which sprite set a character draws.
namespace UnityEngine.U2D.Animation {
    public class SpriteLibrary : Behaviour {
        public SpriteLibraryAsset spriteLibraryAsset { get; set; }
    }
}
