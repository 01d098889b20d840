// Stand-in for the host game engine's behaviour: a component that can be enabled or disabled.
namespace UnityEngine {
    public class Behaviour : Component {
        public bool enabled { get; set; } = true;
    }
}
