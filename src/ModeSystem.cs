/*
 * Base group for a game mode. Each instance listens for session start and destroy, and acts only
 * for the first session it sees and only when that session's runner id equals its type name. On
 * start it enables itself with a RoomComponent singleton, and on destroy it undoes both.
 */
using Quantum;
using System;

public abstract class ModeSystem : SystemMainThreadGroup
{
    IDisposable _disposableGameStarted;
    IDisposable _disposableGameDestroyed;
    QuantumGame _game;

    /// <summary>
    /// Full type name; the Start methods of the derived modes pass the same string as RunnerId.
    /// </summary>
    public string gameKey => GetType().ToString();

    protected ModeSystem(string name, params SystemMainThread[] children) : base(name, children)
    {
        // Subscriptions are released when this instance's session is destroyed, or in the finalizer.
        _disposableGameStarted = QuantumCallback.SubscribeManual<CallbackGameStarted>(OnGameStarted);
        _disposableGameDestroyed = QuantumCallback.SubscribeManual<CallbackGameDestroyed>(OnGameDestoryed);
    }

    ~ModeSystem()
    {
        _disposableGameStarted?.Dispose();
        _disposableGameDestroyed?.Dispose();
    }

    void OnGameStarted(CallbackGameStarted callback)
    {
        QuantumGame game = callback.Game;
        // Instances are made with their session, just before its start is raised, so the first
        // start seen is this instance's own session.
        _game ??= game;
        if(game != _game || (game.Session.Runner as SessionRunner).Id != gameKey)
        {
            return;
        }
        // Adds the configured local player, then enables this group on the predicted frame.
        game.AddPlayer(GameManager.instance.runtimePlayer);

        Frame frame = game.Frames.Predicted;
        frame.SystemEnable(GetType());

        // GetOrAdd creates the room singleton if it is missing; writing it back keeps the same
        // value.
        RoomComponent room = frame.GetOrAddSingleton<RoomComponent>();
        frame.SetSingleton<RoomComponent>(room);
    }

    void OnGameDestoryed(CallbackGameDestroyed callback)
    {
        QuantumGame game = callback.Game;
        if(game != _game)
        {
            return;
        }
        // The subscriptions are dropped for this instance's session even when the runner id does
        // not match.
        _disposableGameStarted?.Dispose();
        _disposableGameDestroyed?.Dispose();
        _disposableGameStarted = null;
        _disposableGameDestroyed = null;

        if((game.Session.Runner as SessionRunner).Id != gameKey)
        {
            return;
        }
        
        Frame frame = game.Frames.Predicted;
        if(frame == null)
        {
            return;
        }

        frame.SystemDisable(GetType());
        frame.RemoveSingleton<RoomComponent>();
    }
}
