/*
 * Fans each game signal out to the systems that implement its interface. SignalSystems returns
 * them in system order, building the array once per interface and caching it in the frame. Each
 * method calls a system only if SystemIsEnabledInHierarchy holds for it at that moment, and passes
 * the frame first. The 2D collision and trigger signals come from the frame's
 * ICollisionCallbacks2D implementation, and OnPlayerDisconnected from PlayerConnectedSystem.
 */
namespace Quantum {
  using Photon.Deterministic;

  public unsafe partial class Frame {
    /// <summary>
    /// Raises the signals: each method calls the systems implementing the signal that are enabled
    /// in hierarchy, in system order.
    /// </summary>
    public struct FrameSignals {
      readonly Frame _f;

      public FrameSignals(Frame f) {
        _f = f;
      }

      /// <summary>
      /// Checked per system inside each loop, so if an earlier handler disables a later system,
      /// that system no longer receives the signal. A system still waiting for its OnEnabled, or
      /// whose OnDisabled already ran during a group disable, is skipped too.
      /// </summary>
      bool On(object system) => _f.SystemIsEnabledInHierarchy((SystemBase)system);

      public void OnPlayerAdded(PlayerRef player, bool firstTime) {
        foreach (var s in _f.SignalSystems<ISignalOnPlayerAdded>()) if (On(s)) s.OnPlayerAdded(_f, player, firstTime);
      }

      public void OnPlayerDisconnected(PlayerRef player) {
        // PlayerConnectedSystem raises this when a connected player's raw input becomes flagged
        // PlayerNotPresent.
        foreach (var s in _f.SignalSystems<ISignalOnPlayerDisconnected>()) if (On(s)) s.OnPlayerDisconnected(_f, player);
      }

      public void OnCollisionEnter2D(CollisionInfo2D info) {
        // Raised only when a contact begins; the frame raises no signal for a contact that goes
        // on.
        foreach (var s in _f.SignalSystems<ISignalOnCollisionEnter2D>()) if (On(s)) s.OnCollisionEnter2D(_f, info);
      }

      public void OnCollisionExit2D(ExitInfo2D info) {
        foreach (var s in _f.SignalSystems<ISignalOnCollisionExit2D>()) if (On(s)) s.OnCollisionExit2D(_f, info);
      }

      public void OnTriggerEnter2D(TriggerInfo2D info) {
        foreach (var s in _f.SignalSystems<ISignalOnTriggerEnter2D>()) if (On(s)) s.OnTriggerEnter2D(_f, info);
      }

      public void OnTriggerExit2D(ExitInfo2D info) {
        foreach (var s in _f.SignalSystems<ISignalOnTriggerExit2D>()) if (On(s)) s.OnTriggerExit2D(_f, info);
      }

      /// <summary>
      /// ground is handed unchanged to each handler in turn, so a handler that writes through it
      /// changes what later handlers see.
      /// </summary>
      public void OnGroundEnter(EntityRef entity, GroundComponent* ground) {
        foreach (var s in _f.SignalSystems<ISignalOnGroundEnter>()) if (On(s)) s.OnGroundEnter(_f, entity, ground);
      }

      public void OnGroundExit(EntityRef entity, GroundComponent* ground) {
        foreach (var s in _f.SignalSystems<ISignalOnGroundExit>()) if (On(s)) s.OnGroundExit(_f, entity, ground);
      }

      public void ForceMove(EntityRef entityRef, FPVector2 destination, QBoolean viewCenter) {
        foreach (var s in _f.SignalSystems<ISignalForceMove>()) if (On(s)) s.ForceMove(_f, entityRef, destination, viewCenter);
      }

      public void Damage(EntityRef attacker, EntityRef target) {
        foreach (var s in _f.SignalSystems<ISignalDamage>()) if (On(s)) s.Damage(_f, attacker, target);
      }

      public void Parrying(EntityRef entityRef) {
        foreach (var s in _f.SignalSystems<ISignalParrying>()) if (On(s)) s.Parrying(_f, entityRef);
      }

      /// <summary>
      /// Every enabled handler receives the same scale, in system order.
      /// </summary>
      public void SetTimeSacle(FP scale) {
        foreach (var s in _f.SignalSystems<ISignalSetTimeSacle>()) if (On(s)) s.SetTimeSacle(_f, scale);
      }

      public void EnableWall(QBoolean enable) {
        foreach (var s in _f.SignalSystems<ISignalEnableWall>()) if (On(s)) s.EnableWall(_f, enable);
      }

      public void EnableWallByLayer(WallLayer layer, QBoolean enable) {
        // Unlike EnableWall, this carries a WallLayer (Default or Trap), so handlers can switch
        // one group of walls.
        foreach (var s in _f.SignalSystems<ISignalEnableWallByLayer>()) if (On(s)) s.EnableWallByLayer(_f, layer, enable);
      }
    }
  }
}
