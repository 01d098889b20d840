/*
 * Marks the tutorial as done under the PlayerPrefs key "tutorialDone" and opens the lobby when
 * this state is entered.
 */
using UnityEngine;

/// <summary>
/// チュートリアル終了の処理
/// </summary> 
public class Tutorial_Exit : StateMachineBehaviour
{
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // チュートリアルクリアフラグを立てる
        PlayerPrefs.SetInt("tutorialDone", 1);

        // ロビーを表示する
        LobbySystem.Start();
    }
}
