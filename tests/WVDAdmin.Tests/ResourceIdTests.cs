using Xunit;

namespace WVDAdmin.Tests
{
    public class ResourceIdTests
    {
        private const string VmId = "/subscriptions/sub1/resourceGroups/Rg1/providers/Microsoft.Compute/virtualMachines/vm1";
        private const string HostId = "/subscriptions/sub1/resourceGroups/rg1/providers/Microsoft.DesktopVirtualization/hostPools/pool1/sessionHosts/host1.contoso.com";

        [Fact]
        public void PartsOfAnIdAreReadByPosition()
        {
            Assert.Equal("sub1", WVD.GetSubscriptionFromResourceId(VmId));
            Assert.Equal("RG1", WVD.GetResourceGroupFromResourceId(VmId));
            Assert.Equal("Rg1", WVD.GetResourceGroupNameFromResourceId(VmId));
            Assert.Equal("vm1", WVD.GetVirtualMachineNameFromResourceId(VmId));
            Assert.Equal("virtualMachines", WVD.GetPartOfResourceId(VmId, 7));
            Assert.Equal("/subscriptions/sub1/resourceGroups/Rg1", WVD.GetPartsOfResourceId(VmId, 4));
            Assert.Equal("/subscriptions/sub1/resourcegroups/rg1", WVD.GetResourceGroupPathFromResourceId(HostId));
            Assert.Equal("/subscriptions/sub1/resourceGroups/rg1/providers/Microsoft.DesktopVirtualization/hostpools/pool1", WVD.GetHostPoolPathFromResourceId(HostId));
            Assert.Equal("/subscriptions/sub1/resourceGroups/rg1/providers/Microsoft.DesktopVirtualization/applicationgroups/pool1", WVD.GetAppGroupPathFromResourceId(HostId));
        }

        [Fact]
        public void ShortOrMissingIdsGiveNoPart()
        {
            Assert.Null(WVD.GetSubscriptionFromResourceId("/subscriptions/sub1"));
            Assert.Null(WVD.GetResourceGroupFromResourceId("/subscriptions/sub1"));
            Assert.Null(WVD.GetPartOfResourceId("/subscriptions/sub1", 4));
            Assert.Equal("", WVD.GetResourceGroupNameFromResourceId(null));
            Assert.Equal("", WVD.GetVirtualMachineNameFromResourceId("/subscriptions/sub1/resourceGroups/rg1"));
            Assert.Equal("/subscriptions/sub1", WVD.GetPartsOfResourceId("/subscriptions/sub1", 6));
            Assert.Equal("/subscriptions//resourcegroups/", WVD.GetResourceGroupPathFromResourceId(null));
        }

        [Fact]
        public void PlaceholderPartIsNotReturned()
        {
            // The placeholder is tested on the part that is returned.
            Assert.Null(WVD.GetSubscriptionFromResourceId("/subscriptions/xxxxxx/resourceGroups/rg1"));
            Assert.Equal("sub1", WVD.GetSubscriptionFromResourceId("/subscriptions/sub1/resourceGroups/rg1"));
            Assert.Null(WVD.GetResourceGroupFromResourceId("/subscriptions/sub1/resourceGroups/XXXXXX"));
            Assert.Equal("RG1", WVD.GetResourceGroupFromResourceId("/subscriptions/sub1/xxxxxx/rg1"));
            Assert.Null(WVD.GetPartOfResourceId("/subscriptions/sub1/resourceGroups/xxxxxx", 4));
        }

        [Fact]
        public void SubscriptionNameComesFromTheLoadedSubscriptions()
        {
            WVD._restAzureSubscriptions.Clear();
            WVD._restAzureSubscriptions.Add(new WVD.RestAzureSubscription { subscriptionId = "SUB1", displayName = "Production" });

            Assert.Equal("Production", WVD.GetSubscriptionNameFromResourceId(VmId));
            Assert.Equal("-", WVD.GetSubscriptionNameFromResourceId("/subscriptions/other"));
            Assert.Equal("Production", new WVD.V2.HostPool { Id = HostId }.Subscription);
            WVD._restAzureSubscriptions.Clear();
        }

        [Fact]
        public void LocationsCompareWithoutSpacesAndCase()
        {
            Assert.True(WVD.CompareLocations("West Europe", "westeurope"));
            Assert.False(WVD.CompareLocations("West Europe", "northeurope"));
        }
    }
}
