/*
 * Provides two VM maintenance operations that each register a background job with the main form,
 * remove it on every exit path, and report success as a bool instead of throwing. RemoveCmkAsync
 * deallocates the VM and copies its OS disk and a new blank disk of the same size into blobs in a
 * temporary storage account. It then writes the blank disk's last 512 bytes onto the resized OS
 * blob, builds a managed disk from that VHD, and swaps it in through a raw ARM PATCH before
 * cleaning up. EnableHibernation starts the VM, runs a script file on it, deallocates it and sets
 * the hibernation capability.
 */
using Azure;
using Azure.Core;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Compute.Models;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IVirtualMachine = Microsoft.Azure.Management.Compute.Fluent.IVirtualMachine;

namespace WVDAdmin {
	public partial class WVD {
        /// <summary>
        /// Works on the Fluent VM model. The original OS disk is never deleted, so a failure
        /// partway leaves it in place next to any temporary resources already created.
        /// </summary>
        public static async Task<bool> RemoveCmkAsync(IVirtualMachine vm)
        {
            var jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Removing customer managed key");

            try
            {
                var azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));

                Log.Info($"{vm.Name}: Getting disk");
                var osDisk = await azBase.Disks.GetByIdAsync(vm.OSDiskId);

                // The blank disk matches the OS disk's size, generation and SKU, so its exported
                // blob has the length and trailing footer the rebuilt VHD should end with.
                var emptyDisk = await azBase.Disks.Define($"{osDisk.Name}-emy.vhd")
                    .WithRegion(vm.RegionName)
                    .WithExistingResourceGroup(vm.ResourceGroupName)
                    .WithData()
                    .WithSizeInGB(osDisk.SizeInGB)
                    .WithHyperVGeneration(osDisk.HyperVGeneration)
                    .WithSku(osDisk.Sku)
                    .CreateAsync(CancellationToken.None, true);

                Log.Info($"{vm.Name}: Creating a temporary storage account");
                // Dashes are removed from a GUID, leaving 32 hex characters, and Substring(12)
                // keeps 20 of them. With "temp" that gives 24 lowercase characters, the maximum
                // length of a storage account name.
                var storageAccount = await azBase.StorageAccounts.Define("temp" + Guid.NewGuid().ToString().Replace("-", "").Substring(12).ToLower())
                    .WithRegion(vm.Region)
                    .WithExistingResourceGroup(vm.ResourceGroupName)
                    .CreateAsync(CancellationToken.None, true);

                Log.Info($"{vm.Name}: Storage account is ready: {storageAccount.Name}");

                Log.Info($"{vm.Name}: Stopping VM");
                // Deallocation comes before GrantAccess because an attached OS disk is exported
                // only while its VM is stopped.
                await vm.DeallocateAsync();

                Log.Info($"{vm.Name}: Creating SAS URL for disk to copy to the storage");

                Log.Info($"{vm.Name}: Generating SAS access URL for the disk");
                var sasOs = osDisk.GrantAccess(600000);
                var sasEmpty = emptyDisk.GrantAccess(600000);

                var connectionString = "DefaultEndpointsProtocol=https;AccountName=" + storageAccount.Name + ";AccountKey=" +
                                       storageAccount.GetKeys()[0].Value + ";EndpointSuffix=" +
                                       storageAccount.EndPoints.Primary.Blob.Replace(
                                           "https://" + storageAccount.Name + ".blob.", "").Replace("/", "");

                var client = new BlobContainerClient(connectionString, "vhd-processing");
                await client.CreateIfNotExistsAsync();
                var blobContainerClientClientOs = client.GetBlobClient($"{osDisk.Name}-org.vhd");
                var blobContainerClientClientEmpty = client.GetBlobClient($"{osDisk.Name}-emy.vhd");

                Log.Info($"{vm.Name}: Copy VHD to storage account");
                // Both server-side copies start before either is polled, so they run in parallel.
                var stateOs = await blobContainerClientClientOs.StartCopyFromUriAsync(new Uri(sasOs));
                var stateEmpty = await blobContainerClientClientEmpty.StartCopyFromUriAsync(new Uri(sasEmpty));

