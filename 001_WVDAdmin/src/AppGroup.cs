/*
 * Models one app group inside a host pool with its remote apps, desktop and managed users, and
 * derives its Uuid from a lowercased path.
 */
using System;
using System.Collections.Generic;

namespace WVDAdmin
{
    public partial class WVD
    {
        public class AppGroup
        {
            public string TenantGroupName { get; set; }
            public string TenantName { get; set; }
            public string TenantPath => $"{TenantName}/{TenantGroupName}";
            public string HostPoolName { get; set; }
            public string AppGroupName { get; set; }
            public string Description { get; set; }
            public string FriendlyName { get; set; }
            /// <summary>
            /// Hashes "TenantName/TenantGroupName/HostPoolName/AppGroupName" lowercased, e.g. T1,
            /// G1, HP, Desk gives "t1/g1/hp/desk", so names differing only in case yield the same
            /// input.
            /// </summary>
            public Guid Uuid => WVD.GetMd5HashAsGuid($"{TenantPath}/{HostPoolName}/{AppGroupName}".ToLower());
            public AppGroupResource? ResourceType { get; set; }
            public List<RemoteApp> RemoteApps = new List<RemoteApp>();
            public RemoteDesktop RemoteDesktop = new RemoteDesktop();
            public List<ManagedUser> ManagedUsers { get; set; }
            public AppGroup()
            {
                this.ManagedUsers = new List<ManagedUser>();
                this.RemoteApps = new List<RemoteApp>();
            }
            public WVD.AppGroup Clone()
            {
                // Shallow copy: RemoteApps, RemoteDesktop and ManagedUsers stay the same objects
                // in the original and the copy.
                return (WVD.AppGroup)this.MemberwiseClone();
            }
            /// <summary>
            /// Writes this group's values into an existing instance; the lists and RemoteDesktop
            /// are assigned by reference, so both objects share them afterwards.
            /// </summary>
            public void Clone(ref WVD.AppGroup appGroup)
            {
                appGroup.TenantGroupName = this.TenantGroupName;
                appGroup.TenantName = this.TenantName;
                appGroup.HostPoolName = this.HostPoolName;
                appGroup.AppGroupName = this.AppGroupName;
                appGroup.FriendlyName = this.FriendlyName;
                appGroup.Description = this.Description;
                appGroup.ResourceType = this.ResourceType;
                appGroup.RemoteApps = this.RemoteApps;
                appGroup.RemoteDesktop = this.RemoteDesktop;
                appGroup.ManagedUsers = this.ManagedUsers;
            }
        }
    }
}
