// Stand-in for the engine's host-side runtime: what a session gets from this host. The factory makes
// runners that a hidden behaviour updates on the host's frame loop, the platform a game's frames run
// on (memory, one simulation thread) and the game parameters (the asset database of QuantumUnityDB).
using System;
using System.Linq;
using Photon.Deterministic;
using UnityEngine;

namespace Quantum {
    public class QuantumRunnerUnityFactory {
        public static readonly QuantumRunnerUnityFactory DefaultFactory = new QuantumRunnerUnityFactory();

        public static QuantumGameStartParameters CreateGameParameters =>
            new QuantumGameStartParameters { ResourceManager = QuantumUnityDB.Global.ResourceManager };

        internal SessionRunner CreateRunner() {
            var runner = new QuantumRunner { HostObject = new GameObject("QuantumRunner") };
            runner.HostObject.AddComponent<RunnerBehaviour>().Runner = runner;
            return runner;
        }

        internal DeterministicPlatformInfo CreatePlatformInfo() =>
            new DeterministicPlatformInfo { Allocator = new Native.Allocator(), TaskRunner = new TaskRunner(), CoreCount = 1 };

        sealed class RunnerBehaviour : MonoBehaviour {
            internal SessionRunner Runner;

            void Update() => Runner.Update();
        }

        /// <summary>Runs the simulation's worker actions on the thread pool.</summary>
        sealed class TaskRunner : IDeterministicPlatformTaskRunner {
            System.Threading.Tasks.Task[] _tasks = Array.Empty<System.Threading.Tasks.Task>();

            public void Schedule(Action[] delegates) => _tasks = delegates.Select(System.Threading.Tasks.Task.Run).ToArray();

            public bool PollForComplete() => _tasks.All(t => t.IsCompleted);

            public void Dispose() => System.Threading.Tasks.Task.WaitAll(_tasks);
        }
    }

    /// <summary>What a game is started with besides its arguments: the asset database its frames find assets in.</summary>
    public class QuantumGameStartParameters {
        public IResourceManager ResourceManager;
    }
}
