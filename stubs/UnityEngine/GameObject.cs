// Stand-in for the host game engine's game object: a named holder of components with a transform.
using System.Collections.Generic;

namespace UnityEngine {
    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>Set for objects registered as resources (prefabs): they are not in the scene and do not run.</summary>
        internal bool asset;

        public Transform transform { get; internal set; }

        public GameObject() : this("New Game Object") {
        }

        public GameObject(string name) : this(name, true) {
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        internal GameObject(string name, bool inScene) {
            this.name = name;
            if (inScene) Host.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component {
            var c = (T)System.Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) Host.Awake(b);
            return c;
        }

        public T GetComponent<T>() {
            foreach (var c in components) {
                if (c is T t && !c.destroyed) return t;
            }
            return default;
        }

        /// <summary>Takes this object and its children out of the scene, as an asset.</summary>
        internal void MakeAsset() {
            asset = true;
            Host.objects.Remove(this);
            Host.Unawake(this);
            foreach (var child in transform.children) child.gameObject.MakeAsset();
        }
    }
}
