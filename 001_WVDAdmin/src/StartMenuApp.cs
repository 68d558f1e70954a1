/*
 * Holds tenant, pool and app group names with a settable, not computed, Uuid; Clone's shallow copy
 * is independent because fields are strings or a Guid.
 */
using System;

namespace WVDAdmin
{
    public partial class WVD
    {
        public class StartMenuApp
        {
            public string TenantName { get; set; }
            public string HostPoolName { get; set; }
            public string AppGroupName { get; set; }
            public Guid Uuid { get; set; }
            public StartMenuApp Clone()
            {
                return (StartMenuApp)this.MemberwiseClone();
            }
        }
    }
}
