// Stand-in for the tween library's tween: moves a value to its end over a duration on the host's
// frame loop (at once for duration 0), eased out quadratically as the library does by default.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening {
    public class Tween {
        static readonly List<Tween> _running = new List<Tween>();
        static bool _hooked;
        readonly object _target;
        readonly float _duration;
        readonly Action<float> _apply;
        float _elapsed;
        bool _unscaled;

        Tween(object target, float duration, Action<float> apply) {
            _target = target;
            _duration = duration;
            _apply = apply;
        }

        /// <summary>apply gets the eased progress from 0 to 1.</summary>
        internal static Tween Run(object target, float duration, Action<float> apply) {
            var tween = new Tween(target, duration, apply);
            if (duration <= 0f) {
                apply(1f);
                return tween;
            }
            if (!_hooked) {
                _hooked = true;
                Host.AfterCoroutines += Step;
            }
            _running.Add(tween);
            return tween;
        }

        /// <summary>true: runs on unscaled time, unaffected by Time.timeScale.</summary>
        public Tween SetUpdate(bool isIndependentUpdate) {
            _unscaled = isIndependentUpdate;
            return this;
        }

        internal static int Kill(object target) => _running.RemoveAll(t => t._target == target);

        static void Step() {
            foreach (var t in _running.ToArray()) {
                if (t._target is UnityEngine.Object o && !o) {
                    _running.Remove(t);
                    continue;
                }
                t._elapsed += t._unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                var k = Math.Min(1f, t._elapsed / t._duration);
                if (k >= 1f) _running.Remove(t);
                t._apply(k * (2f - k));
            }
        }
    }
}
