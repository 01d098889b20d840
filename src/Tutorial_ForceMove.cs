/*
 * When the animator state is entered, asks the simulation to move one tutorial player to a fixed
 * destination. It does this by raising the ForceMove signal on the verified frame with the
 * target's EntityRef.
 */
using Photon.Deterministic;
using Quantum;
using UnityEngine;

/// <summary>
/// チュートリアル プレイヤーを指定の位置まで強制移動させる
/// </summary>
public class Tutorial_ForceMove : StateMachineBehaviour
{
    [SerializeField] PlayerIndex _target;
    [SerializeField] FPVector2 _destination;
    [SerializeField] bool _viewCenter;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // プレイヤーの取得
        if (!Player.pool.ContainsKey(_target))
        {
            Debug.Log($"Not found player[{_target}]");
            return;
        }

        // 入力設定
        Frame f = QuantumRunner.DefaultGame?.Frames?.Verified;
        if (f == null)
        {
            Debug.Log("Not found frame");
            return;
        }
        var entityRef = Player.pool[_target].entityRef;
        if (entityRef == EntityRef.None)
        {
            Debug.Log($"Not found EntityRef[{_target}]");
            return;
        }

        // _viewCenter is passed through unchanged. The OnEndForceMove mode of
        // Tutorial_CheckPlayerCondition treats the move as finished once the entity has no
        // PlayerForceMove component.
        f.Signals.ForceMove(entityRef, _destination, _viewCenter);
    }
}
