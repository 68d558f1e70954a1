/*
 * Adds an Ephemeral value to the SDK's expandable StorageAccountTypes by parsing its string, so it
 * can be passed wherever StorageAccountTypes is accepted.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;

namespace WVDAdmin
{
    public partial class WVD
    {
        public class StorageAccountTypeEphemeral : StorageAccountTypes
        {
            public StorageAccountTypeEphemeral() : base()
            {
            }
            public static readonly StorageAccountTypes Ephemeral = ExpandableStringEnum<StorageAccountTypes>.Parse("Ephemeral_Disk");
        }
    }
}
