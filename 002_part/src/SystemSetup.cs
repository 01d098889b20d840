using System.Collections.Generic;
using Quantum;

/// <summary>
/// The game's system list. Each session gets new instances, since systems keep per-session state.
/// </summary>
public static class SystemSetup
{
    public static List<SystemBase> CreateSystems(RuntimeConfig runtimeConfig, SimulationConfig simulationConfig)
    {
        return new List<SystemBase>
        {
            // MISSING engine system: the 2D physics step (with its collision callbacks raised as signals); none exists in 001_Quantum/src yet.
            // MISSING engine system: the 3D physics step; none exists in 001_Quantum/src yet.
            // MISSING engine system: the navigation step; none exists in 001_Quantum/src yet.
            new Quantum.Core.PlayerConnectedSystem(),

            new MainSystem(),
            new PlayerSystem(),
            new GroundSystem(),
            new WallSystem(),

            new TutorialSystem(nameof(TutorialSystem), new TutorialSystem_Start(), new TutorialSystem_Play(), new TutorialSystem_End()) { StartEnabled = false },
            new LobbySystem(nameof(LobbySystem), new LobbySystem_Ready(), new LobbySystem_Play(), new LobbySystem_Match()) { StartEnabled = false },
            new GameSystem(nameof(GameSystem), new GameSystem_Init(), new GameSystem_Ready(), new GameSystem_Get(), new GameSystem_Set(),
                new GameSystem_Start(), new GameSystem_End(), new GameSystem_Cancel(), new GameSystem_Runaway()) { StartEnabled = false },
        };
    }
}
