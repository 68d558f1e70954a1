/*
 * Models one host pool under a tenant path, with its settings plus lists of session hosts, app
 * groups and user sessions. Uuid comes from a lowercased path through WVD.GetMd5HashAsGuid, and
 * one TenantGroupName value switches it to a tenant-only key. Both Clone methods leave the three
 * lists shared between source and target.
 */
using System;
using System.Collections.Generic;

namespace WVDAdmin
{
    public partial class WVD
    {
        public class HostPool
        {
            public string TenantName { get; set; }
            public string TenantGroupName { get; set; }
            public string TenantPath => $"{TenantName}/{TenantGroupName}";
            public string HostPoolName { get; set; }
            public string FriendlyName { get; set; }
            public string Description { get; set; }
            public bool? Persistent { get; set; }
            public string CustomRdpProperty { get; set; }
            public SessionHostAssignmentType? AssignmentType { get; set; }
            public int? MaxSessionLimit { get; set; }
            public SessionHostLoadBalancingAlgorithm? LoadBalancerType { get; set; }
            public bool? ValidationEnv { get; set; }
            public int? Ring { get; set; }
            /// <summary>
            /// Has a value whenever UserSessions is non-null, despite the int? type; an empty list
            /// gives 0.
            /// </summary>
            public int? CalculatedSessionCount => UserSessions.Count;
            /// <summary>
            /// When TenantGroupName equals the literal here (case-insensitive, current culture),
            /// the key is only the lowercased TenantName, with null as ""; otherwise T1, G1, Pool
            /// gives "t1/g1/pool".
            /// </summary>
            public Guid Uuid => WVD.GetMd5HashAsGuid(string.Equals(TenantGroupName, "\\\\WVD2\\\\", StringComparison.CurrentCultureIgnoreCase) ? (TenantName ?? "").ToLower() : $"{TenantPath}/{HostPoolName}".ToLower());
            public WVD.HostPool Clone()
            {
                // Shallow copy: SessionHosts, AppGroups and UserSessions are the same list objects
                // in both pools.
                return (WVD.HostPool)this.MemberwiseClone();
            }
            /// <summary>
            /// Overwrites the target's fields in place; the three lists are assigned by reference,
            /// so the target shares them with this pool.
            /// </summary>
            public void Clone(ref WVD.HostPool hostPool)
            {
                hostPool.TenantGroupName = this.TenantGroupName;
                hostPool.TenantName = this.TenantName;
                hostPool.HostPoolName = this.HostPoolName;
                hostPool.FriendlyName = this.FriendlyName;
                hostPool.Description = this.Description;
                hostPool.CustomRdpProperty = this.CustomRdpProperty;
                hostPool.AssignmentType = this.AssignmentType;
                hostPool.MaxSessionLimit = this.MaxSessionLimit;
                hostPool.LoadBalancerType = this.LoadBalancerType;
                hostPool.ValidationEnv = this.ValidationEnv;
                hostPool.Ring = this.Ring;
                hostPool.SessionHosts = this.SessionHosts;
                hostPool.AppGroups = this.AppGroups;
                hostPool.UserSessions = this.UserSessions;
            }
            public List<SessionHost> SessionHosts = new List<SessionHost>();
            public List<AppGroup> AppGroups = new List<AppGroup>();
            public List<UserSession> UserSessions = new List<UserSession>();
        }
    }
}
