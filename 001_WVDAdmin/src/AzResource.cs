/*
 * Collects Azure resources into separate lists by kind, each created empty at construction so
 * callers can add or enumerate without null checks. Most lists are public fields; StorageAccounts,
 * LogAnalyticsWorkspaces and VmShortInfos are settable properties, so those three can be replaced
 * wholesale and become null if a caller assigns null.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Network.Fluent;
using System.Collections.Generic;

namespace WVDAdmin
{
    public partial class WVD
    {
        public class AzResource
        {
            public List<WVD.IResourceGroupDetail> ResourceGroups = new List<WVD.IResourceGroupDetail>();
            public List<IVirtualMachine> Vms = new List<IVirtualMachine>();
            public List<IAvailabilitySet> AvSets = new List<IAvailabilitySet>();
            public List<INetwork> Nets = new List<INetwork>();
            public List<ISubnet> SubNets = new List<ISubnet>();
            public List<IVirtualMachineCustomImage> CustomImages = new List<IVirtualMachineCustomImage>();
            public List<ISnapshot> SnapShots = new List<ISnapshot>();
            public List<IVirtualMachineScaleSet> ScaleSets = new List<IVirtualMachineScaleSet>();
            public List<IVirtualMachineScaleSetVM> ScaleSetVms = new List<IVirtualMachineScaleSetVM>();
            public List<Microsoft.Azure.Management.Storage.Fluent.IStorageAccount> StorageAccounts { get; set; } = new List<Microsoft.Azure.Management.Storage.Fluent.IStorageAccount>();
            /// <summary>
            /// Workspaces are held as GenericResourceInner, the resource manager's generic resource
            /// shape, not a typed workspace object.
            /// </summary>
            public List<Microsoft.Azure.Management.ResourceManager.Fluent.Models.GenericResourceInner> LogAnalyticsWorkspaces { get; set; } = new List<Microsoft.Azure.Management.ResourceManager.Fluent.Models.GenericResourceInner>();
            public List<WVD.VmShortInfo> VmShortInfos { get; set; } = new List<VmShortInfo>();
            public List<IGalleryImage> GalleryImages = new List<IGalleryImage>();
            /// <summary>
            /// Holds CustomGalleryImageVersion objects directly, while GalleryImages holds the
            /// SDK's IGalleryImage.
            /// </summary>
            public List<CustomGalleryImageVersion> GalleryImagesVersions = new List<CustomGalleryImageVersion>();
            public List<IGallery> Galleries = new List<IGallery>();

        }
    }
}
