/*
 * Part of the partial WVD class. It runs Azure management actions on scale sets, VMs, snapshots,
 * custom images and gallery image versions, and provides a small REST layer for the RDS management
 * API. Most Azure actions follow the same sequence: register a background job with the main
 * window, authenticate against the subscription parsed from the resource id, act, refresh, call
 * BuildSchemaIncremental, and remove the job on both the success and failure paths. They report
 * failure through a false or null result instead of rethrowing. The HTTP helpers send the bearer
 * token held in _wvdToken, show the wait cursor and retry a fixed number of times; the async GET
 * also follows LastEntry paging and merges the pages into one JSON array.
 */
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Resources;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Microsoft.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Threading;
using DiskSkuTypes = Microsoft.Azure.Management.Compute.Fluent.Models.DiskSkuTypes;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using Formatting = Newtonsoft.Json.Formatting;
using static System.Net.Mime.MediaTypeNames;
using System.Web;
using System.Xml.Linq;
using System.Net.Http.Headers;
using Azure.ResourceManager.Network.Models;




namespace WVDAdmin
{
    public partial class WVD
    {
        #region AzOsFunctions



        /// <summary>
        /// Restarts every instance of the scale set and waits for the operation. Any exception is
        /// logged and turned into false, and the background job entry is removed on both paths so
        /// the job list in the main window does not keep a stale entry.
        /// </summary>
        public static async Task<bool> RestartAzVmAsync(IVirtualMachineScaleSet scaleSet)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(scaleSet?.Name, "Restarting scale set");
            try
            {
                // The authenticated Azure object returned here is not used; the call is awaited
                // before the restart is sent.
                await GetAzureAuthentication(GetSubscriptionFromResourceId(scaleSet.Id));
                Log.Info(scaleSet.Name + ": Restarting Scale Set");
                await scaleSet.RestartAsync();
                // Refreshing before BuildSchemaIncremental lets the schema rebuild see the scale
                // set's state after the restart rather than the cached state.
                await scaleSet.RefreshAsync();
                BuildSchemaIncremental();
            }
            catch (Exception e)
            {
                Log.Error(scaleSet.Name + ": Restarting the power state was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }
            Log.Info(scaleSet.Name + ": Restarting - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }

        /// <summary>
        /// Deletes the snapshot by id, through the Azure object for the subscription taken from
        /// that id. Returns true only when the delete call completes. The logged error carries the
        /// resource id but not the exception text.
        /// </summary>
        public static async Task<bool> DeleteSnapShotAsync(ISnapshot snapShot)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(snapShot?.Name, "Delete snap shot");
            try
            {
                Microsoft.Azure.Management.Fluent.Azure azureAuth = await GetAzureAuthentication(GetSubscriptionFromResourceId(snapShot.Id));
                Log.Info("Deleting snapshot");
                await azureAuth.Snapshots.DeleteByIdAsync(snapShot.Id);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return true;
            }
            catch (Exception)
            {
                Log.Error("Finding resource result into an error. Resource id: " + snapShot.Id);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }
        }

        /// <summary>
        /// Snapshots the OS disk of the VM with the given id and returns the snapshot, or null on
        /// any failure. For a VM named host-0 the name becomes TEMPhost-0-&lt;new guid&gt;, so
        /// repeated snapshots of the same VM never collide. The WVD.ImageSource tag records which
        /// VM the snapshot came from. The job is shown with "-" because the VM name is only known
        /// after the lookup.
        /// </summary>
        public static async Task<ISnapshot> CreateSnapShotFromVmAsync(string resourceId)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd("-", "Create snap shot from vm");
            try
            {
                Microsoft.Azure.Management.Fluent.Azure azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(resourceId));
                IVirtualMachine vm = await azBase.VirtualMachines.GetByIdAsync(resourceId);
                string snapShotName = $@"TEMP{vm.Name}-{Guid.NewGuid()}";
                Log.Info("Creating snapshot");
                ISnapshot snapShot;
                // A non-null OSDiskId means a managed OS disk that can be snapshotted directly;
                // otherwise the snapshot is taken from the VHD URI of an unmanaged disk. Both
                // branches define the snapshot as a Windows OS disk.
                if (vm.OSDiskId != null)
                {
                    snapShot = await azBase.Snapshots.Define(snapShotName)
                        .WithRegion(vm.Region)
                        .WithExistingResourceGroup(vm.ResourceGroupName)
                        .WithWindowsFromDisk(vm.OSDiskId)
                        .WithTag("WVD.ImageSource", vm.Name)
                        .CreateAsync();
                }
                else
                {
                    snapShot = await azBase.Snapshots.Define(snapShotName)
                        .WithRegion(vm.Region)
                        .WithExistingResourceGroup(vm.ResourceGroupName)
                        .WithWindowsFromVhd(vm.OSUnmanagedDiskVhdUri, null)
                        .WithTag("WVD.ImageSource", vm.Name)
                        .CreateAsync();
                }

                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return snapShot;
            }
            catch (Exception)
            {
                Log.Error("Finding resource result into an error. Resource id: " + resourceId);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return null;
            }
        }

