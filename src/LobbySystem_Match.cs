/*
 * Moves players into their match positions before a fight. On enable it locks control, hides the
 * title, moves the camera to (0,-3) at size 1.5 and force-moves every player. Once no forced move
 * remains, the system disables itself, and disabling calls GameSystem.Start.
 */
using Quantum;
using UnityEngine.Scripting;
using Photon.Deterministic;

[Preserve]
public unsafe class LobbySystem_Match : SystemMainThread
{
    /// <summary>
    /// Matches entities that have both a Transform2D and a PlayerComponent; the filter fills the
    /// pointers into frame storage.
    /// </summary>
    public struct Filter
    {
        public EntityRef entityRef;
        public Transform2D* transform;
        public PlayerComponent* player;
    }

    public override void OnEnabled(Frame f)
    {
        GameManager.instance.isControllerable = false;
        GameManager.instance.isShowTitle = false;
        GameManager.instance.CameraMove(new UnityEngine.Vector3(0f, -3f), 1.5f, 1f);

        GameConfig gameConfig = f.FindAsset<GameConfig>(f.RuntimeConfig.gameConfig);

        var filter = f.Unsafe.FilterStruct<Filter>();
        Filter filterData = default;
        while(filter.Next(&filterData) == true)
        {
            // Every matched player, whatever its control mode, is sent to the same match position.
            f.Signals.ForceMove(filterData.entityRef, gameConfig.playerMatchPosition, true);
        }
    }

    /// <summary>
    /// isReady stays true only if no player still has a PlayerForceMove. If no players match the
    /// filter, the stage ends on the first update.
    /// </summary>
    public override void Update(Frame f)
    {
        bool isReady = true;
        PlayerConfig playerConfig = f.FindAsset<PlayerConfig>(f.RuntimeConfig.playerConfig);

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
            f.SystemDisable<LobbySystem_Match>();
        }
    }

    public override void OnDisabled(Frame f)
    {
        // The next stage is started from here, so it runs whenever this system is disabled,
        // including by the ready check in Update.
        GameSystem.Start();
    }
}
