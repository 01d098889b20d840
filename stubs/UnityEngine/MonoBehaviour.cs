// Stand-in for the host game engine's script behaviour: the loop calls its Awake, Start, Update
// and OnDestroy (private or not, found by reflection) and runs its coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
    public class MonoBehaviour : Behaviour {
        /// <summary>
        /// Only these four messages are ever called. Unity also sends others, such as OnEnable,
        /// FixedUpdate and LateUpdate, which this stub never calls.
        /// </summary>
        static readonly string[] Messages = { "Awake", "Start", "Update", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> _methods = new Dictionary<Type, MethodInfo[]>();
        internal bool awoken, started;
        List<Routine> _routines = new List<Routine>();

        /// <summary>Runs the routine at once up to its first yield; the loop resumes it.</summary>
        public void StartCoroutine(IEnumerator routine) {
            // Returns nothing here, while Unity's StartCoroutine returns a Coroutine handle.
            var r = new Routine();
            r.stack.Push(routine);
            if (r.Advance()) _routines.Add(r);
        }

        /// <summary>Calls message 0 Awake, 1 Start, 2 Update or 3 OnDestroy if the script has it.</summary>
        internal void Send(int message) {
            var type = GetType();
            if (!_methods.TryGetValue(type, out var found)) {
                found = new MethodInfo[Messages.Length];
                for (var i = 0; i < Messages.Length; i++) {
                    for (var t = type; t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType) {
                        found[i] = t.GetMethod(Messages[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                            BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                }
                _methods[type] = found;
            }
            var m = found[message];
            if (m != null) {
                try {
                    // A Start that returns IEnumerator is invoked, but its result is dropped, so
                    // it does not run as a coroutine as it would in Unity.
                    m.Invoke(this, null);
                } catch (TargetInvocationException e) {
                    Debug.LogException(e.InnerException);
                }
            }
        }

        internal void RunCoroutines(bool endOfFrame) {
            foreach (var r in _routines.ToArray()) {
                if (destroyed) return;
                if (r.Ready(endOfFrame)) {
                    var alive = false;
                    Host.Guard(() => alive = r.Advance());
                    if (!alive) _routines.Remove(r);
                }
            }
        }

        internal override void Cloned() {
            base.Cloned();
            awoken = started = false;
            _routines = new List<Routine>();
        }

        internal override void Destroyed() {
            if (awoken) Send(3);
        }

        sealed class Routine {
            internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            object _wait;
            int _frame;

            internal bool Advance() {
                while (stack.Count > 0) {
                    var top = stack.Peek();
                    if (!top.MoveNext()) {
                        stack.Pop();
                        continue;
                    }
                    if (top.Current is IEnumerator nested) {
                        stack.Push(nested);
                        continue;
                    }
                    _wait = top.Current;
                    _frame = Host.frame;
                    return true;
                }
                return false;
            }

            internal bool Ready(bool endOfFrame) {
                if (_wait is WaitForEndOfFrame) return endOfFrame;
                if (endOfFrame || _frame == Host.frame) return false;
                // Only WaitForEndOfFrame and WaitForSecondsRealtime are honoured. Any other
                // yielded value, a WaitForSeconds included, resumes on the next frame.
                return !(_wait is WaitForSecondsRealtime w) || !w.keepWaiting;
            }
        }
    }
}
