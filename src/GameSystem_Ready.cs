/*
 * First timed match phase: it fills the two banners with saved win counts, putting the local
 * player in slot 0 and the other player in slot 1, and slides each ready-other entity to the match
 * position. About two seconds later it hands over to GameSystem_Get.
 */
using DG.Tweening;
using Photon.Deterministic;
using Quantum;
using UnityEngine.Scripting;

[Preserve]
public class GameSystem_Ready : SystemMainThread {
    private int _exitFrame;
    public override void OnEnabled(Frame f) {
        var gameConfig = f.FindAsset(f.RuntimeConfig.gameConfig);

        var comp = f.GetOrAddSingleton<GameComponent>();
        var list = f.ResolveList(comp.ingameEntityList);
        
        for (var i = 0; i < f.PlayerCount; i++) {
            var pos = gameConfig.playerMatchPosition;

            if (i != 0) {
                pos.X *= -1;
            }

            if (QuantumRunner.DefaultGame.PlayerIsLocal((PlayerRef)i)) {
                GameManager.instance.bannerList[0].winCount = f.GetPlayerData((PlayerRef)i).winCount;
            } else {
                GameManager.instance.bannerList[1].winCount = f.GetPlayerData((PlayerRef)i).winCount;
            }

            f.Signals.ForceMove(list[i].readyOtherEntity, pos, true);
        }
        
        // Same two-second delay as GameSystem_Get: at 60 updates per second the switch happens
        // once the frame number passes start plus 120.
        _exitFrame = f.Number + FPMath.RoundToInt(FP._2 * f.UpdateRate);
    }

    public override void Update(Frame f) {
        if (_exitFrame < f.Number) {
            f.SystemDisable<GameSystem_Ready>();
            f.SystemEnable<GameSystem_Get>();
        }
    }
}
