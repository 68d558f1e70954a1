/*
 * Static operations of the WVD partial class that act on Azure virtual machines and scale sets:
 * restoring an OS disk from a snapshot, taking a snapshot, deleting a VM with its NIC and OS disk,
 * starting or deallocating, reimaging, restarting, resizing, and finding a cached VM by its VM id.
 * Most async operations share one pattern: register a background job on the main form, get a
 * management client for the subscription taken from the resource id, make the Azure calls, update
 * the cached AzRes collections and call BuildSchemaIncremental, then remove the job and return
 * true. Any exception inside the try block is logged, the job is removed and false is returned.
 * The snapshot restore is the longest path: build a new disk from the snapshot, deallocate the VM,
 * swap the OS disk through a raw ARM PATCH, refresh the cache and delete the old disk.
 */
using Azure.ResourceManager;
using Azure.Storage.Sas;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.Storage.Fluent.StorageAccount.Definition;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Microsoft.Rest.Azure;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Web;
using System.Linq;
using Microsoft.Azure.Management.Graph.RBAC.Fluent;
using Newtonsoft.Json;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core.ResourceActions;
using Azure.Core;
using System.Security.Policy;
using Microsoft.Azure.Management.Storage.Fluent;
using System.Windows.Forms;
using PowerState = Microsoft.Azure.Management.Compute.Fluent.PowerState;
using Azure.ResourceManager.Compute.Models;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Azure.Management.Compute.Fluent.Disk.Definition;
using Microsoft.Azure.Management.Compute.Fluent.Snapshot.Definition;
using System.Xml.Linq;

namespace WVDAdmin
{
    public partial class WVD
    {

        #region Restore snap shot
        /// <summary>
        /// Replaces the VM's OS disk with a new managed disk built from snapShotId and returns true
        /// on success. The new disk copies the old disk's zone, Hyper-V generation and SKU, so the
        /// VM can boot from it in the same place.
        /// </summary>
        public static async Task<bool> SnapShotRestoreAsync(IVirtualMachine vm, string snapShotId, DeploymentTagsClass deploymentTagsClass = null)
        {
            // The job is registered before the try block, so every return path below must call
            // ViewBackGroundProcessesSub with this jobId to clear it from the list.
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Restoring snap shot");

            try
            {
                Log.Info(vm.Name + ": Creating disk from snapshot");
                // Deployment tags are converted once and put on the new disk.
                Dictionary<string, string> tags = DeploymentTagsToDictionary(deploymentTagsClass);

                // The management client is created for the subscription parsed out of the VM's
                // resource id, so VMs in any loaded subscription are handled.
                var azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));

                // load the current disk
                var sourceDisk = await azBase.Disks.GetByIdAsync(vm.OSDiskId);

                // load the current disk's availability zone


                string oldDiskId = vm.OSDiskId;
                // Stays null for a disk with no zone; in that case the non-zonal branch below is
                // taken and currentZone is never used.
                AvailabilityZoneId currentZone = null;
                // Only the first zone is read; a managed disk is pinned to at most one zone.
                var currentZoneType = sourceDisk.AvailabilityZones.FirstOrDefault();

                // retrieve the current zone type
                if (currentZoneType != null)
                {
                    // Zone string to enum: "1" gives Zone_1, "2" gives Zone_2, and any other
                    // value, "3" included, falls to Zone_3.
                    switch (currentZoneType.Value)
                    {
                        case "1":
                            currentZone = AvailabilityZoneId.Zone_1;
                            break;
                        case "2":
                            currentZone = AvailabilityZoneId.Zone_2;
                            break;
                        default:
                            currentZone = AvailabilityZoneId.Zone_3;
                            break;
                    }
                }
          
