/*
 * Turns each game event into a call the systems can make. A FrameEvents method acquires the event
 * object of its type from the frame context using that type's ID. It then assigns the event's
 * fields and passes it to Frame.AddEvent, which stamps it with the frame number and appends it to
 * the context's event list. TypeToId pairs each event class with the same ID constant the event
 * itself uses, so the dispatcher and the events agree on ids.
 */
namespace Quantum {
  using System;
  using System.Collections.Generic;

  public partial class Frame {
    /// <summary>
    /// Raises the events: each method takes a pooled event from the context, fills it and adds it to
    /// the frame's events, which the session hands to the views after the tick.
    /// </summary>
    public struct FrameEvents {
      /// <summary>
      /// Set only by the constructor; a default FrameEvents holds no frame, so build it with the
      /// frame it raises for.
      /// </summary>
      readonly Frame _f;

      public FrameEvents(Frame f) {
        _f = f;
      }

      /// <summary>
      /// Each event type with its id, for the session's EventDispatcher.
      /// </summary>
      public static Dictionary<Type, Int32> TypeToId => new Dictionary<Type, Int32> {
        { typeof(EventPlayerSetStatus), EventPlayerSetStatus.ID },
        { typeof(EventPlayerJump), EventPlayerJump.ID },
        { typeof(EventPlayerAttack), EventPlayerAttack.ID },
        { typeof(EventPlayerArm), EventPlayerArm.ID },
        { typeof(EventPlayerParrying), EventPlayerParrying.ID },
        { typeof(EventInteractEnable), EventInteractEnable.ID },
        { typeof(EventInteractEnter), EventInteractEnter.ID },
        { typeof(EventInteractAction), EventInteractAction.ID },
        { typeof(EventInteractExit), EventInteractExit.ID },
        { typeof(EventInteractDisable), EventInteractDisable.ID },
      };

      public void PlayerSetStatus(EntityRef entityRef, Status status) {
        // The ID picks the event's slot in the dispatcher's map (EventPlayerSetStatus is 0), so
        // handlers subscribed to that type receive it.
        var ev = _f.Context.AcquireEvent<EventPlayerSetStatus>(EventPlayerSetStatus.ID);
        ev.entityRef = entityRef;
        // Both fields feed the event's hash together with ID, so each one is assigned on every
        // raise.
        ev.status = status;
        // AddEvent stamps Tick with this frame's Number before adding the event to the context's
        // list.
        _f.AddEvent(ev);
      }

      public void PlayerJump(EntityRef entityRef) {
        var ev = _f.Context.AcquireEvent<EventPlayerJump>(EventPlayerJump.ID);
        ev.entityRef = entityRef;
        _f.AddEvent(ev);
      }

      public void PlayerAttack(EntityRef entityRef) {
        var ev = _f.Context.AcquireEvent<EventPlayerAttack>(EventPlayerAttack.ID);
        ev.entityRef = entityRef;
        _f.AddEvent(ev);
      }

      public void PlayerArm(EntityRef entityRef, Int32 level) {
        var ev = _f.Context.AcquireEvent<EventPlayerArm>(EventPlayerArm.ID);
        ev.entityRef = entityRef;
        // level is passed through unchanged; the caller decides which room level it carries.
        ev.level = level;
        _f.AddEvent(ev);
      }

      public void PlayerParrying(EntityRef entityRef) {
        var ev = _f.Context.AcquireEvent<EventPlayerParrying>(EventPlayerParrying.ID);
        ev.entityRef = entityRef;
        _f.AddEvent(ev);
      }

      public void InteractEnable(EntityRef entityRef) {
        var ev = _f.Context.AcquireEvent<EventInteractEnable>(EventInteractEnable.ID);
        ev.entityRef = entityRef;
        _f.AddEvent(ev);
      }

      public void InteractEnter(EntityRef entityRef) {
        var ev = _f.Context.AcquireEvent<EventInteractEnter>(EventInteractEnter.ID);
        ev.entityRef = entityRef;
        _f.AddEvent(ev);
      }

      public void InteractAction(EntityRef entityRef) {
        var ev = _f.Context.AcquireEvent<EventInteractAction>(EventInteractAction.ID);
        ev.entityRef = entityRef;
        _f.AddEvent(ev);
      }

      public void InteractExit(EntityRef entityRef) {
        var ev = _f.Context.AcquireEvent<EventInteractExit>(EventInteractExit.ID);
        ev.entityRef = entityRef;
        _f.AddEvent(ev);
      }

      public void InteractDisable(EntityRef entityRef) {
        var ev = _f.Context.AcquireEvent<EventInteractDisable>(EventInteractDisable.ID);
        ev.entityRef = entityRef;
        // Like the other Interact methods, only the entity is recorded; which of the five Interact
        // events arrives tells the view what happened.
        _f.AddEvent(ev);
      }
    }
  }
}
