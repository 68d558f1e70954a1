/*
 * Describes one remote application under a tenant, host pool and app group, with a Uuid derived
 * from its full lowercased path.
 */
using System;

namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class RemoteApp
        {
            public string TenantGroupName { get; set; }
            public string TenantName { get; set; }
            public string TenantPath => $"{TenantName}/{TenantGroupName}";
            public string HostPoolName { get; set; }
            public string AppGroupName { get; set; }
            public string RemoteAppName { get; set; }
            public string FilePath { get; set; }
            public string FolderName { get; set; }
            public CommandLineSetting? CommandLineSetting { get; set; }
            public string Description { get; set; }
            public string FriendlyName { get; set; }
            public int? IconIndex { get; set; }
            public string IconPath { get; set; }
            public string RequiredCommandLine { get; set; }
            public bool? ShowInWebFeed { get; set; }
            /// <summary>
            /// Including every path segment keeps same-named apps in different app groups apart,
            /// e.g. T/G/HP/AG/Calc hashes "t/g/hp/ag/calc".
            /// </summary>
            public Guid Uuid => WVD.GetMd5HashAsGuid($"{TenantPath}/{HostPoolName}/{AppGroupName}/{RemoteAppName}".ToLower());
            /// <summary>
            /// Shallow copy, but every field is a string or nullable value type, so the copy shares
            /// nothing mutable.
            /// </summary>
            public WVD.RemoteApp Clone()
            {
                return (WVD.RemoteApp)this.MemberwiseClone();
            }
        }
    }
}
