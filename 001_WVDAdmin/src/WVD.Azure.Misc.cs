/*
 * Matches session hosts to cached Azure virtual machines or scale set instances, and runs Azure
 * management operations on scale sets, their instances and shared image gallery images. Lookups
 * search the in-memory AzRes collections by the host name before the first dot. The operations
 * authenticate against the subscription taken from the resource id and call the Azure fluent API.
 * They then patch the AzRes caches and call BuildSchemaIncremental so the view shows the change.
 * Each operation adds a background job on the main form before it starts, removes it again on
 * success and on failure, and logs progress through Log.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CompResourceSkuRestrictionsReasonCode = Microsoft.Azure.Management.Compute.Fluent.Models.ResourceSkuRestrictionsReasonCode;
using CompResourceSkuCapabilities = Microsoft.Azure.Management.Compute.Fluent.Models.ResourceSkuCapabilities;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Finds the cached virtual machine whose name matches the session host, ignoring case. The
        /// bool is true only for exactly one match. Several matches return the first with false,
        /// and no match or a null host returns null with false.
        /// </summary>
        public static Tuple<IVirtualMachine, bool> GetAzVirtualMachine(V2.SessionHost sessionHost)
        {
            if (sessionHost != null)
            {
                // Only the label before the first dot is compared, so an FQDN beginning "vm01."
                // looks for a VM named vm01.
                string hostName = sessionHost.Fqdn.Split('.')[0];
                List<IVirtualMachine> vms = AzRes.Vms.Where(a => a.Name.ToLower() == hostName.ToLower()).ToList();
                if (vms.Count == 1)
                {
                    return new Tuple<IVirtualMachine, bool>(vms[0], true);
                }
                // Several VMs share this name (for example, in different resource groups), so the
                // first is returned but flagged as not unique.
                if (vms.Count > 1)
                {
                    return new Tuple<IVirtualMachine, bool>(vms[0], false);
                }
            }
            return new Tuple<IVirtualMachine, bool>(null, false);
        }

        /// <summary>
        /// Overload for the older SessionHost type. It takes the name from SessionHostName and
        /// matches it against the instance's ComputerName rather than the Azure resource name, with
        /// the same unique/ambiguous/none result rules as the VM lookup.
        /// </summary>
        public static Tuple<IVirtualMachineScaleSetVM, bool> GetAzScaleSetInstance(SessionHost sessionHost)
        {
            if (sessionHost != null)
            {
                string hostName = sessionHost.SessionHostName.Split('.')[0];
                foreach (var scaleSet in AzRes.ScaleSets)
                {
                    var Vms = scaleSet.VirtualMachines;
                }
                List<IVirtualMachineScaleSetVM> scaleSetVms = AzRes.ScaleSetVms.Where(a => a.ComputerName.ToLower() == hostName.ToLower())?.ToList();
                if (scaleSetVms.Count == 1)
                {
                    return new Tuple<IVirtualMachineScaleSetVM, bool>(scaleSetVms[0], true);
                }
                if (scaleSetVms.Count > 1)
                {
                    return new Tuple<IVirtualMachineScaleSetVM, bool>(scaleSetVms[0], false);
                }
            }
            return new Tuple<IVirtualMachineScaleSetVM, bool>(null, false);
        }
        /// <summary>
        /// Overload for V2.SessionHost. It reads the name from Fqdn and otherwise behaves like the
        /// overload above.
        /// </summary>
        public static Tuple<IVirtualMachineScaleSetVM, bool> GetAzScaleSetInstance(V2.SessionHost sessionHost)
        {
            if (sessionHost != null)
            {
                string hostName = sessionHost.Fqdn.Split('.')[0];
                List<IVirtualMachineScaleSetVM> scaleSetVms = AzRes.ScaleSetVms.Where(a => a.ComputerName.ToLower() == hostName.ToLower())?.ToList();

                if (scaleSetVms.Count == 1)
                {
                    return new Tuple<IVirtualMachineScaleSetVM, bool>(scaleSetVms[0], true);
                }
                if (scaleSetVms.Count > 1)
                {
                    return new Tuple<IVirtualMachineScaleSetVM, bool>(scaleSetVms[0], false);
                }
            }
            return new Tuple<IVirtualMachineScaleSetVM, bool>(null, false);
        }

        /// <summary>
        /// Deletes a whole scale set in Azure and returns true on success. On any exception it logs
        /// the message and returns false instead of throwing.
        /// </summary>
        public static async Task<bool> RemoveAzVmScalSetAsync(IVirtualMachineScaleSet scaleSet)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(scaleSet?.Name, "Removing scale set");
            try
            {
                var azure = await WVD.GetAzureAuthentication(GetSubscriptionFromResourceId(scaleSet.Id));
                Log.Info(scaleSet.Name + ": Deleting Scale Set");
                await azure.VirtualMachineScaleSets.DeleteByIdAsync(scaleSet.Id);
                // After the delete, cached instances whose parent id equals the scale set id are
                // dropped before the set itself, so no cached instance points to a removed set.
                // The schema is rebuilt from the updated caches.
                AzRes.ScaleSetVms.RemoveAll(n => ((IHasId)n.Parent).Id == scaleSet.Id);
                AzRes.ScaleSets.Remove(scaleSet);
                WVD.BuildSchemaIncremental();
            }
            catch (Exception ex)
            {
                Log.Error(scaleSet.Name + ":  Deleting Scale Set was not successful " + ex.Message);
                // The job is removed on the failure path too, so it does not stay listed as
                // running.
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }
            Log.Info(scaleSet.Name + ": Deleting Scale Set - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }

        /// <summary>
        /// Fire-and-forget: as async void it cannot be awaited, and failures only reach the log. If
        /// no gallery image definition is given, one is created first, and then a new image version
        /// is built from the custom image.
        /// </summary>
        public static async void AddImageToSharedGalleryAsync(IVirtualMachineCustomImage image, IGalleryImage galleryImage, string newGalleryImageName, IGallery gallery, string version, IList locations, WVD.DeploymentTagsClass deploymentTags)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(image.Name, "Adding image to shared image gallery");
            try
            {
                var azBase = await WVD.GetAzureAuthentication(GetSubscriptionFromResourceId(gallery.Id));
                var tags = DeploymentTagsToDictionary(deploymentTags);
                // A null galleryImage means a new generalized Windows definition named
                // newGalleryImageName, in the source image's region. Its identifier uses WVDAdmin
                // as publisher, the source image name as offer and the new name as SKU.
                if (galleryImage == null)
                {
                    Log.Info(gallery.Name + " - " + newGalleryImageName + " - Creating new image");
                    galleryImage = await azBase.GalleryImages.Define(newGalleryImageName)
                    .WithExistingGallery(gallery)
                    .WithLocation(image.Region)
                    .WithIdentifier("WVDAdmin", image.Name, newGalleryImageName)
                    .WithGeneralizedWindows()
                    .WithTags(tags)
                    .CreateAsync();
                    // The new definition is cached and shown before the long-running version
                    // creation starts.
                    AzRes.GalleryImages.Add(galleryImage);
                    WVD.BuildSchemaIncremental();
                }
                // Each chosen location becomes one target region with Standard LRS storage and one
                // replica, so two locations yield two regions with one replica each.
                IList<Microsoft.Azure.Management.Compute.Fluent.Models.TargetRegion> targetRegions = new List<Microsoft.Azure.Management.Compute.Fluent.Models.TargetRegion>();
                // locations is a non-generic IList. Each element is cast to ILocation, and a
                // mismatched element throws here and is handled by the catch below.
                foreach (ILocation l in locations)
                {
                    targetRegions.Add(new Microsoft.Azure.Management.Compute.Fluent.Models.TargetRegion() { Name = l.Name, StorageAccountType = Microsoft.Azure.Management.Compute.Fluent.Models.StorageAccountType.StandardLRS, RegionalReplicaCount = 1 });
                };
                Log.Info(gallery.Name + " - " + galleryImage.Name + " - " + version + " - Creating new image version (long running)");
                // The version is named by the version string, placed in the source image's region,
                // sourced from the custom image id and replicated to the target regions.
                var gi = await azBase.GalleryImageVersions.Define(version)
                    .WithExistingImage(gallery.ResourceGroupName, gallery.Name, galleryImage.Name)
                    .WithLocation(image.Region.Name)
                    .WithSourceCustomImage(image.Id)
                    .WithRegionAvailability(targetRegions)
                    .WithTags(tags)
                    .CreateAsync();
                // The new version is wrapped in CustomGalleryImageVersion before it goes into the
                // cache.
                AzRes.GalleryImagesVersions.Add(new CustomGalleryImageVersion { GalleryImageVersion = gi });
                Log.Info(gallery.Name + " - " + galleryImage.Name + " - " + version + " - Done");
                WVD.BuildSchemaIncremental();
            }
            catch (Exception ex)
            {
                // galleryImage can still be null here if creating the definition threw, hence the
                // null-conditional.
                Log.Error(gallery.Name + " - " + galleryImage?.Name + " - " + version + " - Couldn't create image / image version in shared image gallery: " + ex.Message);
            }
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
        }

        /// <summary>
        /// Fire-and-forget update that sets the regions an existing shared image version is
        /// replicated to. Errors are only logged.
        /// </summary>
        public static async void ChangeSharedImageVersionLocationsAsync(CustomGalleryImageVersion imageVersion, IList locations, WVD.DeploymentTagsClass deploymentTags)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(imageVersion.DisplayName, "Change locations for share image version");
            try
            {
                var azBase = await WVD.GetAzureAuthentication(GetSubscriptionFromResourceId(imageVersion.GalleryImageVersion.Id));
                var tags = DeploymentTagsToDictionary(deploymentTags);
                IList<Microsoft.Azure.Management.Compute.Fluent.Models.TargetRegion> targetRegions = new List<Microsoft.Azure.Management.Compute.Fluent.Models.TargetRegion>();
                foreach (ILocation l in locations)
                {
                    targetRegions.Add(new Microsoft.Azure.Management.Compute.Fluent.Models.TargetRegion() { Name = l.Name, StorageAccountType = Microsoft.Azure.Management.Compute.Fluent.Models.StorageAccountType.StandardLRS, RegionalReplicaCount = 1 });
                };
                Log.Info(imageVersion.DisplayName + " - Changing locations for image version");
                // The freshly built target region list is sent as the version's region
                // availability.
                var gi = await imageVersion.GalleryImageVersion.Update()
                    .WithRegionAvailability(targetRegions)
                    .ApplyAsync();
                Log.Info(imageVersion.DisplayName + " - Done");
                // The wrapper's inner object is swapped for the returned version, so the cached
                // entry shows the new regions before the schema rebuild.
                imageVersion.GalleryImageVersion = gi;
                WVD.BuildSchemaIncremental();
            }
            catch (Exception ex)
            {
                Log.Error(imageVersion.DisplayName + " - Couldn't change the locations of the image version: " + ex.Message);
            }
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
        }

        /// <summary>
        /// Starts one removal per instance without awaiting them. Only the last call may refresh
        /// the schema: with three instances, indexes 0 and 1 pass false and index 2 passes
        /// refreshSchema.
        /// </summary>
        public static void RemoveAzVmAsync(IEnumerable<IVirtualMachineScaleSetVM> vms, bool refreshSchema = true)
        {
            for (int i = 0; i < vms.Count(); i++)
            {
                RemoveAzVmAsync(vms.ElementAt(i), i == vms.Count() - 1 && refreshSchema);
            }
        }
        /// <summary>
        /// Empties a scale set by setting its capacity to zero. The scale set resource itself stays
        /// in Azure and in AzRes.ScaleSets.
        /// </summary>
        public static async Task<bool> RemoveAzVmAsync(IVirtualMachineScaleSet scaleSet, bool refreshSchema = true)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(scaleSet?.Name, "Removing Azure VM");
            try
            {
                // The returned client is not used, but the call is still made for the scale set's
                // subscription before the update.
                await WVD.GetAzureAuthentication(GetSubscriptionFromResourceId(scaleSet.Id));
                Log.Info(scaleSet.Name + ": Deleting Scale Set instances");
                await scaleSet.Update()
                            .WithCapacity(0)
                        .ApplyAsync();
                // All cached instances of this set are removed, since capacity zero leaves none.
                AzRes.ScaleSetVms.RemoveAll(n => ((IHasId)n.Parent).Id == scaleSet.Id);
                if (refreshSchema)
                {
                    WVD.BuildSchemaIncremental();
                }
            }
            catch (Exception ex)
            {
                Log.Error(scaleSet.Name + ":  Deleting Scale Set instances was not successful " + ex.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }
            Log.Info(scaleSet.Name + ": Deleting Scale Set instances - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }

        /// <summary>
        /// Deletes a single scale set instance, removes it from the cache and, if asked, rebuilds
        /// the schema. It returns false after logging if anything throws.
        /// </summary>
        public static async Task<bool> RemoveAzVmAsync(IVirtualMachineScaleSetVM vm, bool refreshSchema = true)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Removing instance");
            try
            {
                await WVD.GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));
                Log.Info(vm.ComputerName + ": Deleting Scale Set instance");
                await vm.DeleteAsync();
                AzRes.ScaleSetVms.Remove(vm);
                if (refreshSchema)
                {
                    WVD.BuildSchemaIncremental();
                }
            }
            catch (Exception ex)
            {
                Log.Error(vm.ComputerName + ":  Deleting Scale Set instance was not successful " + ex.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }
            Log.Info(vm.ComputerName + ": Deleting Scale Set instance - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }

        /// <summary>
        /// Grows a scale set by count instances. The instance cache is not changed here, so new
        /// instances appear only after Azure data is reloaded.
        /// </summary>
        public static async Task<bool> AddAzScalSetInstances(IVirtualMachineScaleSet scaleSet, int count)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(scaleSet?.Name, "Adding scale set instance(s)");
            try
            {
                await WVD.GetAzureAuthentication(GetSubscriptionFromResourceId(scaleSet.Id));
                Log.Info($"{scaleSet.Name}: Adding {count} instances");
                // The new capacity is relative to the current one: capacity 2 with count 3
                // requests 5 instances.
                await scaleSet.Update()
                            .WithCapacity(count + scaleSet.Capacity)
                        .ApplyAsync();
                WVD.BuildSchemaIncremental();
            }
            catch (Exception ex)
            {
                Log.Error(scaleSet.Name + ":  Adding instances was not successful " + ex.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }
            Log.Info(scaleSet.Name + ": Adding instances - done. Please allow a couple of minutes to re-join AD and WVD. Refresh 'Azure' as well.");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }
    }
}
