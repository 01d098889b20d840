// Stand-in for the host game engine's sprite library asset: a named sprite set.
namespace UnityEngine.U2D.Animation {
    public class SpriteLibraryAsset : Object {
    }
}
