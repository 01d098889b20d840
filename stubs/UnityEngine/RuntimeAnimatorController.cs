// Stand-in for the host game engine's animator controller: a set of states, each with its state
// machine behaviours, and transitions taken on exit time and on trigger, bool, integer and float
// parameters.
using System.Collections.Generic;

namespace UnityEngine {
    public class RuntimeAnimatorController : Object {
        /// <summary>The states; the first is the default state.</summary>
        public List<AnimatorState> states = new List<AnimatorState>();
    }

    public class AnimatorState {
        public string name;
        /// <summary>Seconds for normalizedTime to go from 0 to 1.</summary>
        public float length = 1f;
        public List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();
        /// <summary>Checked in order each frame; the first whose conditions all hold is taken.</summary>
        public List<AnimatorTransition> transitions = new List<AnimatorTransition>();
    }

    public class AnimatorTransition {
        /// <summary>The name of the state it leads to.</summary>
        public string destination;
        /// <summary>The normalizedTime the state must reach first; 0 for none.</summary>
        public float exitTime;
        public List<AnimatorCondition> conditions = new List<AnimatorCondition>();
    }

    public class AnimatorCondition {
        public string parameter;
        public AnimatorConditionMode mode;
        public float threshold;
    }

    /// <summary>If and IfNot test a trigger or bool; the others compare a number with threshold.</summary>
    public enum AnimatorConditionMode {
        If,
        IfNot,
        Greater,
        Less,
        Equals,
        NotEqual,
    }
}
