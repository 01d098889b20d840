// Stand-in for the engine's host-side runtime: the game a session runs. It builds the game's frame,
// systems and map entities from the runtime config and the asset database, steps the frame one tick
// at a time (every frame of this session is final, so it is verified and predicted at once), takes
// the players' input and joins, and hands the simulation's events to the views.
using Photon.Deterministic;
using Quantum.Allocator;
using Quantum.Core;
using UnityEngine;

namespace Quantum {
    public unsafe class QuantumGame : IDeterministicGame {
        readonly FrameContextUser _context;
        readonly int _local;
        readonly Input[] _inputs;
        readonly DeterministicInputFlags[] _flags;
        readonly RuntimePlayer[] _joining;
        readonly CallbackPollInput _poll;

        public FrameSet Frames { get; } = new FrameSet();
        public DeterministicSession Session { get; }

        /// <summary>A game of args.PlayerCount slots whose player localSlot is this machine's; the other slots are empty until joined.</summary>
        internal QuantumGame(SessionRunner runner, SessionRunner.Arguments args, int localSlot) {
            Session = new DeterministicSession(runner);
            _local = localSlot;
            _inputs = new Input[args.PlayerCount];
            _flags = new DeterministicInputFlags[args.PlayerCount];
            _joining = new RuntimePlayer[args.PlayerCount];
            _poll = new CallbackPollInput(this);
            for (var i = 0; i < _flags.Length; i++) {
                if (i != localSlot) _flags[i] = DeterministicInputFlags.PlayerNotPresent;
            }
            var assets = args.GameParameters.ResourceManager;
            var simulation = (SimulationConfig)assets.GetAsset(args.RuntimeConfig.SimulationConfig.Id);
            _context = new FrameContextUser(new FrameContext.Args {
                PlatformInfo = args.RunnerFactory.CreatePlatformInfo(),
                IsLocalPlayer = PlayerIsLocal,
                ResourceManager = assets,
                HeapConfig = new Heap.Config(Heap.Config.PAGE_SHIFT_SIZE_32KB, 128, 1),
                PhysicsConfig = simulation.Physics,
                NavigationConfig = simulation.Navigation,
                UsePhysics2D = true,
                UsePhysics3D = true,
                UseNavigation = true,
            }, SystemSetup.CreateSystems(args.RuntimeConfig, simulation).ToArray());
            var frame = new Frame(_context, args.RuntimeConfig, args.PlayerCount, args.SessionConfig.UpdateFPS) { IsVerified = true };
            Frames.Verified = Frames.Predicted = frame;
            _context.OnGameStart(frame);
            if (frame.Map != null) frame.Create(frame.Map.MapEntities, frame.Map);
            frame.InitSystems();
        }

        public bool PlayerIsLocal(PlayerRef player) => (int)player == _local;

        /// <summary>The local player joins with data; the frame adds it (raising OnPlayerAdded) on the next tick.</summary>
        public void AddPlayer(RuntimePlayer data) => _joining[_local] = data;

        /// <summary>Another machine's player takes a slot: it sends input from now on and joins with data on the next tick.</summary>
        internal void Join(int slot, RuntimePlayer data) {
            _flags[slot] = 0;
            _joining[slot] = data;
        }

        /// <summary>The slot's player stops sending input; the next tick sees it disconnected.</summary>
        internal void Leave(int slot) => _flags[slot] = DeterministicInputFlags.PlayerNotPresent;

        /// <summary>A remote player's input, kept for the following ticks until the next one arrives.</summary>
        internal void SetInput(int slot, Input input) => _inputs[slot] = input;

        /// <summary>One tick: the local input is polled, every slot's input and presence go into the frame, joins are added, the systems update.</summary>
        internal void Simulate() {
            var f = Frames.Verified;
            f.Number++;
            _poll.Input = default;
            QuantumCallback.Dispatcher.Publish(_poll);
            _inputs[_local] = _poll.Input;
            for (var i = 0; i < _inputs.Length; i++) {
                fixed (Input* input = &_inputs[i]) f.SetRawInput(i, _flags[i], (byte*)input);
            }
            _context.OnSimulationBegin();
            _context.OnFrameSimulationBegin(f);
            for (var i = 0; i < _joining.Length; i++) {
                var data = _joining[i];
                if (data == null) continue;
                _joining[i] = null;
                f.AddPlayer(i, data);
            }
            f.UpdateSystems();
            _context.OnFrameSimulationEnd();
            _context.OnSimulationEnd();
        }

        /// <summary>After the ticks of a host frame: the entity views follow the frame, the events go to their subscribers, the host's callbacks update.</summary>
        internal void UpdateView() {
            Object.FindObjectOfType<QuantumEntityViewUpdater>()?.UpdateViews(this);
            var events = _context.Events;
            for (var e = events.Head; e != null; e = events.Head) {
                events.Remove(e);
                e.Game = this;
                Host.Guard(() => QuantumEvent.Dispatcher.Publish(e));
                _context.ReleaseEvent(e);
            }
            foreach (var callbacks in Host.All<QuantumCallbacks>()) {
                if (callbacks.awoken && callbacks.enabled) Host.Guard(() => callbacks.OnUpdateView(this));
            }
        }

        /// <summary>Raises CallbackGameDestroyed while the frame exists, then frees the frame and its context.</summary>
        internal void Destroy() {
            Host.Guard(() => QuantumCallback.Dispatcher.Publish(new CallbackGameDestroyed(this)));
            Object.FindObjectOfType<QuantumEntityViewUpdater>()?.Release(this);
            var frame = Frames.Verified;
            Frames.Verified = Frames.Predicted = null;
            frame.Free();
            _context.Dispose();
        }

        public sealed class FrameSet {
            public Frame Verified { get; internal set; }
            public Frame Predicted { get; internal set; }
        }
    }

    /// <summary>The session a game runs in.</summary>
    public sealed class DeterministicSession {
        internal DeterministicSession(SessionRunner runner) => Runner = runner;

        public SessionRunner Runner { get; }
    }
}
