/*
 * Second timed match phase: it slides each player's two ready entities to the ready position,
 * switches to the fast battle music and, about two seconds later, hands over to GameSystem_Set.
 * Disabling it destroys both ready entities for every player.
 */
using DG.Tweening;
using Photon.Deterministic;
using Quantum;
using UnityEngine.Scripting;

[Preserve]
public class GameSystem_Get : SystemMainThread {
    private int _exitFrame;
    
    public override void OnEnabled(Frame f) {
        var gameConfig = f.FindAsset(f.RuntimeConfig.gameConfig);

        var comp = f.GetOrAddSingleton<GameComponent>();
        var list = f.ResolveList(comp.ingameEntityList);
        
        // The list is indexed by player number, so it needs an entry for each player; player 0
        // keeps the configured X and every other player is mirrored, so X 4 becomes -4.
        for (var i = 0; i < f.PlayerCount; i++) {
            var pos = gameConfig.playerReadyPosition;

            if (i != 0) {
                pos.X *= -1;
            }

            f.Signals.ForceMove(list[i].readySelfEntity, pos, true);
            f.Signals.ForceMove(list[i].readyOtherEntity, pos, true);
        }
        GameManager.instance.PlayBgm("BGM_BattleFast");
        
        // Two seconds in frames: at an update rate of 60 this is the current frame plus 120, and
        // Update switches on the first frame after that.
        _exitFrame = f.Number + FPMath.RoundToInt(FP._2 * f.UpdateRate);
    }

    public override void Update(Frame f) {
        if (_exitFrame < f.Number) {
            f.SystemDisable<GameSystem_Get>();
            f.SystemEnable<GameSystem_Set>();
        }
    }

    public override void OnDisabled(Frame f) {
        var comp = f.GetOrAddSingleton<GameComponent>();
        var list = f.ResolveList(comp.ingameEntityList);
        
        for (var i = 0; i < f.PlayerCount; i++) {
            f.Destroy(list[i].readySelfEntity);
            f.Destroy(list[i].readyOtherEntity);
        }
    }
}
