using System;

namespace Quantum {
  /// <summary>
  /// The physics callbacks an entity asks for: collision or trigger, with a dynamic or a static collider,
  /// each for every contact tick, its first tick (Enter) and the tick after its last (Exit).
  /// </summary>
  [Flags]
  public enum CallbackFlags {
    None                    = 0,
    OnDynamicCollision      = 1 << 0,
    OnDynamicCollisionEnter = 1 << 1,
    OnDynamicCollisionExit  = 1 << 2,
    OnDynamicTrigger        = 1 << 3,
    OnDynamicTriggerEnter   = 1 << 4,
    OnDynamicTriggerExit    = 1 << 5,
    OnStaticCollision       = 1 << 6,
    OnStaticCollisionEnter  = 1 << 7,
    OnStaticCollisionExit   = 1 << 8,
    OnStaticTrigger         = 1 << 9,
    OnStaticTriggerEnter    = 1 << 10,
    OnStaticTriggerExit     = 1 << 11,
  }
}
