// Stand-in for the host game engine's camera: the main camera's place and orthographic size.
namespace UnityEngine {
    public class Camera : Behaviour {
        public float orthographicSize { get; set; } = 5f;

        /// <summary>The first enabled camera in the scene.</summary>
        public static Camera main {
            get {
                foreach (var c in Host.All<Camera>()) {
                    if (c.enabled) return c;
                }
                return null;
            }
        }

        internal override string Shown {
            get {
                var p = transform.position;
                return $"camera at ({p.x:0.##}, {p.y:0.##}) size {orthographicSize:0.##}";
            }
        }
    }
}
