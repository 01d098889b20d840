// Stand-in for the engine's host-side runtime: the host's session runner, with the running sessions
// reached statically (the latest started one is the default).
namespace Quantum {
    public class QuantumRunner : SessionRunner {
        public static QuantumRunner Default => Running.Count > 0 ? (QuantumRunner)Running[Running.Count - 1] : null;
        public static QuantumGame DefaultGame => Default?.Game;

        public static QuantumRunner StartGame(Arguments arguments) => (QuantumRunner)Start(arguments);

        public static void ShutdownAll() {
            foreach (var runner in Running.ToArray()) runner.Shutdown();
        }
    }
}
