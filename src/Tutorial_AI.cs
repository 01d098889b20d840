/*
 * Drives one tutorial player as a simple computer opponent while the animator state is active.
 * Entry checks that the target and the opponent exist in Player.pool. On each update a timer
 * limits decisions to a random interval. Each decision builds a fresh Quantum.Input from the two
 * players' view transforms and writes it into the target's TutorComponent in the verified frame.
 * Exit writes an empty input so nothing stays pressed.
 */
using Photon.Deterministic;
using Quantum;
using UnityEngine;

/// <summary>
/// チュートリアル 特定のプレイヤーをAI操作する
/// </summary>
public class Tutorial_AI : StateMachineBehaviour
{
    [SerializeField] PlayerIndex _target;
    [SerializeField] PlayerIndex _opponent;

    /// <summary>
    /// Bounds for the random pause between decisions; with 0.5 and 1.5, each decision comes half a
    /// second to a second and a half after the last.
    /// </summary>
    [SerializeField] float _intervalMin;
    [SerializeField] float _intervalMax;

    /// <summary>
    /// Starts at zero, so the first update in the state already makes a decision.
    /// </summary>
    float _interval;
    float _timer;

    // ジャンプの有無
    [SerializeField] bool _isJump;

    // 近づき止めるためのオフセット
    [SerializeField] float _stoppingDistance;

    // 攻撃の有無
    [SerializeField] bool _isAttack;
    [SerializeField] float _attackRange;

    // ブロックの有無
    [SerializeField] bool _isBlock;

    EntityRef _targetEntityRef;
    EntityRef _opponentEntityRef;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (!Player.pool.ContainsKey(_target))
        {
            Debug.Log($"Not found player[{_target}]");
            return;
        }
        _targetEntityRef = Player.pool[_target].entityRef;
        if (_targetEntityRef == EntityRef.None)
        {
            Debug.Log($"Not found EntityRef[{_target}]");
            return;
        }

        if (!Player.pool.ContainsKey(_opponent))
        {
            Debug.Log($"Not found player[{_opponent}]");
            return;
        }
        _opponentEntityRef = Player.pool[_opponent].entityRef;
        if (_opponentEntityRef == EntityRef.None)
        {
            Debug.Log($"Not found EntityRef[{_opponent}]");
            return;
        }
    }

    public override unsafe void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        _timer += Time.deltaTime;
        // Time accumulates until it reaches the current interval; then the timer resets and the
        // next interval is drawn, so every gap is random.
        if (_timer < _interval)
        {
            return;
        }
        _timer = 0f;
        _interval = Random.Range(_intervalMin, _intervalMax);

        // プレイヤーの取得
        Player p = Player.pool[_target];
        if (p == null)
        {
            return;
        }

        Player o = Player.pool[_opponent];
        if (o == null)
        {
            return;
        }

        // 入力設定
        Frame f = QuantumRunner.DefaultGame?.Frames?.Verified;
        if (f == null)
        {
            Debug.Log("Not found frame");
            return;
        }
        var input = new Quantum.Input();

        // 対戦相手が背面に回った場合は振り向く
        bool isFlip = o.transform.position.x < p.transform.position.x;
        // isFlip is true when the opponent stands to the left of the target. If it differs from
        // the target's facing, pressing toward the opponent turns the target around, and no
        // approach step is taken on that decision.
        if (isFlip != p.isFlip)
        {
            if (isFlip)
            {
                input.left = true;
            }
            else
            {
                input.right = true;
            }
        }
        else
        {
            // 近づき止めるためのオフセット
            if (Vector2.Distance(p.transform.position, o.transform.position) > _stoppingDistance)
            {
                // 対戦相手に近づく
                if (isFlip)
                {
                    // Reached only when the players are farther apart than _stoppingDistance, so
                    // the AI halts at that gap instead of walking into the opponent.
                    input.left = true;
                }
                else
                {
                    input.right = true;
                }
            }
        }

        // Each decision has a 10% chance of a random jump; otherwise the AI jumps only when the
        // opponent is more than one unit higher.
        if (_isJump)
        {
            // 対戦相手が高い位置にいる場合はジャンプ
            if (Random.Range(0f, 1f) < 0.1f)
            {
                input.jump = true;
            }
            else if (p.transform.position.y + 1f < o.transform.position.y)
            {
                input.jump = true;
            }
        }

        // 剣を持っているかどうか
        if (p.hasSword)
        {
            if (_isAttack)
            {
                if (Vector2.Distance(p.transform.position, o.transform.position) < _attackRange)
                {
                    // 範囲内の場合は攻撃
                    input.action = true;
                }
            }
        }
        else
        {
            // When unarmed, the action input is held at _isBlock, so the same button serves for
            // blocking instead of attacking.
            input.action = _isBlock;
        }

        // 入力を設定
        if (f.Unsafe.TryGetPointer(p.entityRef, out TutorComponent* tutorComponent))
        {
            // A target without a TutorComponent gets no input, and the decision is dropped.
            tutorComponent->Input = input;
        }
    }
    public override unsafe void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // プレイヤーの取得
        Player p = Player.pool[_target];
        if (p == null)
        {
            return;
        }

        // 入力設定
        Frame f = QuantumRunner.DefaultGame?.Frames?.Verified;
        if (f == null)
        {
            Debug.Log("Not found frame");
            return;
        }

        // 入力を設定
        if (f.Unsafe.TryGetPointer(p.entityRef, out TutorComponent* tutorComponent))
        {
            tutorComponent->Input = new Quantum.Input();
        }
    }
}
