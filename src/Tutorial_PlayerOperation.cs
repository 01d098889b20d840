/*
 * Sets which actions one tutorial player may perform by copying seven serialized operation
 * settings into the target's PlayerComponent in the verified frame when the state is entered.
 * Nothing restores them on exit, so they stay in effect until a later state writes them again.
 */
using Quantum;
using UnityEngine;

/// <summary>
/// プレイヤーの操作を変更する
/// </summary>
public class Tutorial_PlayerOperation : StateMachineBehaviour
{
    // プレイヤー番号
    [SerializeField] PlayerIndex _target;

    // 移動
    [Header("Operation")]
    [SerializeField] OperationType _move;

    // ジャンプ
    [SerializeField] OperationType _jump;

    // 拾う
    [SerializeField] OperationType _pickup;

    // 攻撃
    [SerializeField] OperationType _attack;

    // 防御
    [SerializeField] AutoOperationType _block;

    // 受け流し
    [SerializeField] AutoOperationType _parry;

    // 死亡
    [SerializeField] OperationType _dead;

    public override unsafe void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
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

        // 入力を設定
        if (f.Unsafe.TryGetPointer(entityRef, out PlayerComponent* player))
        {
            player->moveOperation = _move;
            player->jumpOperation = _jump;
            player->pickupOperation = _pickup;
            player->attackOperation = _attack;
            // Block and parry take AutoOperationType, while the other five take OperationType, so
            // these two are configured from a different enum.
            player->blockOperation = _block;
            player->parryOperation = _parry;
            player->deadOperation = _dead;
        }
    }
}
