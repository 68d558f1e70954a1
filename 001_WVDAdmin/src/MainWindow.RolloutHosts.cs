/*
 * Prepares the image rollout tab for deploying session hosts, either from a custom or marketplace
 * image or from an existing virtual machine. Both methods show and select the tab and load the
 * stored tag and rollout settings from the registry. They then overwrite the mode flags, copy the
 * stored passwords into the password boxes, and rebuild the choice lists: images or VMs, host
 * pools, subnets, resource groups, storage types and VM sizes. Host pools are a "<Virtual Machine
 * only>" placeholder followed by pools from RdsTenants and from Wvd2. Wvd2 pools are marked with
 * "²" and carry their resource id in TenantName. PropertiesChanged is called between steps so the
 * bound controls receive the new lists before selections are made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;
using static WVDAdmin.WVD;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Compute.Fluent;

namespace WVDAdmin
{
    partial class MainWindow
    {
        /// <summary>
        /// When marketPlaceImage is empty, image is matched by Id against AzRes.CustomImages.
        /// Otherwise the string is matched against MarketPlaceImages ids and image is not used. A
        /// null resourceGroup leaves room for the "Template-RG" fallback at the end.
        /// </summary>
        private void RolloutSessionHosts(HostPool hostPool, IVirtualMachineCustomImage image=null, IResourceGroupDetail resourceGroup=null, string marketPlaceImage="")
        {
            // this is important to trigger certificates intion
            TabImageRollout.Visibility = Visibility.Visible;
            TabImageRollout.IsSelected = true;

            // we want to make sure we read the defaults from the registry
            // and not from the picture map file.
            DataContextBinding.DeploymentTags.ReadFromRegistry();

            // The registry defaults are loaded before the mode flags and lists are set, so the
            // mode flags always win over any stored values. Both stay false here: custom and
            // marketplace images are both taken from Image, while CustomImageMode selects a
            // gallery image version instead.
            DataContextBinding.Rollout.ReadFromRegistry();
            DataContextBinding.Rollout.CustomImageMode = false;
            DataContextBinding.Rollout.CustomVmMode = false;

            // Password boxes are filled by hand with the values ReadFromRegistry just loaded, so
            // this has to come after that call.
            PbLocalAdminPassword.Password = DataContextBinding.Rollout.LocalAdminPassword;
            PbDomainJoinUserPassword.Password = DataContextBinding.Rollout.DomainJoinUserPassword;
            // A fresh list on every call, so images from an earlier rollout do not linger.
            DataContextBinding.Rollout.Images = new List<IVirtualMachineCustomImageDetail>();

            // If AzRes or its CustomImages is null, the loop runs over an empty list and Images
            // stays empty.
            if (string.IsNullOrEmpty(marketPlaceImage))
            {
                // We have selected an existing disk
                // populate the context with all available images, we cant use the one from the
                // image control since it does not allow updating it.
                foreach (var im in AzRes?.CustomImages?.OrderBy(n => n.Name)?.ToList()
                    ?? new List<IVirtualMachineCustomImage>())
                {
                    DataContextBinding.Rollout.Images.Add(new IVirtualMachineCustomImageDetail()
                    {
                        Name = im.Name,
                        IVirtualMachineCustomImageObj = im
                    });
                }

                // For custom images secure boot is hidden and forced off. On the marketplace path
                // it is shown and EnableSecureBoot keeps its registry value.
                ViewSecureBoot.Visibility = Visibility.Hidden;
                DataContextBinding.Rollout.EnableSecureBoot = false;
            }
            else
            {
                // Add all Market Place Images
                foreach (var im in MarketPlaceImages.Images)
                {
                    // Marketplace entries carry only a MarketPlaceId, and their
                    // IVirtualMachineCustomImageObj stays null.
                    DataContextBinding.Rollout.Images.Add(new IVirtualMachineCustomImageDetail()
                    {
                        Name = im.Name,
                        MarketPlaceId = im.Id
                    });
                }
                ViewSecureBoot.Visibility = Visibility.Visible;
            }

            if (string.IsNullOrEmpty(marketPlaceImage))
            {
                // Without an image (rollout for a host pool) nothing matches here, and the default
                // further down applies.
                DataContextBinding.Rollout.Image = DataContextBinding.Rollout.Images.FirstOrDefault(n => n.IVirtualMachineCustomImageObj?.Id == image?.Id);
                // The selection is set, the change is notified so the control takes the refreshed
                // Images list, and then the selection is set again against that list.
                DataContextBinding.PropertiesChanged();
                DataContextBinding.Rollout.Image = DataContextBinding.Rollout.Images.FirstOrDefault(n => n.IVirtualMachineCustomImageObj?.Id == image?.Id);
            } else
            {
                DataContextBinding.Rollout.Image = DataContextBinding.Rollout.Images.FirstOrDefault(n => n.MarketPlaceId == marketPlaceImage);
                DataContextBinding.PropertiesChanged();
                DataContextBinding.Rollout.Image = DataContextBinding.Rollout.Images.FirstOrDefault(n => n.MarketPlaceId == marketPlaceImage);
            }

            // populate all Host Pools
            DataContextBinding.Rollout.HostPools = new List<HostPool>
            {
                new HostPool() { HostPoolName= "<Virtual Machine only>", TenantName="", TenantGroupName=""}
            };
            try
            {
                // ToList runs before AddRange, so if reading the tenants throws, none of their
                // pools are added. The error is logged and the list keeps only the placeholder.
                DataContextBinding.Rollout.HostPools.AddRange(RdsTenants.SelectMany(n => n.HostPools).OrderBy(n => n.HostPoolName).ToList());
            }
            catch (Exception e)
            {
                WriteException("Failed to select RdsTenant", e);
            }
            var newHPl = new List<HostPool>();
            foreach (var hp2 in Wvd2.HostPools)
            {
                // Example: pool "Pool1" is shown as "Pool1 ²", or as "Pool1 ² (SubName)" when
                // _ShowSubscription is set. TenantName holds the pool's resource id.
                var hp = new HostPool
                {
                    HostPoolName = WVD._ShowSubscription?(hp2.Name + " ² (" + GetSubscriptionNameFromResourceId(hp2.Id) + ")"):(hp2.Name + " ²"),
                    TenantGroupName = "\\\\WVD2\\\\",     // yes I shouldnt hard code it
                    TenantName = hp2.Id
                };
                newHPl.Add(hp);
            }
            try
            {
                DataContextBinding.Rollout.HostPools.AddRange(newHPl.OrderBy(n => n.HostPoolName));
            }
            catch (Exception e)
            {
                WriteException("Failed to select Wvd2", e);
            }

            // A match needs both TenantName and HostPoolName to be equal, so a passed Wvd2 pool
            // must carry the same display name built above, including the "²" suffix. If nothing
            // matches, the selection stays null and the fallback further down picks the
            // placeholder.
            if (hostPool!=null)
            {
                DataContextBinding.Rollout.HostPool = DataContextBinding.Rollout.HostPools.FirstOrDefault(n => n.TenantName == hostPool.TenantName && n.HostPoolName == hostPool.HostPoolName);
                DataContextBinding.PropertiesChanged();
                DataContextBinding.Rollout.HostPool = DataContextBinding.Rollout.HostPools.FirstOrDefault(n => n.TenantName == hostPool.TenantName && n.HostPoolName == hostPool.HostPoolName);
            }

            // populate all Subnets
            DataContextBinding.Rollout.Subnets = new List<ISubnetDetail>();
            // Only SubNets is null-guarded here; AzRes itself is dereferenced directly.
            foreach (var subnet in AzRes.SubNets?.OrderBy(n => n.Name)?.ToList()
                ?? new List<Microsoft.Azure.Management.Network.Fluent.ISubnet>())
            {
                DataContextBinding.Rollout.Subnets.Add(new ISubnetDetail()
                {
                    ISubnetObj = subnet
                });
            }

            // populate all ResourceGroups
            DataContextBinding.Rollout.ResourceGroups = AzRes.ResourceGroups.OrderBy(n => n.ListName).ToList();
            // The passed object is assigned as is, not looked up in ResourceGroups.
            DataContextBinding.Rollout.ResourceGroup = resourceGroup;

            // populate all StorageSkus
            DataContextBinding.Rollout.StorageAccountTypes = typeof(Microsoft.Azure.Management.Compute.Fluent.Models.StorageAccountTypes).GetTypeInfo().DeclaredFields.Concat(typeof(StorageAccountTypeEphemeral).GetTypeInfo().DeclaredFields);

            // populate all VmSizes
            DataContextBinding.Rollout.VmSizes = typeof(VirtualMachineSizeTypes).GetTypeInfo().DeclaredFields;

            // populate all VmScaleSetSizes
            DataContextBinding.Rollout.VmScaleSetSizes = typeof(VirtualMachineScaleSetSkuTypes).GetTypeInfo().DeclaredFields.Where(n => n.Name.Contains("Standard"));

            // The lists are published first so the fallbacks below select from what the controls
            // now hold.
            DataContextBinding.PropertiesChanged();
            // Each fallback fills a value only if it is still null after the registry and the
            // arguments. FirstOrDefault leaves it null when no item has the default name.
            // GalleryImage has no ?? guard, so it is replaced on every call.
            DataContextBinding.Rollout.Image = DataContextBinding.Rollout.Image ?? DataContextBinding.Rollout.Images.FirstOrDefault(n => n.Name.Contains("WVDBase"));
            DataContextBinding.Rollout.GalleryImage = DataContextBinding.Rollout.GalleryImages?.FirstOrDefault(n => n.Name.Contains("WVDBase"));
            DataContextBinding.Rollout.HostPool = DataContextBinding.Rollout.HostPool ?? DataContextBinding.Rollout.HostPools.FirstOrDefault();
            // The default subnet needs both the parent network name and the subnet name to match.
            DataContextBinding.Rollout.Subnet = DataContextBinding.Rollout.Subnet ?? DataContextBinding.Rollout.Subnets.FirstOrDefault(n => n.ISubnetObj.Parent.Name == "vNet01" && n.Name == "SN_AZ_WVD2");
            DataContextBinding.Rollout.ResourceGroup = DataContextBinding.Rollout.ResourceGroup ?? DataContextBinding.Rollout.ResourceGroups.FirstOrDefault(n => n.Name == "Template-RG");
            DataContextBinding.Rollout.VmSize = DataContextBinding.Rollout.VmSize ?? DataContextBinding.Rollout.VmSizes.FirstOrDefault(n => n.Name == "StandardDS3Plus");
            DataContextBinding.Rollout.VmScaleSetSize = DataContextBinding.Rollout.VmScaleSetSize ?? DataContextBinding.Rollout.VmScaleSetSizes.FirstOrDefault(n => n.Name == "StandardDS3__PromoV2");
            DataContextBinding.Rollout.AvSet = DataContextBinding.Rollout.AvSet ?? DataContextBinding.Rollout.AvSets.FirstOrDefault(n => n.Name.Contains("WVDSessionHosts"));
            DataContextBinding.Rollout.StorageType = DataContextBinding.Rollout.StorageType ?? DataContextBinding.Rollout.StorageAccountTypes.FirstOrDefault(n => n.Name == "PremiumSSDLRS");
            // A second notification so the controls show the fallback selections.
            DataContextBinding.PropertiesChanged();
        }
        /// <summary>
        /// Fills the same tab for deploying from an existing VM, with CustomVmMode on. Unlike the
        /// image path, the passed hostPool is assigned directly rather than looked up, and no
        /// default selections are applied.
        /// </summary>
        private void RolloutSessionHostsFromVm(HostPool hostPool, IVirtualMachine image, IResourceGroupDetail resourceGroup )
        {
            // this is important to trigger certificates loading
            TabImageRollout.Visibility = Visibility.Visible;
            TabImageRollout.IsSelected = true;

            // we want to make sure we read the defaults from the registry
            // and not from the picture map file.
            DataContextBinding.DeploymentTags.ReadFromRegistry();

            // No Secure boot
            ViewSecureBoot.Visibility = Visibility.Hidden;

            // EnableSecureBoot is set after ReadFromRegistry, as on the image path, so a stored
            // secure boot value cannot override the false.
            DataContextBinding.Rollout.ReadFromRegistry();
            // Secure boot is always off here, and the flags are set after ReadFromRegistry so
            // stored values cannot override them.
            DataContextBinding.Rollout.EnableSecureBoot = false;
            DataContextBinding.Rollout.CustomImageMode = false;
            DataContextBinding.Rollout.CustomVmMode = true;

            // Passwords are copied after the registry load, as on the image path.
            PbLocalAdminPassword.Password = DataContextBinding.Rollout.LocalAdminPassword;
            PbDomainJoinUserPassword.Password = DataContextBinding.Rollout.DomainJoinUserPassword;
            DataContextBinding.Rollout.Vms = new List<IVirtualMachine>();
            foreach (var im in AzRes.Vms.OrderBy(n => n.Name).ToList()
                ?? new List<IVirtualMachine>())
            {
                DataContextBinding.Rollout.Vms.Add(im);
            }
            // Vm stays null if the passed VM is not among AzRes.Vms.
            DataContextBinding.Rollout.Vm = DataContextBinding.Rollout.Vms.FirstOrDefault(n => n.Id == image.Id);
            DataContextBinding.Rollout.HostPools = new List<HostPool>
            {
                new HostPool() { HostPoolName= "<Virtual Machine only>", TenantName="", TenantGroupName=""}
            };
            // Unlike the image path, this is not wrapped in a try, so an exception from the
            // tenants propagates to the caller.
            DataContextBinding.Rollout.HostPools.AddRange(RdsTenants.SelectMany(a => a.HostPools).OrderBy(b => b.HostPoolName).ToList());
            var newHPl = new List<HostPool>();

            foreach (var hp2 in Wvd2.HostPools)
            {
                var hp = new HostPool
                {
                    HostPoolName = hp2.Name + " ²",
                    TenantGroupName = "\\\\WVD2\\\\",    // yea I know I should not hard code it
                    TenantName = hp2.Id
                };
                newHPl.Add(hp);
            }
            DataContextBinding.Rollout.HostPools.AddRange(newHPl.OrderBy(n => n.HostPoolName));

            // The pool is assigned as passed and may not be one of the HostPools items built
            // above.
            DataContextBinding.Rollout.HostPool = hostPool;
            DataContextBinding.Rollout.Subnets = new List<ISubnetDetail>();
            foreach (var subnet in AzRes.SubNets?.OrderBy(a => a.Name)?.ToList()
                ?? new List<Microsoft.Azure.Management.Network.Fluent.ISubnet>())
            {
                DataContextBinding.Rollout.Subnets.Add(new ISubnetDetail()
                {
                    ISubnetObj = subnet,
                });
            }
            DataContextBinding.Rollout.ResourceGroups = AzRes.ResourceGroups.OrderBy(a => a.ListName).ToList();
            // The resource group is assigned as passed, with no "Template-RG" fallback.
            DataContextBinding.Rollout.ResourceGroup = resourceGroup;
            DataContextBinding.Rollout.StorageAccountTypes = typeof(Microsoft.Azure.Management.Compute.Fluent.Models.StorageAccountTypes).GetTypeInfo().DeclaredFields.Concat(typeof(StorageAccountTypeEphemeral).GetTypeInfo().DeclaredFields);
            DataContextBinding.Rollout.VmSizes = typeof(VirtualMachineSizeTypes).GetTypeInfo().DeclaredFields;
            // Scale set sizes are not filtered to "Standard" here.
            DataContextBinding.Rollout.VmScaleSetSizes = typeof(VirtualMachineScaleSetSkuTypes).GetTypeInfo().DeclaredFields;
            // A single notification; selections that are null stay empty in the controls.
            DataContextBinding.PropertiesChanged();
        }
    }
}
