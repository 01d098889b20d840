// Stand-in for the tween library's shortcuts on engine objects: fades, moves, camera size, kill.
using UnityEngine;

namespace DG.Tweening {
    public static class ShortcutExtensions {
        public static Tween DOFade(this CanvasGroup target, float endValue, float duration) {
            var from = target.alpha;
            return Tween.Run(target, duration, k => target.alpha = from + (endValue - from) * k);
        }

        public static Tween DOFade(this SpriteRenderer target, float endValue, float duration) {
            var from = target.color.a;
            return Tween.Run(target, duration, k => {
                var c = target.color;
                c.a = from + (endValue - from) * k;
                target.color = c;
            });
        }

        public static Tween DOLocalMove(this Transform target, Vector3 endValue, float duration) {
            var from = target.localPosition;
            return Tween.Run(target, duration, k => target.localPosition = from + (endValue - from) * k);
        }

        public static Tween DOOrthoSize(this Camera target, float endValue, float duration) {
            var from = target.orthographicSize;
            return Tween.Run(target, duration, k => target.orthographicSize = from + (endValue - from) * k);
        }

        /// <summary>Stops the target's running tweens where they are; returns how many.</summary>
        public static int DOKill(this Component target) => Tween.Kill(target);
    }
}
