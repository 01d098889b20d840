// Stand-in for the host game engine's animator: runs a controller's states on the frame loop,
// calling their behaviours' OnStateEnter, OnStateUpdate and OnStateExit.
using System.Collections.Generic;

namespace UnityEngine {
    public class Animator : Behaviour {
        RuntimeAnimatorController _controller;
        AnimatorState _state;
        float _time;
        Dictionary<string, float> _values = new Dictionary<string, float>();
        HashSet<string> _triggers = new HashSet<string>();
        Dictionary<AnimatorState, List<StateMachineBehaviour>> _behaviours = new Dictionary<AnimatorState, List<StateMachineBehaviour>>();

        /// <summary>Setting a controller starts it over in its default state on the next frame.</summary>
        public RuntimeAnimatorController runtimeAnimatorController {
            get => _controller;
            set {
                _controller = value;
                _state = null;
                DestroyBehaviours();
            }
        }

        public void SetBool(string name, bool value) => _values[name] = value ? 1f : 0f;
        public void SetInteger(string name, int value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetTrigger(string name) => _triggers.Add(name);

        /// <summary>One frame: enter the default state, or take a transition, or update the state.</summary>
        internal void Tick() {
            if (_controller == null || _controller.states.Count == 0) return;
            if (_state == null) {
                // The default state here is simply the controller's first listed state, and
                // entering it takes the whole frame with no OnStateUpdate; Unity uses the state
                // machine's chosen default state.
                Enter(_controller.states[0]);
                return;
            }
            // Normalized time grows only by deltaTime over the state's length; animator and state
            // speed are not applied.
            _time += Time.deltaTime / _state.length;
            foreach (var t in _state.transitions) {
                if (_time < t.exitTime || !t.conditions.TrueForAll(Holds)) continue;
                foreach (var c in t.conditions) _triggers.Remove(c.parameter);
                foreach (var b in Behaviours(_state)) b.OnStateExit(this, Info, 0);
                // The switch is instant, with no blended transition; Unity calls OnStateExit when
                // a transition ends.
                Enter(_controller.states.Find(s => s.name == t.destination));
                return;
            }
            foreach (var b in Behaviours(_state)) b.OnStateUpdate(this, Info, 0);
        }

        AnimatorStateInfo Info => new AnimatorStateInfo { normalizedTime = _time };

        void Enter(AnimatorState state) {
            _state = state;
            _time = 0f;
            foreach (var b in Behaviours(state)) b.OnStateEnter(this, Info, 0);
        }

        bool Holds(AnimatorCondition c) {
            _values.TryGetValue(c.parameter, out var v);
            var set = _triggers.Contains(c.parameter) || v != 0f;
            switch (c.mode) {
                case AnimatorConditionMode.If: return set;
                case AnimatorConditionMode.IfNot: return !set;
                case AnimatorConditionMode.Greater: return v > c.threshold;
                case AnimatorConditionMode.Less: return v < c.threshold;
                case AnimatorConditionMode.Equals: return v == c.threshold;
                default: return v != c.threshold;
            }
        }

        List<StateMachineBehaviour> Behaviours(AnimatorState state) {
            if (!_behaviours.TryGetValue(state, out var list)) {
                list = state.behaviours.ConvertAll(b => (StateMachineBehaviour)b.Duplicate());
                _behaviours[state] = list;
            }
            return list;
        }

        void DestroyBehaviours() {
            foreach (var list in _behaviours.Values) {
                foreach (var b in list) b.destroyed = true;
            }
            _behaviours = new Dictionary<AnimatorState, List<StateMachineBehaviour>>();
        }

        internal override void Cloned() {
            base.Cloned();
            _state = null;
            _values = new Dictionary<string, float>();
            _triggers = new HashSet<string>();
            _behaviours = new Dictionary<AnimatorState, List<StateMachineBehaviour>>();
        }

        internal override void Destroyed() => DestroyBehaviours();
    }
}
