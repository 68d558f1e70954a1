using System.Linq;
using Microsoft.Azure.Management.Compute.Fluent;
using Moq;
using Xunit;

namespace WVDAdmin.Tests
{
    public class VmNameTests
    {
        private static void SetVms(params string[] names)
        {
            WVD.AzRes.Vms = names.Select(n => Mock.Of<IVirtualMachine>(vm =>
                vm.Name == n.Split('@')[0] &&
                vm.Id == "/subscriptions/" + (n.Contains("@") ? n.Split('@')[1] : "sub1") + "/resourceGroups/rg/providers/Microsoft.Compute/virtualMachines/" + n.Split('@')[0])).ToList();
        }

        [Fact]
        public void NewNamingModeFillsTheFirstFreeGaps()
        {
            WVD._NewNamingMode = true;
            try
            {
                SetVms("AVD-001", "avd-003", "AVD-002@sub2");

                Assert.Equal("AVD-002", WVD.GetNextVmName("AVD-###", "sub1", 0));
                Assert.Equal("AVD-004", WVD.GetNextVmName("AVD-###", "sub1", 1));
                Assert.Equal("AVD-1", WVD.GetNextVmName("AVD-#", "sub2", 0));
            }
            finally
            {
                WVD._NewNamingMode = false;
            }
        }

        [Fact]
        public void NewNamingModeWithEveryNumberTakenDropsTheHashes()
        {
            WVD._NewNamingMode = true;
            try
            {
                SetVms(Enumerable.Range(1, 9).Select(i => "vm" + i).ToArray());

                Assert.Equal("vm", WVD.GetNextVmName("vm#", "sub1", 0));
            }
            finally
            {
                WVD._NewNamingMode = false;
            }
        }

        [Fact]
        public void ClassicNamingCountsOnFromTheLargestNumber()
        {
            WVD._NewNamingMode = false;
            SetVms("demo01", "demo05", "demo1a", "demo99@sub2");

            Assert.Equal("demo06", WVD.GetNextVmName("demo##", "sub1", 0));
            Assert.Equal("demo08", WVD.GetNextVmName("demo##", "sub1", 2));
            Assert.Equal("demo0100", WVD.GetNextVmName("demo####", "sub2", 0));
            Assert.Equal("fixedname", WVD.GetNextVmName("fixedname", "sub1", 0));
        }
    }
}
