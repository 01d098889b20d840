// Stand-in for the host game engine's UI canvas group: the alpha of a piece of UI.
namespace UnityEngine {
    public class CanvasGroup : Behaviour {
        public float alpha { get; set; } = 1f;

        internal override string Shown => $"alpha {alpha:0.##}";
    }
}
