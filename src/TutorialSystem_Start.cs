/*
 * Begins the tutorial. On enable it hides the title, locks control and removes walls. When a
 * player is added it creates their entity and a tutor entity and hands both to GameManager. Once
 * every forced move has ended it switches to TutorialSystem_Play.
 */
using Quantum;
using UnityEngine.Scripting;
using Photon.Deterministic;
using UnityEngine;

[Preserve]
public unsafe class TutorialSystem_Start : SystemMainThread, ISignalOnPlayerAdded
{
    public override void OnEnabled(Frame f)
    {
        GameManager.instance.isShowTitle = false;
        GameManager.instance.isControllerable = false;
        f.Signals.EnableWall(false);
    }
    
    public void OnPlayerAdded(Frame f, PlayerRef player, bool firstTime)
    {
        GameConfig gameConfig = f.FindAsset<GameConfig>(f.RuntimeConfig.gameConfig);

        LobbyComponent lobby = f.GetOrAddSingleton<LobbyComponent>();
        lobby.playerRef = player;
        f.SetSingleton<LobbyComponent>(lobby);

        FPVector2 position;

        Player localPlayer = Player.localPlayer;
        position = gameConfig.tutorialSpawnPosition;
        // A leftover Unity player object overrides the configured spawn point and is then
        // destroyed. Unlike the lobby, no mirroring is applied and the new player never starts
        // flipped.
        if(localPlayer != null)
        {
            position.X = FP.FromRoundedFloat_UNSAFE(Player.localPlayer.transform.position.x);
            position.Y = FP.FromRoundedFloat_UNSAFE(Player.localPlayer.transform.position.y);
            UnityEngine.Object.Destroy(Player.localPlayer.gameObject);
        }
        GameManager.instance.isFlip = false;

        // Camera goes to (-20,0) at size 5, with 0 as the last argument where the lobby stages
        // pass 1.
        GameManager.instance.CameraMove(new Vector3(-20, 0), 5f, 0f);

        EntityRef playerEntity = PlayerSystem.CreatePlayer(f, player, position, false, PlayerIndex.First, ControlMode.Control, VisiableMode.Always);
        f.Signals.ForceMove(playerEntity, gameConfig.tutorialReadyPosition, true);

        EntityRef tutorEntity = PlayerSystem.CreateTutor(f, player, gameConfig.tutorialTutorPosition, true, PlayerIndex.Tutor, ControlMode.Tutor, VisiableMode.Always);

        GameManager.instance.StartTutorial(playerEntity, tutorEntity);
    }

    public override void Update(Frame f)
    {
        bool isReady = true;

        // Any entity with PlayerForceMove delays the switch, not only the players matched by the
        // lobby filters.
        var filter = f.Filter<PlayerForceMove>();
        while(filter.Next(out var entity, out var playerForceMove) == true)
        {
            isReady = false;
        }
        if(isReady == true)
        {
            f.SystemDisable<TutorialSystem_Start>();
            f.SystemEnable<TutorialSystem_Play>();
        }
    }
}
