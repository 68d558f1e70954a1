/*
 * Reads the Azure inventory of every subscription the service principal can see into a new AzRes,
 * then builds the sorted lists that the rollout and capture views bind to. A first authentication,
 * made without a subscription, lists the subscriptions and the locations. Each subscription is
 * then read with its own authenticated object. Its list calls all start together and are awaited
 * afterwards. When the VM count is small enough, power states are loaded in parallel at the end.
 * The wait cursor shows during the call, and the result is true on success and false on any
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Diagnostics;
using System.Web;
using System.IO.Compression;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Security;
using Microsoft.CSharp;
using Newtonsoft.Json;
using Microsoft.Rest;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.Storage.Fluent;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.Graph.RBAC.Fluent;
using Microsoft.Azure.Management.KeyVault.Fluent;
using Microsoft.Azure.Management.KeyVault.Fluent.Models;
using Microsoft.Rest.Azure;
using System.Management.Automation;
using System.Net.Http.Headers;
using System.Net.Http;

namespace WVDAdmin
{
public partial class WVD
{
    /// <summary>
    /// Must be called on a thread with a synchronization context, such as the WPF UI thread,
    /// because the nested tasks are scheduled on it.
    /// </summary>
    public static async Task<bool> GetAzureResources() {
        Cursor oldCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try {
            AzRes = new AzResource();
            var azure = await GetAzureAuthentication();
            // An authentication failure returns false before anything is read, so AzRes stays the
            // empty object created just above.
            if (azure == null) {
                Log.Error("Cannot authenticate. Check the service principal configuration");
                Mouse.OverrideCursor = oldCursor;
                return false;
            }
            var subsTask = azure.Subscriptions.ListAsync();
            var subs = await subsTask;
            // This is a one time call. We assume any location is available through all subscriptions.
            MainWindow.DataContextBinding.Locations = subs.FirstOrDefault()?.ListLocations().ToList();
            // Pairs each location's name with its display name; this stays null when no
            // subscription was returned.
            MainWindow.DataContextBinding.Wvd2Locations = MainWindow.DataContextBinding.Locations?.Select(n => new Tuple<string, string>(n.Name, n.DisplayName)).ToList();
            foreach (ISubscription sub in subs) {
                Log.Info("Reading subscription " + sub.DisplayName + " (" + sub.SubscriptionId + ")");
                azure = await GetAzureAuthentication(sub.SubscriptionId);                                   // Get new Azure object for each subscription
                var resourceGroupsTask = azure.ResourceGroups.ListAsync();
                var scaleSetTask = azure.VirtualMachineScaleSets.ListAsync();                   // Scale Sets
                var vmTask = AzVirtualMachineListAsync(azure);                                  // Virtual machines
                var avTask = azure.AvailabilitySets.ListAsync();
                var saTask = azure.StorageAccounts.ListAsync();
                // Resource-type OData filter for Log Analytics workspaces, passed with its spaces
                // already percent-encoded.
                var laTask = azure.GenericResources.Inner.ListAsync("resourceType%20eq%20'Microsoft.OperationalInsights/workspaces'");
                var imageTask = azure.VirtualMachineCustomImages.ListAsync();
                var shareImagesGalleriesTask = azure.Galleries.ListAsync();
                var ssTask = azure.Snapshots.ListAsync();
                var netWorkTask = azure.Networks.ListAsync();
                // Collects the nested per-scale-set and per-gallery tasks so that all of them
                // finish before the remaining lists are read.
                var tasks = new List<Task>();

                // Scale sets
                try {
                    // Only the scale-set block catches its own errors, so a failure here is logged
                    // as a warning and the rest of the subscription is still read.
                    var scaleSets = await scaleSetTask;
                    if (scaleSets != null)
                        AzRes.ScaleSets.AddRange(scaleSets);
                    foreach(var ss in await scaleSetTask) {                   // Get instances for each scale set
                        // StartNew with an async lambda yields a Task<Task>, and Unwrap gives a
                        // task that ends only when the inner listing ends. Scheduling on the
                        // current synchronization context keeps the AddRange calls on the calling
                        // thread rather than on pool threads.
                        tasks.Add(Task.Factory.StartNew(async () => {
                            AzRes.ScaleSetVms.AddRange(await ss.VirtualMachines.ListAsync());
                        }, CancellationToken.None, TaskCreationOptions.AttachedToParent, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap());
                    }
                } catch (Exception e) {
                    Log.Warning(e.InnerException != null ? "While getting scale sets: " + e.Message + " " + e.InnerException.Message + " " + e.StackTrace : "While getting scale sets: " + e.Message + " " + e.StackTrace);
                }

                // Galleries
                foreach (var gallery in await shareImagesGalleriesTask) {
                    AzRes.Galleries.Add(gallery);
                    // Walks gallery, then image, then version, and wraps each version in a
                    // CustomGalleryImageVersion for the rollout image list built later.
                    tasks.Add(Task.Factory.StartNew(async () =>
                    {
                        var images = await gallery.ListImagesAsync();
                        foreach (var image in images)
                        {
                            AzRes.GalleryImages.Add(image);
                            var imageVersion = await image.ListVersionsAsync();
                            foreach (var imageObj in imageVersion)
                            {
                                var c = new CustomGalleryImageVersion { GalleryImageVersion = imageObj };
                                AzRes.GalleryImagesVersions.Add(c);
                            }
                        }
                    }, CancellationToken.None, TaskCreationOptions.AttachedToParent, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap());
                }

                // A fault in any nested task is rethrown here and reaches the outer catch, which
                // fails the whole read.
                foreach (var t in tasks)
                    await t;

                var resourceGroups = await resourceGroupsTask;

                // Wraps each group with its name for the rollout view.
                var resourceGroupsList = new List<IResourceGroupDetail>();
                if (resourceGroups != null)
                    foreach (IResourceGroup resourceGroup in resourceGroups)
                        resourceGroupsList.Add(new IResourceGroupDetail { Name = resourceGroup.Name, IResourceGroupObj = resourceGroup });
                AzRes.ResourceGroups.AddRange(resourceGroupsList);
                AzRes.Vms.AddRange(await vmTask);

                // The empty-named entry is added before the real sets, and the list is re-sorted
                // by name later.
                var avEmptySet = new AvSet();                    // Create an empty entry as the default in all the avSet comboboxes
                avEmptySet.Name = "";
                AzRes.AvSets.Add(avEmptySet);
                AzRes.AvSets.AddRange(await avTask);

                AzRes.CustomImages.AddRange(await imageTask);

                AzRes.SnapShots.AddRange(await ssTask);
                AzRes.StorageAccounts.AddRange(await saTask);
                AzRes.LogAnalyticsWorkspaces.AddRange(await laTask);

                AzRes.Nets.AddRange(await netWorkTask);
                // Flattens the subnets of every network into one list, taking them from each
                // network's Subnets dictionary.
                foreach (INetwork net in await netWorkTask)
                    AzRes.SubNets.AddRange(net.Subnets.Values);
            }

            // Load data in the rollout view
            // Create additional AvSets.
            if (AzRes.AvSets.FirstOrDefault(n => n.Name == VirtualAvSetNameForZones) == null) {
                AzRes.AvSets.Add(new AvSet { Name = VirtualAvSetNameForZone3 });
                AzRes.AvSets.Add(new AvSet { Name = VirtualAvSetNameForZone2 });
                AzRes.AvSets.Add(new AvSet { Name = VirtualAvSetNameForZone1 });
                AzRes.AvSets.Add(new AvSet { Name = VirtualAvSetNameForZones });
            }

            // Images
            MainWindow.DataContextBinding.Rollout.Images = new List<IVirtualMachineCustomImageDetail>();
            // Rollout lists are rebuilt from scratch and sorted by name, so earlier contents of
            // the bindings are replaced.
            foreach (var a in AzRes?.CustomImages.OrderBy(a => a.Name).ToList() ?? new List<IVirtualMachineCustomImage>()) {
                MainWindow.DataContextBinding.Rollout.Images.Add(new IVirtualMachineCustomImageDetail { Name = (a as IHasName).Name, IVirtualMachineCustomImageObj = a });
            }
            MainWindow.DataContextBinding.Rollout.GalleryImages = new List<CustomGalleryImageVersionDetail>();
            foreach (var a in AzRes?.GalleryImagesVersions.OrderBy(n => n.DisplayName).ToList() ?? new List<CustomGalleryImageVersion>())
            {
                MainWindow.DataContextBinding.Rollout.GalleryImages.Add(new CustomGalleryImageVersionDetail { Name = a.DisplayName, CustomGalleryImageVersionObj = a });
            }

            // VMs for snapshot
            MainWindow.DataContextBinding.Capture.Vms = AzRes?.Vms.OrderBy(a => a.Name).ToList();

            // Host Pools
            MainWindow.DataContextBinding.Rollout.HostPools = RdsTenants?.SelectMany(a => a.HostPools).OrderBy(b => b.HostPoolName).ToList(); 

            // Subnets
            MainWindow.DataContextBinding.Rollout.AvSets = AzRes.AvSets?.OrderBy(a => a.Name).ToList();
            MainWindow.DataContextBinding.Rollout.Subnets = new List<ISubnetDetail>();
            foreach (var a in AzRes.SubNets?.OrderBy(a => a.Name).ToList() ?? new List<ISubnet>())
            {
                MainWindow.DataContextBinding.Rollout.Subnets.Add(new ISubnetDetail { ISubnetObj = a });
            }

            // Resource groups
            MainWindow.DataContextBinding.Rollout.ResourceGroups = AzRes.ResourceGroups?.OrderBy(a => a.ListName).ToList();

            // Storage account types
            MainWindow.DataContextBinding.Rollout.StorageAccountTypes = typeof(StorageAccountTypes).GetTypeInfo().DeclaredFields.Concat(typeof(StorageAccountTypeEphemeral).GetTypeInfo().DeclaredFields);
            MainWindow.DataContextBinding.Rollout.VmSizes = typeof(VirtualMachineSizeTypes).GetTypeInfo().DeclaredFields;

            // Counts scale-set capacity plus plain VMs. For example, scale sets of capacity 10 and
            // 5 plus 30 VMs give 45, which is then compared with MaxVmsPowerStateVisualization.
            var nVms = (AzRes.ScaleSets?.Sum(n => n.Capacity) ?? 0) + AzRes.Vms.Count();
            if (nVms > MaxVmsPowerStateVisualization) {
                Log.Warning(String.Format("There are a lot of VMs and instances ({0}). The power state of the VMs will not be pre-loaded. All VMs / Session hosts in the treeview looks like 'on'.", nVms));
                // With too many VMs, the treeview is told not to check power state at all.
                CheckPowerStateInTreeView = false;
            } else {
                Log.Info("Getting the power state of all vms and Scale Set instances...");
                var ops = new ParallelOptions { MaxDegreeOfParallelism = 25 };
                // Each read of PowerState is kept only for its loading effect and the value is
                // discarded. At most 25 reads run at once on pool threads.
                Parallel.For(0, AzRes.Vms.Count, ops, i =>
                {                                       // Preload power state
                    var ppws = AzRes.Vms[i].PowerState;
                });
                Parallel.For(0, AzRes.ScaleSetVms.Count, ops, i =>
                {                                       // Preload power state
                    // Scale-set instances use a null-conditional read, so a null entry is skipped.
                    var ppws = AzRes.ScaleSetVms[i]?.PowerState;
                });
            }
            Log.Info("Reading from Azure API finished.");
        } catch (Exception e) {
            // Any uncaught failure, including a faulted nested task, ends here. AzRes keeps
            // whatever was read before the failure.
            Log.Error("While getting resource from Azure: " + e.Message + " " + e.StackTrace);
            // The cursor is restored on every exit path so it does not stay on Wait after an
            // error.
            Mouse.OverrideCursor = oldCursor;
            return false;
        }
        Mouse.OverrideCursor = oldCursor;
        return true;
    }
}
}
