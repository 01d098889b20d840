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
            new Quantum.Core.PlayerConnectedSystem(),
            new Quantum.Physics2D.Systems.PhysicsSystem2D(),
            new Quantum.Physics3D.Systems.PhysicsSystem3D(),
            new Quantum.Systems.NavigationSystem(),

            new MainSystem(),
            new PlayerSystem(),
            new GroundSystem(),
            new WallSystem(),

            new TutorialSystem(nameof(TutorialSystem), new TutorialSystem_Start(), new TutorialSystem_Play(), new TutorialSystem_End()) { StartEnabled = false },
            new LobbySystem(nameof(LobbySystem), new LobbySystem_Ready(), new LobbySystem_Play(), new LobbySystem_Match()) { StartEnabled = false },
            // The search stage starts off, so outside a match GameManager sees it off and Escape opens the menu;
            // GameSystem.OnEnabled enables it.
            new GameSystem(nameof(GameSystem), new GameSystem_Init { StartEnabled = false }, new GameSystem_Ready(), new GameSystem_Get(), new GameSystem_Set(),
                new GameSystem_Start(), new GameSystem_End(), new GameSystem_Cancel(), new GameSystem_Runaway()) { StartEnabled = false },
        };
    }
}