                // create a disk from snap shot
                IDisk newDisk;
                // check if the disk has zonal dependencies
                if (currentZoneType != null)
                {
                    // The disk name is the VM name plus "_disk1_" plus a new GUID, so repeated
                    // restores never clash with an existing disk name.
                    newDisk = await azBase.Disks.Define(vm.Name + "_disk1_" + Guid.NewGuid())
                            .WithRegion(vm.Region)
                            .WithExistingResourceGroup(vm.ResourceGroupName)
                            .WithWindowsFromSnapshot(snapShotId)
                            .WithAvailabilityZone(currentZone)
                            .WithHyperVGeneration(sourceDisk.HyperVGeneration)
                            .WithSku(sourceDisk.Sku)
                            .WithTags(tags)
                            .CreateAsync();
                }
                else
                {
                    // Same definition as the zonal branch but without WithAvailabilityZone, for a
                    // regional disk.
                    newDisk = await azBase.Disks.Define(vm.Name + "_disk1_" + Guid.NewGuid())
                            .WithRegion(vm.Region)
                            .WithExistingResourceGroup(vm.ResourceGroupName)
                            .WithWindowsFromSnapshot(snapShotId)
                            .WithHyperVGeneration(sourceDisk.HyperVGeneration)
                            .WithSku(sourceDisk.Sku)
                            .WithTags(tags)
                            .CreateAsync();
                }



                // change the os the disk
                Log.Info(vm.Name + ": Deallocation vm");
                // The VM must be deallocated before its OS disk can be replaced. It is not started
                // again in this method, so it stays deallocated after the restore.
                await vm.DeallocateAsync();



                // use arm rest api to update os disk
                // https://management.azure.com/subscriptions/subId/resourceGroups/{resource-group-name}/providers/Microsoft.Compute/virtualMachines/{vm-name}?api-version=2021-03-01


                // Swap-OSDisks
                Log.Info(vm.Name + ": Swapping disk");
                // The REST client is used here only for its credentials, which sign the hand-built
                // request below.
                var cl = await GetAzureRestClient();

                // A PATCH changes only the properties in the body; the rest of the VM definition
                // stays as it is.
                var request = new HttpRequestMessage(new HttpMethod("PATCH"), ManagementUri + vm.Id + "?api-version=2021-03-01");
                // The body points storageProfile.osDisk at the new disk by name and id.
                // storageAccountType and diskSizeGB are sent as null, so they are taken from the
                // managed disk and not from the old OS disk settings.
                request.Content = new StringContent($@"{{
   ""properties"":{{
      ""storageProfile"":{{
         ""osDisk"":{{
            ""osType"":""Windows"",
            ""name"":""" + newDisk.Name + $@""",
             ""managedDisk"":{{
               ""id"":""" + newDisk.Id + $@""",
               ""storageAccountType"":null
            }},
            ""diskSizeGB"":null
         }}
      }}
   }}
}}", Encoding.UTF8, "Application/json");

