/*
 * Gives the player control and turns walls on when enabled; its per-frame Update is empty.
 */
using Quantum;
using UnityEngine.Scripting;
using Photon.Deterministic;

[Preserve]
public unsafe class TutorialSystem_Play : SystemMainThread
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
