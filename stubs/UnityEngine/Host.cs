// Stand-in for the host game engine's player loop: one static call runs a frame of the scene.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine {
    /// <summary>
    /// The frame loop that the start and tests drive. Step() runs one frame: time advances by
    /// FrameTime (scaled by Time.timeScale), pending Awake calls run, then Start for new behaviours,
    /// Update, posted await continuations, coroutines, tweens, animators, deferred destroys and a
    /// pending scene load. At the end of each frame what a player would see that has changed and
    /// stayed for a frame is written to the log.
    /// Awake runs at once for components added while a frame runs (as the engine does); objects made
    /// between frames, or by the scene builder, are awoken at the start of the next frame or when
    /// the build ends, so the start can set their fields first.
    /// </summary>
    public static class Host {
        public static float FrameTime = 1f / 60f;
        internal static int frame;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static event Action AfterCoroutines;
        static readonly List<MonoBehaviour> _toAwake = new List<MonoBehaviour>();
        static readonly List<Object> _toDestroy = new List<Object>();
        static readonly Queue<(SendOrPostCallback, object)> _posted = new Queue<(SendOrPostCallback, object)>();
        static readonly LoopContext _context = new LoopContext();
        static bool _inFrame, _building;

        /// <summary>The host's log: one console line.</summary>
        public static void Log(string line) => Console.WriteLine(line);

        public static void Step(int frames = 1) {
            for (var i = 0; i < frames; i++) {
                Frame();
            }
        }

        static void Frame() {
            SynchronizationContext.SetSynchronizationContext(_context);
            frame++;
            Time.Advance(FrameTime);
            Input.NextFrame();
            _inFrame = true;
            try {
                AwakePending();
                foreach (var b in All<MonoBehaviour>()) {
                    if (!b.started && b.awoken && b.enabled) {
                        b.started = true;
                        b.Send(1);
                    }
                }
                foreach (var b in All<MonoBehaviour>()) {
                    if (b.started && b.enabled && !b.destroyed) {
                        b.Send(2);
                    }
                }
                for (var n = _posted.Count; n > 0; n--) {
                    (SendOrPostCallback callback, object state) post;
                    lock (_posted) post = _posted.Dequeue();
                    Guard(() => post.callback(post.state));
                }
                foreach (var b in All<MonoBehaviour>()) b.RunCoroutines(false);
                AfterCoroutines?.Invoke();
                foreach (var a in All<Animator>()) {
                    if (a.enabled && !a.destroyed) Guard(a.Tick);
                }
                foreach (var b in All<MonoBehaviour>()) b.RunCoroutines(true);
                while (_toDestroy.Count > 0) {
                    var o = _toDestroy[0];
                    _toDestroy.RemoveAt(0);
                    DestroyNow(o);
                }
                SceneManagement.SceneManager.LoadPending();
                foreach (var c in All<Component>()) {
                    var shown = c.Shown;
                    if (shown != null && shown == c.shownPrev && shown != c.shownLogged) {
                        Log(c.name + ": " + shown);
                        c.shownLogged = shown;
                    }
                    c.shownPrev = shown;
                }
            } finally {
                _inFrame = false;
            }
        }

        /// <summary>Live components of type T on scene objects, as a snapshot.</summary>
        internal static List<T> All<T>() where T : class {
            var list = new List<T>();
            foreach (var g in objects.ToArray()) {
                foreach (var c in g.components.ToArray()) {
                    if (c is T t && !c.destroyed) list.Add(t);
                }
            }
            return list;
        }

        /// <summary>Runs a script call; an exception is logged and the loop goes on, as the host does.</summary>
        internal static void Guard(Action call) {
            try {
                call();
            } catch (Exception e) {
                Debug.LogException(e);
            }
        }

        internal static void Awake(MonoBehaviour b) {
            if (b.gameObject.asset) return;
            if (!_inFrame || _building) {
                _toAwake.Add(b);
                return;
            }
            b.awoken = true;
            b.Send(0);
        }

        static void AwakePending() {
            var list = _toAwake.ToArray();
            _toAwake.Clear();
            foreach (var b in list) {
                if (!b.destroyed && !b.gameObject.asset) {
                    b.awoken = true;
                    b.Send(0);
                }
            }
        }

        internal static void Unawake(GameObject g) => _toAwake.RemoveAll(b => b.gameObject == g);

        internal static void Destroy(Object o) {
            if (o is GameObject || o is Component) {
                if (!_toDestroy.Contains(o)) _toDestroy.Add(o);
            } else if (o != null) {
                o.destroyed = true;
            }
        }

        static void DestroyNow(Object o) {
            if (o is Transform t) o = t.gameObject;
            if (o.destroyed) return;
            if (o is GameObject g) {
                g.destroyed = true;
                foreach (var child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                for (var i = g.components.Count - 1; i >= 0; i--) DestroyComponent(g.components[i]);
                g.transform.parent?.children.Remove(g.transform);
                objects.Remove(g);
            } else {
                DestroyComponent((Component)o);
            }
        }

        static void DestroyComponent(Component c) {
            if (c.destroyed) return;
            c.destroyed = true;
            if (!(c is Transform)) c.gameObject.components.Remove(c);
            c.Destroyed();
        }

        /// <summary>Destroys every scene object, then runs the builder with Awake held until it returns.</summary>
        internal static void Reload(Action build) {
            foreach (var g in objects.ToArray()) {
                if (g.transform.parent == null) DestroyNow(g);
            }
            _building = true;
            try {
                build?.Invoke();
            } finally {
                _building = false;
            }
            if (_inFrame) AwakePending();
        }

        /// <summary>Await continuations queue here and run on the loop, as the host runs them.</summary>
        sealed class LoopContext : SynchronizationContext {
            public override void Post(SendOrPostCallback d, object state) {
                lock (_posted) _posted.Enqueue((d, state));
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
