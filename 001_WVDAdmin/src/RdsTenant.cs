/*
 * Holds one tenant's settings in lowercase properties plus its HostPools list; Uuid is hashed from
 * the lowercased "tenantName/tenantGroupName" path, and GetRdsTenant matches against that value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WVDAdmin
{
    public partial class WVD
    {
        public class RdsTenant
        {
            public string tenantGroupName { get; set; }
            public string aadTenantId { get; set; }
            public string tenantName { get; set; }
            public string TenantPath => $"{tenantName}/{tenantGroupName}";
            public string description { get; set; }
            public string friendlyName { get; set; }
            public string ssoAdfsAuthority { get; set; }
            public string ssoClientId { get; set; }
            public string ssoClientSecret { get; set; }
            public string azureSubscriptionId { get; set; }
            public string logAnalyticsWorkspaceId { get; set; }
            public string logAnalyticsPrimaryKey { get; set; }
            public Guid Uuid => WVD.GetMd5HashAsGuid(TenantPath.ToLower());
            /// <summary>
            /// Uses no data of this instance and searches RdsTenants: an unparsable string returns
            /// null, so does a Guid matching no tenant's computed Uuid, and with several matches
            /// the first wins.
            /// </summary>
            public WVD.RdsTenant GetRdsTenant(string uuid)
            {
                if (Guid.TryParse(uuid, out Guid uuidGuid))
                {
                    return RdsTenants.FirstOrDefault(a => a.Uuid == uuidGuid);
                }
                return null;
            }
            public List<WVD.HostPool> HostPools = new List<HostPool>();
        }
    }
}
