/*
 * Shows a list of options in the target player's select bubble and lets the keyboard choose one,
 * then hands the chosen index to the animator. Up and Down move the bubble's selectIndex and
 * Return confirms it. After a short pause the index is written to the "select" integer and
 * "onComplete" fires. Exit hides the bubble.
 */
using Photon.Deterministic;
using Quantum;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 選択肢を表示する
/// </summary>
public class Tutorial_Select : StateMachineBehaviour
{
    [SerializeField] PlayerIndex _target;
    [SerializeField] List<string> _option;

    // 選択肢バブル
    SelectBubble _selectBubble;

    // 選択したかどうか
    bool _isSelected;

    // 選択した時間
    float _selectTime;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // キャッシュ初期化
        _isSelected = false;

        if (!Player.pool.ContainsKey(_target))
        {
            Debug.Log($"Not found player[{_target}]");
            return;
        }
        _selectBubble = Player.pool[_target].selectBubble;
        _selectBubble.Show(_option.ToArray());
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // 選択してから
        if (_isSelected)
        {
            // Waits 2.2 seconds after confirming: a choice made at Time.time 10.0 is passed on
            // from the first update after 12.2. Until the state changes, the parameter and trigger
            // are set again each frame.
            if (_selectTime+2.2f < Time.time)
            {
                animator.SetInteger("select", _selectBubble.selectIndex);
                animator.SetTrigger("onComplete");
            }
            return;
        }

        // カーソル移動
        if (UnityEngine.Input.GetKeyDown(KeyCode.UpArrow))
        {
            GameManager.instance.PlaySfx("Choose");
            _selectBubble.selectIndex--;
        }
        if (UnityEngine.Input.GetKeyDown(KeyCode.DownArrow))
        {
            GameManager.instance.PlaySfx("Choose");
            _selectBubble.selectIndex++;
        }

        // 選択
        if (UnityEngine.Input.GetKeyDown(KeyCode.Return))
        {
            GameManager.instance.PlaySfx("Select");
            _selectBubble.Select();
            _isSelected = true;
            _selectTime = Time.time;
        }
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        _selectBubble.Hide();
    }
}
