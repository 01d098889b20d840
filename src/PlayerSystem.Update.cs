using Quantum;

public unsafe partial class PlayerSystem
{
    /// <summary>
    /// A player first picks up a sword inside its grab area. One with a PlayerForceMove walks to it;
    /// any other follows its control mode: its player's input, a tutor's the input Tutorial_AI
    /// writes into its TutorComponent, and None and Static stand still.
    /// </summary>
    public override void Update(Frame f, ref Filter filter)
    {
        var component = filter.component;
        if (component->hasSword == false && component->pickupOperation == OperationType.Auto)
        {
            var hits = f.Physics2D.OverlapShape(filter.transform->Position, 0, _config.swordGrabArea.CreateShape(f));
            for (int i = 0; i < hits.Count; i++)
            {
                if (f.Has<SwordComponent>(hits[i].Entity))
                {
                    Arm(f, filter);
                    f.Destroy(hits[i].Entity);
                    break;
                }
            }
        }

        if (f.Unsafe.TryGetPointer<PlayerForceMove>(filter.entityRef, out var forceMove))
        {
            UpdateForceMovement(f, ref filter, ref forceMove);
            return;
        }

        Input* input = null;
        switch (component->controlMode)
        {
            case ControlMode.Player:
            case ControlMode.Control:
            case ControlMode.Roaming:
                input = f.GetPlayerInput(component->playerRef);
                break;
            case ControlMode.Tutor:
            case ControlMode.AssistantTutor:
                if (f.Unsafe.TryGetPointer<TutorComponent>(filter.entityRef, out var tutor))
                {
                    input = &tutor->Input;
                }
                break;
        }
        if (input != null)
        {
            UpdateMovement(f, ref filter, input);
        }
    }
}
