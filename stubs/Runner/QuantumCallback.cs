// Stand-in for the engine's host-side runtime: the callbacks a session raises (input polling, game
// started and destroyed, connection lost) and the static dispatcher that scripts subscribe to.
using System;
using System.Collections.Generic;
using Photon.Deterministic;

namespace Quantum {
    public static class QuantumCallback {
        internal static readonly CallbackDispatcher Dispatcher = new HostDispatcher();

        /// <summary>The handler runs while the listener lives; a disabled behaviour is skipped.</summary>
        public static DispatcherSubscription Subscribe<T>(object listener, DispatchableHandler<T> handler) where T : CallbackBase =>
            Dispatcher.Subscribe(listener, handler);

        /// <summary>The handler runs until the result is disposed; with a game, only for that game's callbacks.</summary>
        public static IDisposable SubscribeManual<T>(DispatchableHandler<T> handler, QuantumGame game = null, bool once = false) where T : CallbackBase =>
            Dispatcher.SubscribeManual(handler, once, game == null ? null : g => g == game);

        /// <summary>A destroyed host object is a dead listener, a disabled behaviour an inactive one.</summary>
        internal static DispatcherBase.ListenerStatus Status(object listener) {
            if (listener is UnityEngine.Object o) {
                if (!o) return DispatcherBase.ListenerStatus.Dead;
                if (o is UnityEngine.Behaviour b && !b.enabled) return DispatcherBase.ListenerStatus.Inactive;
            }
            return DispatcherBase.ListenerStatus.Active;
        }

        sealed class HostDispatcher : CallbackDispatcher {
            internal HostDispatcher() : base(new Dictionary<Type, int> {
                [typeof(CallbackPollInput)] = CallbackPollInput.Id,
                [typeof(CallbackGameStarted)] = CallbackGameStarted.Id,
                [typeof(CallbackGameDestroyed)] = CallbackGameDestroyed.Id,
                [typeof(CallbackPluginDisconnect)] = CallbackPluginDisconnect.Id,
            }) {
            }

            protected override ListenerStatus GetListenerStatus(object listener, uint flags) => Status(listener);
        }
    }

    /// <summary>Raised every tick for the local player's input; a handler sets it.</summary>
    public sealed class CallbackPollInput : CallbackBase {
        internal const int Id = 0;
        internal Input Input;

        internal CallbackPollInput(QuantumGame game) : base(Id, game) {
        }

        public void SetInput(Input input) => Input = input;
    }

    /// <summary>Raised once the game's frame and systems are ready, before its first tick.</summary>
    public sealed class CallbackGameStarted : CallbackBase {
        internal const int Id = 1;

        internal CallbackGameStarted(QuantumGame game) : base(Id, game) {
        }

        public new QuantumGame Game => (QuantumGame)base.Game;
    }

    /// <summary>Raised when the game shuts down, while its frame still exists.</summary>
    public sealed class CallbackGameDestroyed : CallbackBase {
        internal const int Id = 2;

        internal CallbackGameDestroyed(QuantumGame game) : base(Id, game) {
        }

        public new QuantumGame Game => (QuantumGame)base.Game;
    }

    /// <summary>Raised when an online game's connection is lost; the game stops simulating.</summary>
    public sealed class CallbackPluginDisconnect : CallbackBase {
        internal const int Id = 3;

        internal CallbackPluginDisconnect(QuantumGame game, string reason) : base(Id, game) {
            Reason = reason;
        }

        public string Reason { get; }
    }
}
