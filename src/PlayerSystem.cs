/*
 * Runs the deterministic player simulation: each filtered entity's input becomes horizontal
 * velocity, facing, jumps, delayed sword attacks, and blocks or parries. Hit resolution then
 * decides whether an attack disarms the attacker, is blocked, disarms the target or kills it.
 * State is shared through each PlayerComponent and the RoomComponent and MainComponent singletons;
 * RoomComponent carries the sword level and the pending attack frame that a defender times a parry
 * against. Attack raises the Damage signal for each overlapped player, and Damage sends knockback
 * and status events that the Unity view consumes. Ground signals keep isGrounded current for
 * jumping.
 */
using UnityEngine.Scripting;
using Quantum;
using Quantum.Physics2D;
using Photon.Deterministic;

[Preserve]
public unsafe partial class PlayerSystem : SystemMainThreadFilter<PlayerSystem.Filter>, ISignalOnGroundEnter, ISignalOnGroundExit, ISignalForceMove, ISignalDamage, ISignalParrying
{
    /// <summary>
    /// Only entities that have a transform, a collider, a physics body and a PlayerComponent
    /// together are processed.
    /// </summary>
    public struct Filter
    {
        public EntityRef entityRef;
        public Transform2D* transform;
        public PhysicsCollider2D* collider;
        public PhysicsBody2D* physicsBody;
        public PlayerComponent* component;
    }
    /// <summary>
    /// Cached in OnInit and read by UpdateForceMovement; the other methods look the config up again
    /// on each call.
    /// </summary>
    private PlayerConfig _config;
    
    /// <summary>
    /// Builds a player from the configured player prototype. PlayerComponent is a struct, so the
    /// copy from Get is edited and then written back with Set. TutorComponent is added only in
    /// AssistantTutor mode.
    /// </summary>
    public static EntityRef CreatePlayer(Frame f, PlayerRef player, FPVector2 position, bool isFlip, PlayerIndex index = 0, ControlMode controlMode = ControlMode.Player, VisiableMode visiableMode = VisiableMode.Myself | VisiableMode.Enemy)
    {
        var config = f.FindAsset<PlayerConfig>(f.RuntimeConfig.playerConfig);
        var proto = f.FindAsset<EntityPrototype>(config.playerPrototype);
        var entity = f.Create(proto);

        var component = f.Get<PlayerComponent>(entity);
        component.playerRef = player;
        component.entityRef = entity;
        component.index = index;
        component.isFlip = isFlip;
        component.controlMode = controlMode;
        component.visiableMode = visiableMode;
        if (controlMode == ControlMode.AssistantTutor)
        {
            f.Add<TutorComponent>(entity);
        }
        f.Unsafe.GetPointer<Transform2D>(entity)->Position = position;
        f.Set(entity, component);
        return entity;
    }
    
    /// <summary>
    /// Works like CreatePlayer but instantiates the config's tutor prototype.
    /// </summary>
    public static EntityRef CreateTutor(Frame f, PlayerRef player, FPVector2 position, bool isFlip, PlayerIndex index = 0, ControlMode controlMode = ControlMode.Player, VisiableMode visiableMode = VisiableMode.Myself | VisiableMode.Enemy)
    {
        var config = f.FindAsset<PlayerConfig>(f.RuntimeConfig.playerConfig);
        var proto = f.FindAsset<EntityPrototype>(config.tutorPrototype);
        var entity = f.Create(proto);

        var component = f.Get<PlayerComponent>(entity);
        component.playerRef = player;
        component.entityRef = entity;
        component.index = index;
        component.isFlip = isFlip;
        component.controlMode = controlMode;
        component.visiableMode = visiableMode;
        if (controlMode == ControlMode.AssistantTutor)
        {
            f.Add<TutorComponent>(entity);
        }
        f.Unsafe.GetPointer<Transform2D>(entity)->Position = position;
        f.Set(entity, component);
        return entity;
    }
    
    public override void OnInit(Frame f)
    {
        _config = f.FindAsset<PlayerConfig>(f.RuntimeConfig.playerConfig);
    }

