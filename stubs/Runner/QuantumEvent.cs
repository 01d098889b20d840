// Stand-in for the engine's host-side runtime: the static dispatcher of the simulation's events, to
// which view scripts subscribe; a session publishes a tick's events after it.
namespace Quantum {
    public static class QuantumEvent {
        static EventDispatcher _dispatcher;

        /// <summary>Every event type of the game, indexed by its ID.</summary>
        internal static EventDispatcher Dispatcher => _dispatcher ??= new HostDispatcher();

        /// <summary>The handler runs while the listener lives; a disabled behaviour is skipped.</summary>
        public static DispatcherSubscription Subscribe<T>(object listener, DispatchableHandler<T> handler) where T : EventBase =>
            Dispatcher.Subscribe(listener, handler);

        public static bool UnsubscribeListener(object listener) => Dispatcher.UnsubscribeListener(listener);

        sealed class HostDispatcher : EventDispatcher {
            internal HostDispatcher() : base(Frame.FrameEvents.TypeToId) {
            }

            protected override ListenerStatus GetListenerStatus(object listener, uint flags) => QuantumCallback.Status(listener);
        }
    }
}
