// Stand-in for the engine's host-side runtime: a session runner starts a game from its arguments and
// runs it on the host's frame loop, one tick per update period of the session config. A local game
// has its one player; an online game plays through the room of the Photon.Realtime stand-in: the
// room's second player takes the other slot, its input comes from the room's queue, its leaving
// disconnects it, and a dropped connection raises CallbackPluginDisconnect.
using System.Collections.Generic;
using Photon.Deterministic;
using Photon.Realtime;
using UnityEngine;

namespace Quantum {
    public class SessionRunner {
        public class Arguments {
            public QuantumRunnerUnityFactory RunnerFactory;
            public QuantumGameStartParameters GameParameters;
            public RuntimeConfig RuntimeConfig;
            public string RunnerId;
            public DeterministicSessionConfig SessionConfig;
            public DeterministicGameMode GameMode;
            public int PlayerCount;
            /// <summary>The local client's user id in the room (online).</summary>
            public string ClientId;
            public QuantumNetworkCommunicator Communicator;
        }

        /// <summary>Running sessions, oldest first.</summary>
        internal static readonly List<SessionRunner> Running = new List<SessionRunner>();

        readonly Dictionary<string, int> _slots = new Dictionary<string, int>();
        Room _room;
        int _remote = -1;
        float _period, _time;
        bool _busy, _stopped, _shutdown;
        internal GameObject HostObject;

        public string Id { get; private set; }
        public QuantumGame Game { get; private set; }
        public QuantumNetworkCommunicator Communicator { get; private set; }

        /// <summary>Makes the runner with the arguments' factory, builds the game and raises CallbackGameStarted.</summary>
        public static SessionRunner Start(Arguments arguments) {
            var runner = arguments.RunnerFactory.CreateRunner();
            runner.Run(arguments);
            return runner;
        }

        void Run(Arguments args) {
            Id = args.RunnerId;
            Communicator = args.Communicator;
            _period = 1f / args.SessionConfig.UpdateFPS;
            var local = 0;
            if (args.GameMode == DeterministicGameMode.Multiplayer) {
                _room = Communicator.NetworkClient.CurrentRoom;
                for (var i = 0; i < _room.Players.Count; i++) {
                    if (_room.Players[i] == args.ClientId) local = i;
                }
            }
            Game = new QuantumGame(this, args, local);
            Running.Add(this);
            if (_room != null) {
                _slots[args.ClientId] = local;
                foreach (var user in _room.Players) OnJoined(user);
                _room.PlayerJoined += OnJoined;
                _room.PlayerLeft += OnLeft;
                _room.Dropped += OnDropped;
            }
            Host.Guard(() => QuantumCallback.Dispatcher.Publish(new CallbackGameStarted(Game)));
        }

        /// <summary>A user in the room takes the next slot, up to the player count, and joins with default data.</summary>
        void OnJoined(string user) {
            if (_slots.ContainsKey(user) || _slots.Count >= Game.Frames.Verified.PlayerCount) return;
            var slot = 0;
            while (_slots.ContainsValue(slot)) slot++;
            _slots[user] = _remote = slot;
            Game.Join(slot, new RuntimePlayer());
        }

        void OnLeft(string user) {
            if (_slots.TryGetValue(user, out var slot) && slot == _remote) Game.Leave(slot);
        }

        void OnDropped() {
            _stopped = true;
            Host.Guard(() => QuantumCallback.Dispatcher.Publish(new CallbackPluginDisconnect(Game, "서버와의 연결이 끊어졌습니다")));
        }

        /// <summary>Called once per host frame: the ticks due by the unscaled time, then the views, events and callbacks.</summary>
        internal void Update() {
            if (Game == null || _stopped) return;
            _busy = true;
            try {
                _time += Time.unscaledDeltaTime;
                while (_time >= _period && !_shutdown && !_stopped) {
                    _time -= _period;
                    if (_remote >= 0 && _room.RemoteInput.Count > 0) Game.SetInput(_remote, (Input)_room.RemoteInput.Dequeue());
                    Game.Simulate();
                }
                if (!_shutdown) Game.UpdateView();
            } finally {
                _busy = false;
                if (_shutdown) Shutdown();
            }
        }

        /// <summary>Ends the game (CallbackGameDestroyed, then its frame is freed); asked during the runner's own update, it happens at its end.</summary>
        public void Shutdown(ShutdownCause cause = ShutdownCause.NotSpecified) {
            if (Game == null) return;
            _shutdown = true;
            if (_busy) return;
            Running.Remove(this);
            if (_room != null) {
                _room.PlayerJoined -= OnJoined;
                _room.PlayerLeft -= OnLeft;
                _room.Dropped -= OnDropped;
            }
            var game = Game;
            Game = null;
            game.Destroy();
            Object.Destroy(HostObject);
        }
    }

    public enum ShutdownCause {
        NotSpecified,
    }
}
