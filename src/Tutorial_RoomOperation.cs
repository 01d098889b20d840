/*
 * Turns the tutorial room's wall on or off when the state is entered, by raising the EnableWall
 * signal with _enableWall on the verified frame.
 */
using Photon.Deterministic;
using Quantum;
using UnityEngine;

/// <summary>
/// チュートリアル部屋の状態を変更する
/// </summary>
public class Tutorial_RoomOperation : StateMachineBehaviour
{
    [SerializeField] bool _enableWall;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        Frame f = QuantumRunner.DefaultGame.Frames.Verified;
        GameConfig gameConfig = f.FindAsset<GameConfig>(f.RuntimeConfig.gameConfig);

        f.Signals.EnableWall(_enableWall);
    }
}
