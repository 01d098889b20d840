/*
 * Base view component for interactable objects: it listens for five Quantum interaction events and
 * passes on only those whose entity matches its own entity view, through virtual hooks that
 * subclasses override. Awake subscribes and starts the object in the exited and disabled state.
 */
using System;
using Quantum;
using UnityEngine;

public abstract class Interact : QuantumCallbacks {
    private QuantumEntityView _entityView;
    
    private void Awake() {
        // Needs a QuantumEntityView on the same object; each handler compares event entities
        // against its EntityRef.
        _entityView = GetComponent<QuantumEntityView>();
        QuantumEvent.Subscribe<EventInteractEnable>(this, Receive_OnInteractEnable);
        QuantumEvent.Subscribe<EventInteractEnter>(this, Receive_OnInteractEnter);
        QuantumEvent.Subscribe<EventInteractAction>(this, Receive_OnInteractAction);
        QuantumEvent.Subscribe<EventInteractExit>(this, Receive_OnInteractExit);
        QuantumEvent.Subscribe<EventInteractDisable>(this, Receive_OnInteractDisable);
        
        // Calling both hooks sets the starting look before any event arrives.
        OnInteractExit();
        OnInteractDisable();
    }

    private void Receive_OnInteractEnable(EventInteractEnable e) {
        if (e.entityRef != _entityView.EntityRef) {
            return;
        }
        
        OnInteractEnable();
        // Enabling also resets to the not-entered state, so a subclass starts each enable without
        // an active hover.
        OnInteractExit();
    }

    protected virtual void OnInteractEnable() {
        
    }
    
    private void Receive_OnInteractEnter(EventInteractEnter e) {
        if (e.entityRef != _entityView.EntityRef) {
            return;
        }
       
        OnInteractEnter();
    }

    protected virtual void OnInteractEnter() {
        
    }
    
    private void Receive_OnInteractAction(EventInteractAction e) {
        if (e.entityRef != _entityView.EntityRef) {
            return;
        }
        
        OnInteractAction();
    }

    protected virtual void OnInteractAction() {
        
    }

    private void Receive_OnInteractExit(EventInteractExit e) {
        if (e.entityRef != _entityView.EntityRef) {
            return;
        }

        OnInteractExit();
    }

    protected virtual void OnInteractExit() {
        
    }
    private void Receive_OnInteractDisable(EventInteractDisable e) {
        if (e.entityRef != _entityView.EntityRef) {
            return;
        }

        OnInteractDisable();
    }

    protected virtual void OnInteractDisable() {
        
    }
}
