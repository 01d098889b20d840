/*
 * On entering the state, sends one tutorial player to where the sword falls. It reuses the
 * ForceMove signal with a destination built from the sword's view position.
 */
using Photon.Deterministic;
using Quantum;
using UnityEngine;

/// <summary>
/// チュートリアル プレイヤーに剣を拾わせる
/// </summary>
public class Tutorial_GrabSword : StateMachineBehaviour
{
    [SerializeField] PlayerIndex _target;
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

        // 剣の座標
        Sword sword = Sword.instance;
        if (sword == null)
        {
            Debug.Log($"Not found Sword");
            return;
        }

        // 剣の落下位置まで移動させる
        var destination = new FPVector2();
        // X follows the sword's current Unity transform, converted to fixed point. Y is always
        // -3.5 whatever the sword's height, so a sword at x 2.0 gives a destination of (2.0,
        // -3.5).
        destination.X = FP.FromFloat_UNSAFE(sword.transform.position.x);
        destination.Y = FP.FromFloat_UNSAFE(-3.5f);
        f.Signals.ForceMove(entityRef, destination, _viewCenter);
    }
}
