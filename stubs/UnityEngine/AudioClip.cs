// Stand-in for the host game engine's audio clip: a named sound the start registers as a resource.
namespace UnityEngine {
    public class AudioClip : Object {
    }
}
