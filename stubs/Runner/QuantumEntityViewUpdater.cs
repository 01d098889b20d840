// Stand-in for the engine's host-side runtime: the host object under which a session's entity views
// live. Each entity with a View component gets a copy of the prefab registered as a resource at the
// path of the View's asset, placed at the entity's Transform2D in this object's space; a view goes
// with its entity unless it is set to ManualDisposal.
using System.Collections.Generic;
using Photon.Deterministic;
using UnityEngine;

namespace Quantum {
    public class QuantumEntityViewUpdater : MonoBehaviour {
        readonly Dictionary<EntityRef, QuantumEntityView> _views = new Dictionary<EntityRef, QuantumEntityView>();
        QuantumGame _game;

        internal unsafe void UpdateViews(QuantumGame game) {
            if (game != _game) {
                Release(_game);
                _game = game;
            }
            var f = game.Frames.Predicted;
            foreach (var pair in new List<KeyValuePair<EntityRef, QuantumEntityView>>(_views)) {
                if (!f.Exists(pair.Key)) {
                    _views.Remove(pair.Key);
                    if (pair.Value && !pair.Value.ManualDisposal) Destroy(pair.Value.gameObject);
                }
            }
            foreach (var pair in f.GetComponentIterator<View>()) {
                if (_views.ContainsKey(pair.Entity) || !f.TryFindAsset(pair.Component.Current, out var asset)) continue;
                var prefab = Resources.Load<GameObject>(asset.Path);
                if (prefab == null) continue;
                var copy = Instantiate(prefab, transform.position, transform.rotation);
                copy.transform.parent = transform;
                var view = copy.GetComponent<QuantumEntityView>() ?? copy.AddComponent<QuantumEntityView>();
                view.EntityRef = pair.Entity;
                _views.Add(pair.Entity, view);
            }
            foreach (var pair in _views) {
                if (!pair.Value || !f.Unsafe.TryGetPointer<Transform2D>(pair.Key, out var t)) continue;
                var view = pair.Value.transform;
                view.localPosition = new Vector3(t->Position.X.AsFloat, t->Position.Y.AsFloat, view.localPosition.z);
                view.rotation = transform.rotation * Quaternion.Euler(0f, 0f, (t->Rotation * FP.Rad2Deg).AsFloat);
            }
        }

        /// <summary>The game's views are given up: destroyed, except those set to ManualDisposal.</summary>
        internal void Release(QuantumGame game) {
            if (game == null || game != _game) return;
            foreach (var view in _views.Values) {
                if (view && !view.ManualDisposal) Destroy(view.gameObject);
            }
            _views.Clear();
            _game = null;
        }
    }
}
