// Stand-in for the host game engine's sprite renderer: shown or hidden, tint alpha, sorting order.
namespace UnityEngine {
    public class SpriteRenderer : Component {
        public bool enabled { get; set; } = true;
        public Color color { get; set; } = Color.white;
        public int sortingOrder { get; set; }

        internal override string Shown => enabled && color.a > 0f ? "shown" : "hidden";
    }
}
