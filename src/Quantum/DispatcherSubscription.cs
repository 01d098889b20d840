/*
 * Immutable value holding a meta index and a subscription id, both readable only within the
 * assembly.
 */
namespace Quantum
{
  public readonly struct DispatcherSubscription
  {
    internal readonly int  MetaIndex;
    internal readonly uint SubscriptionId;

    public DispatcherSubscription(int metaIndex, uint subscriptionId)
    {
      MetaIndex      = metaIndex;
      SubscriptionId = subscriptionId;
    }
  }
}
