/*
 * Shrinks a VM's OS disk to a given size in GB and swaps the smaller disk into the VM. The guest
 * partition is shrunk first with a run command. The VM is then deallocated, and both the OS disk
 * and a new empty data disk of the target size are copied into a temporary storage account. The OS
 * blob is cut to the empty blob's length and given the empty blob's 512-byte VHD footer, then
 * imported as a new managed disk and attached through a REST PATCH. The temporary account and the
 * empty disk are deleted on every exit path; the original disk is kept.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.KeyVault.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core.CollectionActions;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core.ResourceActions;
using Microsoft.Azure.Management.Network.Fluent.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.VirtualMachine.Definition;
using Microsoft.Azure.Management.Network.Fluent.NetworkWatcher.Definition;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core.GroupableResource.Definition;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core.Resource.Definition;
using Microsoft.Azure.Management.Compute.Fluent.VirtualMachine.Update;
using Azure.ResourceManager;
using Azure.Core;
using Azure.ResourceManager.Compute;
using System.IO;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Returns true when the steps through cleanup finish without an exception, even if the
        /// disk swap request is rejected. Returns false when the in-guest script reports an error
        /// or when any step throws. sizeGb is both the new disk size and, minus one, the partition
        /// size; for 64 the C: partition is set to 63GB on a 64 GB disk.
        /// </summary>
        public static async Task<bool> ResizeVmAsync(IVirtualMachine vm, int sizeGb)
        {
            // The job is shown as a background process and is removed again on each of the three
            // exits: the script-error return, the catch block and the success path.
            Guid jobId = (App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Resizing VM"));
            // Declared here so that a failure can still revoke the disk access and remove the
            // temporary resources.
            Microsoft.Azure.Management.Fluent.Azure azBase = null;
            IDisk osDisk = null;
            IDisk emptyDisk = null;
            Microsoft.Azure.Management.Storage.Fluent.IStorageAccount storageAccount = null;

            try
            {
                int newSizeGbyte = sizeGb;

                // The subscription is taken from the VM's resource id, so the Fluent client works
                // in the VM's own subscription.
                azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));
                Log.Info(vm.Name + ": Starting VM");

                // Virtual machine must be started
                await vm.StartAsync();

                // The empty disk below gets the OS disk's name plus "-emy.vhd" and copies its
                // Hyper-V generation and SKU. Its only use is to supply the blob length and VHD
                // footer for the target size.
                Log.Info(vm.Name + ": Getting disk");
                // Get the os disk
                osDisk = await azBase.Disks.GetByIdAsync(vm.OSDiskId);

                // Creation of a empty disk with the wished target size
                emptyDisk = await azBase.Disks.Define(osDisk.Name + "-emy.vhd")
                   .WithRegion(vm.RegionName)
                    .WithExistingResourceGroup(vm.ResourceGroupName)
                   .WithData()
                    .WithSizeInGB(newSizeGbyte)
                   .WithHyperVGeneration(osDisk.HyperVGeneration)
                   .WithSku(osDisk.Sku)
                   .CreateAsync(multiThreaded: true);

                // Create temporary storage account
                Log.Info(vm.Name + ": Creating a temporary storage account");
                // The name is "temp" plus the last 20 of the GUID's 32 hex digits, giving 24
                // lowercase characters.
                storageAccount = await azBase.StorageAccounts
                .Define("temp" + Guid.NewGuid().ToString().Replace("-", "").Substring(12).ToLower())
                .WithRegion(vm.Region)
                .WithExistingResourceGroup(vm.ResourceGroupName)
                .CreateAsync(multiThreaded: true);

                Log.Info(vm.Name + ": Storage account is ready: " + storageAccount.Name);

                Log.Info(vm.Name + ": Resizing the internal partitions");

                // Because a partition can only be reduced when it is defragmented,
                // the Defragmentation service is started and the desired partition size is set for the disk in the internal system

                var run = new RunCommandInput
                {
                    CommandId = "RunPowerShellScript",
                    Script = new List<string>
                    {
                        "Set-Service -Name defragsvc -StartupType Manual;"+
                        "Start-Service -Name defragsvc;" +
                        $"Resize-Partition -DiskNumber 0 -PartitionNumber (Get-Partition -DriveLetter C).PartitionNumber -Size {newSizeGbyte-1}GB;"
                    },
                    Parameters = new List<RunCommandInputParameter> {}
                };
                // The script's output arrives as a list of status items, which the loop below
                // checks.
                var runResult = await vm.RunCommandAsync(run);

                // It is checked whether errors have occurred while resizing the disks,
                // if not the work process is started.
                foreach (var item in runResult.Value)
                {
                    // An item counts as an error only if its code contains "/stderr/" (compared in
                    // lowercase), its message is not empty, and the message is not the notice that
                    // the partition already has the requested size.
                    if (item.Code.ToLower().Contains("/StdErr/".ToLower()) && (!String.IsNullOrEmpty(item.Message)) && !item.Message.Contains("The partition is already the requested size"))
                    {
                        Log.Error(vm.Name + ": While running a script. Error message: " + item.Message);
                        Log.Info(vm.Name + ": Cleaning up");
                        // No disk access has been granted yet at this point, so deleting the two
                        // temporary resources is the only cleanup needed.
                        await azBase.StorageAccounts.DeleteByIdAsync(storageAccount.Id);
                        await azBase.Disks.DeleteByIdAsync(emptyDisk.Id);
                        App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                        return false;
                    }
                }

                // The virtual machine is stopped
                Log.Info(vm.Name + ": Stopping VM");
                // Deallocation comes after the in-guest shrink and before disk access is granted.
                // The exported OS disk therefore carries the reduced partition layout.
                await vm.DeallocateAsync();

                // The empty disk and the disk to be exported are given an SAS access URL
                Log.Info(vm.Name + ": Creating SAS URL for disk to copy to the storage");
                Log.Info(vm.Name + ": Generating SAS access URL for the disk");
                // Each SAS URL is a read URL for the disk, and the number is passed as the access
                // duration. Both URLs stay valid until they are revoked after the copies finish.
                String sasOs = osDisk.GrantAccess(600000);
                String sasEmpty = emptyDisk.GrantAccess(600000);

                // Start copy from SAS access URL to storage account
                string connectionString = "DefaultEndpointsProtocol=https;AccountName=" + storageAccount.Name + ";AccountKey=" + storageAccount.GetKeys()[0].Value + ";EndpointSuffix=" + storageAccount.EndPoints.Primary.Blob.Replace("https://" + storageAccount.Name + ".blob.", "").Replace("/", "");
                BlobContainerClient blobContainer = new BlobContainerClient(connectionString, "vhd-processing");
                await blobContainer.CreateIfNotExistsAsync();

                BlobClient blobOs = blobContainer.GetBlobClient(osDisk.Name + "-org.vhd");
                // The empty blob uses the same "-emy.vhd" name as the empty disk, but inside the
                // storage container.
                BlobClient blobEmpty = blobContainer.GetBlobClient(osDisk.Name + "-emy.vhd");


                Log.Info(vm.Name + ": Copy VHD to storage account");
                // Both server-side copies start before either one is awaited, so they run at the
                // same time.
                CopyFromUriOperation copyOperationOs = await blobOs.StartCopyFromUriAsync(new Uri(sasOs));
                CopyFromUriOperation copyOperationEmpty = await blobEmpty.StartCopyFromUriAsync(new Uri(sasEmpty));

                // Wait until done started copy operation
                while (!copyOperationOs.HasCompleted)
                {
                    // The properties are read before the status update, so the logged progress can
                    // lag by one poll.
                    var copyDetailsOs = await blobOs.GetPropertiesAsync();
                    await copyOperationOs.UpdateStatusAsync();
                    Log.Info(vm.Name + ": Copy VHD to storage account. Progress: " + copyDetailsOs.Value.CopyProgress);
                    await Task.Delay(5000);
                }

                // Wait until done empty creation of the disk for tghe destination
                await copyOperationEmpty.UpdateStatusAsync();
                // The OS copy is normally the longer one, so this loop usually finishes after a
                // single status check.
                while (!copyOperationEmpty.HasCompleted)
                {
                    await copyOperationEmpty.UpdateStatusAsync();
                    Log.Info(vm.Name + ": Copy VHD to storage account. Waiting for the empty disk");
                    await Task.Delay(5000);
                }

                // Remove disk access
                Log.Info(vm.Name + ": Removing SAS access URL for the disk");
                // Access is revoked only once both copies have completed, because the copies read
                // through the SAS URLs.
                await osDisk.RevokeAccessAsync();
                await emptyDisk.RevokeAccessAsync();

                // Copy the footer of the empty blob to the end of the resized destination blob
                PageBlobClient pageBlobOs = new PageBlobClient(connectionString, "vhd-processing", osDisk.Name + "-org.vhd");
                PageBlobClient pageBlobEmpty = new PageBlobClient(connectionString, "vhd-processing", osDisk.Name + "-emy.vhd");
                BlobProperties emptyProperties = (await pageBlobEmpty.GetPropertiesAsync()).Value;
                long length = emptyProperties.ContentLength;

                // The footer is the last 512 bytes of the empty blob. For a blob 68719477248 bytes
                // long, the offset is 68719476736.
                long offset = length - 512L;
                var footer = await pageBlobEmpty.DownloadAsync(new Azure.HttpRange(offset, 512L));

                MemoryStream footerStream = new MemoryStream();
                await footer.Value.Content.CopyToAsync(footerStream);

                // The stream is rewound after filling it; otherwise the upload would start at the
                // end and send no data.
                footerStream.Position = 0;
                // The OS blob takes the exact length of the empty blob, so its last 512 bytes land
                // where the footer is written next. The original data before the offset stays as
                // copied.
                await pageBlobOs.ResizeAsync(length);
                await pageBlobOs.UploadPagesAsync(footerStream, offset, (PageBlobUploadPagesOptions)null);

                // Create final disk from the destination blob
                Log.Info(vm.Name + ": Creating new disk");

                // This must be awaited before _armClient is read on the next line.
                await GetArmClient();
                var rg = await (await _armClient.GetSubscriptions().GetAsync(GetSubscriptionFromResourceId(vm.Id))).Value.GetResourceGroupAsync(osDisk.ResourceGroupName);
                // The original disk is read again through Azure.ResourceManager to get the SKU,
                // security profile, hibernation flag, tags and zones, which the Fluent IDisk is
                // not used for here.
                var manageddisk_ref = await rg.Value.GetManagedDisks().GetAsync(osDisk.Name);

                // The new disk is imported from the resized OS blob. The temporary storage
                // account's id is passed with the source URI, so that account must still exist
                // until creation completes.
                ManagedDiskData manageddisk = new ManagedDiskData(vm.RegionName)
                {
                    HyperVGeneration = osDisk.HyperVGeneration == HyperVGeneration.V2 ? Azure.ResourceManager.Compute.Models.HyperVGeneration.V2 : Azure.ResourceManager.Compute.Models.HyperVGeneration.V1,
                    Sku = manageddisk_ref.Value.Data.Sku,
                    SecurityProfile = manageddisk_ref.Value.Data.SecurityProfile,
                    SupportsHibernation = manageddisk_ref.Value.Data.SupportsHibernation,
                    CreationData = new Azure.ResourceManager.Compute.Models.DiskCreationData(Azure.ResourceManager.Compute.Models.DiskCreateOption.Import)
                    {
                        StorageAccountId = new ResourceIdentifier(storageAccount.Id),
                        SourceUri = blobOs.Uri
                    }
                };

                // A disk without tags has a null tag list, so an empty dictionary is used instead.
                foreach (var tag in manageddisk_ref.Value.Data.Tags??new Dictionary<string,string>())
                {
                    manageddisk.Tags.Add(tag);
                }

                foreach (var zoneKey in manageddisk_ref.Value.Data.Zones)
                {
                    manageddisk.Zones.Add(zoneKey);
                }

                // The new disk is created in the original disk's resource group with the name
                // suffix "-shr.vhd". WaitUntil.Completed makes sure it exists before the Fluent
                // lookup below.
                var woda= await rg.Value.GetManagedDisks().CreateOrUpdateAsync(Azure.WaitUntil.Completed, osDisk.Name + "-shr.vhd",manageddisk);

                var newDisk = await azBase.Disks.GetByIdAsync(woda.Value.Id);

                //Attach the new disk to the old vm
                Log.Info(vm.Name + ": Attaching the shrinked disk");
                var restClient = await GetAzureRestClient();
                // The VM is patched directly through the management REST endpoint, and only the OS
                // disk reference in its storage profile is replaced.
                var request = new HttpRequestMessage(new HttpMethod("PATCH"), ManagementUri + vm.Id+"?api-version=2021-03-01");
                // The body fixes osType to Windows and points the OS disk at the new disk's name
                // and id.
                request.Content = new StringContent(
    "{\r\n" +
    "   \"properties\":{\r\n" +
    "      \"storageProfile\":{\r\n" +
    "         \"osDisk\":{\r\n" +
    "            \"osType\":\"Windows\",\r\n" +
   $"            \"name\":\"{newDisk.Name}\",\r\n" +
    "            \"createOption\":\"FromImage\",\r\n" +
    "            \"caching\":\"ReadWrite\",\r\n" +
    "            \"writeAcceleratorEnabled\":false,\r\n" +
    "            \"managedDisk\":{\r\n" +
   $"               \"id\":\"{newDisk.Id}\",\r\n" +
    "               \"storageAccountType\":null\r\n" +
    "            },\r\n" +
    "            \"diskSizeGB\":null\r\n" +
    "         }\r\n" +
    "      }\r\n" +
    "   }\r\n" +
    "}",
    Encoding.UTF8,
    "Application/json");

                // The shared REST client's credentials add the authorization header to the request
                // before it is sent with a separate HttpClient.
                await restClient.Credentials.ProcessHttpRequestAsync(request, System.Threading.CancellationToken.None);

                HttpClient httpClient = new HttpClient();
                var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, System.Threading.CancellationToken.None);
                    // The body is read on both outcomes so that it can be included in the error
                    // log.
                    string jsonString = await response.Content.ReadAsStringAsync();

                // A rejected swap is only logged. Cleanup still runs and the method returns true,
                // leaving the "-shr.vhd" disk for a manual swap.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Error("The disk couldn't exchange. Please swap the os disk in the Azure Portal. Name of the shrinked disk is "+ newDisk.Name+".\n"+ jsonString);
                }

                //Delete the storage account

                Log.Info(vm.Name + ": Cleaning up");
                // The storage account is deleted after the import, which depends on its blob.
                await azBase.StorageAccounts.DeleteByIdAsync(storageAccount.Id);
                await azBase.Disks.DeleteByIdAsync(emptyDisk.Id);

                // The original OS disk is never deleted, so the VM can be switched back to it.
                Log.Info(vm.Name + ": The original disk is still there. If everything works as expected, delete the disk " + osDisk.Name + " in resource group " + osDisk.ResourceGroupName);
                Log.Info(vm.Name + ": Click ---> \"Reload All\" <---- in WVDAdmin before capturing an image!");

                Log.Info(vm.Name + ": Resizing vm - done.");
            }
            catch (Exception e)
            {
                // Granted disk access is revoked and the temporary resources created so far are
                // removed, as on success; a failing cleanup step is only logged.
                Log.Error(vm.Name + ": Resizing of the vm was not successful. Please check your VM. " + e.Message);
                // Cleanup is wrapped separately so that its errors are logged without hiding the
                // original failure or skipping the job removal.
                try
                {
                    if (osDisk != null)
                        await osDisk.RevokeAccessAsync();
                    if (emptyDisk != null)
                        await emptyDisk.RevokeAccessAsync();
                    // A non-null storage account implies that azBase was set, since the account
                    // was created through it.
                    if (storageAccount != null)
                        await azBase.StorageAccounts.DeleteByIdAsync(storageAccount.Id);
                    if (emptyDisk != null)
                        await azBase.Disks.DeleteByIdAsync(emptyDisk.Id);
                }
                catch (Exception cleanupEx)
                {
                    Log.Error(vm.Name + ": Cleaning up was not successful. " + cleanupEx.Message);
                }
                // The job entry is removed even when cleanup fails.
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }

            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }

    }
}