    private void UpdateMovement(Frame f, ref Filter filter, Input* input)
    {
        var component = filter.component;
        var config = f.FindAsset<PlayerConfig>(f.RuntimeConfig.playerConfig);
        // Input counts only when moveOperation is Auto; otherwise horizontal stays 0 and the
        // body's X velocity is zeroed each tick. Pressing left and right together also cancels to
        // 0.
        FP horizontal = 0;

        if (component->moveOperation == OperationType.Auto)
        {
            if (input->left)
            {
                horizontal -= 1;
            }

            if (input->right)
            {
                horizontal += 1;
            }
        }

        var velocity = filter.physicsBody->Velocity;

        velocity.X = horizontal * config.speed;

        filter.physicsBody->Velocity = velocity;
        component->velocity = velocity;

        // A zero X velocity keeps the previous facing.
        if (velocity.X < 0)
        {
            component->isFlip = true;
        }
        else if (velocity.X > 0)
        {
            component->isFlip = false;
        }

        // The whole velocity, horizontal included, is cleared before the force is added, so each
        // jump starts from rest.
        if (component->jumpOperation == OperationType.Auto && input->jump.WasPressed && component->isGrounded == true)
        {
            filter.physicsBody->Velocity = FPVector2.Zero;
            filter.physicsBody->AddForce(FPVector2.Up * config.jumpPower);
            f.Events.PlayerJump(filter.entityRef);
        }
        
        if (component->hasSword == true)
        {
            if (component->isAttack == true)
            {
                // The hit check runs once, when attackFrame is reached on a verified frame; on
                // predicted frames attackFrame stays set. Resetting it to 0 prevents a second hit
                // before attackEndFrame ends the attack. The hit shape's centroid is mirrored when
                // the player faces left.
                if (component->attackFrame > 0 && component->attackFrame <= f.Number && f.IsVerified == true)
                {
                    component->attackFrame = 0;
                    var shape = config.shape.CreateShape(f);
                    if (component->isFlip == true)
                    {
                        shape.Centroid.X *= -1;
                    }
                    Attack(f, ref filter, shape);
                }

                if (component->attackEndFrame > 0 && component->attackEndFrame <= f.Number)
                {
                    component->isAttack = false;
                }
            }
            else if (component->attackOperation == OperationType.Auto && input->action.WasPressed)
            {
                component->isAttack = true;
                var room = f.GetOrAddSingleton<RoomComponent>();
                // The delay is 1/level seconds plus attackDelay, with level held between 1 and 5,
                // converted to ticks. Example: level 2, attackDelay 0.2 and UpdateRate 60 give
                // (0.5 + 0.2) × 60 = 42 ticks; an attackRecovery of 0.3 adds 18, so the attack
                // ends 60 ticks after it began.
                int attackFrame = FPMath.RoundToInt((FP._1 / FPMath.Clamp(room.level, 1, 5) + config.attackDelay) * f.UpdateRate);
                component->attackFrame = f.Number + attackFrame;
                component->attackEndFrame = component->attackFrame + FPMath.RoundToInt((config.attackRecovery) * f.UpdateRate);
                // Writing the attack frame into the room singleton is what lets the defender's
                // parry below line up with this attack.
                room.attackFrame = component->attackFrame;
                f.SetSingleton(room);
                f.Events.PlayerAttack(filter.entityRef);
            }
        }
        else
        {
            // An unarmed player defends instead; a queued parry resolves once the frame number
            // passes parryingFrame.
            if (component->isParrying == true)
            {
                var room = f.GetOrAddSingleton<RoomComponent>();
                if (component->parryingFrame < f.Number)
                {
                    Parrying(f, filter.entityRef);
                }
                
            }
            else if (input->action == true)
            {
                if (component->blockOperation != AutoOperationType.Always && component->isBlock == false)
                {
                    component->isBlock = true;
                    component->blockBeginFrame = f.Number;
                }
            }
            else if (component->isBlock == true && component->parryOperation != AutoOperationType.Always && component->blockBeginFrame + (config.parryingTime * f.UpdateRate) > f.Number)
            {
                var room = f.GetOrAddSingleton<RoomComponent>();
                if (room.attackFrame > f.Number)
                {
                    filter.component->isParrying = true;
                    filter.component->parryingFrame = room.attackFrame;
                }
                else
                {
                    filter.component->parryingFrame = f.Number;
                    Parrying(f, filter.entityRef);
                }
            }
            else
            {
                // A later release, or no block at all, leaves the player not blocking.
                component->isBlock = false;
            }
        }
    }

