/*
 * Mode group for the lobby. Its static Start launches a local one-player session tagged with this
 * type's name. On enable the group turns off its child stages and begins with LobbySystem_Ready,
 * and on disable it removes the lobby singleton.
 */
using Quantum;
using UnityEngine.Scripting;
using Photon.Deterministic;
using Quantum.Collections;

[Preserve]
public class LobbySystem : ModeSystem
{
    public LobbySystem(string name, params SystemMainThread[] children) : base(name, children)
    {
    }

    public static void Start()
    {
        // RunnerId must equal this group's gameKey, because ModeSystem only enables a group whose
        // type name matches the runner id.
        var arguments = new SessionRunner.Arguments
        {
            RunnerFactory = QuantumRunnerUnityFactory.DefaultFactory,
            GameParameters = QuantumRunnerUnityFactory.CreateGameParameters,

            RuntimeConfig = GameManager.instance.runtimeConfig,
            RunnerId = typeof(LobbySystem).ToString(),

            SessionConfig = QuantumDeterministicSessionConfigAsset.DefaultConfig,
            GameMode = DeterministicGameMode.Local,
            PlayerCount = 1,
        };
        // Any running session is shut down before the new one starts.
        if(QuantumRunner.Default is not null)
        {
            QuantumRunner.Default.Shutdown();
        }
        GameManager.instance.PlayBgm("BGM_Main");
        QuantumRunner.StartGame(arguments);
    }

    public override void OnEnabled(Frame f)
    {
        f.GetOrAddSingleton<LobbyComponent>();

        // Turning off every child first leaves LobbySystem_Ready as the only active stage.
        foreach (var childSystem in ChildSystems)
        {
            f.SystemDisable(childSystem.GetType());
        }

        f.SystemEnable<LobbySystem_Ready>();
    }

    public override void OnDisabled(Frame f)
    {
        f.RemoveSingleton<LobbyComponent>();
    }
}
