/*
 * Drives the target player's speech bubble for one state. Normal shows the text and closes on
 * Return, Toast calls the bubble's Toast, and Manual shows the text with false and leaves closing
 * to state exit.
 */
using UnityEngine;

/// <summary>
/// チュートリアル キャラクターの吹き出しを制御する
/// </summary> 
public class Tutorial_Speech : StateMachineBehaviour
{
    public enum Mode
    {
        Normal,     // 数秒で閉じる
        Toast,      // メッセージを切り替える
        Manual,     // 手動で閉じる
    }

    // どのプレイヤーを制御するか
    [SerializeField] Quantum.PlayerIndex _target;

    // 吹き出しテキスト
    [TextArea]
    [SerializeField] string _text;

    // モード切り替え
    [SerializeField] Mode _mode;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // プレイヤーの取得
        if (!Player.pool.ContainsKey(_target))
        {
            Debug.Log($"Not found player[{_target}]");
            return;
        }
        // 表示
        switch (_mode)
        {
            case Mode.Normal:
                Player.pool[_target].speechBubble.Show(_text);
                break;

            case Mode.Toast:
                Player.pool[_target].speechBubble.Toast(_text);
                break;

            case Mode.Manual:
                Player.pool[_target].speechBubble.Show(_text, false);
                break;

            default:
                break;
        }
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // 一定時間経過し入力を受け付けた場合に非表示
        if(_mode == Mode.Normal)
        {
            // normalizedTime passes 0.5 halfway through the state's first loop, for example after
            // 2 seconds of a 4-second state, so an early Return press cannot skip the line.
            if(stateInfo.normalizedTime > 0.5f)
            {
                if(Input.GetKeyDown(KeyCode.Return))
                {
                    Player.pool[_target].speechBubble.Hide();
                    animator.SetTrigger("onComplete");
                }
            }
        }
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // 非表示
        if (_mode == Mode.Manual)
        {
            // Only Manual mode is hidden here; Normal hides itself on Return, and Toast is not
            // hidden here.
            Player.pool[_target].speechBubble.Hide();
        }
    }
}
