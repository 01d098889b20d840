/*
 * Stage that only gives the player control and turns walls on; its Update does nothing.
 */
using Quantum;
using UnityEngine.Scripting;
using Photon.Deterministic;

[Preserve]
public unsafe class TutorialSystem_End : SystemMainThread
{
    public override void OnEnabled(Frame f)
    {
        GameManager.instance.isControllerable = true;
        f.Signals.EnableWall(true);
    }
    
    public override void Update(Frame f)
    {

    }
}
