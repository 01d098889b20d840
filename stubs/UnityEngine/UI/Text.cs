// Stand-in for the host game engine's UI text label.
namespace UnityEngine.UI {
    public class Text : Behaviour {
        public string text { get; set; } = "";

        internal override string Shown => "text \"" + text?.Replace("\n", "\\n") + "\"";
    }
}
