/*
 * Watches one player's condition while the animator state runs and fires a named trigger once the
 * condition holds. Entry clears the completion flag and caches the target's EntityRef. On each
 * update the mode picks a check, which runs right away. HasSword and OnEndForceMove read
 * components in the verified frame directly. OnBlocked, OnStun and OnDead subscribe to
 * EventPlayerSetStatus and let the handler set _onComplete, which GetOnComplete returns. Exit
 * unsubscribes every listener registered under this behaviour.
 */
using Quantum;
using System;
using UnityEngine;

/// <summary>
/// プレイヤーの状態を確認するトリガーセット
/// </summary>
public class Tutorial_CheckPlayerCondition : StateMachineBehaviour
{
    public enum Mode
    {
        HasSword,
        OnBlocked,
        OnStun,
        OnDead,
        OnEndForceMove,
        Exist,
    }

    [SerializeField] PlayerIndex _target;
    [SerializeField] Mode _mode;
    [SerializeField] string _triggerName;

    /// <summary>
    /// Set only in OnStateEnter and compared with each status event's entity; Exist mode leaves it
    /// unset.
    /// </summary>
    EntityRef _entityRef;

    /// <summary>
    /// 条件チェック処理
    /// </summary>
    Func<bool> _conditionFunc;

    /// <summary>
    /// 条件チェック用のキャッシュ
    /// </summary>
    bool _onComplete;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // キャッシュリセット
        _onComplete = false;

        // 存在チェックは専用の処理を行わないので、ここで終わる
        if(_mode == Mode.Exist)
        {
            // Exist mode needs no EntityRef, because its only check is whether the key is in
            // Player.pool.
            return;
        }

        // プレイヤーの取得
        if (!Player.pool.ContainsKey(_target))
        {
            Debug.Log($"Not found player[{_target}]");
            return;
        }
        _entityRef = Player.pool[_target].entityRef;
        if (_entityRef == EntityRef.None)
        {
            Debug.Log($"Not found EntityRef[{_target}]");
            return;
        }
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        switch (_mode)
        {
            // 剣を持っているかどうかのチェック
            case Mode.HasSword:
                _conditionFunc = CheckHasSword;
                break;

            // ブロック状態になっているかどうかのチェック
            case Mode.OnBlocked:
                // The result is the latched _onComplete, set by the status handler registered
                // below. The handler uses this as its listener, so UnsubscribeListener in
                // OnStateExit removes it. OnStun and OnDead follow the same pattern.
                _conditionFunc = GetOnComplete;
                // ブロック状態に関わるイベントを登録する
                QuantumEvent.Subscribe<EventPlayerSetStatus>(this, delegate (EventPlayerSetStatus e)
                {
                    CheckOnStatus(e, Status.Block);
                });
                break;

            // 気絶状態になっているかどうかのチェック
            case Mode.OnStun:
                _conditionFunc = GetOnComplete;
                // 気絶状態に関わるイベントを登録する
                QuantumEvent.Subscribe<EventPlayerSetStatus>(this, delegate (EventPlayerSetStatus e)
                {
                    CheckOnStatus(e, Status.Stun);
                });
                break;

            // 死亡状態になっているかどうかのチェック
            case Mode.OnDead:
                _conditionFunc = GetOnComplete;
                // 死亡状態に関わるイベントを登録する
                QuantumEvent.Subscribe<EventPlayerSetStatus>(this, delegate (EventPlayerSetStatus e)
                {
                    CheckOnStatus(e, Status.Dead);
                });
                break;

            // 強制移動の終了状態になったかどうかのチェック
            case Mode.OnEndForceMove:
                _conditionFunc = CheckEndForceMove;
                break;

            // プレイヤーの存在チェック
            case Mode.Exist:
                _conditionFunc = GetOnComplete;
                // Recomputed on every update, so the trigger fires on the first update after the
                // player shows up in the pool.
                _onComplete = Player.pool.ContainsKey(_target);
                break;

            default:
                _conditionFunc = null;
                break;
        }

        // 条件の存在を確認
        if (_conditionFunc == null)
        {
            Debug.Log($"Mode not found[{_mode}]");
            return;
        }

        // 条件を満たしているかどうか
        if (_conditionFunc())
        {
            // The check runs on every update, so while the condition stays true the trigger is set
            // again each frame.
            animator.SetTrigger(_triggerName);
        }
    }

    /// <summary>
    /// 剣を持っているかどうかのチェック
    /// </summary>
    /// <returns>true: 持っている false: 持っていない</returns>
    unsafe bool CheckHasSword()
    {
        // 入力設定
        Frame f = QuantumRunner.DefaultGame?.Frames?.Verified;
        if (f == null)
        {
            Debug.Log("Not found frame");
            return false;
        }
        var entityRef = Player.pool[_target].entityRef;
        if (entityRef == EntityRef.None)
        {
            Debug.Log($"Not found EntityRef[{_target}]");
            return false;
        }

        // A missing frame, EntityRef or PlayerComponent each counts as not holding a sword.
        if (f.Unsafe.TryGetPointer<PlayerComponent>(entityRef, out PlayerComponent* player))
        {
            if ((bool)player->hasSword)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 条件チェック用のキャッシュを返却する
    /// </summary>
    /// <returns></returns>
    bool GetOnComplete()
    {
        // Cleared on every state entry, so a result from an earlier run of this state cannot fire
        // the trigger at once.
        return _onComplete;
    }

    /// <summary>
    /// 指定のステータスになったかどうかのチェック
    /// </summary>
    /// <param name="e">イベント</param>
    /// <param name="status">プレイヤーステータス</param>
    void CheckOnStatus(EventPlayerSetStatus e, Status status)
    {
        // エンティティ判定
        if (e.entityRef != _entityRef)
        {
            return;
        }

        // ステータス判定
        if (e.status == status)
        {
            // Reached only for the cached entity with the wanted status; the flag then stays true,
            // because no later event clears it.
            _onComplete = true;
        }
    }

    /// <summary>
    /// 強制移動の終了状態になったかどうかのチェック
    /// </summary>
    /// <returns>true: 終了 false: 終了していない</returns>
    unsafe bool CheckEndForceMove()
    {
        // 入力設定
        Frame f = QuantumRunner.DefaultGame?.Frames?.Verified;
        if (f == null)
        {
            Debug.Log("Not found frame");
            return false;
        }
        var entityRef = Player.pool[_target].entityRef;
        if (entityRef == EntityRef.None)
        {
            Debug.Log($"Not found EntityRef[{_target}]");
            return false;
        }

        // 強制移動コンポーネントがあるかどうか
        if (f.Unsafe.TryGetPointer<PlayerForceMove>(entityRef, out PlayerForceMove* forceMoveComponent))
        {
            // While the PlayerForceMove component exists, the move is still running; once it is
            // removed, the check returns true.
            return false;
        }

        return true;
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // イベントのクリア
        QuantumEvent.UnsubscribeListener(this);
    }
}