    /// <summary>
    /// Records the destination as a PlayerForceMove component on the entity; UpdateForceMovement
    /// does not read viewCenter.
    /// </summary>
    public void ForceMove(Frame f, EntityRef entityRef, FPVector2 destination, QBoolean viewCenter)
    {
        PlayerForceMove pfm;
        pfm.position = destination;
        pfm.viewCenter = viewCenter;
        f.Add<PlayerForceMove>(entityRef, pfm);
    }

    /// <summary>
    /// Drives the player at config speed toward the destination along X only; the vertical gap is
    /// ignored.
    /// </summary>
    private void UpdateForceMovement (Frame f, ref Filter filter, ref PlayerForceMove* forceMove)
    {
        var component = filter.component;
        var move = (*forceMove).position - filter.transform->Position;
        FP distance = _config.speed * f.DeltaTime;
        // Only X velocity is driven, so arrival is judged on the horizontal gap shrinking below
        // one step.
        if (FPMath.Abs(move.X) < distance)
        {
            // On arrival the X velocity stops and the component is removed. The player ends up
            // facing left when the destination lies at positive X, and right otherwise.
            var vel = filter.physicsBody->Velocity;
            vel.X = 0;
            filter.physicsBody->Velocity = vel;
            component->velocity = vel;
            component->isFlip = (*forceMove).position.X > 0;
            
            f.Remove<PlayerForceMove>(filter.entityRef);
            return;
        }

        var direction = FPMath.Sign(move.X);
        var velocity = filter.physicsBody->Velocity;
       velocity.X = direction * _config.speed;
        filter.physicsBody->Velocity = velocity;
        component->velocity = velocity;
        if (velocity.X < 0)
        {
            component->isFlip = true;
        }
        else if (velocity.X > 0)
        {
            component->isFlip = false;
        }
    }

    /// <summary>
    /// Overlaps the shape at the attacker's position on the Player layer and sends Damage for every
    /// hit except the attacker itself.
    /// </summary>
    public void Attack(Frame f, ref Filter filter, Shape2D range)
    {
        var playerLayer = f.Layers.GetLayerMask("Player");
        var hits = f.Physics2D.OverlapShape(filter.transform->Position, filter.transform->Rotation, range, playerLayer);

        for (int i = 0; i < hits.Count; i++)
        {
            if (filter.entityRef == hits[i].Entity)
            {
                continue;
            }
            f.Signals.Damage(filter.entityRef, hits[i].Entity);
        }
    }

    /// <summary>
    /// Resolves one hit by checking, in order, the parry, block, disarm and death cases; the first
    /// case that matches returns.
    /// </summary>
    public void Damage(Frame f, EntityRef attackerRef, EntityRef targetRef)
    {
        var config = f.FindAsset<PlayerConfig>(f.RuntimeConfig.playerConfig);
        var attackTransform = f.Unsafe.GetPointer<Transform2D>(attackerRef);
        var attackComp = f.Unsafe.GetPointer<PlayerComponent>(attackerRef);
        var transform = f.Unsafe.GetPointer<Transform2D>(targetRef);
        var component = f.Unsafe.GetPointer<PlayerComponent>(targetRef);
        // True when the target faces the attacker: a target with isFlip set (facing left) and the
        // attacker at a smaller X, or facing right with the attacker at a greater X.
        var isFrontal = (attackTransform->Position.X < transform->Position.X) == component->isFlip;
        // When parryOperation is Never or the target is parrying, the attacker loses its sword and
        // is knocked back against its own facing, and the Parrying signal goes to the target.
        if (component->parryOperation == AutoOperationType.Never || component->isParrying == true)
        {
            attackComp->status = Status.Disarmed;
            f.Events.PlayerSetStatus(attackerRef, Status.Disarmed);
            Disarm(f, attackTransform, attackComp);
            if (attackComp->isFlip == true)
            {
                Knockback(f, attackerRef, new FPVector2(1, 1));
            }
            else
            {
                Knockback(f, attackerRef, new FPVector2(-1, 1));
            }
            f.Signals.Parrying(targetRef);
            return;
        }
        else if (component->blockOperation == AutoOperationType.Never || (component->isBlock == true && isFrontal))
        {
            component->status = Status.Block;
            f.Events.PlayerSetStatus(targetRef, Status.Block);
            if (attackComp->isFlip == true)
            {
                Knockback(f, targetRef, new FPVector2(-2, 1));
            }
            else
            {
                Knockback(f, targetRef, new FPVector2(2, 1));
            }
            return;
        }
        else if (component->deadOperation != OperationType.Auto)
        {
            component->status = Status.Disarmed;
            f.Events.PlayerSetStatus(targetRef, Status.Disarmed);
            if (attackComp->isFlip == true)
            {
                Knockback(f, targetRef, new FPVector2(-1, 1));
            }
            else
            {
                Knockback(f, targetRef, new FPVector2(1, 1));
            }
            return;
        }

        // Otherwise the hit kills. The Dead event lets the view clean up, and the time-scale
        // signal receives the configured highlight rate.
        component->status = Status.Dead;
        f.Events.PlayerSetStatus(targetRef, Status.Dead);
        var gameConfig = f.FindAsset<GameConfig>(f.RuntimeConfig.gameConfig);
        f.Signals.SetTimeSacle(gameConfig.highlightRate);
        if (attackComp->isFlip == true)
        {
            Knockback(f, targetRef, new FPVector2(-1, 1));
        }
        else
        {
            Knockback(f, targetRef, new FPVector2(1, 1));
        }
    }

