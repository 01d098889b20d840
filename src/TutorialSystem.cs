/*
 * Mode group for the tutorial, built like the lobby group. Start launches a local one-player
 * session tagged with this type's name, and OnEnabled turns off the children and begins with
 * TutorialSystem_Start. OnDisabled ends the tutorial in GameManager before removing the lobby
 * singleton.
 */
using Quantum;
using UnityEngine.Scripting;
using Photon.Deterministic;
using Quantum.Collections;

[Preserve]
public class TutorialSystem : ModeSystem
{
    public TutorialSystem(string name, params SystemMainThread[] children) : base(name, children)
    {
    }

    public static void Start()
    {
        // RunnerId must equal gameKey so that ModeSystem enables this group when the session
        // starts.
        var arguments = new SessionRunner.Arguments
        {
            RunnerFactory = QuantumRunnerUnityFactory.DefaultFactory,
            GameParameters = QuantumRunnerUnityFactory.CreateGameParameters,

            RuntimeConfig = GameManager.instance.runtimeConfig,
            RunnerId = typeof(TutorialSystem).ToString(),

            SessionConfig = QuantumDeterministicSessionConfigAsset.DefaultConfig,
            GameMode = DeterministicGameMode.Local,
            PlayerCount = 1,
        };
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

        // Every child is turned off so that only the start stage runs.
        foreach (var childSystem in ChildSystems)
        {
            f.SystemDisable(childSystem.GetType());
        }

        f.SystemEnable<TutorialSystem_Start>();
    }

    public override void OnDisabled(Frame f)
    {
        GameManager.instance.EndTutorial();
        f.RemoveSingleton<LobbyComponent>();
    }
}
