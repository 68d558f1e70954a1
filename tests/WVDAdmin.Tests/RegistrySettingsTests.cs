using System;
using Microsoft.Win32;
using Xunit;

namespace WVDAdmin.Tests
{
    // The settings live under HKCU\<RegKeyPath>\Rollout\Default; each test uses a key of its own.
    public class RegistrySettingsTests : IDisposable
    {
        private readonly string _keyPath = @"Software\WVDAdmin.Tests\" + Guid.NewGuid().ToString("N");

        public RegistrySettingsTests()
        {
            WVD.RegKeyPath = _keyPath;
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(_keyPath, false);
        }

        private RegistryKey DefaultKey => Registry.CurrentUser.OpenSubKey(_keyPath + @"\Rollout\Default");

        [Fact]
        public void DeploymentTagsAreWrittenAndReadBack()
        {
            new WVD.DeploymentTagsClass { Key0 = "Owner", Value0 = "IT", Key7 = "CostCenter", Value7 = "42" }.WriteToRegistry();

            var tags = new WVD.DeploymentTagsClass();
            tags.ReadFromRegistry();

            Assert.Equal("Owner", tags.Key0);
            Assert.Equal("42", tags.Value7);
            Assert.Equal("", tags.Key3);
            Assert.Equal(8, tags.AsTuple().Count);
            Assert.Equal(Tuple.Create("CostCenter", "42"), WVD.DeploymentTags[7]);
        }

        [Fact]
        public void RolloutSettingsRoundTripWithProtectedPasswords()
        {
            new WVD.Rollout
            {
                VmName = "AVD-###", DomainFqdn = "contoso.com", DomainJoinUserName = "join", DomainJoinOu = "OU=AVD", LocalAdminName = "admin",
                ScriptPath = @"\\server\share", LocalAdminPassword = "Local-Pa55", DomainJoinUserPassword = "Join-Pa55",
                LogAnalyticsCustomSetting01 = "", LogAnalyticsWorkspaceResource = "/subscriptions/s/la",
                AadOnly = true, DiskSizeInGb = 128, Count = 3, LastHostPool = "pool1"
            }.WriteToRegistry();

            Assert.NotEqual("Local-Pa55", DefaultKey.GetValue("LocalAdminPassword"));

            var rollout = new WVD.Rollout();
            rollout.ReadFromRegistry();

            Assert.Equal("AVD-###", rollout.VmName);
            Assert.Equal("Local-Pa55", rollout.LocalAdminPassword);
            Assert.Equal("Join-Pa55", rollout.DomainJoinUserPassword);
            Assert.True(rollout.AadOnly);
            Assert.True(rollout.IsLicenseTypeClient == false);
            Assert.Equal(128, rollout.DiskSizeInGb);
            Assert.Equal(3, rollout.Count);
            Assert.Equal("pool1", rollout.LastHostPool);
            Assert.Equal("", rollout.LastSubnet);
        }

        [Fact]
        public void EmptyPasswordKeepsTheStoredOneAndFreshKeyGivesDefaults()
        {
            var rollout = new WVD.Rollout();
            rollout.ReadFromRegistry();
            Assert.Equal("AVD-PROD-###", rollout.VmName);
            Assert.True(rollout.IsLicenseTypeClient);
            Assert.Equal(1, rollout.Count);
            Assert.Equal("", rollout.LocalAdminPassword);

            rollout.LocalAdminPassword = "Stored-Pa55";
            rollout.WriteToRegistry();
            rollout.LocalAdminPassword = "";
            rollout.WriteToRegistry();

            var again = new WVD.Rollout();
            again.ReadFromRegistry();
            Assert.Equal("Stored-Pa55", again.LocalAdminPassword);
        }

        [Fact]
        public void CaptureAndScaleSetUpdateShareTheRolloutKey()
        {
            var capture = new WVD.Capture();
            capture.ReadFromRegistry();
            Assert.Equal("TEMPLATE-WVD-PROD-01", capture.ImageName);

            new WVD.Capture { ScriptPath = @"\\server\scripts", ImageName = "IMG-01" }.WriteToRegistry();
            new WVD.UpdateScaleSet
            {
                DomainFqdn = "fabrikam.com", DomainJoinUserName = "join", DomainJoinOu = "OU=SS", LocalAdminName = "ssadmin",
                ScriptPath = @"\\server\scripts", LogAnalyticsCustomSetting01 = "", LogAnalyticsWorkspaceResource = "",
                LocalAdminPassword = "Scale-Pa55", DomainJoinUserPassword = "Join-Pa55"
            }.WriteToRegistry();

            capture = new WVD.Capture();
            capture.ReadFromRegistry();
            var update = new WVD.UpdateScaleSet();
            update.ReadFromRegistry();
            var rollout = new WVD.Rollout();
            rollout.ReadFromRegistry();

            Assert.Equal("IMG-01", capture.ImageName);
            Assert.Equal(@"\\server\scripts", capture.ScriptPath);
            Assert.Equal("Scale-Pa55", update.LocalAdminPassword);
            Assert.Equal("ssadmin", update.LocalAdminName);
            Assert.Equal("fabrikam.com", rollout.DomainFqdn);
            Assert.Equal("Join-Pa55", rollout.DomainJoinUserPassword);
        }
    }
}
