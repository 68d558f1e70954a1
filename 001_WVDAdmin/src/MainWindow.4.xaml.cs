/*
 * Context-menu handlers for the main window act on the tree item the user last picked. Azure
 * objects are looked up by the id held in _lastAzureId, and host-pool-era objects (workspaces, app
 * groups, host pools) by _lastUid. Each handler finds the matching cached resource in WVD.AzRes or
 * WVD.Wvd2, asks for consent or input through a dialog where needed, and then hands the work to a
 * WVD helper. Most of those helper calls are started without awaiting them, so the handler returns
 * while the operation runs. A handler does nothing when no cached item matches the stored id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.Network.Fluent.Models;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Win32;
using Microsoft.Azure.Management.KeyVault.Fluent.Models;
using Microsoft.Azure.Management.Storage.Fluent;
using Microsoft.Azure.Management.Network.Fluent.PublicIPAddress.Definition;
using Microsoft.Azure.Management.Network.Fluent.PublicIPAddress.Update;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Deallocates the selected scale set instance. The power-state change is started and its
        /// task discarded, so the menu click returns at once and any outcome is left to the helper.
        /// </summary>
        private void DeallocateAzScaleSetInstance(object sender, RoutedEventArgs e)
        {
            IVirtualMachineScaleSetVM azSsVm = WVD.AzRes.ScaleSetVms.FirstOrDefault(c => c.Id == _lastAzureId);
            if (azSsVm != null) _ = WVD.ChangeAzVmPowerStateAsync(azSsVm, PowerState.Deallocated);
        }

        /// <summary>
        /// Re-images a scale set instance only after checking the parent scale set's token tag. The
        /// instance's Parent.Id is used to find the scale set in the cache that carries the tag.
        /// Any failure in that lookup chain is reported by the single catch as a token resolution
        /// error, including a failure raised while re-imaging itself.
        /// </summary>
        private void ReImageAzScaleSetInstance(object sender, RoutedEventArgs e)
        {
            DateTime? wvdTokenValidTo = null;
            try
            {
                IVirtualMachineScaleSetVM source = WVD.AzRes.ScaleSetVms.FirstOrDefault(c => c.Id == _lastAzureId);
                IVirtualMachineScaleSet parent = WVD.AzRes.ScaleSets.FirstOrDefault(c => c.Id == source.Parent.Id);
                // The parent scale set's token-valid-to tag (WVD.Ssvm.TagImageVersion is
                // "WVD.LastTokenValidTo") holds a date with '#' characters that are stripped
                // before parsing. A missing tag, null source or parent, or an unparsable date
                // throws and ends up in the catch below.
                wvdTokenValidTo = DateTime.Parse(parent.Tags.FirstOrDefault(l => l.Key == WVD.Ssvm.TagImageVersion).Value.Replace("#",""));
                // The token must stay valid for at least one more hour. For example, a token valid
                // to 14:30 UTC checked at 13:45 UTC gives 13:30, which is earlier than now, so the
                // warning is shown and nothing is re-imaged.
                if (wvdTokenValidTo == null || wvdTokenValidTo.Value.AddHours(-1) < DateTime.UtcNow)
                {
                    MessageBox.Show("The WVD token for this scale set could be too old or is invalid: " + wvdTokenValidTo + " A token must at least be valid for an hour for each re-imaging or for adding new instances to a Scale Set. Please update the Scale Set with right-click and 'Update WVD token' first.", "WVD Token issue");
                }
                else if (MessageBox.Show("Are you sure to re-image the Scale Set instance " + source.ComputerName + "? This also removes the session host from the host pool temporarily.", "Re-Image Scale Set instance?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The instance's session hosts are removed from the host pool before the
                    // re-image starts. The second argument is passed as true in both calls.
                    RemoveSessionHostsForScaleSetInstances(source, true);
                    WVD.ReImageScaleSetInstance(source, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error("The WVD.LastTokenValidTo time from the parent Scale Set could not be resolved. Make sure that this Scale Set was built with WVDAdmin or try to update the WVD registration on the Scale Set. Error message: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists every snapshot in the VM's subscription and lets the user pick one to restore onto
        /// the VM. The handler is async void, so exceptions are caught here and logged rather than
        /// propagated.
        /// </summary>
        private async void SnapShotRestore(object sender, RoutedEventArgs e)
        {
            IVirtualMachine vm = WVD.AzRes.Vms.FirstOrDefault(a => a.Id == _lastAzureId);
            if (vm != null)
            {


                try
                {
                    // Authentication is resolved for the subscription parsed out of the VM's
                    // resource id. This lets the snapshot list come from the VM's own
                    // subscription.
                    var aut = await WVD.GetAzureAuthentication(WVD.GetSubscriptionFromResourceId(vm.Id));
                    // ConfigureAwait(true) resumes on the UI thread, which the dialog shown later
                    // in this method needs.
                    var snaps = await aut.Snapshots.ListAsync(true).ConfigureAwait(true);
                    if (snaps != null && snaps.Count() > 0)
                    {
                        var matchedSnaps = new List<SnapshotSelector>();
                        var notmatchedSnaps = new List<SnapshotSelector>();
                        // Snapshots are walked in descending name order, so the dialog receives
                        // them newest-first whenever names sort by date.
                        foreach (var snapshot in snaps.OrderByDescending(n => n.Name))
                        {
                            // The source VM id and the UTC date come from the snapshot's tags. A
                            // missing tag, or a null tag dictionary, yields an empty source and
                            // DateTime.MinValue as the date.
                            var source = (snapshot.Tags != null && snapshot.Tags.ContainsKey("WVD.Snapshot.Source")) ? snapshot.Tags["WVD.Snapshot.Source"] : "";
                            var datstring = (snapshot.Tags != null && snapshot.Tags.ContainsKey("WVD.Snapshot.DateUtc")) ? snapshot.Tags["WVD.Snapshot.DateUtc"] : "";
                            var snapDate = DateTime.MinValue;
                            if (!string.IsNullOrEmpty(datstring))
                            {
                                // A date string that does not parse also leaves snapDate as
                                // DateTime.MinValue, because TryParse writes the default value on
                                // failure.
                                DateTime.TryParse(datstring, out snapDate);
                            }

                            var snapselinstance = new SnapshotSelector()
                            {
                                Name = snapshot.Name,
                                Date = snapDate,
                                SnapshotId = snapshot.Id,
                                MatchedToVm = true
                            };

                            // The tagged source is compared with the VM id ignoring case. Only
                            // snapshots taken from this VM reach the restore dialog.
                            if (string.Equals(source, vm.Id, StringComparison.CurrentCultureIgnoreCase))
                            {
                                snapselinstance.MatchedToVm = true;
                                matchedSnaps.Add(snapselinstance);
                            }
                            else
                            {
                                snapselinstance.MatchedToVm = false;
                                notmatchedSnaps.Add(snapselinstance);
                            }
                        }

                        var ss = new RestoreSnapshot(matchedSnaps);
                        ss.ShowDialog();
                        // The restore runs only when the dialog was confirmed with a selection. If
                        // several items are selected, only the first is used.
                        if (ss.ReturnOk && ss.LbSnapShots.SelectedItems.Count > 0)
                        {
                            SnapshotSelector selSnap = ss.LbSnapShots.SelectedItems[0] as SnapshotSelector;
                            // The restore is started without being awaited. The deployment tags
                            // are handed along with the snapshot id.
                            WVD.SnapShotRestoreAsync(vm, selSnap.SnapshotId, DataContextBinding.DeploymentTags);
                        }
                    }
                    else
                    {
                        Log.Warning("No snapshots found");
                    }
                }
                catch (Exception exc)
                {
                    Log.Error("Exception: " + exc.Message);
                }
            }

        }
        /// <summary>
        /// Starts a snapshot of the selected VM after an OK/Cancel prompt. The call is not awaited,
        /// and the deployment tags are passed with the VM.
        /// </summary>
        private void SnapShotCreateFromVm(object sender, RoutedEventArgs e)
        {
            IVirtualMachine vm = WVD.AzRes.Vms.FirstOrDefault(a => a.Id == _lastAzureId);
            if (vm != null && MessageBox.Show("Do you want to create a snapshot from " + vm.Name + " in resource group " + vm.ResourceGroupName + "?", "Snapshot", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
            {
                WVD.SnapShotCreateFromVmAsync(vm, DataContextBinding.DeploymentTags);
            }
        }

        /// <summary>
        /// Asks for consent and then starts the OS disk resize with 100 as the target size. The two
        /// handlers below differ only in passing 64 and 32.
        /// </summary>
        private void ResizeVmTo100Gbyte(object sender, RoutedEventArgs e)
        {
            IVirtualMachine vm = WVD.AzRes.Vms.FirstOrDefault(a => a.Id == _lastAzureId);
            if (vm != null && MessageBox.Show("This is a preview feature to resize the OS disk. Make sure that you have a snapshot of the VM to recover it in case of failure. This is a long-running process - do not stop this process and don't start/stop or login to the VM during the operation. Do you want to resize the VM " + vm.Name + " in resource group " + vm.ResourceGroupName + "?", "Security consent", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                WVD.ResizeVmAsync(vm, 100);
            }
        }

        private void ResizeVmTo64Gbyte(object sender, RoutedEventArgs e)
        {
            IVirtualMachine vm = WVD.AzRes.Vms.FirstOrDefault(a => a.Id == _lastAzureId);
            if (vm != null && MessageBox.Show("This is a preview feature to resize the OS disk. Make sure that you have a snapshot of the VM to recover it in case of failure. This is a long-running process - do not stop this process and don't start/stop or login to the VM during the operation. Do you want to resize the VM " + vm.Name + " in resource group " + vm.ResourceGroupName + "?", "Security consent", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                WVD.ResizeVmAsync(vm, 64);
            }
        }

        private void ResizeVmTo32Gbyte(object sender, RoutedEventArgs e)
        {
            IVirtualMachine vm = WVD.AzRes.Vms.FirstOrDefault(a => a.Id == _lastAzureId);
            if (vm != null && MessageBox.Show("This is a preview feature to resize the OS disk. Make sure that you have a snapshot of the VM to recover it in case of failure. This is a long-running process - do not stop this process and don't start/stop or login to the VM during the operation. Do you want to resize the VM " + vm.Name + " in resource group " + vm.ResourceGroupName + "?", "Security consent", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                WVD.ResizeVmAsync(vm, 32);
            }
        }

        /// <summary>
        /// Starts removal of the customer managed key from the VM's disk once the user confirms the
        /// warning. The call is not awaited.
        /// </summary>
        private void RemoveCmk(object sender, RoutedEventArgs e)
        {
            IVirtualMachine vm = WVD.AzRes.Vms.FirstOrDefault(a => a.Id == _lastAzureId);
            if (vm != null && MessageBox.Show("This is a preview feature to remove a Customer Managed Key (CMK) from the disk. Make sure that you have a snapshot of the VM to recover it in case of failure. This is a long-running process - do not stop this process and don't start/stop or login to the VM during the operation. Do you want to modify the disk for the VM " + vm.Name + " in resource group " + vm.ResourceGroupName + "?", "Security consent", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                WVD.RemoveCmkAsync(vm);
            }
        }

        /// <summary>
        /// Opens the capture-image tab prefilled for the selected VM. Saved capture settings and
        /// deployment tags are reloaded from the registry. The VM list is sorted by name, the
        /// resource groups by ListName, and the chosen VM is preselected.
        /// </summary>
        private void CreateImageFromVm(object sender, RoutedEventArgs e)
        {
            IVirtualMachine vm = WVD.AzRes.Vms.FirstOrDefault(c => c.Id == _lastAzureId);
            if (vm != null)
            {
                // Load the image register 
                DataContextBinding.Capture.ReadFromRegistry();
                // Show the tab
                TabCaptureImage.Visibility = Visibility.Visible;
                TabCaptureImage.IsSelected = true;
                // Load the tags from the registry
                DataContextBinding.DeploymentTags.ReadFromRegistry();

                // List current vms in selector
                DataContextBinding.Capture.Vms = WVD.AzRes.Vms.OrderBy(a => a.Name).ToList();

                DataContextBinding.Capture.Vm = vm;

                DataContextBinding.Capture.ResourceGroups = WVD.AzRes.ResourceGroups.OrderBy(a => a.ListName).ToList();
                // Raised after all capture fields are assigned, so bindings refresh once with the
                // complete set.
                DataContextBinding.PropertiesChanged();
            }
        }


        /// <summary>
        /// Starts a session host rollout either from a cached custom image or from an id starting
        /// with "Microsoft".
        /// </summary>
        private void CreateVmFromImage(object sender, RoutedEventArgs e)
        {
            IVirtualMachineCustomImage customImage = WVD.AzRes.CustomImages.FirstOrDefault(c => c.Id == _lastAzureId);
            if (customImage != null || (!string.IsNullOrEmpty(_lastAzureId) && _lastAzureId.StartsWith("Microsoft")))
            {
                // When a custom image matched, it goes in the second argument and the fourth is
                // null. Otherwise the raw _lastAzureId is passed as the fourth argument instead.
                RolloutSessionHosts(null, customImage, null, customImage==null?_lastAzureId:null);
            }
        }

        /// <summary>
        /// Copies a custom image into a shared image gallery version. This needs both a matching
        /// custom image and at least one known gallery. If either is missing, the gallery guidance
        /// message is shown instead.
        /// </summary>
        private void CopyToSharedImageGallery(object sender, RoutedEventArgs e)
        {
            var customImage = WVD.AzRes.CustomImages.FirstOrDefault(c => c.Id == _lastAzureId);
            if (customImage != null && WVD.AzRes.Galleries.Count != 0)
            {
                // A null argument opens the dialog for a new version rather than for an existing
                // one.
                var imgSelections = new AddGalleryImageVersion(null);
                imgSelections.ShowDialog();
                if (imgSelections.ReturnOk)
                {
                    var regionList = (imgSelections.LbLocations.SelectedItems);
                    var galleryImage = (imgSelections.CbGalleryImage.SelectedItem as IGalleryImage);
                    // The combo box text is read alongside its selected item, so a name can be
                    // passed even when no existing gallery image is selected.
                    var galleryImageName = (imgSelections.CbGalleryImage?.Text ?? "");
                    var selGallery = (imgSelections.CbSharedImageGallery.SelectedItem as IGallery);
                    var version = imgSelections.TbVersion.Text;
                    // Regions, gallery image, name, gallery, version text and deployment tags are
                    // all taken straight from the dialog. The call is not awaited.
                    WVD.AddImageToSharedGalleryAsync(customImage, galleryImage, galleryImageName, selGallery, version, regionList, DataContextBinding.DeploymentTags);
                }
            }
            else
            {
                MessageBox.Show("To store images in a shared image gallery, create a shared image gallery in a resource group accessible by the service principal from the Azure Portal. After creation, images can be stored and replicated around the world.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);

            }
        }

        private void SharedImageGalleryVersionsChangeLocations(object sender, RoutedEventArgs e)
        {
            // Cached entries with a null element or a null GalleryImageVersion are skipped by the
            // null-conditional comparison.
            var customImageVersion = WVD.AzRes.GalleryImagesVersions.FirstOrDefault(c => c?.GalleryImageVersion?.Id == _lastAzureId);
            if (customImageVersion != null)
            {
                // Passing the existing version opens the dialog to edit its replication regions.
                // Only the selected regions are read back.
                var imgSelections = new AddGalleryImageVersion(customImageVersion);
                imgSelections.ShowDialog();
                if (imgSelections.ReturnOk)
                {
                    var regionList = (imgSelections.LbLocations.SelectedItems);
                    WVD.ChangeSharedImageVersionLocationsAsync(customImageVersion, regionList, DataContextBinding.DeploymentTags);
                }

            }
        }

        /// <summary>
        /// Starts a session host rollout using the selected VM as its source.
        /// </summary>
        private void CreateVmFromVm(object sender, RoutedEventArgs e)
        {
            IVirtualMachine vm = WVD.AzRes.Vms.FirstOrDefault(c => c.Id == _lastAzureId);
            if (vm != null)
            {
                RolloutSessionHostsFromVm(null, vm, null);
            }
        }

        /// <summary>
        /// Starts a session host rollout from the gallery image version whose id matches the
        /// selection.
        /// </summary>
        private void CreateVmFromGalleryImage(object sender, RoutedEventArgs e)
        {
            var customImageVersion = WVD.AzRes.GalleryImagesVersions.FirstOrDefault(c => c.GalleryImageVersion.Id == _lastAzureId);
            if (customImageVersion != null)
            {
                RolloutSessionHostsFromGalleryImage(null, customImageVersion, null);
            }
        }

        /// <summary>
        /// Deletes the selected gallery image version after an OK/Cancel prompt. The deletion is
        /// started without being awaited.
        /// </summary>
        private void RemoveAzGalleryImageVersion(object sender, RoutedEventArgs e)
        {
            var customImageVersion = WVD.AzRes.GalleryImagesVersions.FirstOrDefault(c => c.GalleryImageVersion.Id == _lastAzureId);
            if (customImageVersion != null
                && MessageBox.Show("Would you like to delete  " + customImageVersion.DisplayName + "?", "Security consent", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                WVD.RemoveAzGalleryImageVersionAsync(customImageVersion);
            }
        }

        /// <summary>
        /// Links the app groups chosen in the dialog to the selected workspace through the REST
        /// API.
        /// </summary>
        private void AddAppGroupTOWorkspaceV2(object sender, RoutedEventArgs e)
        {

            WVD.V2.Workspace wsp = null;
            int pos = WVD.Wvd2.Workspaces.FindIndex(d => d.Id == _lastUid);
            if (pos > -1)
            {
                // Get the current workspace
                wsp = WVD.Wvd2.Workspaces[pos];
            }
            if (wsp != null)
            {
                var addApp = new AddLinkedAppGroupsV2(wsp);
                addApp.ShowDialog();
                if (addApp.ReturnOk)
                {
                    // The edits go to a clone, so the cached workspace keeps its references until
                    // the REST update succeeds.
                    var changeWsp = wsp.Clone();
                    bool hasChanges = false;
                    var appGroups = changeWsp.Properties.ApplicationGroupReferences.ToList();
                    foreach (WVD.V2.AppGroup appGroup in addApp.LbAppGroups.SelectedItems)
                    {
                        Log.Info("Checking: " + appGroup.Name);
                        // Groups already referenced are skipped, so nothing is duplicated. For
                        // example, existing references [A] and a selection of A and B give [A, B]
                        // with one addition logged.
                        if (!appGroups.Contains(appGroup.Id))
                        {
                            appGroups.Add(appGroup.Id);
                            hasChanges = true;
                            Log.Info("Adding " + appGroup.Name + " to workspace");
                        }
                    }
                    // With no new references, no REST call is made and the tree is left as is.
                    if (hasChanges)
                    {
                        // Store the changed worspace in the aetrie
                        changeWsp.Properties.ApplicationGroupReferences = appGroups.ToArray();
                        // Update the change vie the REST API
                        Log.Info("Saving workspace data");
                        changeWsp = WVD.PutRestWorkspace(changeWsp, true);
                        // No REST response, or an empty ID in it, is treated as a failed update.
                        if (string.IsNullOrEmpty(changeWsp?.Id))
                        {
                            Log.Error("Couldn't update workspace.");
                        }
                        else
                        {
                            // Only the references are copied back into the cached workspace. The
                            // tree view is refreshed whether or not the update succeeded.
                            wsp.Properties.ApplicationGroupReferences = changeWsp.Properties.ApplicationGroupReferences;
                        }
                        WVD.TreeViewUpdateWvd2();
                    }

                }
            }
        }

        /// <summary>
        /// Points the host pool's diagnostic settings at a Log Analytics workspace chosen in the
        /// selector. The two handlers that follow do the same for an app group and a workspace.
        /// Cancelling the selector changes nothing.
        /// </summary>
        private async void SetDiagnosticSettingsHostPoolV2(object sender, RoutedEventArgs e)
        {
            WVD.V2.HostPool hostP = WVD.Wvd2.HostPools.FirstOrDefault(d => d.Id == _lastUid);
            if (hostP != null)
            {
                var selector = new SelectorLogAnalytics();
                selector.ShowDialog();
                if (selector.ReturnOk)
                {
                    // The resource id and the chosen workspace id are the only inputs. The call is
                    // awaited, so the handler finishes only when the configuration call completes.
                    await WVD.ConfigureDiagnosticSettings(hostP.Id, selector.LogAnalyticsWorkspace.Id);
                }
            }
        }

        private async void SetDiagnosticSettingsAppgroupV2(object sender, RoutedEventArgs e)
        {
            WVD.V2.AppGroup appGroup = WVD.Wvd2.AppGroups.FirstOrDefault(d => d.Id == _lastUid);
            if (appGroup != null)
            {
                var selector = new SelectorLogAnalytics();
                selector.ShowDialog();
                if (selector.ReturnOk)
                {
                    await WVD.ConfigureDiagnosticSettings(appGroup.Id, selector.LogAnalyticsWorkspace.Id);
                }
            }
        }

        private async void SetDiagnosticSettingsWorkspaceV2(object sender, RoutedEventArgs e)
        {
            WVD.V2.Workspace wsp = WVD.Wvd2.Workspaces.FirstOrDefault(d => d.Id == _lastUid);
            if (wsp != null)
            {
                var selector = new SelectorLogAnalytics();
                selector.ShowDialog();
                if (selector.ReturnOk)
                {
                    await WVD.ConfigureDiagnosticSettings(wsp.Id, selector.LogAnalyticsWorkspace.Id);
                }
            }
        }

        /// <summary>
        /// Deletes the selected workspace through the REST API.
        /// </summary>
        private void RemoveWorkspaceV2(object sender, RoutedEventArgs e)
        {
            WVD.V2.Workspace wsp = WVD.Wvd2.Workspaces.FirstOrDefault(d => d.Id == _lastUid);
            if (wsp != null)
            {
                bool result = WVD.RemoveRestWorkspace(wsp, true);

                if (result)
                {
                    // The item is dropped from the local schema only after the REST removal
                    // reports success. On failure the tree keeps the workspace and an error is
                    // logged.
                    WVD.RemoveItemFromSchemaV2(_lastUid, true);
                    Log.Info("Resource removed");
                }
                else
                {
                    Log.Error("Resource could not be removed");
                }
            }
        }
    }
}
