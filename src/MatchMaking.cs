/*
 * Joins or creates a two-player room on the Photon server and then starts a Quantum multiplayer
 * session over that connection. The constructor runs the async routine, which connects, builds a
 * network communicator, shuts down any running default runner and starts a session whose config
 * comes from GameManager. Connection and start failures are logged rather than thrown.
 */
using System;
using Photon.Deterministic;
using Photon.Realtime;
using Quantum;
using UnityEngine;
using UnityEngine.Scripting;

[Preserve]
public class MatchMaking {
    public QuantumNetworkCommunicator communicator { get; private set; }
    /// <summary>
    /// Null when there is no communicator or no network client yet.
    /// </summary>
    public Room currentRoom => communicator?.NetworkClient?.CurrentRoom;
    private int _restartFrame;

    public MatchMaking() {
        // The async method runs synchronously only up to its first await; after that it finishes
        // on its own, so the constructor returns before the session starts.
        new System.Threading.Tasks.Task(Process_StartGame).RunSynchronously();
    }
    
    private async void Process_StartGame() {
        // Two players, an empty room closes at once, and a player may be away for up to ten
        // seconds before being removed; the routine may create a room as well as join one.
        var args = new MatchmakingArguments {
            PhotonSettings = QuantumGlobalScriptableObject<PhotonServerSettings>.Global.AppSettings,
            PlayerTtlInSeconds = 10,
            EmptyRoomTtlInSeconds = 0,
            MaxPlayers = 2,
            CanOnlyJoin = false,
            PluginName = "QuantumPlugin"
        };

        try {
            var matchmakingClient = await args.ConnectToRoomAsync();
            communicator =
                new QuantumNetworkCommunicator(matchmakingClient, ShutdownConnectionOptions.None);
        } catch (Exception e) {
            Debug.LogException(e);
        }

        var startParams = new SessionRunner.Arguments {
            RunnerFactory = QuantumRunnerUnityFactory.DefaultFactory,
            GameParameters = QuantumRunnerUnityFactory.CreateGameParameters,
            ClientId = communicator.NetworkClient.UserId,
            RuntimeConfig = GameManager.instance.runtimeConfig,
            RunnerId = typeof(GameSystem).ToString(),
            SessionConfig = QuantumDeterministicSessionConfigAsset.DefaultConfig,
            GameMode = DeterministicGameMode.Multiplayer,
            PlayerCount = 2,
            Communicator = communicator
        };

        try {
            // Only one runner may be active, so any existing default runner is shut down before
            // the new session starts.
            if (QuantumRunner.Default != null)
                QuantumRunner.Default.Shutdown(ShutdownCause.NotSpecified);
            SessionRunner.Start(startParams);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }
}
