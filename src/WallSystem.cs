using Quantum;
using UnityEngine.Scripting;

/// <summary>
/// Switches the room walls: a wall's collider blocks players while enabled and lets them pass while
/// disabled.
/// </summary>
[Preserve]
public unsafe class WallSystem : SystemSignalsOnly, ISignalEnableWall, ISignalEnableWallByLayer
{
    public void EnableWall(Frame f, QBoolean enable)
    {
        var walls = f.Filter<WallComponent, PhysicsCollider2D>();
        while (walls.NextUnsafe(out _, out _, out var collider))
        {
            collider->Enabled = enable;
        }
    }

    public void EnableWallByLayer(Frame f, WallLayer layer, QBoolean enable)
    {
        var walls = f.Filter<WallComponent, PhysicsCollider2D>();
        while (walls.NextUnsafe(out _, out var wall, out var collider))
        {
            if (wall->layer == layer)
            {
                collider->Enabled = enable;
            }
        }
    }
}
