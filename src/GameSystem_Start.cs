/*
 * Runs the live fight. It gives players control, clears the START notice after one second, and
 * moves on to GameSystem_End as soon as any player's status is CUT.
 */
using Quantum;
using UnityEngine.Scripting;
using Photon.Deterministic;
using Quantum.Collections;

[Preserve]
public unsafe class GameSystem_Start : SystemMainThread
{
    int _noticeOffFrame;

    public override void OnEnabled(Frame f)
    {
        // One second's worth of frames, such as 60 at UpdateRate 60; the notice clears on the
        // frame after that.
        _noticeOffFrame = f.Number + FPMath.RoundToInt(FP._1 * f.UpdateRate);

        GameManager.instance.isControllerable = true;
    }

    public override void Update(Frame f)
    {
        if(f.IsPredicted == true)
        {
            return;
        }
        if(_noticeOffFrame < f.Number)
        {
            GameManager.instance.noticeLabel.text = "";
        }

        GameComponent game = f.GetOrAddSingleton<GameComponent>();
        QList<IngameEntity> ingameEntityList = f.ResolveList(game.ingameEntityList);
        for (int playerIndex = 0; playerIndex < f.PlayerCount; playerIndex++)
        {
            if(f.Unsafe.TryGetPointer(ingameEntityList[playerIndex].playerEntity, out PlayerComponent* playerComponent) == false)
            {
                continue;
            }
            // Returning right after the switch stops a second cut player from triggering the
            // hand-over again in the same update.
            if(playerComponent->status == Status.CUT)
            {
                f.SystemDisable<GameSystem_Start>();
                f.SystemEnable<GameSystem_End>();
                return;
            }
        }
    }
}
