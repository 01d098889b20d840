// Stand-in for the host game engine's component: a part attached to a game object.
namespace UnityEngine {
    public class Component : Object {
        internal string shownPrev, shownLogged;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>What a player sees of this component; the loop logs it when it changes. Null: nothing.</summary>
        internal virtual string Shown => null;

        /// <summary>Resets the runtime state of a copy made by Instantiate.</summary>
        internal virtual void Cloned() {
            destroyed = false;
            shownPrev = shownLogged = null;
        }

        /// <summary>Called when the loop destroys this component.</summary>
        internal virtual void Destroyed() {
        }
    }
}
