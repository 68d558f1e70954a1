/*
 * Wraps a resource group for lists; with _ShowSubscription off ListName is Name, or "" when Name
 * is null, and on it reads "rg1 (Sub1)".
 */
namespace WVDAdmin
{
    public partial class WVD
    {
        public class IResourceGroupDetail
        {
            public string Name { get; set; }
            public string SubscriptionName => GetSubscriptionNameFromResourceId(IResourceGroupObj?.Id);
            public string ListName => _ShowSubscription ? $"{Name} ({SubscriptionName})" : Name ?? "";
            public Microsoft.Azure.Management.ResourceManager.Fluent.IResourceGroup IResourceGroupObj { get; set; }
        }
    }

}
