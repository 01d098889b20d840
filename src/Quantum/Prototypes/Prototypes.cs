namespace Quantum.Prototypes {
  using System;
  using Photon.Deterministic;
  using Quantum;
  using Quantum.Core;
  using UnityEngine;
  /// <summary>
  /// User defined prototype for <see cref="Quantum.GameComponent"/>.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.GameComponent))]
  public unsafe partial class GameComponentPrototype : ComponentPrototype<Quantum.GameComponent> {
    /// <summary>
    /// User defined prototype converter for <see cref="Quantum.GameComponent"/>.
    /// </summary>
    [DynamicCollection]
    public IngameEntityPrototype[] ingameEntityList = new IngameEntityPrototype[0];
    /// <summary>
    /// Scene references, resolved to runtime entities during Materialize.
    /// </summary>
    public MapEntityId              winnerEntity;
    public MapEntityId              loserEntity;
    /// <summary>
    /// Add GameComponent to entity using the prototype.
    /// </summary>
    public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      // Start from a zeroed component so fields the prototype does not set stay default.
      var component = new Quantum.GameComponent();
      Materialize((Quantum.Frame)f, ref component, in context);
      // True only when the component was newly added; replacing an existing one returns false.
      return f.Set(entity, component) == SetResult.ComponentAdded;
    }
    
    /// <summary>
    /// Materialize the prototype into component.
    /// </summary>
    public void Materialize(Frame frame, ref Quantum.GameComponent result, in PrototypeMaterializationContext context = default) {
      {
        // An empty prototype list leaves the handle default instead of allocating an empty list on
        // the frame heap.
        if (ingameEntityList.Length == 0) {
          result.ingameEntityList = default;
        } else {
          // The list is allocated on the frame heap with capacity equal to the prototype count, so
          // each entry is added once in order.
          var list = frame.AllocateList(out result.ingameEntityList, ingameEntityList.Length);
          for (int i = 0; i < ingameEntityList.Length; i++) {
            // Each element starts from default so no values carry over from the previous
            // iteration.
            Quantum.IngameEntity tmp = default;
            ingameEntityList[i].Materialize(frame, ref tmp, in context);
            list.Add(tmp);
          }
        }
      }
      // Map entity ids are translated through the materialization context into live EntityRefs.
      PrototypeValidator.FindMapEntity(winnerEntity, context, out result.winnerEntity);
      PrototypeValidator.FindMapEntity(loserEntity, context, out result.loserEntity);
    }

  }

  /// <summary>
  /// User defined prototype for <see cref="Quantum.GroundComponent"/>.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.GroundComponent))]
  public unsafe partial class GroundComponentPrototype : ComponentPrototype<Quantum.GroundComponent> {
    /// <summary>
    /// User defined prototype converter for <see cref="Quantum.GroundComponent"/>.
    /// </summary>
    public QBoolean isPlatform;
    /// <summary>
    /// Sorting order is copied through unchanged.
    /// </summary>
    public Int32    sortingOrder;
    /// <summary>
    /// Add GroundComponent to entity using the prototype.
    /// </summary>
    public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      // Same add pattern as the other prototypes: build, materialize, then set on the entity.
      var component = new Quantum.GroundComponent();
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == SetResult.ComponentAdded;
    }
    
    /// <summary>
    /// Materialize the prototype into component.
    /// </summary>
    public void Materialize(Frame frame, ref Quantum.GroundComponent result, in PrototypeMaterializationContext context = default) {
      // Plain value copy; this prototype holds no entity references.
      result.isPlatform = this.isPlatform;
      result.sortingOrder = this.sortingOrder;
    }

  }

  /// <summary>
  /// User defined prototype for <see cref="Quantum.IngameEntity"/>.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.IngameEntity))]
  public unsafe partial class IngameEntityPrototype : StructPrototype {
    /// <summary>
    /// User defined prototype converter for <see cref="Quantum.IngameEntity"/>.
    /// </summary>
    public MapEntityId playerEntity;
    /// <summary>
    /// Both ready references are resolved through the context, the same way as the player
    /// reference.
    /// </summary>
    public MapEntityId readySelfEntity;
    public MapEntityId readyOtherEntity;
    
    /// <summary>
    /// Materialize the prototype into component.
    /// </summary>
    public void Materialize(Frame frame, ref Quantum.IngameEntity result, in PrototypeMaterializationContext context = default) {
      // Each id is resolved independently, so any one of them may end up as a default reference.
      PrototypeValidator.FindMapEntity(playerEntity, context, out result.playerEntity);
      PrototypeValidator.FindMapEntity(readySelfEntity, context, out result.readySelfEntity);
      PrototypeValidator.FindMapEntity(readyOtherEntity, context, out result.readyOtherEntity);
    }

  }

  /// <summary>
  /// User defined prototype for <see cref="Quantum.InteractComponent"/>.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.InteractComponent))]
  public unsafe partial class InteractComponentPrototype : ComponentPrototype<Quantum.InteractComponent> {
    /// <summary>
    /// User defined prototype converter for <see cref="Quantum.InteractComponent"/>.
    /// </summary>
    [UnityEngine.HideInInspector]
    public Int32 _empty_prototype_dummy_field_;
    /// <summary>
    /// Add InteractComponent to entity using the prototype.
    /// </summary>
    public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      // The component carries no data; adding it works purely as a marker on the entity.
      var component = new Quantum.InteractComponent();
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == SetResult.ComponentAdded;
    }
    
    /// <summary>
    /// Materialize the prototype into component.
    /// </summary>
    public void Materialize(Frame frame, ref Quantum.InteractComponent result, in PrototypeMaterializationContext context = default) {
    }

  }

  /// <summary>
  /// User defined prototype for <see cref="Quantum.LobbyComponent"/>.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.LobbyComponent))]
  public unsafe partial class LobbyComponentPrototype : ComponentPrototype<Quantum.LobbyComponent> {
    /// <summary>
    /// User defined prototype converter for <see cref="Quantum.LobbyComponent"/>.
    /// </summary>
    public PlayerRef playerRef;
    /// <summary>
    /// The interactable entity is a map reference that is resolved at materialization time.
    /// </summary>
    public MapEntityId  interactableEntity;
    /// <summary>
    /// Add LobbyComponent to entity using the prototype.
    /// </summary>
    public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      // Same build-then-set pattern; true only on a fresh add.
      var component = new Quantum.LobbyComponent();
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == SetResult.ComponentAdded;
    }
    
    /// <summary>
    /// Materialize the prototype into component.
    /// </summary>
    public void Materialize(Frame frame, ref Quantum.LobbyComponent result, in PrototypeMaterializationContext context = default) {
      // PlayerRef is copied as a value; only entity ids need resolving through the context.
      result.playerRef = this.playerRef;
      PrototypeValidator.FindMapEntity(interactableEntity, context, out result.interactableEntity);
    }

  }

  /// <summary>
  /// User defined prototype for <see cref="Quantum.MainComponent"/>.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.MainComponent))]
  public unsafe partial class MainComponentPrototype : ComponentPrototype<Quantum.MainComponent> {
    /// <summary>
    /// User defined prototype converter for <see cref="Quantum.MainComponent"/>.
    /// </summary>
    public FP timeScale;
    /// <summary>
    /// Add MainComponent to entity using the prototype.
    /// </summary>
    public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      // Same build-then-set pattern; true only on a fresh add.
      var component = new Quantum.MainComponent();
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == SetResult.ComponentAdded;
    }
    
    /// <summary>
    /// Materialize the prototype into component.
    /// </summary>
    public void Materialize(Frame frame, ref Quantum.MainComponent result, in PrototypeMaterializationContext context = default) {
      // Time scale is copied as fixed-point, keeping it deterministic.
      result.timeScale = this.timeScale;
    }

  }

  /// <summary>
  /// User defined prototype for <see cref="Quantum.PlayerComponent"/>.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.PlayerComponent))]
  public unsafe partial class PlayerComponentPrototype : ComponentPrototype<Quantum.PlayerComponent> {
    /// <summary>
    /// User defined prototype converter for <see cref="Quantum.PlayerComponent"/>.
    /// </summary>
    public PlayerRef playerRef;
    /// <summary>
    /// Entity reference that is resolved through the context, unlike the value fields around it.
    /// </summary>
    public MapEntityId              entityRef;
    /// <summary>
    /// Enum fields are stored in fixed-width wrappers so the layout and serialized size stay
    /// stable.
    /// </summary>
    public QEnum8<PlayerIndex>      index;
    public QEnum8<ControlMode>      controlMode;
    public QEnum8<VisiableMode>     visiableMode;
    public QEnum8<Status>           status;
    /// <summary>
    /// Frame counters are Int32 values copied as authored.
    /// </summary>
    public Int32                    recoveryFrame;
    public QEnum32<OperationType>   moveOperation;
    public QEnum32<OperationType>   jumpOperation;
    public QBoolean                 isGrounded;
    public QBoolean                 isFlip;
    public FPVector2                velocity;
    public QEnum32<OperationType>     pickupOperation;
    public QBoolean                   hasSword;
    public QEnum32<OperationType>     attackOperation;
    public QBoolean                   isAttack;
    /// <summary>
    /// Attack start and end frames are copied independently; nothing here checks their order.
    /// </summary>
    public Int32                      attackFrame;
    public Int32                      attackEndFrame;
    /// <summary>
    /// Block and parry use AutoOperationType, while the other actions use OperationType.
    /// </summary>
    public QEnum32<AutoOperationType> blockOperation;
    public QBoolean                   isBlock;
    public QEnum32<AutoOperationType> parryOperation;
    public QBoolean                   isParrying;
    public Int32                      parryingFrame;
    public Int32                      blockBeginFrame;
    public QEnum32<OperationType>     deadOperation;
    /// <summary>
    /// Add PlayerComponent to entity using the prototype.
    /// </summary>
    public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      // Same build-then-set pattern; true only on a fresh add.
      var component = new Quantum.PlayerComponent();
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == SetResult.ComponentAdded;
    }
    
    /// <summary>
    /// Materialize the prototype into component.
    /// </summary>
    public void Materialize(Frame frame, ref Quantum.PlayerComponent result, in PrototypeMaterializationContext context = default) {
      // Fields are copied one to one; only entityRef goes through map-entity resolution.
      result.playerRef = this.playerRef;
      PrototypeValidator.FindMapEntity(entityRef, context, out result.entityRef);
      // The wrapped enums are cast back to their plain enum types on the component.
      result.index = (Quantum.PlayerIndex)this.index;
      result.controlMode = (Quantum.ControlMode)this.controlMode;
      result.visiableMode = (Quantum.VisiableMode)this.visiableMode;
      result.status = (Quantum.Status)this.status;
      result.recoveryFrame = this.recoveryFrame;
      result.moveOperation = (Quantum.OperationType)this.moveOperation;
      result.jumpOperation = (Quantum.OperationType)this.jumpOperation;
      result.isGrounded = this.isGrounded;
      result.isFlip = this.isFlip;
      result.velocity = this.velocity;
      result.pickupOperation = (Quantum.OperationType)this.pickupOperation;
      result.hasSword = this.hasSword;
      result.attackOperation = (Quantum.OperationType)this.attackOperation;
      result.isAttack = this.isAttack;
      result.attackFrame = this.attackFrame;
      result.attackEndFrame = this.attackEndFrame;
      result.blockOperation = (Quantum.AutoOperationType)this.blockOperation;
      result.isBlock = this.isBlock;
      result.parryOperation = (Quantum.AutoOperationType)this.parryOperation;
      result.isParrying = this.isParrying;
      result.parryingFrame = this.parryingFrame;
      result.blockBeginFrame = this.blockBeginFrame;
      result.deadOperation = (Quantum.OperationType)this.deadOperation;
    }

  }

  /// <summary>
  /// User defined prototype for <see cref="Quantum.PlayerForceMove"/>.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.PlayerForceMove))]
  public unsafe partial class PlayerForceMovePrototype : ComponentPrototype<Quantum.PlayerForceMove> {
    /// <summary>
    /// User defined prototype converter for <see cref="Quantum.PlayerForceMove"/>.
    /// </summary>
    public FPVector2          position;
    public QBoolean viewCenter;
    /// <summary>
    /// Add PlayerForceMove to entity using the prototype.
    /// </summary>
    public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      // Same build-then-set pattern; true only on a fresh add.
      var component = new Quantum.PlayerForceMove();
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == SetResult.ComponentAdded;
    }
    
    /// <summary>
    /// Materialize the prototype into component.
    /// </summary>
    public void Materialize(Frame frame, ref Quantum.PlayerForceMove result, in PrototypeMaterializationContext context = default) {
      // Position and the view-center flag are copied directly.
      result.position = this.position;
      result.viewCenter = this.viewCenter;
    }

  }

  /// <summary>
  /// User defined prototype for <see cref="Quantum.RoomComponent"/>.
  /// </summary>
  [Serializable]
  [PrototypeAttribute(typeof(Quantum.RoomComponent))]
  public unsafe partial class RoomComponentPrototype : ComponentPrototype<Quantum.RoomComponent> {
    /// <summary>
    /// User defined prototype converter for <see cref="Quantum.RoomComponent"/>.
    /// </summary>
    public Int32 gameStartTick;
    /// <summary>
    /// Three Int32 values are copied as authored, without any range checks.
    /// </summary>
    public Int32 level;
    public Int32 attackFrame;
    /// <summary>
    /// Add RoomComponent to entity using the prototype.
    /// </summary>
    public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      // Same build-then-set pattern; true only on a fresh add.
      var component = new Quantum.RoomComponent();
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == SetResult.ComponentAdded;
    }
    
    /// <summary>
    /// Materialize the prototype into component.
    /// </summary>
    public void Materialize(Frame frame, ref Quantum.RoomComponent result, in PrototypeMaterializationContext context = default) {
      // The start tick is kept as a raw Int32, the same as the other fields.
      result.gameStartTick = this.gameStartTick;
      result.level = this.level;
      result.attackFrame = this.attackFrame;
    }

  }

}
