/*
 * Runs the highlight at the end of a round once a player is cut. On enable it points the camera at
 * the players and records the round result for the local player. Each update then waits for the
 * cut player to land and holds for a configured time before the system disables itself. Disabling
 * restores the time scale and camera and restarts the lobby session, which closes the round.
 */
using Quantum;
using UnityEngine.Scripting;
using Photon.Deterministic;
using Quantum.Collections;

[Preserve]
public unsafe class GameSystem_End : SystemMainThread
{
    /// <summary>
    /// Frame at which the highlight ends. Zero or less means the hold has not been scheduled yet,
    /// and the field starts at 0.
    /// </summary>
    int _exitFrame;

    /// <summary>
    /// Set on the first enable and never cleared in this class, so the win count changes at most
    /// once per system instance.
    /// </summary>
    bool _isSendResult;

    public override void OnEnabled(Frame f)
    {
        GameConfig gameConfig = f.FindAsset<GameConfig>(f.RuntimeConfig.gameConfig);

        GameComponent game = f.GetOrAddSingleton<GameComponent>();
        QList<IngameEntity> ingameEntityList = f.ResolveList(game.ingameEntityList);
        FPVector2 center = FPVector2.Zero;
        // Sums the positions of players that have a Transform2D, but divides by PlayerCount, so a
        // player without one counts as the origin. For example, players at (2,0) and (-4,2) give
        // (-1,1) before highlightOffset is added.
        for (int playerIndex = 0; playerIndex < f.PlayerCount; playerIndex++)
        {
            EntityRef playerEntity = ingameEntityList[playerIndex].playerEntity;
            if(f.Unsafe.TryGetPointer<Transform2D>(playerEntity, out var transform))
            {
                center += transform->Position;
            }
        }
        center /= f.PlayerCount;
        center += gameConfig.highlightOffset;

        GameManager.instance.CameraMove(center.ToUnityVector3(), gameConfig.highlightCameraSize, 0.1f);

        if(_isSendResult == false)
        {
            _isSendResult = true;
            // Only the local player's entity touches the shared counters. Being cut resets the
            // streak on the first banner and in GameManager; otherwise the streak grows by one.
            for (int playerIndex = 0; playerIndex < f.PlayerCount; playerIndex++)
            {
                PlayerRef playerRef = playerIndex;
                EntityRef playerEntity = ingameEntityList[playerIndex].playerEntity;

                if(QuantumRunner.DefaultGame.PlayerIsLocal(playerRef) == false)
                {
                    continue;
                }
                if(f.Unsafe.TryGetPointer<PlayerComponent>(playerEntity, out var playerComponent) == false)
                {
                    continue;
                }
                else
                {
                    if(playerComponent->status == Status.CUT)
                    {
                        GameManager.instance.bannerList[0].winCount = 0;
                        GameManager.instance.winCount = 0;
                    }
                    else
                    {
                        GameManager.instance.winCount += 1;
                    }
                }
            }
        }
    }

    public override void Update(Frame f)
    {
        GameConfig gameConfig = f.FindAsset<GameConfig>(f.RuntimeConfig.gameConfig);

        GameComponent game = f.GetOrAddSingleton<GameComponent>();
        QList<IngameEntity> ingameEntityList = f.ResolveList(game.ingameEntityList);
        EntityRef cutPlayer = default;
        for (int playerIndex = 0; playerIndex < f.PlayerCount; playerIndex++)
        {
            EntityRef playerEntity = ingameEntityList[playerIndex].playerEntity;
            if(f.Unsafe.TryGetPointer<PlayerComponent>(playerEntity, out var playerComponent) == false)
            {
                continue;
            }
            if(playerComponent->status == Status.CUT)
            {
                cutPlayer = playerEntity;
                break;
            }
        }

        // With no cut player there is nothing to highlight, so the stage ends at once.
        if(cutPlayer == EntityRef.None)
        {
            f.SystemDisable<GameSystem_End>();
            return;
        }

        // The hold is scheduled only once the cut player is grounded. For example,
        // highlightDuration 2 at UpdateRate 60 puts the end 120 frames later, and the system
        // disables on the first frame after that.
        if(_exitFrame <= 0)
        {
            if(f.Unsafe.TryGetPointer<PlayerComponent>(cutPlayer, out var playerComponent) == true 
            && playerComponent->status == Status.CUT 
            && playerComponent->isGrounded == true)
            {
                _exitFrame = f.Number + FPMath.RoundToInt(gameConfig.highlightDuration * f.UpdateRate);
            }
        }
        else
        {
            if(_exitFrame < f.Number)
            {
                f.SystemDisable<GameSystem_End>();
            }
        }
    }

    public override void OnDisabled(Frame f)
    {
        // Marks the second banner with -1 and resets the time scale and camera. It then restarts
        // the lobby, which shuts down the running session first.
        GameManager.instance.bannerList[1].winCount = -1;
        f.Signals.SetTimeSacle(1);
        GameManager.instance.CameraMove(new UnityEngine.Vector3(0, 0), 5f, 1f);
        
        LobbySystem.Start();
    }
}
