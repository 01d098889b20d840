// Stand-in for the host game engine's base object: name, destroy, instantiate, find, and the
// engine's rule that a destroyed object compares equal to null.
using System.Collections.Generic;

namespace UnityEngine {
    public class Object {
        internal bool destroyed;
        string _name;

        public virtual string name {
            get => _name;
            set => _name = value;
        }

        internal Object Duplicate() => (Object)MemberwiseClone();

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b) {
            if (!a || !b) return !a && !b;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>Destroys a game object or component at the end of the frame.</summary>
        public static void Destroy(Object obj) => Host.Destroy(obj);

        /// <summary>
        /// Copies a game object (or a component's game object) with its children and components;
        /// references inside the copied tree point to the copies. The copy is in the scene and awake.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)original.Duplicate();
            var map = new Dictionary<Object, Object>();
            var copy = Copy(source, map);
            foreach (var o in map.Values) {
                if (o is Component c) Remap(c, map);
            }
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Enter(copy);
            return (T)map[original];
        }

        static GameObject Copy(GameObject source, Dictionary<Object, Object> map) {
            var copy = new GameObject(source.name, false);
            map[source] = copy;
            foreach (var c in source.components) {
                var k = (Component)c.Duplicate();
                k.gameObject = copy;
                k.Cloned();
                copy.components.Add(k);
                map[c] = k;
            }
            copy.transform = (Transform)map[source.transform];
            foreach (var child in source.transform.children) {
                var t = Copy(child.gameObject, map).transform;
                t.parentRaw = copy.transform;
                copy.transform.children.Add(t);
            }
            return copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map) {
            for (var t = c.GetType(); t != typeof(Object); t = t.BaseType) {
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                              System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)) {
                    if (!f.FieldType.IsValueType && f.GetValue(c) is Object v && map.TryGetValue(v, out var n)) {
                        f.SetValue(c, n);
                    }
                }
            }
        }

        static void Enter(GameObject g) {
            Host.objects.Add(g);
            foreach (var child in g.transform.children) Enter(child.gameObject);
            foreach (var c in g.components.ToArray()) {
                if (c is MonoBehaviour b) Host.Awake(b);
            }
        }

        /// <summary>The first live component of type T in the scene.</summary>
        public static T FindObjectOfType<T>() where T : Object {
            var all = Host.All<T>();
            return all.Count > 0 ? all[0] : null;
        }
    }
}
