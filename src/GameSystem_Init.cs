/*
 * First match phase, enabled by GameSystem: each player who joins gets three entities, namely a
 * roaming player and two static ready entities, stored as one entry in the GameComponent list. The
 * local player's view is flipped when they are not player 0. Update then waits on verified frames
 * until every player is connected, closes the room and moves on to GameSystem_Ready, or moves to
 * GameSystem_Cancel when Escape is held.
 */
using DG.Tweening;
using Photon.Deterministic;
using Quantum;
using UnityEngine;
using UnityEngine.Scripting;
using Input = UnityEngine.Input;
using KeyCode = UnityEngine.KeyCode;

[Preserve]
public class GameSystem_Init : SystemMainThread, ISignalOnPlayerAdded {
    public override void OnEnabled(Frame f) {
        // Local input stays off for the whole match setup.
        GameManager.instance.isControllerable = false;
    }

    public unsafe void OnPlayerAdded(Frame f, PlayerRef player, bool firstTime) {
        var isP1 = player == 0;
        var isLocal = QuantumRunner.DefaultGame.PlayerIsLocal(player);

        if (isLocal) {
            GameManager.instance.isFlip = isP1 == false;
        }
        
        var gameConfig = f.FindAsset(f.RuntimeConfig.gameConfig);

        var comp = f.GetOrAddSingleton<GameComponent>();
        var list = f.ResolveList(comp.ingameEntityList);
        
        var set = new IngameEntity();
        if (set.playerEntity == default) {
            var pos = gameConfig.playerReadyPosition;
            var isFlip = false;

            if (isP1 == false) {
                isFlip = true;
                pos.X *= -1;
            }

            // Removes the existing local player object before its replacement is created for this
            // match.
            if (isLocal && Player.localPlayer != null) {
                Object.Destroy(Player.localPlayer.gameObject);
            }
            // The roaming player starts at the ready position, mirrored in X and flipped for
            // anyone but player 0.
            set.playerEntity = PlayerSystem.CreatePlayer(f, player, pos, isFlip, PlayerIndex.One, ControlMode.Roaming, VisiableMode.Monochrome);
        }

        if (set.readySelfEntity == default) {
            var pos = gameConfig.playerMatchPosition;
            var isFlip = false;

            if (isP1 == false) {
                isFlip = true;
                pos.X *= -1;
            }
            // This ready entity starts at the match position instead of the ready position.
            set.readySelfEntity = PlayerSystem.CreatePlayer(f, player, pos, isFlip, PlayerIndex.Zero, ControlMode.Static, VisiableMode.SigHalftone);
        }

        if (set.readyOtherEntity == default) {
            var pos = gameConfig.playerReadyPosition;
            var isFlip = false;

            if (isP1 == false) {
                isFlip = true;
                pos.X *= -1;
            }
            
            set.readyOtherEntity = PlayerSystem.CreatePlayer(f, player, pos, isFlip, PlayerIndex.Zero, ControlMode.Static, VisiableMode.OtherHalftone);
        }
        
        list.Add(set);
        // The list is stored in the component, so the component is written back to keep the
        // singleton current.
        f.SetSingleton(comp);
        
        GameManager.instance.noticeLabel.text = "상대 찾는중\n<size=60>취소하기 [ESC]</size>";
    }

    public override void Update(Frame f) {
        // Predicted frames are skipped so that phase changes and room closing follow verified
        // frames only.
        if (f.IsPredicted) {
            return;
        }
        
        var comp = f.GetOrAddSingleton<GameComponent>();
        var list = f.ResolveList(comp.ingameEntityList);
        if (list.Count == 0) {
            return;
        }
        if (f.PlayerConnectedCount >= f.PlayerCount) {
            GameManager.instance.noticeLabel.text = "";
            (QuantumRunner.Default.Communicator as QuantumNetworkCommunicator).NetworkClient.CurrentRoom.IsOpen = false;
            f.SystemDisable<GameSystem_Init>();
            f.SystemEnable<GameSystem_Ready>();
            return;
        }

        // GetKey fires while Escape is held; with the menu open Escape belongs to the menu, so the
        // cancel is skipped.
        if (Input.GetKey(KeyCode.Escape)) {
            if (PopupManager.instance.menu.isOpen) {
                return;
            }
            f.SystemDisable<GameSystem_Init>();
            f.SystemEnable<GameSystem_Cancel>();
        }
    }
}
