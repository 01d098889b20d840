/*
 * Backs out of matchmaking: for each player entry it moves the roaming player entity to where its
 * ready-self entity stands, destroys that ready entity, then returns to the lobby. All the work
 * happens once in OnEnabled; Update does nothing.
 */
using DG.Tweening;
using Quantum;
using UnityEngine.Scripting;

[Preserve]
public class GameSystem_Cancel : SystemMainThread {
    public override unsafe void OnEnabled(Frame f) {
        var comp = f.GetOrAddSingleton<GameComponent>();
        var list = f.ResolveList(comp.ingameEntityList);
        
        for (var i = 0; i < list.Count; i++) {
            var transSelf = f.Unsafe.GetPointer<Transform2D>(list[i].readySelfEntity);
            f.Unsafe.GetPointer<Transform2D>(list[i].playerEntity)->Position = transSelf->Position;
            
            f.Destroy(list[i].readySelfEntity);
        }
        
        LobbySystem.Start();
    }

    public override void Update(Frame f) {
    }
}