                // Properties are read on each pass only to log CopyProgress. UpdateStatusAsync is
                // what refreshes HasCompleted.
                while (!stateOs.HasCompleted)
                {
                    Azure.Response<BlobProperties> copyDetailsOs = await blobContainerClientClientOs.GetPropertiesAsync();

                    await stateOs.UpdateStatusAsync();
                    Log.Info($"{vm.Name}: Copy VHD to storage account. Progress: {copyDetailsOs.Value.CopyProgress}");
                    await Task.Delay(5000);
                }

                // Refreshing once before the loop lets an already finished blank-disk copy skip
                // the wait entirely.
                await stateEmpty.UpdateStatusAsync();
                while (!stateEmpty.HasCompleted)
                {
                    await stateEmpty.UpdateStatusAsync();
                    Log.Info($"{vm.Name}: Copy VHD to storage account. Waiting for the empty disk");
                    await Task.Delay(5000);
                }

                Log.Info($"{vm.Name}: Removing SAS access URL for the disk");
                // Access is revoked only after both copies finish, because revoking earlier would
                // invalidate the SAS URLs the copies are reading from.
                await osDisk.RevokeAccessAsync();
                await emptyDisk.RevokeAccessAsync();

                var pageBlobClientOs = new Azure.Storage.Blobs.Specialized.PageBlobClient(connectionString, "vhd-processing",$"{osDisk.Name}-org.vhd");
                var pageBlobClientEmpty = new Azure.Storage.Blobs.Specialized.PageBlobClient(connectionString, "vhd-processing", $"{osDisk.Name}-emy.vhd");
                

                var properties = await pageBlobClientEmpty.GetPropertiesAsync();
                var emptyProperties = properties.Value;
                // A VHD ends in a 512-byte footer. For a blank blob of 1,073,742,336 bytes, this
                // range starts at 1,073,741,824.
                long startIndex = (long)emptyProperties.ContentLength - (long)512;
                long length = 512;
                var urlResponse = await pageBlobClientEmpty.DownloadAsync(new Azure.HttpRange(startIndex, length));

                var signatureStream = new MemoryStream();
                await urlResponse.Value.Content.CopyToAsync(signatureStream);
                // Rewinding is required, or UploadPagesAsync would read from the end of the stream
                // and send nothing.
                signatureStream.Position = 0;

                // The OS blob is grown or cut to the blank disk's exact length, and the copied
                // footer is written into its final 512 bytes. The result is a VHD whose size and
                // footer match a disk of the same configuration.
                await pageBlobClientOs.ResizeAsync(emptyProperties.ContentLength);
                await pageBlobClientOs.UploadPagesAsync(signatureStream, emptyProperties.ContentLength - 512);

                Log.Info($"{vm.Name}: Creating new disk");

                var size = blobContainerClientClientOs.GenerateSasUri(Azure.Storage.Sas.BlobSasPermissions.Read, DateTimeOffset.UtcNow.AddMinutes(300)).AbsoluteUri;

                // A zonal original puts the new disk in its first zone. Otherwise the disk is
                // regional. Both branches import the patched blob from the temporary account.
                var newDisk = osDisk.AvailabilityZones.Count > 0
                    ? await azBase.Disks.Define($"{osDisk.Name}-shr.vhd")
                        .WithRegion(vm.RegionName)
                        .WithExistingResourceGroup(vm.ResourceGroupName)
                        .WithWindowsFromVhd(blobContainerClientClientOs.Uri.ToString())
                        .WithStorageAccountId(storageAccount.Id)
                        .WithHyperVGeneration(osDisk.HyperVGeneration)
                        .WithAvailabilityZone(osDisk.AvailabilityZones.FirstOrDefault())
                        .CreateAsync(CancellationToken.None, true)
                    : await azBase.Disks.Define($"{osDisk.Name}-shr.vhd")
                        .WithRegion(vm.RegionName)
                        .WithExistingResourceGroup(vm.ResourceGroupName)
                        .WithWindowsFromVhd(blobContainerClientClientOs.Uri.ToString())
                        .WithStorageAccountId(storageAccount.Id)
                        .WithHyperVGeneration(osDisk.HyperVGeneration)
                        .CreateAsync(CancellationToken.None, true);

                Log.Info($"{vm.Name}: Attaching the shrinked disk");
                var rest = await GetAzureRestClient();

