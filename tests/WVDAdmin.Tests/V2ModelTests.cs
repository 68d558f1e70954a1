using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Xunit;

namespace WVDAdmin.Tests
{
    public class V2ModelTests
    {
        private const string Pool = "/subscriptions/sub1/resourceGroups/rg1/providers/Microsoft.DesktopVirtualization/hostPools/pool1";
        private const string AppGroup = "/subscriptions/sub1/resourceGroups/rg1/providers/Microsoft.DesktopVirtualization/applicationGroups/ag1";

        [Fact]
        public void DerivedIdsLinkSessionsHostsPoolsAndAppGroups()
        {
            // The v2 tree groups each object under its parent by these keys; case in the ids does not matter.
            var pool = new WVD.V2.HostPool { Id = Pool };
            var host = new WVD.V2.SessionHost { Id = Pool.ToUpper() + "/sessionHosts/host1.contoso.com", Name = "pool1/host1.contoso.com" };
            var session = new WVD.V2.UserSession { Id = Pool + "/sessionHosts/host1.contoso.com/userSessions/3" };
            var otherHostSession = new WVD.V2.UserSession { Id = Pool + "/sessionHosts/host2.contoso.com/userSessions/3" };
            var appGroup = new WVD.V2.AppGroup { Id = AppGroup, Properties = new WVD.V2.AppGroup.AppGroupProperties { HostPoolArmPath = Pool } };
            var app = new WVD.V2.App { Id = AppGroup + "/applications/calc", Name = "ag1/calc" };
            var desktop = new WVD.V2.Desktop { Id = AppGroup + "/desktops/SessionDesktop" };

            Assert.Equal(pool.HostPoolId, host.HostPoolId);
            Assert.Equal(pool.HostPoolId, session.HostPoolId);
            Assert.Equal(pool.HostPoolId, appGroup.HostPoolId);
            Assert.Equal(host.SessionHostId, session.SessionHostId);
            Assert.NotEqual(host.SessionHostId, otherHostSession.SessionHostId);
            Assert.Equal(appGroup.AppGroupId, app.AppGroupId);
            Assert.Equal(appGroup.AppGroupId, desktop.AppGroupId);

            Assert.Equal("host1.contoso.com", host.Fqdn);
            Assert.Equal("host1", host.ShortName);
            Assert.Equal("calc", app.ShortName);
            Assert.Equal("pool1", session.HostPoolName);
            Assert.Equal("host1.contoso.com", session.SessionHostName);
            Assert.Equal("3", session.SessionId);
        }

        [Fact]
        public void NewObjectsCarryTheDeploymentTagsAndTheCreateMarker()
        {
            WVD.DeploymentTags = new List<Tuple<string, string>> { Tuple.Create("Owner", "IT"), Tuple.Create("", "skipped"), Tuple.Create("Owner", "second") };
            try
            {
                var pool = new WVD.V2.HostPool();

                Assert.Equal(2, pool.Tags.Count);
                Assert.Equal("IT", pool.Tags["Owner"]);
                Assert.Equal("WVDAdmin", pool.Tags["WVD.Create"]);
            }
            finally
            {
                WVD.DeploymentTags = new List<Tuple<string, string>>();
            }
        }

        [Fact]
        public void CloneCopiesSerializedMembersOnly()
        {
            var pool = new WVD.V2.HostPool { Id = Pool, Name = "pool1", Properties = new WVD.V2.HostPool.HostPoolProperties { MaxSessionLimit = 5 } };
            pool.SetLastRegistrationInfo(new WVD.V2.RegistrationInfo { Token = "token" });

            var clone = pool.Clone();
            clone.Properties.MaxSessionLimit = 7;

            Assert.Equal(Pool, clone.Id);
            Assert.Equal(5, pool.Properties.MaxSessionLimit);
            Assert.Null(clone.GetLastRegistrationInfo().Token);
        }

        [Fact]
        public void RegistrationInfoIsCachedUntilSet()
        {
            var pool = new WVD.V2.HostPool();
            Assert.Null(pool.GetLastRegistrationInfo().Token);

            pool.SetLastRegistrationInfo(new WVD.V2.RegistrationInfo { Token = "token" });

            Assert.Equal("token", pool.GetLastRegistrationInfo().Token);
        }

        [Fact]
        public void HostPoolReadsTheServiceJson()
        {
            var json = "{\"id\":\"" + Pool + "\",\"name\":\"pool1\",\"tags\":{\"a\":\"b\"},\"properties\":{\"hostPoolType\":\"Pooled\",\"loadBalancerType\":\"Persistent\",\"maxSessionLimit\":10}}";

            var pool = JsonConvert.DeserializeObject<WVD.V2.HostPool>(json);

            Assert.Equal(WVD.V2.HostPoolType.Pooled, pool.Properties.HostPoolType);
            Assert.True(pool.Persistent);
            Assert.Equal("b", pool.Tags["a"]);
        }
    }
}
