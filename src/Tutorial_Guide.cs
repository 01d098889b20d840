/*
 * Shows or hides the shared tutorial guide on entering the state. Open passes _text to
 * GameManager's guide, while Close hides the guide and ignores _text.
 */
using UnityEngine;

/// <summary>
/// チュートリアルガイドの処理
/// </summary> 
public class Tutorial_Guide : StateMachineBehaviour
{
    public enum Mode
    {
        Open,       // 表示
        Close,      // 非表示
    }

    // モード
    [SerializeField] Mode _mode;

    // テキスト
    [SerializeField] string _text;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        switch (_mode)
        {
            case Mode.Open:
                GameManager.instance.guide.Show(_text);
                break;

            case Mode.Close:
                GameManager.instance.guide.Hide();
                break;
        }
    }
}