        /// <summary>
        /// Resolves the VM through the cache-aware lookup and optionally tries hibernation before
        /// the normal power change. A successful hibernation returns true right away, without the
        /// refresh and schema rebuild that the VM overload performs. A failed hibernation only logs
        /// a warning and falls through to the regular path with the requested powerState. Failures
        /// outside the hibernate block return false.
        /// </summary>
        public static async Task<bool> ChangeAzVmPowerStateAsync(string resourceId, PowerState powerState, bool hibernateFirst = false)
        {
            try
            {
                IVirtualMachine vm = await GetVmByResourceId(resourceId);
                // Makes sure _armClient is available before it is used for the hibernate call
                // below.
                await GetArmClient();
                if (hibernateFirst)
                {
                    Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Hibernating");
                    try
                    {
                        
                        Log.Info(vm.Name + ": Try to hibernate vm");
                        
                        // The hibernate request goes through the newer ARM SDK. The VM is fetched
                        // fresh by id and deallocated with the hibernate flag set to true, and
                        // WaitUntil.Completed makes the await last until Azure has finished the
                        // operation.
                        await (await _armClient.GetVirtualMachineResource(new ResourceIdentifier(vm.Id)).GetAsync()).Value.DeallocateAsync(WaitUntil.Completed, true);
                        Log.Info(vm.Name + ": VM hibernated");
                        App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                        return true;
                    }
                    catch (Exception e)
                    {
                        App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                        Log.Warning(vm.Name + ": Cannot hibernate. Try to deallocate: " + e.Message);

                    }
                }
                // Reached when hibernation was not requested or failed; the VM overload then
                // starts or deallocates the VM.
                return await ChangeAzVmPowerStateAsync(vm, powerState);
            }
            catch (Exception)
            {
                Log.Error("Finding resource result into an error. Resource id: " + resourceId);
                return false;
            }
        }

        /// <summary>
        /// Looks the VM up in the AzRes.Vms cache by id, ignoring case. On a miss it loads the VM
        /// from Azure and adds it to the cache, so the next lookup for the same id is served
        /// locally. Returns null with a warning when Azure also has no such VM.
        /// </summary>
        public static async Task<IVirtualMachine> GetVmByResourceId(string resourceId)
        {
            IVirtualMachine vm = AzRes.Vms.FirstOrDefault(n => string.Equals(n.Id, resourceId, StringComparison.CurrentCultureIgnoreCase));
            if (vm == null)
            {
                vm = await (await GetAzureAuthentication(GetSubscriptionFromResourceId(resourceId))).VirtualMachines.GetByIdAsync(resourceId);
                if (vm != null)
                    AzRes.Vms.Add(vm);
                else
                {
                    Log.Warning("Couldn't find resource vm " + resourceId);
                    return null;
                }
            }

            return vm;
        }

