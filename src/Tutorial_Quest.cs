/*
 * Sends this state's quest text and clear flag to GameManager's quest UI when the state is
 * entered.
 */
using UnityEngine;

/// <summary>
/// チュートリアル クエストを設定する
/// </summary> 
public class Tutorial_Quest : StateMachineBehaviour
{
    // テキスト
    [TextArea]
    [SerializeField] string _text;

    // クリアフラグ
    [SerializeField] bool _isClear;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        GameManager.instance.questUI.SetText(_text, _isClear);
    }
}
