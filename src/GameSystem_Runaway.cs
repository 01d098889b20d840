/*
 * Empty main-thread system; enabling it does nothing per frame.
 */
using Quantum;
using UnityEngine.Scripting;

[Preserve]
public unsafe class GameSystem_Runaway : SystemMainThread
{
    public override void OnEnabled(Frame f)
    {
    }

    public override void Update(Frame f)
    {

    }
}
