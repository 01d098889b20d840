namespace Quantum {
  using System.Linq;
  using Photon.Deterministic;
  using Quantum.Prototypes;

  /// <summary>
  /// The game's data, built in code (there is no editor): the runtime config sessions start with and
  /// the assets it refers to, each with a fixed guid and a path. Configs refer to assets by AssetRef;
  /// the host finds an entity's view prefab by the path of its View asset.
  /// Layout: the tutorial's room around x = -20, the lobby's and the match's around x = 0, the floor's
  /// top at y = -3.5, where players stand (a player's position is at its feet).
  /// </summary>
  public static class GameData {
    const long SimulationConfigId = 1, GameConfigId = 2, PlayerConfigId = 3, MapId = 4, PlayerPrototypeId = 5,
      TutorPrototypeId = 6, SwordPrototypeId = 7, PlayerViewId = 8, SwordViewId = 9, MatchPointViewId = 10;

    // Physics layers: the scenery, players and swords. The game looks up "Player" by name.
    const int Default = 0, Player = 1, Sword = 2;

    public static RuntimeConfig CreateRuntimeConfig() => new RuntimeConfig {
      SimulationConfig = new AssetRef<SimulationConfig>(SimulationConfigId),
      Map = new AssetRef<Map>(MapId),
      gameConfig = new AssetRef<GameConfig>(GameConfigId),
      playerConfig = new AssetRef<PlayerConfig>(PlayerConfigId),
    };

    /// <summary>
    /// New instances of every asset of the game, for a resource manager to load.
    /// </summary>
    public static AssetObject[] CreateAssets() {
      var physics = new PhysicsCommon.Config { Layers = new[] { "Default", "Player", "Sword" }, LayerMatrix = new int[32] };
      // Players and swords hit the scenery only: players pass each other (the match's ghosts walk into
      // each other's spots) and swords.
      physics.LayerMatrix[Default] = 1 << Default | 1 << Player | 1 << Sword;
      physics.LayerMatrix[Player] = 1 << Default;
      physics.LayerMatrix[Sword] = 1 << Default;

      var sword = Entity(SwordPrototypeId, "Prototypes/Sword", new Transform2DPrototype(), Body(),
        Collider(Box(4, 1, 0, 0), Sword), new SwordComponentPrototype(), View(SwordViewId));

      return new AssetObject[] {
        Named(new SimulationConfig { Physics = physics }, SimulationConfigId, "SimulationConfig"),
        Named(new GameConfig {
          tutorialSpawnPosition = V(-320, -35),
          tutorialReadyPosition = V(-240, -35),
          tutorialTutorPosition = V(-160, -35),
          tutorialSwordPosition = V(-200, 10),
          playerSpawnPosition = V(-110, -35),
          playerReadyPosition = V(-50, -35),
          playerMatchPosition = V(-15, -35),
          swordPrototype = sword,
          swordSpawnPosition = V(0, 10),
          // A kill plays at a quarter speed; the close-up lasts 2 s after the cut player lands.
          highlightRate = FP._0_25,
          highlightDuration = 2,
          highlightOffset = V(0, 5),
          highlightCameraSize = 2f,
        }, GameConfigId, "GameConfig"),
        Named(new PlayerConfig {
          playerPrototype = new AssetRef<EntityPrototype>(PlayerPrototypeId),
          tutorPrototype = new AssetRef<EntityPrototype>(TutorPrototypeId),
          speed = 4,
          // Forces act for one tick (1/60 s) on a body of mass 1: a jump starts at 7 units/s (about
          // 2.4 units high, onto the platforms), a knockback at 6.
          jumpPower = 420,
          attackDelay = 0,
          attackRecovery = FP._0_50,
          // The swing reaches 1.2 units ahead of a player facing right.
          shape = Box(6, 4, 6, 5),
          parryingTime = FP._0_25,
          knockbackPower = 360,
          swordSpawnPos = V(5, 10),
          swordPrototype = sword,
          swordGrabArea = Box(5, 5, 0, 5),
        }, PlayerConfigId, "PlayerConfig"),
        PlayerPrototype(PlayerPrototypeId, "Prototypes/Player"),
        PlayerPrototype(TutorPrototypeId, "Prototypes/Tutor", new TutorComponentPrototype()),
        sword,
        Named(new EntityView(), PlayerViewId, "Views/Player"),
        Named(new EntityView(), SwordViewId, "Views/Sword"),
        Named(new EntityView(), MatchPointViewId, "Views/MatchPoint"),
        Named(new Map {
          MapEntities = new[] {
            // The floor under both rooms, with room to walk in from beyond the walls.
            Set(At(-100, -40), Collider(Box(240, 5, 0, 0), Default), new GroundComponentPrototype()),
            // One-way platforms in the match's room.
            Set(At(-45, -15), Collider(Box(15, 1, 0, 0), Default), new GroundComponentPrototype { isPlatform = true }),
            Set(At(45, -15), Collider(Box(15, 1, 0, 0), Default), new GroundComponentPrototype { isPlatform = true }),
            // Walls: the tutorial's left, the lobby's and match's right, and between the rooms a Trap
            // wall, open while the lobby is played.
            Wall(-305, WallLayer.Default),
            Wall(-100, WallLayer.Trap),
            Wall(100, WallLayer.Default),
            // The lobby's match point: confirming there starts a match.
            Set(At(0, -30), new PhysicsCollider2DPrototype { ShapeConfig = Box(10, 5, 0, 0), Layer = Default, IsTrigger = true },
              new InteractComponentPrototype(), View(MatchPointViewId)),
          },
        }, MapId, "Map"),
      };
    }

    /// <summary>
    /// A player: a body standing on its feet, told of its ground contacts and of the interactables it
    /// enters and leaves.
    /// </summary>
    static EntityPrototype PlayerPrototype(long guid, string path, params ComponentPrototype[] more) =>
      Entity(guid, path, new ComponentPrototype[] {
        new Transform2DPrototype(), Body(), Collider(Box(3, 5, 0, 5), Player),
        new PhysicsCallbacks2DPrototype {
          CallbackFlags = CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit |
                          CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit
        },
        new PlayerComponentPrototype(), View(PlayerViewId),
      }.Concat(more).ToArray());

    static ComponentPrototypeSet Wall(int x, WallLayer layer) =>
      Set(At(x, 0), Collider(Box(5, 100, 0, 0), Default), new WallComponentPrototype { layer = layer });

    static T Named<T>(T asset, long guid, string path) where T : AssetObject {
      asset.Guid = guid;
      asset.Path = path;
      return asset;
    }

    static EntityPrototype Entity(long guid, string path, params ComponentPrototype[] components) =>
      Named(new EntityPrototype { Container = Set(components) }, guid, path);

    static ComponentPrototypeSet Set(params ComponentPrototype[] components) => new ComponentPrototypeSet { Components = components };

    static PhysicsBody2DPrototype Body() => new PhysicsBody2DPrototype {
      Config = PhysicsBody2D.ConfigFlags.FreezeRotation | PhysicsBody2D.ConfigFlags.ResetInertiaOnAdded | PhysicsBody2D.ConfigFlags.ResetCenterOfMassOnAdded,
      Drag = 0,
      AngularDrag = 0,
    };

    static PhysicsCollider2DPrototype Collider(Shape2DConfig shape, int layer) => new PhysicsCollider2DPrototype { ShapeConfig = shape, Layer = layer };

    static ViewPrototype View(long guid) => new ViewPrototype { Current = new AssetRef<EntityView>(guid) };

    static Transform2DPrototype At(int x, int y) => new Transform2DPrototype { Position = V(x, y) };

    /// <summary>
    /// A box of half extents (x, y) centred at (offsetX, offsetY); all in tenths of a unit.
    /// </summary>
    static Shape2DConfig Box(int x, int y, int offsetX, int offsetY) =>
      new Shape2DConfig { ShapeType = Shape2DType.Box, BoxExtents = V(x, y), PositionOffset = V(offsetX, offsetY) };

    /// <summary>
    /// A vector given in tenths of a unit.
    /// </summary>
    static FPVector2 V(int x, int y) => new FPVector2((FP)x / 10, (FP)y / 10);
  }
}
