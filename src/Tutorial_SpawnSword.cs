/*
 * On entering the state, creates a new sword entity from the GameConfig's swordPrototype in the
 * verified frame. It then sets the entity's Transform2D position to _position, converted from
 * Unity floats to fixed point.
 */
using Photon.Deterministic;
using Quantum;
using UnityEngine;

/// <summary>
/// チュートリアル 剣をスポーンさせる
/// </summary> 
public class Tutorial_SpawnSword : StateMachineBehaviour
{
    [SerializeField] Vector2 _position;

    public override unsafe void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        Frame gameFrame = QuantumRunner.DefaultGame.Frames.Verified;
        GameConfig gameConfig = gameFrame.FindAsset<GameConfig>(gameFrame.RuntimeConfig.gameConfig);

        // 剣を召喚
        EntityRef entityRef = gameFrame.Create(gameConfig.swordPrototype);

        // 座標を設定
        gameFrame.Unsafe
            .GetPointer<Transform2D>(entityRef)->Position =
                new FPVector2(FP.FromFloat_UNSAFE(_position.x), FP.FromFloat_UNSAFE(_position.y));
    }
}
