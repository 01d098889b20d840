// Stand-in for the engine's host-side session config asset: how many ticks a second sessions simulate.
namespace Quantum {
    public class QuantumDeterministicSessionConfigAsset : QuantumGlobalScriptableObject<QuantumDeterministicSessionConfigAsset> {
        public DeterministicSessionConfig Config = new DeterministicSessionConfig();

        public static DeterministicSessionConfig DefaultConfig => Global.Config;
    }

    public class DeterministicSessionConfig {
        public int UpdateFPS = 60;
    }
}
