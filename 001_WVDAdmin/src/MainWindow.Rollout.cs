/*
 * Prepares the image rollout tab and turns host pool context actions into a rollout. The gallery
 * image path fills DataContextBinding.Rollout with choices from AzRes, RdsTenants and Wvd2. It
 * preselects the given image, host pool and resource group, then raises PropertiesChanged. The two
 * host pool handlers resolve the selected pool, v1 by GUID or v2 by resource id, and pass it to
 * RolloutSessionHosts. v2 pools are wrapped in a HostPool carrying a ' ²' name suffix, a marker
 * tenant group string and the resource id as tenant name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using static WVDAdmin.WVD;
using TextBox = System.Windows.Controls.TextBox;

namespace WVDAdmin
{
    public partial class MainWindow
    {
        private void RolloutSessionHostsFromGalleryImage(HostPool hostPool, CustomGalleryImageVersion image, IResourceGroupDetail resourceGroup)
        {
            TabImageRollout.Visibility = Visibility.Visible;
            TabImageRollout.IsSelected = true;
            DataContextBinding.DeploymentTags.ReadFromRegistry();

            ViewSecureBoot.Visibility = Visibility.Visible;

            DataContextBinding.Rollout.EnableSecureBoot = false;
            DataContextBinding.Rollout.ReadFromRegistry();
            // These two mode flags are set after ReadFromRegistry, so this entry point always
            // opens in custom image mode whatever was stored.
            DataContextBinding.Rollout.CustomImageMode = true;
            DataContextBinding.Rollout.CustomVmMode = false;

            PbLocalAdminPassword.Password = DataContextBinding.Rollout.LocalAdminPassword;
            PbDomainJoinUserPassword.Password = DataContextBinding.Rollout.DomainJoinUserPassword;

            DataContextBinding.Rollout.GalleryImages = new List<CustomGalleryImageVersionDetail>();
            // When AzRes is null, an empty list is used and no images are offered.
            foreach (var a in AzRes?.GalleryImagesVersions.OrderBy(n => n.DisplayName).ToList() ?? new List<CustomGalleryImageVersion>())
            {
                DataContextBinding.Rollout.GalleryImages.Add(new CustomGalleryImageVersionDetail { Name = a.DisplayName, CustomGalleryImageVersionObj = a });
            }
            // Preselects the entry whose gallery version id equals the passed image's; the value
            // is null when none matches.
            DataContextBinding.Rollout.GalleryImage = DataContextBinding.Rollout.GalleryImages.FirstOrDefault(n => n.CustomGalleryImageVersionObj.GalleryImageVersion.Id == image.GalleryImageVersion.Id);

            // The list starts with a placeholder labelled <Virtual Machine only> with empty tenant
            // fields. v1 pools sorted by name follow, then v2 pools sorted by name.
            DataContextBinding.Rollout.HostPools = new List<HostPool>
            {
                new HostPool
                {
                    HostPoolName = "<Virtual Machine only>",
                    TenantName = "",
                    TenantGroupName = ""
                }
            };
            DataContextBinding.Rollout.HostPools.AddRange(RdsTenants.SelectMany(a => a.HostPools).OrderBy(b => b.HostPoolName).ToList());

            var awvd2 = new List<HostPool>();
            foreach (var hostPool2 in Wvd2.HostPools)
            {
                // Built in the same shape as in RolloutSessionHostsForHostPoolV2: marker string in
                // TenantGroupName, Azure resource id in TenantName.
                var newHostPool = new HostPool
                {
                    HostPoolName = hostPool2.Name + " ²",
                    TenantGroupName = "\\\\WVD2\\\\",
                    TenantName = hostPool2.Id
                };
                awvd2.Add(newHostPool);
            }
            DataContextBinding.Rollout.HostPools.AddRange(awvd2.OrderBy(n => n.HostPoolName));                    
            DataContextBinding.Rollout.HostPool = hostPool;

            DataContextBinding.Rollout.Subnets = new List<ISubnetDetail>();
            foreach (var a in AzRes.SubNets?.OrderBy(a => a.Name).ToList() ?? new List<Microsoft.Azure.Management.Network.Fluent.ISubnet>())
            {
                DataContextBinding.Rollout.Subnets.Add(new ISubnetDetail { ISubnetObj = a });
            }

            DataContextBinding.Rollout.ResourceGroups = AzRes.ResourceGroups.OrderBy(a => a.ListName).ToList();
            DataContextBinding.Rollout.ResourceGroup = resourceGroup;
            // Choice lists come from reflection over the declared fields of SDK types. Disk types
            // join the standard storage types with the ephemeral ones, and scale set sizes keep
            // only names containing Standard.
            DataContextBinding.Rollout.StorageAccountTypes = typeof(Microsoft.Azure.Management.Compute.Fluent.Models.StorageAccountTypes).GetTypeInfo().DeclaredFields.Concat(typeof(StorageAccountTypeEphemeral).GetTypeInfo().DeclaredFields);
            DataContextBinding.Rollout.VmSizes = typeof(VirtualMachineSizeTypes).GetTypeInfo().DeclaredFields;
            DataContextBinding.Rollout.VmScaleSetSizes = typeof(VirtualMachineScaleSetSkuTypes).GetTypeInfo().DeclaredFields.Where(n => n.Name.Contains("Standard"));
            DataContextBinding.PropertiesChanged();
        }

        private void RolloutSessionHostsForHostPool(object sender, RoutedEventArgs e)
        {
            // _lastUid is parsed as a GUID and compared with each v1 pool's Uuid; no match means
            // no rollout.
            var pool = RdsTenants.SelectMany(a => a.HostPools).FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (pool != null)
            {
                RolloutSessionHosts(pool);
            }
        }

        private void RolloutSessionHostsForHostPoolV2(object sender, RoutedEventArgs e)
        {
            // The tree id carries a Container-SessionHosts; prefix, which is stripped to get the
            // pool's resource id.
            var pool2 = Wvd2.HostPools.FirstOrDefault(d => d.Id == _lastUid.Replace("Container-SessionHosts;", ""));
            if (pool2 != null)
            {
                var pool = new HostPool
                {                    
                    HostPoolName = _ShowSubscription ? (pool2.Name + " ² (" + GetSubscriptionNameFromResourceId(pool2.Id) + ")") : (pool2.Name + " ²"),
                    TenantGroupName = "\\\\WVD2\\\\",
                    TenantName = pool2.Id
                };
                RolloutSessionHosts(pool);
            }
        }
    }
}
