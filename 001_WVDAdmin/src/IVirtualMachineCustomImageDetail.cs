/*
 * Wraps a custom VM image for display together with a separate MarketPlaceId string;
 * SubscriptionName comes from the image's resource Id, and ListName adds it in parentheses when
 * _ShowSubscription is set.
 */
using Microsoft.Azure.Management.Compute.Fluent;

namespace WVDAdmin
{
    public partial class WVD
    {
        public class IVirtualMachineCustomImageDetail
        {
            public string Name { get; set; }
            public string MarketPlaceId { get; set; }
            public string SubscriptionName => GetSubscriptionNameFromResourceId(IVirtualMachineCustomImageObj?.Id);
            public string ListName => _ShowSubscription ? $"{Name} ({SubscriptionName})" : Name ?? "";
            public IVirtualMachineCustomImage IVirtualMachineCustomImageObj { get; set; }
        }

    }
}
