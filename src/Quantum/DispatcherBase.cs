/*
 * Routes IDispatchable events to handlers registered per event type, using the validated
 * type-to-index map to pick one slot per type. Each slot lazily holds a DispatchableMeta: parallel
 * lists of listener, handler, filter, flags and subscription id. InvokeMeta walks a slot, checks
 * each listener's status and filter, calls the handlers, then forwards the same index to the Next
 * dispatcher in the chain. Removals made while handlers are running only null out entries and set
 * NeedsCleanup, and the outermost invocation compacts the lists when it finishes. A subscription
 * is a (meta index, id) pair, and HandlerDisposable wraps one so that disposing it unsubscribes.
 */
namespace Quantum
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;

  public abstract class DispatcherBase
  {
    /// <summary>
    /// Disposable handle from SubscribeManual; the first Dispose unsubscribes and later calls
    /// return early because Dispatcher has been cleared.
    /// </summary>
    protected sealed class HandlerDisposable : IDisposable
    {
      internal DispatcherSubscription Subscription;
      internal DispatcherBase         Dispatcher;

      public void Dispose()
      {
        if (Dispatcher == null)
        {
          return;
        }

        try
        {
          Dispatcher.UnsubscribeInternal(Subscription.MetaIndex, Subscription.SubscriptionId);
        }
        finally
        {
          // Cleared in finally so a second Dispose is a no-op even if UnsubscribeInternal threw.
          Dispatcher = null;
          Subscription = default;
        }
      }
    }

    /// <summary>
    /// Active entries are invoked, Inactive ones are skipped but kept, and Dead ones are removed or
    /// nulled out.
    /// </summary>
    public enum ListenerStatus : int
    {
      Active        = 0,
      Inactive      = 1,
      Dead          = 2,
    }

    /// <summary>
    /// Maps each event type to a slot in _metaEntries; the constructor checks that the ids form
    /// exactly 0..Count-1.
    /// </summary>
    private readonly Dictionary<Type, int>       _typeToIndex;
    /// <summary>
    /// One slot per index, null until the first subscription for that type.
    /// </summary>
    private readonly DispatchableMeta[]          _metaEntries;

    /// <summary>
    /// InvokeMeta and HasAnyActiveListeners pass the same meta index to this dispatcher unchanged,
    /// so it is looked up in that dispatcher's own slot array.
    /// </summary>
    public DispatcherBase Next { get; set; }

    protected DispatcherBase(Dictionary<Type, int> typeToIndex)
    {
      if (typeToIndex == null)
      {
        throw new ArgumentNullException(nameof(typeToIndex));
      }

      // Marks ids already seen; with the range check, every id 0..Count-1 is used once. For
      // example {A:0, B:1} passes, {A:0, B:0} throws for a duplicate, and a single {A:2} throws as
      // out of range.
      BitArray bitArray = new BitArray(typeToIndex.Count);
      foreach(var it in typeToIndex)
      {
        if (it.Key.GetInterface(typeof(IDispatchable).FullName) == null)
        {
          throw new ArgumentException(string.Format("Type {0} does not implement Quantum.IDispatchable", it.Key), nameof(typeToIndex));
        }
        if (it.Value < 0 || it.Value >= typeToIndex.Count)
        {
          throw new ArgumentException(string.Format("Id out of range for {0}: {1}", it.Key, it.Value), nameof(typeToIndex));
        }
        if (bitArray.Get(it.Value))
        {
          throw new ArgumentException(string.Format("Duplicate ids: {0}", it.Value));
        }
        bitArray.Set(it.Value, true);
      }

      // Slots start null and are created on first subscription; the caller's dictionary is kept by
      // reference.
      _metaEntries = new DispatchableMeta[typeToIndex.Count];
      _typeToIndex = typeToIndex;
    }

    /// <summary>
    /// Nulled-out entries still add to Count, so a slot waiting for cleanup makes the dispatcher
    /// report non-empty.
    /// </summary>
    public bool IsEmpty
    {
      get
      {
        foreach (var meta in _metaEntries)
        {
          if (meta?.Count > 0)
          {
            return false;
          }
        }
        return true;
      }
    }

    public int GetIndex<TDispatchable>() where TDispatchable : IDispatchable
    {
      // The Dictionary indexer throws KeyNotFoundException for a type that was not in the
      // constructor's map.
      int index = _typeToIndex[typeof(TDispatchable)];
      return index;
    }

    public DispatcherSubscription Subscribe<TDispatchable>(
      object listener,
      DispatchableHandler<TDispatchable> handler,
      bool once = false, uint flags = 0,
      DispatchableFilter filter = null) 
      where TDispatchable : IDispatchable
    {
      // once sets the Once bit; other caller bits pass through to GetListenerStatus overrides.
      flags |= once ? (uint)EventHandlerFlags.Once : 0;
      return SubscribeInternal(listener, handler, filter, flags);
    }

    public bool Unsubscribe(DispatcherSubscription subscription)
    {
      return UnsubscribeInternal(subscription.MetaIndex, subscription.SubscriptionId);
    }

    public bool UnsubscribeHandler<TDispatchable>(DispatchableHandler<TDispatchable> handler) where TDispatchable : IDispatchable
    {
      // A null listener acts as a wildcard, so every entry with an equal handler is removed,
      // whoever subscribed it.
      return UnsubscribeInternal(null, handler);
    }

    public bool UnsubscribeListener<TDispatchable>(object listener) where TDispatchable : IDispatchable
    {
      // A null handler acts as a wildcard, removing all of this listener's entries for this one
      // type; the non-generic overload covers every type.
      return UnsubscribeInternal(listener, (DispatchableHandler<TDispatchable>)null);
    }

    public IDisposable SubscribeManual<TDispatchable>(
      DispatchableHandler<TDispatchable> handler,
      bool once = false,
      DispatchableFilter filter = null) where TDispatchable : IDispatchable
    {
      // The dispatcher itself is the listener, so the base GetListenerStatus keeps the entry
      // Active until it is disposed or removed.
      return SubscribeManualInternal(this, handler, filter, once);
    }

    public IDisposable SubscribeManual<TDispatchable>(
      object listener,
      DispatchableHandler<TDispatchable> handler,
      bool once = false,
      DispatchableFilter filter = null) where TDispatchable : IDispatchable
    {
      return SubscribeManualInternal(listener, handler, filter, once);
    }

    public void Clear()
    {
      foreach (var meta in _metaEntries)
      {
        // DispatchableMeta.Clear asserts that no invocation is running and no cleanup is pending.
        meta?.Clear();
      }
    }

    public void RemoveDeadListeners()
    {
      foreach (var meta in _metaEntries)
      {
        if (meta != null)
        {
          RemoveDeadListeners(meta);
        }
      }
    }

    public bool UnsubscribeListener(object listener)
    {
      bool removed = false;
      foreach (var meta in _metaEntries)
      {
        // Non-short-circuit OR so every slot is visited even after a removal succeeds.
        removed |= meta?.Remove(listener: listener) ?? false;
      }
      return removed;
    }

    /// <summary>
    /// Base rule: only a null listener is Dead. Overrides can use the subscription flags to decide.
    /// </summary>
    protected virtual ListenerStatus GetListenerStatus(object listener, uint flags)
    {
      if (listener != null)
        return ListenerStatus.Active;
      return ListenerStatus.Dead;
    }

    protected bool InvokeMeta<TDispatchable>(TDispatchable e) where TDispatchable : IDispatchable
    {
      return InvokeMeta(GetIndex<TDispatchable>(), e);
    }

    protected bool InvokeMeta(int metaIndex, IDispatchable e)
    {
      DispatchableMeta meta = _metaEntries[metaIndex];
      if (meta == null)
      {
        return false;
      }

      bool invoked = false;

      // The local copy is 1 only in the outermost call; a handler that raises the same event type
      // re-enters with a higher count.
      uint invocationCount = ++meta.InvocationCount;

      try
      {
        // count snapshots the entries present before the loop, while the loop condition reads the
        // live Count, so handlers subscribed during this pass are reached and recognised by i >=
        // count.
        int count = meta.Count;
        for (int i = 0; i < meta.Count; i++)
        {
          object listener = meta.Listeners[i];
          uint flags = meta.Flags[i];

          ListenerStatus status = listener == null ? ListenerStatus.Dead : GetListenerStatus(listener, flags);
          try
          {
            if (status == ListenerStatus.Active)
            {
              // A filter returning false makes the entry Inactive for this event only; a null
              // filter lets it through.
              if (meta.Filters[i]?.Invoke(e.Game) == false)
                status = ListenerStatus.Inactive;
            }

            if (status == ListenerStatus.Active)
            {
              // Entries subscribed during this pass that carry Added are skipped once and the bit
              // is cleared. For example, with count 3 a handler that subscribes creates index 3,
              // which is skipped now and runs on the next invocation.
              if ((i >= count) && ((flags & (uint)EventHandlerFlags.Added) > 0))
              {
                meta.SetFlag(i, (uint)EventHandlerFlags.Added, false);
                continue;
              }
              // Marked Dead before the call so the finally block removes a one-shot entry even if
              // its handler throws.
              if ((flags & (uint)EventHandlerFlags.Once) > 0)
                status = ListenerStatus.Dead;

              meta.InvokeSingle(meta.Handlers[i], e);
              invoked = true;
            }
          }
          finally
          {
            // Runs even when a filter or handler throws, so Dead entries are always handled.
            if (status == ListenerStatus.Dead)
            {
              // The outermost call removes at once and steps i and count back so the next entry is
              // not skipped; nested calls only null the entry, keeping indices stable for the
              // outer loops walking the same lists.
              if (invocationCount == 1)
              {
                meta.RemoveAt(i--);
                count--;
              }
              else
              {
                meta.NeedsCleanup = true;
                meta.NullifyAt(i);
              }
            }
          }
        }
      }
      finally
      {
        // With the counter back at zero, the outermost call sweeps entries that nested calls or
        // Remove nulled out.
        meta.InvocationCount--;
        if (invocationCount == 1 && meta.NeedsCleanup)
        {
          meta.NeedsCleanup = false;
          RemoveDeadListeners(meta);
        }
      }

      // The chained dispatcher runs after local handlers, even when none matched, and its result
      // is ORed in.
      if (Next != null)
      {
        invoked |= Next.InvokeMeta(metaIndex, e);
      }

      return invoked;
    }

    /// <summary>
    /// Uses the same status and filter checks as InvokeMeta but invokes and removes nothing and
    /// ignores the Added and Once bits.
    /// </summary>
    protected bool HasAnyActiveListeners(int metaIndex, IDispatchable e)
    {
      DispatchableMeta meta = _metaEntries[metaIndex];
      if (meta == null)
      {
        return false;
      }

      for (int i = 0; i < meta.Count; i++)
      {
        object listener = meta.Listeners[i];
        uint flags = meta.Flags[i];

        ListenerStatus status = listener == null ? ListenerStatus.Dead : GetListenerStatus(listener, flags);
        if (status == ListenerStatus.Active)
        {
          if (meta.Filters[i]?.Invoke(e.Game) == false)
            status = ListenerStatus.Inactive;
        }

        if (status == ListenerStatus.Active)
          return true;
      }

      return Next != null && Next.HasAnyActiveListeners(metaIndex, e);
    }

    public bool IsListenerSubscribed<TDispatchable>(object listener) where TDispatchable : IDispatchable
    {
      if (listener == null)
      {
        throw new ArgumentNullException(nameof(listener));
      }

      int index = GetIndex<TDispatchable>();
      DispatchableMeta meta = _metaEntries[index];
      if (meta == null)
      {
        return false;
      }

      // Object == is reference equality, so an overridden Equals is not used; nulled-out slots
      // never match the non-null listener.
      foreach (var registered in meta.Listeners)
      {
        if (registered == listener)
          return true;
      }

      return false;
    }

    protected DispatcherSubscription SubscribeInternal<TDispatchable>(
      object listener,
      DispatchableHandler<TDispatchable> handler,
      DispatchableFilter filter,
      uint flags) where TDispatchable : IDispatchable
    {
      if (listener == null)
      {
        throw new ArgumentNullException(nameof(listener));
      }
      if (handler == null)
      {
        throw new ArgumentNullException(nameof(handler));
      }

      int metaIndex = GetIndex<TDispatchable>();
      DispatchableMeta meta = _metaEntries[metaIndex];
      if (meta == null)
      {
        // Create fixes the meta's type parameter to this event type, which InvokeSingle later
        // casts handlers and events to.
        meta = _metaEntries[metaIndex] = DispatchableMeta.Create<TDispatchable>();
      }

      // Ids come from a per-meta counter that is pre-incremented from 0, so issued ids start at 1.
      var id = meta.Add(listener, handler, filter, flags);

      return new DispatcherSubscription(metaIndex, id);
    }

    protected IDisposable SubscribeManualInternal<TDispatchable>(
      object listener,
      DispatchableHandler<TDispatchable> handler,
      DispatchableFilter filter,
      bool once) where TDispatchable : IDispatchable
    {
      // SubscribeInternal runs while the initializer is evaluated; if it throws, no handle is
      // returned.
      return new HandlerDisposable()
      {
        Dispatcher   = this,
        Subscription = SubscribeInternal(listener, handler, filter, once ? (uint)EventHandlerFlags.Once : 0),
      };
    }

    protected bool UnsubscribeInternal<TDispatchable>(
      object listener,
      DispatchableHandler<TDispatchable> handler) where TDispatchable : IDispatchable
    {
      int metaIndex = GetIndex<TDispatchable>();
      DispatchableMeta meta = _metaEntries[metaIndex];
      if (meta == null)
      {
        return false;
      }

      return meta.Remove(handler, listener);
    }

    private bool UnsubscribeInternal(int metaIndex, uint subscriptionId)
    {
      // Id 0 is never issued, so a default DispatcherSubscription is rejected here.
      if (subscriptionId == 0)
      {
        return false;
      }

      DispatchableMeta meta = _metaEntries[metaIndex];
      if (meta == null)
      {
        return false;
      }

      return meta.Remove(subscriptionId);
    }

    /// <summary>
    /// When InvocationCount is zero, as it is when called after an outermost invocation, dead
    /// entries are removed; otherwise they are only nulled out.
    /// </summary>
    private void RemoveDeadListeners(DispatchableMeta meta)
    {
      if (meta == null) throw new ArgumentNullException(nameof(meta));

      for (int i = 0; i < meta.Count; i++)
      {
        ListenerStatus status = meta.Listeners[i] == null ? ListenerStatus.Dead : GetListenerStatus(meta.Listeners[i], meta.Flags[i]);
        if (status == ListenerStatus.Dead)
        {
          if (meta.InvocationCount == 0)
          {
            meta.RemoveAt(i--);
          }
          else
          {
            meta.NullifyAt(i);
          }
        }
      }
    }

    /// <summary>
    /// Five parallel lists where one index is one subscription; every mutation touches all five to
    /// keep them aligned.
    /// </summary>
    private abstract class DispatchableMeta
    {
      /// <summary>
      /// Nesting depth of InvokeMeta on this meta; while it is nonzero, removals only null out
      /// entries.
      /// </summary>
      public uint InvocationCount;
      /// <summary>
      /// Set when an entry is nulled out during invocation, so the outermost InvokeMeta knows to
      /// compact.
      /// </summary>
      public bool NeedsCleanup;

      public readonly List<uint>               Flags            = new List<uint>();
      public readonly List<object>             Listeners        = new List<object>();
      public readonly List<Delegate>           Handlers         = new List<Delegate>();
      public readonly List<DispatchableFilter> Filters          = new List<DispatchableFilter>();
      private readonly List<uint>              _subscriptionIDs = new List<uint>();
      private uint                             _version;

      public int Count => Listeners.Count;

      public static DispatchableMeta Create<TDispatchable>() where TDispatchable : IDispatchable
      {
        return new DispatchableMeta<TDispatchable>();
      }

      public uint Add(object listener, Delegate handler, DispatchableFilter filter, uint flags)
      {
        // The Added bit is stripped when no invocation is running, so it only takes effect for
        // subscriptions made from inside handlers.
        if (InvocationCount == 0)
        {
          flags &= ~(uint)EventHandlerFlags.Added;
        }

        uint id = ++_version;

        Listeners.Add(listener);
        Handlers.Add(handler);
        Filters.Add(filter);
        Flags.Add(flags);
        _subscriptionIDs.Add(id);

        return id;
      }

      public void Clear()
      {
        Assert.Always(!NeedsCleanup, NeedsCleanup);
        Assert.Always(InvocationCount == 0, InvocationCount);

        Listeners.Clear();
        Handlers.Clear();
        Flags.Clear();
        Filters.Clear();
        _subscriptionIDs.Clear();
      }

      public bool HasFlag(int i, uint flag)
      {
        return (Flags[i] & flag) == flag;
      }

      public void NullifyAt(int i)
      {
        Listeners[i] = null;
        Handlers[i] = null;
        Flags[i] = 0;
        Filters[i] = null;
        _subscriptionIDs[i] = 0;
      }

      /// <summary>
      /// Ids are unique per meta, so at most one entry matches and the method returns after the
      /// first.
      /// </summary>
      public bool Remove(uint id)
      {
        for (int i = 0; i < Count; i++)
        {
          if (_subscriptionIDs[i] == id)
          {
            if (InvocationCount == 0)
            {
              RemoveAt(i);
              i--;
            }
            else
            {
              NeedsCleanup = true;
              NullifyAt(i);
            }
            return true;
          }
        }

        return false;
      }

      /// <summary>
      /// Null arguments are wildcards, so calling with both null removes every live entry. Delegate
      /// == compares target and method, so a new delegate for the same method matches. Already
      /// nulled-out slots are skipped.
      /// </summary>
      public bool Remove(Delegate handler = null, object listener = null)
      {
        bool removed = false;
        for (int i = 0; i < Count; i++)
        {
          if (Listeners[i] == null)
            continue;

          if (listener == null || (listener == Listeners[i]))
          {
            if (handler == null || (handler == Handlers[i]))
            {
              removed = true;
              if (InvocationCount == 0)
              {
                RemoveAt(i);
                i--;
              }
              else
              {
                NeedsCleanup = true;
                NullifyAt(i);
              }
            }
          }
        }

        return removed;
      }

      /// <summary>
      /// Later entries shift down one index in all five lists.
      /// </summary>
      public void RemoveAt(int i)
      {
        Listeners.RemoveAt(i);
        Handlers.RemoveAt(i);
        Flags.RemoveAt(i);
        Filters.RemoveAt(i);
        _subscriptionIDs.RemoveAt(i);
      }

      public void SetFlag(int i, uint flag, bool value)
      {
        if (value)
        {
          Flags[i] |= flag;
        }
        else
        {
          Flags[i] &= ~flag;
        }
      }

      internal abstract void InvokeSingle(Delegate handler, IDispatchable e);
    }

    private sealed class DispatchableMeta<TDispatchable> : DispatchableMeta
      where TDispatchable : IDispatchable
    {
      /// <summary>
      /// Casts through object to the meta's own type parameter, which matches the handler type
      /// stored for this slot.
      /// </summary>
      internal override void InvokeSingle(Delegate handler, IDispatchable e)
      {
        ((DispatchableHandler<TDispatchable>)(object)handler).Invoke((TDispatchable)(object)e);
      }
    }
  }
}
