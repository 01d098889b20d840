// Stand-in for the host game engine's state machine behaviour: script hooks on an animator state.
namespace UnityEngine {
    /// <summary>Each animator runs its own copy of the controller's behaviours.</summary>
    public class StateMachineBehaviour : Object {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
        }

        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
        }

        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
        }
    }
}