                // The OS disk swap goes through a direct ARM PATCH of the VM resource, pointing
                // storageProfile.osDisk at the new managed disk.
                var putRequest = new HttpRequestMessage(new HttpMethod("PATCH"),
                    $@"{ManagementUri}{vm.Id}?api-version=2021-03-01");
                putRequest.Content = new StringContent(
                    @"{
   ""properties"":{
      ""storageProfile"":{
         ""osDisk"":{
            ""osType"":""Windows"",
            ""name"":""" + newDisk.Name + @""",
            ""createOption"":""FromImage"",
            ""caching"":""ReadWrite"",
            ""writeAcceleratorEnabled"":false,
            ""managedDisk"":{
               ""id"":""" + newDisk.Id +
                    @""",
               ""storageAccountType"":null
            },
            ""diskSizeGB"":null
         }
      }
   }
}", Encoding.UTF8, "Application/json");

                // This adds the authorization header from the REST client's credentials to the
                // request before it is sent by a separate HttpClient.
                await rest.Credentials.ProcessHttpRequestAsync(putRequest, CancellationToken.None);
                var _httpClient = new HttpClient();
                var response =
                    await _httpClient.SendAsync(putRequest, HttpCompletionOption.ResponseHeadersRead,
                        CancellationToken.None);
                
                var content = await response.Content.ReadAsStringAsync();

                // A rejected PATCH is only logged. Cleanup still runs and the method still returns
                // true, and the log names the new disk so it can be swapped manually.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Error($"The disk couldn't exchange. Please swap the os disk in the Azure Portal. Name of the shrinked disk is {newDisk.Name}.\n{content}");
                }

                Log.Info($"{vm.Name}: Cleaning up");
                // The storage account is deleted after the new disk exists, which also deletes the
                // blobs it was imported from.
                await azBase.StorageAccounts.DeleteByIdAsync(storageAccount.Id);
                await azBase.Disks.DeleteByIdAsync(emptyDisk.Id);

                Log.Info($"{vm.Name}: The original disk is still there. If everything works as expected, delete the disk {osDisk.Name} in resource group {osDisk.ResourceGroupName}");
                Log.Info($"{vm.Name}: Click ---> \"Reload All\" <---- in WVDAdmin before capturing an image!");

                Log.Info($"{vm.Name}: Removing CMK - done.");
            }
            catch (Exception e)
            {
                // Any exception, including one from a null vm, ends here. Resources created before
                // the failure are not removed.
                Log.Error($"{vm.Name}: Removing of the Customer Managed Key (CMK) of the vm was not successful. Please check your VM. {e.Message}");
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }

            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }
        /// <summary>
        /// Uses the ARM client instead of the Fluent model. It returns false when the script
        /// reports failure or any step throws.
        /// </summary>
        public static async Task<bool> EnableHibernation(VmShortInfo vmShortInfo, string filePath)
		{
			var jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vmShortInfo?.Name, "Enabling hibernation");
			try
			{
				// GetArmClient is awaited only for its side effect of preparing the shared
				// _armClient field used on the next line.
				await GetArmClient();
				var vm = await _armClient.GetVirtualMachineResource(new ResourceIdentifier(vmShortInfo.Id))
					.GetAsync();

				Log.Info($"{vmShortInfo.Name}: Starting vm to patch pagefile configuration");
				// The VM has to be running for the pagefile script to execute inside it.
				await vm.Value.PowerOnAsync(WaitUntil.Completed);
				// The script runs against VmId, not the resource Id used for the ARM lookup.
				var scriptExecutionResult = await RunScriptOnVm(vmShortInfo.VmId, filePath);

				// A failed script stops the method before deallocation, so the VM is left running
				// and its hibernation setting unchanged.
				if (!scriptExecutionResult)
				{
					Log.Error($"{vmShortInfo.Name}: Enabling hibernation failed");
					App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
					return false;
				}

				Log.Info($"{vmShortInfo.Name}: Deallocation vm");
				await vm.Value.DeallocateAsync(WaitUntil.Completed);

				// The patch is sent only after the VM is deallocated and changes only
				// AdditionalCapabilities.HibernationEnabled.
				await vm.Value.UpdateAsync(WaitUntil.Completed, new VirtualMachinePatch
				{
					AdditionalCapabilities = new AdditionalCapabilities
					{
						HibernationEnabled = true
					}
				});
			}
			catch (Exception e)
			{
				Log.Error($"{vmShortInfo.Name}: Enabling hibernation failed with: {e.Message}");
				App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
				return false;
			}

			Log.Info($"{vmShortInfo.Name}: Enabling hibernation completed");
			App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
			return true;
		}
	}
}
