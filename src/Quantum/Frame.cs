namespace Quantum {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;
  using Quantum.Physics2D;
  using Quantum.Physics3D;

  /// <summary>
  /// The game's frame: the engine's <see cref="FrameBase"/> with the game's components, globals,
  /// signals, events, runtime config and players. Frame.Systems.cs holds the part that runs the
  /// systems.
  /// </summary>
  public unsafe partial class Frame : FrameBase {
    readonly int _updateRate;
    readonly EntitiesConfig _entitiesConfig;
    _globals_* _globals;
    RuntimeConfig _runtimeConfig;
    RuntimePlayer[] _playerData;
    Map _map;

    public FrameSignals Signals;
    public FrameEvents Events;

    /// <summary>
    /// Registers the engine's components and then the game's, so their ids are fixed before any
    /// frame lays out its component buffers.
    /// </summary>
    static Frame() {
      ComponentTypeId.Reset(ComponentTypeId.BuiltInComponentCount + 11)
        .AddBuiltInComponents()
        .Add<GameComponent>(GameComponent.Serialize, null, GameComponent.OnRemoved, ComponentFlags.Singleton)
        .Add<GroundComponent>(new ComponentCallbacks(GroundComponent.Serialize))
        .Add<InteractComponent>(new ComponentCallbacks(InteractComponent.Serialize))
        .Add<LobbyComponent>(new ComponentCallbacks(LobbyComponent.Serialize), ComponentFlags.Singleton)
        .Add<MainComponent>(new ComponentCallbacks(MainComponent.Serialize), ComponentFlags.Singleton)
        .Add<PlayerComponent>(new ComponentCallbacks(PlayerComponent.Serialize))
        .Add<PlayerForceMove>(new ComponentCallbacks(PlayerForceMove.Serialize))
        .Add<RoomComponent>(new ComponentCallbacks(RoomComponent.Serialize), ComponentFlags.Singleton)
        .Add<SwordComponent>(new ComponentCallbacks(SwordComponent.Serialize))
        .Add<TutorComponent>(new ComponentCallbacks(TutorComponent.Serialize))
        .Add<WallComponent>(new ComponentCallbacks(WallComponent.Serialize))
        .Finish();
    }

    /// <summary>
    /// A frame of a session with <paramref name="playerCount"/> players (at most
    /// <see cref="_globals_.MAX_PLAYERS"/>) simulated <paramref name="updateRate"/> times a second.
    /// </summary>
    public Frame(FrameContextUser context, RuntimeConfig runtimeConfig, int playerCount, int updateRate, EntitiesConfig entitiesConfig = null)
      : base(context, playerCount, Input.SIZE) {
      if (playerCount > _globals_.MAX_PLAYERS) {
        throw new ArgumentOutOfRangeException(nameof(playerCount), playerCount, $"At most {_globals_.MAX_PLAYERS} players");
      }
      _updateRate = updateRate;
      _entitiesConfig = entitiesConfig ?? new EntitiesConfig();
      _runtimeConfig = runtimeConfig;
      _playerData = new RuntimePlayer[playerCount];
      _globals = (_globals_*)context.Allocator.AllocAndClear(sizeof(_globals_), _globals_.ALIGNMENT);
      Unsafe = new FrameBaseUnsafe(this);
      Physics2D = new PhysicsEngine2D.Api(this, context.TaskContext.ThreadCount);
      Physics3D = new PhysicsEngine3D.Api(this, context.TaskContext.ThreadCount);
      Signals = new FrameSignals(this);
      Events = new FrameEvents(this);
      Initialize(this, _entitiesConfig);
      InitSystemSignals();
      _globals->DeltaTime = FP._1 / updateRate;
      _globals->InputNumber = -1;
      if (context.PhysicsConfig != null) {
        _globals->PhysicsSettings = new PhysicsSceneSettings(context.PhysicsConfig);
      }
      if (runtimeConfig.Map.IsValid) {
        Map = FindAsset(runtimeConfig.Map);
      }
    }

    public _globals_* Global => _globals;
    public RuntimeConfig RuntimeConfig => _runtimeConfig;
    public int PlayerConnectedCount => _globals->PlayerConnectedCount;

    public override int UpdateRate => _updateRate;
    public override FP DeltaTime { get => _globals->DeltaTime; set => _globals->DeltaTime = value; }
    public override CommitCommandsModes CommitCommandsMode => _entitiesConfig.CommitCommandsMode;
    public override PhysicsSceneSettings* PhysicsSceneSettings => &_globals->PhysicsSettings;
    public override NavMeshRegionMask* NavMeshRegionMask => &_globals->NavMeshRegions;
    public override FrameMetaData* FrameMetaData => &_globals->FrameMetaData;
    protected override PhysicsEngineState* _physicsState2D => &_globals->PhysicsState2D;
    protected override PhysicsEngineState* _physicsState3D => &_globals->PhysicsState3D;

    public override Map Map {
      get => _map;
      set {
        _map = value;
        _globals->Map = value;
      }
    }

    /// <summary>
    /// The data the player joined with, or null for a player not added (yet).
    /// </summary>
    public RuntimePlayer GetPlayerData(PlayerRef player) {
      int index = player;
      return (uint)index < (uint)_playerData.Length ? _playerData[index] : null;
    }

    /// <summary>
    /// Stores the data a player joins with and raises OnPlayerAdded; firstTime is false when the
    /// player had data already.
    /// </summary>
    public void AddPlayer(PlayerRef player, RuntimePlayer data) {
      int index = player;
      if ((uint)index >= (uint)_playerData.Length) {
        throw new ArgumentOutOfRangeException(nameof(player), player, null);
      }
      var firstTime = _playerData[index] == null;
      _playerData[index] = data;
      Signals.OnPlayerAdded(player, firstTime);
    }

    /// <summary>
    /// The player's input in this frame, or null for no such player. On the first call of a frame
    /// every player's input takes the button states of the frame's raw input, so a button's
    /// WasPressed holds on the frame it went down.
    /// </summary>
    public Input* GetPlayerInput(PlayerRef player) {
      int index = player;
      if ((uint)index >= (uint)PlayerCount) {
        return null;
      }
      var inputs = (Input*)_globals->Inputs;
      if (_globals->InputNumber != Number) {
        _globals->InputNumber = Number;
        for (int i = 0; i < PlayerCount; ++i) {
          inputs[i].Update(Number, (Input*)GetRawInput(i));
        }
      }
      return inputs + index;
    }

    public override void Free() {
      base.Free();
      Context.Allocator.Free(_globals);
      _globals = null;
    }
  }
}
