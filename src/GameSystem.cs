/*
 * Runs the online match as a parent Quantum system: a static Start shows the searching notice and
 * begins matchmaking, and enabling the system sets up the shared GameComponent and hands control
 * to GameSystem_Init. The child phases then run one at a time, each disabling itself and enabling
 * the next. Adding and removing the GameComponent singleton allocates and frees its entity list,
 * and disabling the system clears the notice, resets time scale and drops the plugin disconnect
 * subscription.
 */
using System;
using DG.Tweening;
using Photon.Deterministic;
using Photon.Realtime;
using Quantum;
using UnityEngine;
using UnityEngine.Scripting;

[Preserve]
public class GameSystem : ModeSystem, ISignalOnComponentAdded<GameComponent>, ISignalOnComponentRemoved<GameComponent>, ISignalOnPlayerDisconnected {
    
    public GameSystem(string name, params SystemMainThread[] children) : base(name, children) {
    }

    private static MatchMaking _matchmaking;
    private IDisposable _disconnectDispatcher;

    public static void Start() {
        GameManager.instance.noticeLabel.text = "상대 찾는중\n<size=60></size>";
        _matchmaking = new MatchMaking();
    }

    public static void StartMatch() {
        QuantumRunner.DefaultGame.Frames.Verified.SystemDisable<LobbySystem_Play>();
        QuantumRunner.DefaultGame.Frames.Verified.SystemEnable<LobbySystem_Match>();
    }

    
    /// <summary>
    /// A plugin disconnect shows the reason in an alert, and closing it restarts the whole game.
    /// </summary>
    private void OnDisconnect(CallbackPluginDisconnect callback) {
        PopupManager.instance.alert.Open(callback.Reason, () => {
            GameManager.instance.RestartGame();
        });
    }
    
    /// <summary>
    /// Every child phase is disabled first so that the match always starts at GameSystem_Init,
    /// whatever state the children were left in.
    /// </summary>
    public override void OnEnabled(Frame f) {
        _disconnectDispatcher = QuantumCallback.SubscribeManual<CallbackPluginDisconnect>(OnDisconnect, null, false);
        f.GetOrAddSingleton<GameComponent>();
        GameManager.instance.isShowTitle = false;
        f.Signals.EnableWall(true);

        foreach (var system in ChildSystems) {
            f.SystemDisable(system.GetType());
        }
        
        f.SystemEnable<GameSystem_Init>();
    }

    public override void OnDisabled(Frame f) {
        GameManager.instance.noticeLabel.text = "";
        f.Signals.SetTimeSacle(1);
        f.RemoveSingleton<GameComponent>();
        _disconnectDispatcher?.Dispose();
    }

    public unsafe void OnAdded(Frame f, EntityRef entity, GameComponent* component) {
        // Room for eight IngameEntity entries to begin with; each player adds one entry in
        // GameSystem_Init.
        component->ingameEntityList = f.AllocateList<IngameEntity>(8);
    }

    public unsafe void OnRemoved(Frame f, EntityRef entity, GameComponent* component) {
        f.FreeList(component->ingameEntityList);
        component->ingameEntityList = default;
    }

    public void OnPlayerDisconnected(Frame f, PlayerRef player) {
        // Only a remote player leaving matters here: the local player is credited with a win, told
        // by a toast, and sent back to the lobby.
        if (QuantumRunner.DefaultGame.PlayerIsLocal(player) == false) {
            GameManager.instance.winCount += 1;
            PopupManager.instance.toast.Open("상대가 게임을 떠났습니다", 2);
            LobbySystem.Start();
        }
    }
}