                // Adds the authorization header from the current Azure credentials to the request
                // before it is sent.
                await cl.Credentials.ProcessHttpRequestAsync(request, System.Threading.CancellationToken.None);
                var client = new HttpClient();
                // ResponseHeadersRead returns once headers arrive; the body is read next so it can
                // go into the error log.
                var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, System.Threading.CancellationToken.None);

                var res = await response.Content.ReadAsStringAsync();

                // A failed swap returns false without deleting anything. The new disk stays in the
                // resource group and the VM keeps its old OS disk while deallocated.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Error(vm.Name + ": Recovering snapshot was not successful. Couldn't attach the new disk: " + res);
                    App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                    return false;
                }

                // delete the old disk
                Log.Info(vm.Name + ": Deleting old disk");
                // The cached VM is taken out of AzRes.Vms, refreshed from Azure so OSDiskId now
                // shows the new disk, and added back, so the cache holds current data.
                AzRes.Vms.Remove(vm);
                await vm.RefreshAsync();
                AzRes.Vms.Add(vm);
                // Uses oldDiskId captured before the swap, because after the refresh vm.OSDiskId
                // points at the new disk. Deletion only works once the disk is detached, which the
                // successful PATCH has done.
                await azBase.Disks.DeleteByIdAsync(oldDiskId);


                // Rebuilds the displayed resource tree from the updated cache.
                BuildSchemaIncremental();
            }
            catch (Exception e)
            {
                // Any failure, from the disk creation to the deletion of the old disk, ends here.
                // Steps already done, such as a new disk or a deallocated VM, are not rolled back.
                Log.Error(vm.Name + ": Recovering snapshot was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }

            // Reached only when the whole try block ran without an exception.
            Log.Info(vm.Name + ": Recovering snapshot - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }
        #endregion


        #region Create snap shot
        /// <summary>
        /// Takes a snapshot of the VM's OS disk, tags it with its source VM and UTC time, and adds
        /// it to the cached snapshot list.
        /// </summary>
        public static async Task<bool> SnapShotCreateFromVmAsync(IVirtualMachine vm, DeploymentTagsClass deploymentTagsClass = null)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Creating snap shot");

            try
            {
                Log.Info(vm.Name + ": Creating snapshot");
                var azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));
                // Only the OS disk is snapshotted; data disks are not included.
                string diskId = vm.OSDiskId;

                // The "o" format gives a round-trip ISO 8601 UTC timestamp, which is stored as a
                // tag value.
                string snapshotDate = DateTime.UtcNow.ToString("o");

                Dictionary<string, string> tags = DeploymentTagsToDictionary(deploymentTagsClass);
                // Dictionary.Add throws if the key already exists, and the empty catch ignores it.
                // Both adds share one block, so if the first throws, the second tag is not added.
                try
                {
                    tags.Add("WVD.Snapshot.Source", vm.Id);
                    tags.Add("WVD.Snapshot.DateUtc", snapshotDate);
                }
                catch
                {

                }

                // Name is the VM name, a dash, then the UTC time to the minute, so two snapshots
                // of the same VM in the same minute get the same name. Snapshots always use
                // Standard LRS, whatever SKU the source disk has.
                var snapshot = await azBase.Snapshots
                           .Define(vm.Name + "-" + DateTime.UtcNow.ToString("yyy.MM.dd-HH.mm"))
                           .WithRegion(vm.Region)
                           .WithExistingResourceGroup(vm.ResourceGroupName)
                           .WithWindowsFromDisk(diskId)
                           .WithSku(Microsoft.Azure.Management.Compute.Fluent.Models.DiskSkuTypes.StandardLRS)
                           .WithTags(tags)
                           .CreateAsync();
                // Adding to AzRes.SnapShots lets the new snapshot appear after the incremental
                // rebuild without a full reload.
                AzRes.SnapShots.Add(snapshot);

                BuildSchemaIncremental();
            }
            catch (Exception e)
            {
                Log.Error(vm.Name + ": Creating snapshot was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }

            Log.Info(vm.Name + ": Creating snapshot - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }





        #endregion

        #region Remove az vm

        /// <summary>
        /// Deletes the VM, then its primary NIC, then its OS disk, and removes it from the cache.
        /// Other NICs and data disks are not deleted.
        /// </summary>
        public static async Task<bool> RemoveAzVmAsync(IVirtualMachine vm)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Deleting vm");

            try
            {

                // delete az vm
                var azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));
                // The NIC and disk ids are read before the VM is deleted, so they are still known
                // after the VM resource is gone.
                string nicId = vm.PrimaryNetworkInterfaceId;
                string diskId = vm.OSDiskId;

                Log.Info(vm.Name + ": Deleting vm");
                // The VM goes first because Azure does not delete a NIC or disk that is still
                // attached to a VM.
                await azBase.VirtualMachines.DeleteByIdAsync(vm.Id);

                Log.Info(vm.Name + ": Deleting nic");
                await azBase.NetworkInterfaces.DeleteByIdAsync(nicId);

                Log.Info(vm.Name + ": Deleting OS disk");
                await azBase.Disks.DeleteByIdAsync(diskId);


                // Runs only after all three deletions succeed. If one fails, earlier deletions
                // remain and the VM stays in AzRes.Vms.
                AzRes.Vms.Remove(vm);
                BuildSchemaIncremental();

            }
            catch (Exception e)
            {
                Log.Error(vm.Name + ": Deleting Azure vm and sub-resources were not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }

            Log.Info(vm.Name + ": Deleting vm - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }

        #endregion

        #region Stop / Start (Deallocated) Azure VM with scaleset

        /// <summary>
        /// Starts the whole scale set when powerState is Running; any other value deallocates it.
        /// </summary>
        public static async Task<bool> ChangeAzVmPowerStateAsync(IVirtualMachineScaleSet scaleSet, PowerState powerState)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(scaleSet?.Name, "Changing power state");

            try
            {


                var azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(scaleSet.Id));
                if (powerState == PowerState.Running)
                {
                    Log.Info(scaleSet.Name + ": Starting Scale Set");
                    await scaleSet.StartAsync();
                }
                else
                {
                    Log.Info(scaleSet.Name + ": Deallocating Scale Set");
                    await scaleSet.DeallocateAsync();
                }
                // Refresh reloads the scale set from Azure so the cached object shows the new
                // power state before the tree is rebuilt.
                await scaleSet.RefreshAsync();

                BuildSchemaIncremental();
            }
            catch (Exception e)
            {
                Log.Error(scaleSet.Name + ": Changing the power state was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }

            Log.Info(scaleSet.Name + ": Change power state - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }

        /// <summary>
        /// Same as the scale set overload but for one instance. Log lines use the instance's
        /// ComputerName, while the background job uses its Name.
        /// </summary>
        public static async Task<bool> ChangeAzVmPowerStateAsync(IVirtualMachineScaleSetVM vm, PowerState powerState)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Changing power state");

            try
            {


                var azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));
                if (powerState == PowerState.Running)
                {
                    Log.Info(vm.ComputerName + ": Starting instance");
                    await vm.StartAsync();
                }
                else
                {
                    Log.Info(vm.ComputerName + ": Deallocating instance");
                    await vm.DeallocateAsync();
                }
                // Reloads the instance so its cached power state is current for
                // BuildSchemaIncremental.
                await vm.RefreshAsync();

                BuildSchemaIncremental();
            }
            catch (Exception e)
            {
                Log.Error(vm.ComputerName + ": Changing the power state was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }

            Log.Info(vm.ComputerName + ": Change power state - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }

        #endregion

        #region ReImage VM Scale Set Instance
        /// <summary>
        /// Reimages every instance in the scale set. refreshSchema can be false so a caller running
        /// many operations can rebuild the tree once at the end.
        /// </summary>
        public static async Task<bool> ReImageScaleSetInstance(IVirtualMachineScaleSet scaleSet, bool refreshSchema = true)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(scaleSet?.Name, "Reimage scale set instance");

            try
            {


                var azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(scaleSet.Id));
                Log.Info(scaleSet.Name + ": Starting re-image process for all instances");
                await scaleSet.ReimageAsync();
                if (refreshSchema)
                {
                    BuildSchemaIncremental();
                }
            }
            catch (Exception e)
            {
                Log.Error(scaleSet.Name + ": Re-imaging was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }

            // ReimageAsync returning only means Azure finished the reimage. The log tells the user
            // that domain and WVD join still happen afterwards.
            Log.Info(scaleSet.Name + ": Re-imaging - done. Please allow a couple of minutes to re-join AD and WVD.");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);

            return true;
        }

        /// <summary>
        /// Reimages one scale set instance; refreshSchema works as in the scale set overload.
        /// </summary>
        public static async Task<bool> ReImageScaleSetInstance(IVirtualMachineScaleSetVM vm, bool refreshSchema = true)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Reimage scale set instance");

            try
            {

                var azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));
                Log.Info(vm.ComputerName + ": Starting re-image process");
                await vm.ReimageAsync();
                if (refreshSchema)
                {
                    BuildSchemaIncremental();
                }

            }
            catch (Exception e)
            {
                Log.Error(vm.ComputerName + ": Re-imaging was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }

            Log.Info(vm.ComputerName + ": Re-imaging - done. Please allow a couple of minutes to re-join AD and WVD.");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }
        #endregion

        #region Restart (Reboot) Azure Scale Set VM
        /// <summary>
        /// Restarts one scale set instance, then refreshes it so the cached state is current.
        /// </summary>
        public static async Task<bool> RestartAzVmAsync(IVirtualMachineScaleSetVM vm)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Restart vm");

            try
            {
                var azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));
                Log.Info(vm.ComputerName + ": Restarting instance");
                await vm.RestartAsync();
                await vm.RefreshAsync();
                BuildSchemaIncremental();
            }
            catch (Exception e)
            {
                Log.Error(vm.ComputerName + ": Restarting was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }

            Log.Info(vm.ComputerName + ": Restart - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }
        #endregion

        #region Get Vm from Id
        /// <summary>
        /// Looks up a VM by its Azure VM id (Inner.VmId, the GUID Azure assigns, not the resource
        /// id) in both the regular VM cache and the scale set instance cache. Either tuple item, or
        /// both, may be null.
        /// </summary>
        public static Tuple<IVirtualMachine, IVirtualMachineScaleSetVM> GetAzVmFromId(string vmid)
        {
            IVirtualMachine vm = null;
            IVirtualMachineScaleSetVM vmScaleSetVm = null;


            foreach (IVirtualMachine vms in AzRes.Vms)
            {
                // Case-insensitive and null-safe. There is no break, so if several entries match,
                // the last one wins.
                if (string.Equals(vms?.Inner?.VmId, vmid, StringComparison.CurrentCultureIgnoreCase))
                {
                    vm = vms;
                }
            }
            // Scale set instances are searched even if a regular VM already matched, so both tuple
            // items are filled when both lists hold that id.
            foreach (IVirtualMachineScaleSetVM vmss in AzRes.ScaleSetVms)
            {
                if (string.Equals(vmss?.Inner?.VmId, vmid, StringComparison.CurrentCultureIgnoreCase))
                {
                    vmScaleSetVm = vmss;
                }
            }

            return new Tuple<IVirtualMachine, IVirtualMachineScaleSetVM>(vm, vmScaleSetVm);

        }
        #endregion

        #region Change Az Vm size
        /// <summary>
        /// Resizes the VM to the size held in the given field, which is read by reflection.
        /// </summary>
        public static async Task<bool> ChangeAzVmSizeAsync(IVirtualMachine vm, System.Reflection.FieldInfo size)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Change vm size");

            try
            {
                var azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));
                Log.Info(vm.Name + ": Changing vm size");
                int pos = 0;
                // Reads the field's value and casts it to VirtualMachineSizeTypes. The object
                // passed to GetValue is ignored for a static field.
                var newSize = (VirtualMachineSizeTypes)size.GetValue(pos);

                // Only the size is changed; the update is applied in one ApplyAsync call.
                await vm.Update().WithSize(newSize.Value).ApplyAsync();

                
            }
            catch (Exception e)
            {
                Log.Error(vm.Name + ": Changing vm size was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }

            Log.Info(vm.Name + ": Changing vm size - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }
        #endregion

        #region Restart (Reboot) Azure VM
        /// <summary>
        /// Restarts a regular VM and refreshes the cached object so the tree shows its current
        /// state.
        /// </summary>
        public static async Task<bool> RestartAzVmAsync(IVirtualMachine vm)
        {

            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Restart vm");

            try
            {
                var azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));
                Log.Info(vm.Name + ": Restarting vm");
                await vm.RestartAsync();
                await vm.RefreshAsync();
                BuildSchemaIncremental();
            }
            catch (Exception e)
            {
                Log.Error(vm.Name + ": Restarting Azure vm was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }

            Log.Info(vm.Name + ": Change power state - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);

            return true;
        }
        #endregion


    }
}