    /// <summary>
    /// Clearing isGrounded at once means no jump can start until OnGroundEnter sets it again. The
    /// velocity is replaced, and the force is divided by the current timeScale; for example, a
    /// timeScale of 0.5 doubles the push.
    /// </summary>
    private void Knockback(Frame f, EntityRef entityRef, FPVector2 direction)
    {
        var config = f.FindAsset<PlayerConfig>(f.RuntimeConfig.playerConfig);
        if (f.Unsafe.TryGetPointer<PlayerComponent>(entityRef, out var component) == true)
        {
            component->isGrounded = false;
        }
        if (f.Unsafe.TryGetPointer<PhysicsBody2D>(entityRef, out var body) == true)
        {
            var main = f.GetOrAddSingleton<MainComponent>();
            body->Velocity = FPVector2.Zero;
            body->AddForce(direction.Normalized * config.knockbackPower / main.timeScale);
        }
    }
    
    /// <summary>
    /// Gives the sword and raises the room level by one, capped at 5. A higher level shortens the
    /// attack delay in UpdateMovement, and the PlayerArm event's level sets the view's attack
    /// animation speed.
    /// </summary>
    private void Arm(Frame f, Filter filter)
    {
        filter.component->hasSword = true;
        var room = f.GetOrAddSingleton<RoomComponent>();
        room.level = FPMath.Clamp(room.level + 1, 1, 5);
        f.SetSingleton(room);
        f.Events.PlayerArm(filter.entityRef, room.level);
    }

    /// <summary>
    /// Spawns a sword entity offset from the player by swordSpawnPos, with the X offset mirrored
    /// when the player faces left.
    /// </summary>
    private void Disarm(Frame f, Transform2D* transform, PlayerComponent* component)
    {
        var config = f.FindAsset<PlayerConfig>(f.RuntimeConfig.playerConfig);
        component->hasSword = false;
        
        var sword = f.Create(config.swordPrototype);
        var swordTransform = f.Unsafe.GetPointer<Transform2D>(sword);
        var pos = config.swordSpawnPos;
        if (component->isFlip == true)
        {
            pos.X *= -1;
        }
        swordTransform->Position = transform->Position + pos;
    }

    /// <summary>
    /// Ends both the block and the parry, and raises the parry event for the view's animation.
    /// </summary>
    public void Parrying(Frame f, EntityRef entityRef)
    {
        if (f.Unsafe.TryGetPointer<PlayerComponent>(entityRef, out var component) == true)
        {
            component->isBlock = false;
            component->isParrying = false;
            f.Events.PlayerParrying(entityRef);
        }
    }

    /// <summary>
    /// These ground signals maintain isGrounded, which the jump check in UpdateMovement requires.
    /// </summary>
    public void OnGroundEnter(Frame f, EntityRef entity, GroundComponent* ground)
    {
        if (f.Unsafe.TryGetPointer<PlayerComponent>(entity, out var player) == true)
        {
            player->isGrounded = true;
        }
    }

    public void OnGroundExit(Frame f, EntityRef entity, GroundComponent* ground)
    {
        if (f.Unsafe.TryGetPointer<PlayerComponent>(entity, out var player) == true)
        {
            player->isGrounded = false;
        }
    }
}
