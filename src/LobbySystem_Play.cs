/*
 * Lets the player walk the lobby and use interactable objects. It enables control and walls and
 * tracks, through trigger signals, at most one interactable the player is touching. Pressing
 * confirm raises an action event for that object. On disable it releases the current interactable
 * and switches every interactable off.
 */
using Quantum;
using UnityEngine.Scripting;
using Photon.Deterministic;

[Preserve]
public unsafe class LobbySystem_Play : SystemMainThread, ISignalOnTriggerEnter2D, ISignalOnTriggerExit2D
{
    public struct InteractFilter
    {
        public EntityRef entityRef;
        public InteractComponent* interact;
    }

    public override void OnEnabled(Frame f)
    {
        GameManager.instance.isControllerable = true;
        // All walls go on first and trap walls are turned off afterwards, so swapping these calls
        // would leave trap walls on.
        f.Signals.EnableWall(true);
        f.Signals.EnableWallByLayer(WallLayer.Trap, false);

        var filter = f.Unsafe.FilterStruct<InteractFilter>();
        InteractFilter filterData = default;
        while(filter.Next(&filterData) == true)
        {
            f.Events.InteractEnable(filterData.entityRef);
        }
    }

    public override void Update(Frame f)
    {
        LobbyComponent lobby = f.GetOrAddSingleton<LobbyComponent>();
        // Reads the input of the player that the ready stage stored in the lobby singleton.
        Input* input = f.GetPlayerInput(lobby.playerRef);
        if(lobby.interactableEntity != EntityRef.None && input->confirm.WasPressed == true)
        {
            f.Events.InteractAction(lobby.interactableEntity);
        }
    }

    public void OnTriggerEnter2D(Frame f, TriggerInfo2D info)
    {
        // Only a player entering an interactable counts. The singleton is read as a copy, so the
        // new target is written back with SetSingleton.
        if(f.Unsafe.TryGetPointer<PlayerComponent>(info.Entity, out var player) == true 
        && f.Unsafe.TryGetPointer<InteractComponent>(info.Other, out var interact) == true)
        {
            LobbyComponent lobby = f.GetOrAddSingleton<LobbyComponent>();

            // A new overlap replaces the old target and sends exit for it first, so at most one
            // object is marked entered.
            if(lobby.interactableEntity != EntityRef.None)
            {
                f.Events.InteractExit(lobby.interactableEntity);
            }
            
            lobby.interactableEntity = info.Other;
            f.Events.InteractEnter(lobby.interactableEntity);
            f.SetSingleton<LobbyComponent>(lobby);
        }
    }

    public void OnTriggerExit2D(Frame f, ExitInfo2D info)
    {
        if(f.Unsafe.TryGetPointer<PlayerComponent>(info.Entity, out var player) == true 
        && f.Unsafe.TryGetPointer<InteractComponent>(info.Other, out var interact) == true)
        {
            LobbyComponent lobby = f.GetOrAddSingleton<LobbyComponent>();

            // Leaving an object that is not the current target changes nothing, so a player
            // leaving an older overlap keeps the newer one.
            if(lobby.interactableEntity == info.Other)
            {
                f.Events.InteractExit(lobby.interactableEntity);
                lobby.interactableEntity = EntityRef.None;
                f.SetSingleton<LobbyComponent>(lobby);
            }

        }
    }

    public override void OnDisabled(Frame f)
    {
        LobbyComponent lobby = f.GetOrAddSingleton<LobbyComponent>();
        // Clears the current target first so no interactable stays marked entered after the stage
        // ends.
        if(lobby.interactableEntity != EntityRef.None)
        {
            f.Events.InteractExit(lobby.interactableEntity);
            lobby.interactableEntity = EntityRef.None;
            f.SetSingleton<LobbyComponent>(lobby);
        }

        var filter = f.Unsafe.FilterStruct<InteractFilter>();
        InteractFilter filterData = default;
        while(filter.Next(&filterData) == true)
        {
            f.Events.InteractDisable(filterData.entityRef);
        }
    }
}
