using Quantum;
using UnityEngine;
using Input = UnityEngine.Input;
using KeyCode = UnityEngine.KeyCode;

/// <summary>
/// Gives the local player's input from the keyboard each tick the session polls it: arrows move,
/// Space jumps, X acts (attack or block), Return confirms. A disabled component gives none, which is
/// how GameManager.isControllerable gates the player.
/// </summary>
public class PlayerInput : MonoBehaviour {
    private void Awake() {
        // With this component as the listener the poll skips it while it is disabled.
        QuantumCallback.Subscribe<CallbackPollInput>(this, PollInput);
    }

    private void PollInput(CallbackPollInput callback) {
        callback.SetInput(new Quantum.Input {
            left = Input.GetKey(KeyCode.LeftArrow),
            right = Input.GetKey(KeyCode.RightArrow),
            jump = Input.GetKey(KeyCode.Space),
            action = Input.GetKey(KeyCode.X),
            confirm = Input.GetKey(KeyCode.Return),
        });
    }
}
