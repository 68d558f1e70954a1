/*
 * Names a subnet "network-subnet", e.g. "vnet1-default"; Name dereferences ISubnetObj and its
 * Parent directly, so it throws when either is null, while SubscriptionName uses the parent
 * network's Id.
 */
using Microsoft.Azure.Management.Network.Fluent;

namespace WVDAdmin
{
    public partial class WVD
    {
        public class ISubnetDetail
        {
            public string Name => this.ISubnetObj.Parent.Name + "-" + this.ISubnetObj.Name;
            public string SubscriptionName => GetSubscriptionNameFromResourceId(ISubnetObj?.Parent?.Id);
            public string ListName => _ShowSubscription ? $"{Name} ({SubscriptionName})" : Name ?? "";
            public ISubnet ISubnetObj { get; set; }
        }

    }
}
