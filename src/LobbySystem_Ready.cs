/*
 * Starts the lobby. On enable it shows the title, locks control and removes walls. When a player
 * is added it creates their entity, plus an AI opponent if an enemy view object is left over,
 * placing each at a leftover Unity object's position or a configured spawn point. Once no forced
 * move remains, it deletes the AI, copies the win streak to the first banner and hands over to
 * LobbySystem_Play.
 */
using Quantum;
using UnityEngine.Scripting;
using Photon.Deterministic;
using UnityEngine;

[Preserve]
public unsafe class LobbySystem_Ready : SystemMainThread, ISignalOnPlayerAdded
{
    public struct Filter
    {
        public EntityRef entityRef;
        public Transform2D* transform;
        public PlayerComponent* player;
    }

    public override void OnEnabled(Frame f)
    {
        GameManager.instance.isShowTitle = true;
        GameManager.instance.isControllerable = false;
        f.Signals.EnableWall(false);
    }

    public void OnPlayerAdded(Frame f, PlayerRef player, bool firstTime)
    {
        GameConfig gameConfig = f.FindAsset<GameConfig>(f.RuntimeConfig.gameConfig);

        LobbyComponent lobby = f.GetOrAddSingleton<LobbyComponent>();
        // Stores the joining player so later lobby stages can read their input.
        lobby.playerRef = player;
        f.SetSingleton<LobbyComponent>(lobby);

        FPVector2 position;
        bool isFlip = false;
        // A leftover Unity player object supplies the start point, mirrored on X when
        // GameManager.isFlip is set. Its facing comes from a negative X scale, and the object is
        // then destroyed so only the new entity remains.
        if(Player.localPlayer == null)
        {
            position = gameConfig.playerSpawnPosition;
        }
        else
        {
            position.X = FP.FromRoundedFloat_UNSAFE(Player.localPlayer.transform.position.x);
            position.Y = FP.FromRoundedFloat_UNSAFE(Player.localPlayer.transform.position.y);
            if(GameManager.instance.isFlip == true)
            {
                position.X *= -1;
            }
            isFlip = Player.localPlayer.transform.localScale.x < 0;
            UnityEngine.Object.Destroy(Player.localPlayer.gameObject);
        }

        bool isAiPlay = false;
        FPVector2 aiPlayPosition = FPVector2.Zero;
        bool isAiFlip = false;
        // The enemy object is read the same way, and its presence decides that an AI player is
        // created.
        if(Player.enemyPlayer != null)
        {
            isAiPlay = true;
            aiPlayPosition.X = FP.FromRoundedFloat_UNSAFE(Player.enemyPlayer.transform.position.x);
            aiPlayPosition.Y = FP.FromRoundedFloat_UNSAFE(Player.enemyPlayer.transform.position.y);
            if(GameManager.instance.isFlip == true)
            {
                aiPlayPosition.X *= -1;
            }
            isAiFlip = Player.enemyPlayer.transform.localScale.x < 0;
            UnityEngine.Object.Destroy(Player.enemyPlayer.gameObject);
        }

        // Cleared only after both objects are read, so the mirroring applies to both.
        GameManager.instance.isFlip = false;

        GameManager.instance.CameraMove(new Vector3(0, 0), 5f, 1f);

        EntityRef playerEntity = PlayerSystem.CreatePlayer(f, player, position, isFlip, PlayerIndex.First, ControlMode.Control, VisiableMode.Always);
        f.Signals.ForceMove(playerEntity, gameConfig.playerReadyPosition, true);

        if(isAiPlay == true)
        {
            EntityRef aiPlayEntity = PlayerSystem.CreatePlayer(f, PlayerRef.None, aiPlayPosition, isAiFlip, PlayerIndex.Second, ControlMode.None, VisiableMode.Always);
            // The AI walks to the spawn point mirrored on X, so (-6,0) becomes (6,0).
            FPVector2 position2 = gameConfig.playerSpawnPosition;
            position2.X *= -1;
            f.Signals.ForceMove(aiPlayEntity, position2, true);
        }
    }

    public override void Update(Frame f)
    {
        bool isReady = true;
        var filter = f.Unsafe.FilterStruct<Filter>();
        Filter filterData = default;
        while(filter.Next(&filterData) == true)
        {
            if(f.Unsafe.TryGetPointer<PlayerForceMove>(filterData.entityRef, out var playerForceMove) == true)
            {
                isReady = false;
            }
        }
        if(isReady == true)
        {
            // The filter is rewound for a second pass that destroys entities with
            // ControlMode.None, such as the AI player created on join.
            filter.Reset();
            while(filter.Next(&filterData) == true)
            {
                if(filterData.player->controlMode == ControlMode.None)
                {
                    f.Destroy(filterData.entityRef);
                }
            }
            
            f.SystemDisable<LobbySystem_Ready>();
            f.SystemEnable<LobbySystem_Play>();
            GameManager.instance.bannerList[0].winCount = GameManager.instance.winCount;
        }
    }
}
