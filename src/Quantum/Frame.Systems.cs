namespace Quantum {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using Quantum.Core;

  /// <summary>
  /// The frame's part that runs the game's systems: their enabled state (one bit each in Global->Systems,
  /// so it is copied and rolled back with the frame), their OnInit/OnEnabled/OnDisabled/Update calls and
  /// the lists of systems that receive each signal.
  /// </summary>
  public unsafe partial class Frame {
    // Transient state of a running enable or disable: systems whose group is being enabled and that wait
    // for their own OnEnabled, and systems whose OnDisabled already ran while their group's is running
    // (both count as not enabled in hierarchy); and systems being disabled, which a nested disable skips.
    readonly List<SystemBase> _systemsPending = new List<SystemBase>();
    readonly List<SystemBase> _systemsLeft = new List<SystemBase>();
    readonly List<SystemBase> _systemsLeaving = new List<SystemBase>();
    readonly Dictionary<Type, Array> _signalSystems = new Dictionary<Type, Array>();

    public SystemBase[] SystemsRoot => ((FrameContextUser)Context).SystemsRoot;
    public SystemBase[] SystemsAll => ((FrameContextUser)Context).SystemsAll;

    /// <summary>
    /// Starts the systems on the game's first frame: sets each system's enabled bit from StartEnabled,
    /// calls OnInit on all of them, then OnEnabled on those enabled in hierarchy.
    /// </summary>
    public void InitSystems() {
      foreach (var system in SystemsAll) {
        if (system.StartEnabled) {
          Global->Systems.Set(system.RuntimeIndex);
        } else {
          Global->Systems.Clear(system.RuntimeIndex);
        }
      }
      foreach (var system in SystemsAll) {
        system.OnInit(this);
      }
      Activate(null, SystemsRoot);
    }

    /// <summary>
    /// Simulates one tick: updates every enabled root system in order (groups update their enabled children).
    /// </summary>
    public void UpdateSystems() {
      OnFrameSimulateBegin();
      foreach (var system in SystemsRoot) {
        if (system is SystemMainThread mainThread && SystemIsEnabledSelf(system)) {
          mainThread.Update(this);
        }
      }
      OnFrameSimulateEnd();
    }

    public bool SystemIsEnabledSelf(SystemBase system) => Global->Systems.IsSet(system.RuntimeIndex);

    public bool SystemIsEnabledSelf<T>() where T : SystemBase => SystemIsEnabledSelf(FindSystem(typeof(T)));

    /// <summary>
    /// True when the system and all its groups are enabled and the system's OnEnabled has run.
    /// </summary>
    public bool SystemIsEnabledInHierarchy(SystemBase system) {
      for (var s = system; s != null; s = s.ParentSystem) {
        if (!SystemIsEnabledSelf(s) || _systemsPending.Contains(s) || _systemsLeft.Contains(s)) {
          return false;
        }
      }
      return true;
    }

    public void SystemEnable<T>() where T : SystemBase => SystemEnable(FindSystem(typeof(T)));

    public void SystemEnable(Type type) => SystemEnable(FindSystem(type));

    public void SystemEnable(SystemBase system) {
      if (SystemIsEnabledSelf(system)) {
        return;
      }
      Global->Systems.Set(system.RuntimeIndex);
      if (SystemIsEnabledInHierarchy(system)) {
        Activate(system, system.ChildSystems);
      }
    }

    public void SystemDisable<T>() where T : SystemBase => SystemDisable(FindSystem(typeof(T)));

    public void SystemDisable(Type type) => SystemDisable(FindSystem(type));

    public void SystemDisable(SystemBase system) {
      if (!SystemIsEnabledSelf(system) || _systemsLeaving.Contains(system)) {
        return;
      }
      if (SystemIsEnabledInHierarchy(system)) {
        var left = _systemsLeft.Count;
        _systemsLeaving.Add(system);
        try {
          Deactivate(system);
        } finally {
          _systemsLeaving.Remove(system);
          Global->Systems.Clear(system.RuntimeIndex);
          _systemsLeft.RemoveRange(left, _systemsLeft.Count - left);
        }
      } else {
        Global->Systems.Clear(system.RuntimeIndex);
        _systemsPending.Remove(system);
      }
    }

    /// <summary>
    /// The systems implementing the signal interface T, in system order. Raise a signal only on those
    /// enabled in hierarchy.
    /// </summary>
    public T[] SignalSystems<T>() where T : class {
      if (!_signalSystems.TryGetValue(typeof(T), out var systems)) {
        _signalSystems.Add(typeof(T), systems = SystemsAll.OfType<T>().ToArray());
      }
      return (T[])systems;
    }

    /// <summary>
    /// Sets up the component signals the frame raises on Add and Remove from the systems implementing
    /// ISignalOnComponentAdded&lt;T&gt; and ISignalOnComponentRemoved&lt;T&gt;. Called once by the constructor.
    /// </summary>
    public void InitSystemSignals() {
      _ComponentSignalsOnAdded = new FrameBase.ComponentReactiveCallbackInvoker[ComponentTypeId.Count];
      _ComponentSignalsOnRemoved = new FrameBase.ComponentReactiveCallbackInvoker[ComponentTypeId.Count];
      var create = typeof(Frame).GetMethod(nameof(ComponentSignal), BindingFlags.NonPublic | BindingFlags.Instance);
      foreach (var system in SystemsAll) {
        foreach (var signal in system.GetType().GetInterfaces().Where(i => i.IsGenericType)) {
          var definition = signal.GetGenericTypeDefinition();
          var added = definition == typeof(ISignalOnComponentAdded<>);
          if (added || definition == typeof(ISignalOnComponentRemoved<>)) {
            var component = signal.GetGenericArguments()[0];
            var invokers = added ? _ComponentSignalsOnAdded : _ComponentSignalsOnRemoved;
            var index = ComponentTypeId.GetComponentIndex(component);
            invokers[index] += (FrameBase.ComponentReactiveCallbackInvoker)create.MakeGenericMethod(component).Invoke(this, new object[] { system, added });
          }
        }
      }
    }

    FrameBase.ComponentReactiveCallbackInvoker ComponentSignal<T>(SystemBase system, bool added) where T : unmanaged, IComponent {
      if (added) {
        var onAdded = (ISignalOnComponentAdded<T>)system;
        return (entity, data) => {
          if (SystemIsEnabledInHierarchy(system)) onAdded.OnAdded(this, entity, (T*)data);
        };
      }
      var onRemoved = (ISignalOnComponentRemoved<T>)system;
      return (entity, data) => {
        if (SystemIsEnabledInHierarchy(system)) onRemoved.OnRemoved(this, entity, (T*)data);
      };
    }

    /// <summary>
    /// Records an event raised in this tick: stamped with the frame number and added to the context's
    /// events, which the session hands out after the tick.
    /// </summary>
    public void AddEvent(EventBase ev) {
      ev.Tick = Number;
      Context.Events.Add(ev);
    }

    SystemBase FindSystem(Type type) {
      foreach (var system in SystemsAll) {
        if (system.GetType() == type) {
          return system;
        }
      }
      throw new ArgumentException($"No system of type {type.FullName} in this game", nameof(type));
    }

    /// <summary>
    /// The system (null for the root level) has just become enabled in hierarchy: its enabled children wait
    /// while it runs OnEnabled (which may enable or disable them), then each still enabled one follows.
    /// </summary>
    void Activate(SystemBase system, IReadOnlyList<SystemBase> children) {
      foreach (var child in children) {
        if (SystemIsEnabledSelf(child)) {
          _systemsPending.Add(child);
        }
      }
      system?.OnEnabled(this);
      foreach (var child in children) {
        if (_systemsPending.Remove(child) && SystemIsEnabledInHierarchy(child)) {
          Activate(child, child.ChildSystems);
        }
      }
    }

    /// <summary>
    /// The system stops being enabled in hierarchy: its enabled children first, then itself.
    /// </summary>
    void Deactivate(SystemBase system) {
      foreach (var child in system.ChildSystems) {
        if (SystemIsEnabledInHierarchy(child)) {
          Deactivate(child);
        }
      }
      system.OnDisabled(this);
      _systemsLeft.Add(system);
    }
  }
}
