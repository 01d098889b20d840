// Stand-in for the host game engine's resource folders: Load and LoadAll find what the start registered.
using System.Collections.Generic;

namespace UnityEngine {
    public static class Resources {
        static readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        /// <summary>
        /// Makes an object loadable at path (e.g. "Sounds/Jump"). A game object or component given
        /// here becomes an asset (a prefab): it leaves the scene and does not run.
        /// </summary>
        public static void Register(string path, Object asset) {
            _assets[path] = asset;
            (asset as GameObject ?? (asset as Component)?.gameObject)?.MakeAsset();
        }

        public static T Load<T>(string path) where T : Object {
            if (!_assets.TryGetValue(path, out var asset)) return null;
            if (asset is T t) return t;
            var g = asset as GameObject ?? (asset as Component)?.gameObject;
            return g == null ? null : g as T ?? g.GetComponent<T>();
        }

        /// <summary>Everything registered at path or below it.</summary>
        public static Object[] LoadAll(string path) {
            var list = new List<Object>();
            var folder = path.TrimEnd('/') + "/";
            foreach (var pair in _assets) {
                if (pair.Key == path || pair.Key.StartsWith(folder)) list.Add(pair.Value);
            }
            return list.ToArray();
        }
    }
}
