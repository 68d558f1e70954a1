/*
 * Registration tokens are handed out for a host pool, deployment tags are turned into a key/value
 * dictionary, and the Azure branch of the main WPF tree view is kept in step with the resource
 * lists held in AzRes. The token method lets one caller at a time work by polling a shared
 * in-progress flag, then keeps a backup of the last token and patches the host pool with a new one
 * when asked to or when the current one is missing or expires too soon. The tree refresh first
 * prunes nodes whose resource id is no longer in the cached lists. It then finds or creates each
 * category and resource group node, fills them bottom-up, and attaches the root to the tree only
 * if it is not already there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using static System.String;

namespace WVDAdmin
{
    public partial class WVD
    {
        private const string ApiManagement = "2019-10-01";
        private const string ApiWvd = "2024-04-03";
        private static Exception _lastException;
        private const string RessourceUriWvdClassic = "https://mrs-prod.ame.gbl/mrs-RDInfra-prod";
        public const int MaxParTasks = 10;
        public const int RdsApiPageSize = 1000;
        public const int RdsApiPageSizeSync = 20000;
        public const string VirtualAvSetNameForZones = ">Use Availability Zones";
        public const string VirtualAvSetNameForZone1 = ">Use Availability Zone 1";
        public const string VirtualAvSetNameForZone2 = ">Use Availability Zone 2";
        public const string VirtualAvSetNameForZone3 = ">Use Availability Zone 3";
        private static AuthObj _wvdToken;

        /// <summary>
        /// Runs the V2 resource fetch to completion before redrawing the V2 tree, so the redraw
        /// works on the freshly loaded data.
        /// </summary>
        public static async Task Test()
        {
            await GetWvd2Resources();
            TreeViewUpdateWvd2();
        }

        #region Code from customer
        /// <summary>
        /// Returns a valid WVD registration token
        /// If no valid token exist the function gets a new token from REST api
        /// </summary>
        /// <param name="hostPool"></param>
        /// <param name="retentionInDays">The expiration of the token generated</param>
        /// <param name="retentionInDaysMinimum">A valid token has to be valid for this minimum value</param>
        /// <param name="forceRefresh">ignores the minimum value and generate a new token</param>
        /// <returns></returns>
        public static V2.RegistrationInfo GetWvd2SessionHostRegistration(V2.HostPool hostPool, int retentionInDays = 3, int retentionInDaysMinimum = 1, bool forceRefresh = false)
        {
            // Start of the wait; it caps how long this call waits for another token update to
            // finish.
            var waiting = DateTime.UtcNow;

            // Sleeps at least once for 200 ms, then keeps polling while another update holds the
            // flag, but gives up after 20 seconds and goes on anyway. A flag that stays set costs
            // each caller about 100 polls.
            do
            {
                Thread.Sleep(200);
            } while (_avdTokenUpdateInProgress && waiting.AddSeconds(20) > DateTime.UtcNow);
            // Marks an update as running; the flag is cleared again just before the return below.
            _avdTokenUpdateInProgress = true;

            // The last saved registration info is captured first so it can be written back
            // unchanged after any refresh below.
            var regColdBackup = hostPool.GetLastRegistrationInfo(); //backup the current token as is
            //Get new token if no valid token exist or previous token was already expired
            if (regColdBackup.Token == null) //Check if this is the first time gathering the token
            {
                // Only when no token has been saved yet, the current token is requested from the
                // REST API. A null result keeps the empty backup, and a failure is only logged so
                // the expiry check below still runs.
                try
                {
                    var regNow = PostRestRegistrationTokenNew(hostPool, true);
                    if (regNow != null) regColdBackup = regNow;
                } catch(Exception e)
                {
                    Log.Error($"Can not get current registration token of  {hostPool.Name}: {e.Message}");
                }
                
            }

            // If requested refresh the token and forget the previous token
            // If we trigger a re-gen while the token is still in use
            // All customer would get disconnected, so use with caution
            if (forceRefresh || (hostPool.Properties?.RegistrationInfo?.Token == null || hostPool.Properties?.RegistrationInfo?.ExpirationTime < DateTimeOffset.UtcNow.AddDays(retentionInDaysMinimum)))
            { 
                // Reached when forceRefresh is set, the pool has no token, or the token expires
                // before now plus retentionInDaysMinimum. With the default minimum of 1, a token
                // expiring in 12 hours is replaced and one expiring in 2 days is kept.
                Log.Info("Updating registration token for host pool " + hostPool.Name);
                try
                {
                    // The patch is built on a clone, so hostPool itself changes only if the
                    // service returns registration info.
                    var hostPoolPatch = hostPool.Clone();
                    if (hostPoolPatch.Properties.RegistrationInfo == null)
                        hostPoolPatch.Properties.RegistrationInfo = new V2.RegistrationInfo();
                    // The requested expiry is retentionInDays from now (3 days by default). The
                    // operation "Update" and an empty token are sent in the same patch.
                    hostPoolPatch.Properties.RegistrationInfo.ExpirationTime = DateTime.UtcNow.AddDays(retentionInDays);
                    hostPoolPatch.Properties.RegistrationInfo.RegistrationTokenOperation = "Update";
                    hostPoolPatch.Properties.RegistrationInfo.Token = "";
                    hostPoolPatch = PatchRestHostPool(hostPoolPatch, true);

                
                    // Copies the returned registration info into the caller's host pool; a
                    // response without it leaves the previous info in place.
                    if (hostPoolPatch?.Properties?.RegistrationInfo != null)
                        hostPool.Properties.RegistrationInfo = hostPoolPatch.Clone().Properties.RegistrationInfo;
                }
                catch (Exception e)
                {
                    // Errors are logged and swallowed, so the caller receives whatever
                    // registration info the pool already had.
                    Log.Error($"An error occurred while gathering a token from backend: {e.Message}");
                }
            }
            // Writes back the backup taken before the refresh, or the token fetched above when
            // none was saved, so later calls can still reach the previous token.
            hostPool.SetLastRegistrationInfo(regColdBackup); // Save the old token
            _avdTokenUpdateInProgress = false;
            // Returns the pool's current registration info, which is the refreshed one only if the
            // patch succeeded.
            return hostPool.Properties.RegistrationInfo;
        }
        #endregion
        #region Token tags
        /// <summary>
        /// Returns a collection (IDictionary of key value pairs with tags from DeploymentTags)
        /// </summary>
        /// <returns></returns>
        public static IDictionary<string, object> DeploymentTagsForRest()
        {
            var tags = new Dictionary<string, object>();
            // Tags with a null or empty key are skipped.
            foreach (var tag in DeploymentTags)
            {
                if (!IsNullOrEmpty(tag.Item1))
                {
                    try
                    {
                        // On a duplicate key, Add throws and the catch drops the entry, so the
                        // first value wins: ("env","a") followed by ("env","b") gives env = a.
                        tags.Add(tag.Item1, tag.Item2);
                    }
                    catch
                    {
                        // duplicate keys are ignored
                    }
                }
            }
            return tags;
        }
        #endregion
        #region V2 Rest UI functions
        #region Refresh Tree View
        /// <summary>
        /// Removes tree nodes whose ids no longer match any cached WVD object, working depth-first
        /// through the node's children before the node itself.
        /// </summary>
        private static void RemoveTreeViewItemsIfNotExistInWvd2(TreeViewItem item)
        {
            // Walks children from the last index down, so removing a child does not shift the
            // indices of children not yet visited.
            for (var i = item.Items.Count; i > 0; i--)
            {
                RemoveTreeViewItemsIfNotExistInWvd2((TreeViewItem)item.Items.GetItemAt(i - 1));
            }
            var uid = item.Uid;
            // Only nodes whose Uid contains '/' and does not start with "Container-" are
            // candidates. Category and group nodes use plain ids and are never removed here.
            if (item.Uid != null && item.Uid.Contains('/') && !uid.StartsWith("Container-"))
            {
                // A node is removed only when its id is found in none of the seven cached
                // collections; each lookup is a linear scan.
                if (Wvd2.UserSessions.FirstOrDefault(a => a.Id == uid) == null
                    && Wvd2.SessionHosts.FirstOrDefault(a => a.Id == uid) == null
                    && Wvd2.Apps.FirstOrDefault(a => a.Id == uid) == null
                    && Wvd2.Desktops.FirstOrDefault(a => a.Id == uid) == null
                    && Wvd2.AppGroups.FirstOrDefault(a => a.Id == uid) == null
                    && Wvd2.HostPools.FirstOrDefault(a => a.Id == uid) == null
                    && Wvd2.Workspaces.FirstOrDefault(a => a.Id == uid) == null)
                {
                    ((TreeViewItem)item.Parent).Items.Remove(item);
                }
            }
        }

        /// <summary>
        /// Does the same pruning as the WVD version, but against the cached Azure resource lists.
        /// </summary>
        private static void RemoveTreeViewItemsIfNotExistInAzure(TreeViewItem item)
        {
            for (var i = item.Items.Count; i > 0; i--)
            {
                RemoveTreeViewItemsIfNotExistInAzure((TreeViewItem)item.Items.GetItemAt(i - 1));
            }

            var uid = item.Uid;
            if (item.Uid != null && item.Uid.Contains('/') && !uid.StartsWith("Container-"))
            {
                // Gallery image versions are matched on their inner GalleryImageVersion.Id rather
                // than on an Id of their own.
                if (AzRes.Vms.FirstOrDefault(a => a.Id == uid) == null
                    && AzRes.CustomImages.FirstOrDefault(a => a.Id == uid) == null
                    && AzRes.Galleries.FirstOrDefault(a => a.Id == uid) == null
                    && AzRes.GalleryImages.FirstOrDefault(a => a.Id == uid) == null
                    && AzRes.GalleryImagesVersions.FirstOrDefault(a => a.GalleryImageVersion.Id == uid) == null
                    && AzRes.ScaleSetVms.FirstOrDefault(a => a.Id == uid) == null
                    && AzRes.StorageAccounts.FirstOrDefault(a => a.Id == uid) == null
                    && AzRes.ScaleSets.FirstOrDefault(a => a.Id == uid) == null)
                {
                    (item.Parent as TreeViewItem).Items.Remove(item);
                }
            }
        }

        public static void TreeViewUpdateAzure()
        {
            #region remove old items

            // Pruning runs before the rebuild, so nodes for deleted resources disappear and the
            // lookups below only find nodes that still exist.
            var rootOld = GetTreeViewItem(App.WvdMainForm.trMM, "V2AzureRoot");
            if (rootOld != null)
            {
                RemoveTreeViewItemsIfNotExistInAzure(rootOld);
            }
            #endregion

            
            // The root is looked up again after pruning and, when absent, a new one is created.
            var root = GetTreeViewItem(App.WvdMainForm.trMM, "V2AzureRoot")
                       ?? NewTreeView("V2AzureRoot", "Azure", "Azure.png", "V2AzureRoot", false);
            // Each category node has a fixed id without '/', so the pruning above always keeps it.
            var vms = GetSubTreeViewItemById(root.Items, "VmsRoot")
                      ?? NewTreeView("VmsRoot", "Virtual Machines", "VMs.png", "VmsRoot", false);
            var customImages = GetSubTreeViewItemById(root.Items, "CustomImagesRoot")
                      ?? NewTreeView("CustomImagesRoot", "Images", "Images.png", "CustomImagesRoot", false);
            var scaleSets = GetSubTreeViewItemById(root.Items, "VmScaleSetsRoot")
                            ?? NewTreeView("VmScaleSetsRoot", "VM Scale Sets", "VMScaleSets.png", "VmScaleSetsRoot", false);
            var galleriesImages = GetSubTreeViewItemById(root.Items, "GalleryImagesRoot")
                                  ?? NewTreeView("GalleryImagesRoot", "Image Galleries", "SharedGalleries.png", "GalleryImagesRoot", false);
            var storageAccounts = GetSubTreeViewItemById(root.Items, "StorageAccountRoot")
                                  ?? NewTreeView("StorageAccountRoot", "Storage Accounts", "StorageAccounts.png", "StorageAccountRoot", false);
            var marketPlaceImage = GetSubTreeViewItemById(root.Items, "MarketPlaceImagesRoot")
                                   ?? NewTreeView("MarketPlaceImagesRoot", "Market Place Images", "ImageMp.png", "MarketPlaceImagesRoot", false);
            // Custom Images
            foreach (var customImageGroup in AzRes.CustomImages.GroupBy(a => GetResourceGroupFromResourceId(a.Id)))
            {
                // Group node ids combine a category prefix with the resource group name, for
                // example "ImagesRgprod" for group "prod". This keeps the same group under
                // different categories from sharing an id.
                var rg = GetSubTreeViewItemById(customImages.Items, "ImagesRg" + customImageGroup.Key)
                         ?? NewTreeView("ImagesRg" + customImageGroup.Key, customImageGroup.Key, "ResourceGroup.png", "ImagesRg", false);
                foreach (var image in customImageGroup)
                {
                    var node = GetSubTreeViewItemById(rg.Items, image.Id) ??
                               NewTreeView(image.Id, image.Name, "Image.png", "Image", false);
                    AddOrUpdateTreeViewNode(rg, node);
                }

                AddOrUpdateTreeViewNode(customImages, rg);

            }
            // Market Place Images
            foreach (var mpImage in MarketPlaceImages.Images)
            {
                // A new node is built for every marketplace image on each call and handed to
                // AddOrUpdateTreeViewNode; no lookup by id is done here.
                AddOrUpdateTreeViewNode(marketPlaceImage, NewTreeView(mpImage.Id, mpImage.Name, "ImageMp.png", "MarketPlaceImage", false));
            }
            // Galleries
            foreach (var imageVersionGroup in AzRes.GalleryImagesVersions.GroupBy(a => Helper.GetPartOfId(a.GalleryImageVersion.Id, 8)))
            {
                var rg = GetSubTreeViewItemById(galleriesImages.Items, "GalleryImagesRg" + imageVersionGroup.Key)
                         ?? NewTreeView("GalleryImagesRg" + imageVersionGroup.Key, imageVersionGroup.Key, "SharedGallery.png", "GalleryImagesRg", false);
                foreach (var image in imageVersionGroup)
                {
                    var imageName = image.DisplayName;
                    // Any provisioning state other than Succeeded shows the busy icon.
                    var iconName = image.GalleryImageVersion.ProvisioningState == Microsoft.Azure.Management.Compute.Fluent.Models.ProvisioningState.Succeeded ? "Image.png" : "ImageBusy.png";
                    // The current icon and display name are passed to the lookup together with the
                    // id.
                    var node = GetSubTreeViewItemById(rg.Items, image.GalleryImageVersion.Id, iconName, imageName) ??
                               NewTreeView(image.GalleryImageVersion.Id, imageName, iconName, "GalleryImage", false);
                    AddOrUpdateTreeViewNode(rg, node);
                }
                AddOrUpdateTreeViewNode(galleriesImages, rg);
            }
            // VMs
            foreach (var vmGroup in AzRes.Vms.GroupBy(a => GetResourceGroupFromResourceId(a.Id)))
            {
                var rg = GetSubTreeViewItemById(vms.Items, "VmsRg" + vmGroup.Key)
                         ?? NewTreeView("VmsRg" + vmGroup.Key, vmGroup.Key, "ResourceGroup.png", "VmsRg", false);
                foreach (var vm in vmGroup)
                {
                    // A VM shows the off icon only when CheckPowerStateInTreeView is set and the
                    // VM is deallocated; every other state shows the normal icon.
                    var icon = CheckPowerStateInTreeView && vm.PowerState == PowerState.Deallocated ? "VM-off.png" : "VM.png";
                    var node = GetSubTreeViewItemById(rg.Items, vm.Id, icon) ??
                               NewTreeView(vm.Id, vm.Name, icon, "Vm", false);
                    AddOrUpdateTreeViewNode(rg, node);
                }
                AddOrUpdateTreeViewNode(vms, rg);
            }
            // Scale Sets
            foreach (var scaleSetGroup in AzRes.ScaleSets.GroupBy(a => GetResourceGroupFromResourceId(a.Id)))
            {
                var rg = GetSubTreeViewItemById(scaleSets.Items, "VmSSsRg" + scaleSetGroup.Key)
                         ?? NewTreeView("VmSSsRg" + scaleSetGroup.Key, scaleSetGroup.Key, "ResourceGroup.png", "VmSSsRg", false);
                foreach (var scaleSet in scaleSetGroup) // all of the scale sets in a resource group
                {
                    // A scale set without a name is labelled "Unknown".
                    var node = GetSubTreeViewItemById(rg.Items, scaleSet.Id) ?? NewTreeView(scaleSet.Id, scaleSet?.Name ?? "Unknown", "VMScaleSet.png", "VmScaleSet", false);
                    
                    // Each scale set scans the whole ScaleSetVms list for instances whose
                    // Parent.Id equals its own id; null entries are skipped.
                    foreach (var vm in AzRes.ScaleSetVms.Where(n => n != null && n.Parent.Id == scaleSet.Id)) // check all vms in the scaleset
                    {
                        // A failure on one instance is logged and that instance is skipped, so the
                        // rest of the refresh continues.
                        try
                        {
                            var icon = CheckPowerStateInTreeView && vm.PowerState == PowerState.Deallocated ? "VM-off.png" : "VM.png";
                            // The instance label falls back from ComputerName to Name and then to
                            // "unknown".
                            var node2 = GetSubTreeViewItemById(node.Items, vm.Id, icon) ?? (NewTreeView(vm.Id, vm?.ComputerName ?? vm?.Name ?? "unknown", icon, "VmScaleSet-Instance", false));
                            AddOrUpdateTreeViewNode(node, node2);
                        }
                        catch (Exception)
                        {
                            Log.Warning("Skipping an instance from a scale set while no computer name is available");
                        }
                    }
                    // Instances are added to the scale set node before that node is attached to
                    // its group, keeping the bottom-up order used throughout.
                    AddOrUpdateTreeViewNode(rg, node);
                }
                AddOrUpdateTreeViewNode(scaleSets, rg);
            }
            // Storage Accounts
            foreach (var storageAccountGroup in AzRes.StorageAccounts.GroupBy(a => GetResourceGroupFromResourceId(a.Id)))
            {
                var rg = GetSubTreeViewItemById(storageAccounts.Items, "StorageAccountRg" + storageAccountGroup.Key)
                         ?? NewTreeView("StorageAccountRg" + storageAccountGroup.Key, storageAccountGroup.Key, "ResourceGroup.png", "StorageAccountRg", false);
                foreach (var sa in storageAccountGroup)
                {
                    var node = GetSubTreeViewItemById(rg.Items, sa.Id) ??
                               NewTreeView(sa.Id, sa.Name, "StorageAccount.png", "StorageAccount", false);
                    AddOrUpdateTreeViewNode(rg, node);
                }

                AddOrUpdateTreeViewNode(storageAccounts, rg);
            }
            // now add all items to root item
            AddOrUpdateTreeViewNode(root, vms);
            AddOrUpdateTreeViewNode(root, customImages);
            AddOrUpdateTreeViewNode(root, marketPlaceImage);
            AddOrUpdateTreeViewNode(root, scaleSets);
            AddOrUpdateTreeViewNode(root, galleriesImages);
            // Categories are attached in this order. The root is then added to trMM only when no
            // "V2AzureRoot" node is found and no item with the root's Uid already exists, so
            // repeated refreshes do not add a second root.
            AddOrUpdateTreeViewNode(root, storageAccounts);
            //Add all items to bottom root
            if (GetTreeViewItem(App.WvdMainForm.trMM, "V2AzureRoot") == null && !TreeViewItemExist(App.WvdMainForm.trMM.Items, root.Uid))
                App.WvdMainForm.trMM.Items.Add(root);
        }
        #endregion
        #endregion
    }
}