        /// <summary>
        /// Starts the VM for Running and deallocates it for any other PowerState. A VM tagged
        /// WVD.AdvDiskType switches its OS disk SKU around the power change. For example, with the
        /// tag Premium_LRS and a Standard_LRS disk, starting first upgrades the disk to
        /// Premium_LRS, and stopping first deallocates and then sets StandardLRS. Azure only allows
        /// a managed disk's SKU to change while the VM is deallocated, which explains the order:
        /// update before start, update after deallocate.
        /// </summary>
        public static async Task<bool> ChangeAzVmPowerStateAsync(IVirtualMachine vm, PowerState powerState)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Changing power state");
            try
            {
                Microsoft.Azure.Management.Fluent.Azure azBase = await GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));
                if (powerState == PowerState.Running)
                {
                    if (vm.Tags != null && vm.Tags.ContainsKey("WVD.AdvDiskType"))
                    {
                        IDisk osDisk = await azBase.Disks.GetByIdAsync(vm.OSDiskId);
                        if (osDisk == null)
                        {
                            Log.Warning(vm.Name + ": Cannot change the disk type of the vm. Couldn't find the OS disk");
                        }
                        else if (!string.Equals(osDisk.Sku.AccountType.Value, vm.Tags["WVD.AdvDiskType"], StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Maps the tag text to a DiskSkuTypes value by comparing its string
                            // form, ignoring case. An unknown tag value only logs a warning; the
                            // VM is still started with its current disk type.
                            DiskSkuTypes diskSkuType = DiskSkuTypes.Values.FirstOrDefault(n => string.Equals(n.ToString(), vm.Tags["WVD.AdvDiskType"], StringComparison.CurrentCultureIgnoreCase));
                            if (diskSkuType == null)
                            {
                                Log.Warning(vm.Name + ": Cannot change the disk type of the vm. Couldn't find the type " + vm.Tags["WVD.AdvDiskType"]);
                            }
                            else
                            {
                                Log.Info(vm.Name + ": Changing disk type to: " + vm.Tags["WVD.AdvDiskType"]);
                                // If this update throws, the outer catch returns false and the VM
                                // is not started.
                                await osDisk.Update().WithSku(diskSkuType).ApplyAsync();
                            }

                        }
                    }
                    Log.Info(vm.Name + ": Starting vm");
                    await vm.StartAsync();
                }
                else
                {
                    Log.Info(vm.Name + ": Deallocating vm");
                    // Deallocation has to finish before the disk SKU can be changed below.
                    await vm.DeallocateAsync();
                    if (vm.Tags != null && vm.Tags.ContainsKey("WVD.AdvDiskType"))
                    {
                        IDisk osDisk = await azBase.Disks.GetByIdAsync(vm.OSDiskId);
                        if (osDisk == null)
                        {
                            Log.Warning(vm.Name + ": Cannot change the disk type of the vm. Couldn't find the OS disk");
                        }
                        else if (DiskSkuTypes.Values.FirstOrDefault(n => string.Equals(n.ToString(), vm.Tags["WVD.AdvDiskType"], StringComparison.CurrentCultureIgnoreCase)) == null)
                        {
                            Log.Warning(vm.Name + ": Cannot change the disk type of the vm. Couldn't find the type " + vm.Tags["WVD.AdvDiskType"]);
                        }
                        else
                        {
                            Log.Info(vm.Name + ": Changing disk type to StandardLRS (HDD)");
                            await osDisk.Update().WithSku(DiskSkuTypes.StandardLRS).ApplyAsync();
                        }
                    }
                }
                // Reloads the VM object so its cached power state is current before the schema is
                // rebuilt.
                await vm.RefreshAsync();
                BuildSchemaIncremental();
            }
            catch (Exception e)
            {
                Log.Error(vm.Name + ": Changing power state of Azure vm was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }
            Log.Info(vm.Name + ": Change power state - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }





        /// <summary>
        /// Deletes the custom image in Azure, then drops it from AzRes.CustomImages and rebuilds
        /// the schema. The cache is changed only after the delete call succeeds, so a failed delete
        /// leaves the image listed.
        /// </summary>
        public static async Task<bool> RemoveAzImageAsync(IVirtualMachineCustomImage image)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(image?.Name, "Removing image");
            try
            {
                Microsoft.Azure.Management.Fluent.Azure azAuth = await GetAzureAuthentication(GetSubscriptionFromResourceId(image.Id));
                Log.Info(image.Name + ": Deleting image");
                await azAuth.VirtualMachineCustomImages.DeleteByIdAsync(image.Id);
                AzRes.CustomImages.Remove(image);
                BuildSchemaIncremental();
            }
            catch (Exception e)
            {
                Log.Error(image.Name + ": Deleting image was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }
            Log.Info(image.Name + ": Deleting image - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }

        public static async Task<bool> RemoveAzGalleryImageVersionAsync(CustomGalleryImageVersion image)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(image?.DisplayName, "Removing gallery image version");
            try
            {
                Microsoft.Azure.Management.Fluent.Azure azAuth = await GetAzureAuthentication(GetSubscriptionFromResourceId(image.GalleryImageVersion.Id));
                Log.Info(image.DisplayName + ": Deleting gallery image");
                // DeleteByGalleryImageAsync needs the resource group, gallery name, image
                // definition name and version name. The gallery and image names are taken from
                // segments 8 and 10 of the version's resource id.
                await azAuth.GalleryImageVersions.DeleteByGalleryImageAsync(Helper.GetResourceGroupFromId(image.GalleryImageVersion.Id),
                    Helper.GetPartOfId(image.GalleryImageVersion.Id,8), Helper.GetPartOfId(image.GalleryImageVersion.Id, 10), image.GalleryImageVersion.Name);
                // As with custom images, the cache entry is removed only after Azure has accepted
                // the delete.
                AzRes.GalleryImagesVersions.Remove(image);
                BuildSchemaIncremental();
            }
            catch (Exception e)
            {
                Log.Error(image.DisplayName + ": Deleting gallery image was not successful " + e.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return false;
            }
            Log.Info(image.DisplayName + ": Deleting gallery image - done");
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }



        #endregion






        #region Manage users

        /// <summary>
        /// Assigns the user to an app group through the RDS management API. The URL path goes
        /// tenant group, tenant, host pool, app group, and then the user principal name as the last
        /// segment. The ManagedUser object itself is sent as the JSON body, and only the success
        /// flag is returned.
        /// </summary>
        public static bool AddManagedUser(ManagedUser managedUser)
        {
            CheckAuthentication();
            string url = DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + managedUser.TenantGroupName + "/Tenants/" +
                         managedUser.TenantName + "/HostPools/" + managedUser.HostPoolName + "/AppGroups/" +
                         managedUser.AppGroupName + "/AssignedUsers/" + managedUser.UserPrincipalName;
            return ExecHttpPost(url, managedUser).Item1;
        }

        public static bool RemoveManagedUser(ManagedUser managedUser)
        {
            CheckAuthentication();
            string url = DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + managedUser.TenantGroupName + "/Tenants/" +
                         managedUser.TenantName + "/HostPools/" + managedUser.HostPoolName + "/AppGroups/" +
                         managedUser.AppGroupName + "/AssignedUsers/" + managedUser.UserPrincipalName + "?Force=True";
            // The DELETE goes to the same resource path with Force=True appended as a query
            // parameter.
            return ExecHttpDelete(url, managedUser);
        }



        #endregion
        #region Fast http data interface

        /// <summary>
        /// Synchronous GET that blocks the calling thread, including the 300 ms pauses between
        /// attempts. It makes up to three attempts, and a successful read sets retryCount to 3 to
        /// leave the loop. When all attempts fail it returns an empty string, so callers cannot
        /// tell a failure from an empty body. The previous cursor is restored afterwards.
        /// </summary>
        private static string ExecHttpGet(string uri, bool logError = true)
        {
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            string result = "";

            using (WebClient webClient = new WebClient())
            {
                webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // The null-conditional means a missing token still sends a request, with just
                // "Bearer " as the header value.
                webClient.Headers.Add("Authorization", "Bearer " + _wvdToken?.access_token);
                int retryCount = 0;
                while (retryCount < 3)
                {
                    try
                    {
                        using (Stream stream = webClient.OpenRead(uri))
                        {
                            using (StreamReader streamReader = new StreamReader(stream))
                            {
                                result = streamReader.ReadToEnd();
                            }
                        }

                        retryCount = 3;
                    }
                    catch (Exception e)
                    {
                        if (logError)
                            Log.Error("Can't access api: " + e.Message);
                        retryCount++;
                        Thread.Sleep(300);
                    }
                }
            }

            Mouse.OverrideCursor = oldCursor;
            return result;
        }

        /// <summary>
        /// Async GET that follows the RDS API paging. It keeps requesting until a page returns
        /// fewer than RdsApiPageSize items. With a page size of 100 and 250 entries, the pages hold
        /// 100, 100 and 50, and the result is one serialized array of 250. The wait cursor is set
        /// and restored only when logError is true, so silent calls leave the cursor alone.
        /// </summary>
        private static async Task<string> ExecHttpGetAsync(string uri, string sortField, bool logError = true)
        {
            Cursor oldCursor = Mouse.OverrideCursor;
            if (logError)
                Mouse.OverrideCursor = Cursors.Wait;
            string result = "";
            List<JToken> returnObj = new List<JToken>();
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("ContentType", "application/json");
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _wvdToken?.access_token);
                string uriOrg = uri;
                int retryCount = 0;
                while (retryCount < 3)
                {
                    try
                    {
                        // Starting at the page size forces at least one request.
                        int resCount = RdsApiPageSize;
                        string lastEntry = "";
                        while (resCount == RdsApiPageSize)
                        {
                            using (Stream stream = await httpClient.GetStreamAsync(uri))
                            {
                                using (StreamReader streamReader = new StreamReader(stream))
                                {
                                    result = await streamReader.ReadToEndAsync();
                                    List<JToken> obj = null;
                                    try
                                    {
                                        // A body that is not a JSON array, or that fails to parse,
                                        // sets resCount to 0 and ends paging; it is not treated as
                                        // an error.
                                        if (!string.IsNullOrEmpty(result) && result.StartsWith("["))
                                        {
                                            obj = JsonConvert.DeserializeObject<List<JToken>>(result);
                                            returnObj.AddRange(obj);
                                            resCount = obj.Count;
                                        }
                                        else
                                            resCount = 0;
                                    }
                                    catch (Exception)
                                    {
                                        resCount = 0;
                                    }

                                    if (resCount == RdsApiPageSize)
                                    {
                                        // The next page is requested by the sort field value of
                                        // the last entry. SortFieldMixer lowercases the first
                                        // letter so the path matches the JSON property names. The
                                        // uri is rebuilt from uriOrg so LastEntry is not appended
                                        // twice, also after a retry.
                                        lastEntry = obj[resCount - 1].SelectToken(SortFieldMixer(sortField)).ToString();
                                        uri = uriOrg + "&LastEntry=" + lastEntry;
                                    }
                                }
                            }
                        }

                        // Paging completed without an exception, so the retry loop ends.
                        retryCount = 3;
                    }
                    catch (Exception e)
                    {
                        if (logError)
                        {
                            if (logError)
                                Log.Error("Can't access api: " + e.Message);
                        }

                        retryCount++;
                        Thread.Sleep(300);
                    }
                }
            }

            if (logError)
                Mouse.OverrideCursor = oldCursor;

            // If any entries were collected, the merged array replaces the raw body. Otherwise the
            // last raw response, or an empty string, is returned unchanged.
            if (returnObj != null && returnObj.Count > 0)
                result = JsonConvert.SerializeObject(returnObj);
            return result;
        }

        /// <summary>
        /// For example, HostPoolName becomes hostPoolName. An empty field is returned as it is.
        /// </summary>
        private static string SortFieldMixer(string field)
        {
            if (field.Length > 0)
                return field.Substring(0, 1).ToLower() + field.Substring(1, field.Length - 1);
            return field;
        }

        /// <summary>
        /// The PATCH, POST and DELETE helpers only pass their verb to ExecHttpSend or
        /// ExecHttpSendAsync.
        /// </summary>
        private static Tuple<bool, string> ExecHttpPatch(string uri, object obj, bool logError = true)
        {
            return ExecHttpSend(uri, obj, "PATCH", logError);
        }

        private static async Task<Tuple<bool, string>> ExecHttpPostAsync(string uri, object obj, bool logError = true)
        {
            return await ExecHttpSendAsync(uri, obj, "POST", logError);
        }

        private static Tuple<bool, string> ExecHttpPost(string uri, object obj, bool logError = true)
        {
            return ExecHttpSend(uri, obj, "POST", logError);
        }

        /// <summary>
        /// The delete variants drop the response body and return only the success flag.
        /// </summary>
        private static bool ExecHttpDelete(string uri, object obj, bool logError = true)
        {
            return ExecHttpSend(uri, obj, "DELETE", logError).Item1;
        }

        private static async Task<bool> ExecHttpDeleteAsync(string uri, object obj, bool logError = true)
        {
            return (await ExecHttpSendAsync(uri, obj, "DELETE", logError)).Item1;
        }

        /// <summary>
        /// Sends the object as JSON with the given verb and returns a pair of the success flag and
        /// the response body. Unlike the GET helpers it makes a single attempt. A success logs an
        /// info message, and the cursor is restored either way.
        /// </summary>
        private static Tuple<bool, string> ExecHttpSend(string uri, object obj, string method, bool logError = true)
        {
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            string result = "";
            bool error = false;
            using (WebClient webClient = new WebClient())
            {
                webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                webClient.Headers.Add("Authorization", "Bearer " + _wvdToken.access_token);
                
                int retryCount = 0;
                // With a limit of 1 the loop runs once: success sets retryCount to 1, and any
                // exception raises it to 1, so a failed send is never repeated.
                while (retryCount < 1)
                {
                    try
                    {
                        result = webClient.UploadString(uri, method,
                            JsonConvert.SerializeObject(obj));
                        error = false;
                        Log.Info("Data updated successfully");
                        retryCount = 1;
                    }
                    catch (WebException e)
                    {
                        error = true;
                        if (logError)
                            Log.Error("Can't access api: " + e.Message + "\n" +
                                      (e.Response != null ? new StreamReader(e.Response.GetResponseStream()).ReadToEnd() : ""));
                        retryCount++;
                        // Since no further attempt follows, this pause only delays the return
                        // after a failure.
                        Thread.Sleep(300);
                    }
                    catch (Exception e)
                    {
                        
                        error = true;
                        if (logError)
                            Log.Error("Can't access api: " + e.Message);
                        retryCount++;
                    }
                }
            }

            Mouse.OverrideCursor = oldCursor;
            return new Tuple<bool, string>(!error, result);
        }






        #endregion
    }
}
