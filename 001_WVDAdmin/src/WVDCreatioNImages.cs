/*
 * Builds a managed custom image from a template VM without changing the template's own disk. It
 * snapshots the template's OS disk, makes a new disk from that snapshot and boots a temporary VM
 * from it in the template's network and resource group. A PowerShell script then generalizes the
 * temporary VM, either through Run Command with a script file next to the application or through
 * the CustomScriptExtension with files fetched from scriptPath. The VM is then deallocated,
 * generalized and captured as the image. Finally the temporary VM, NIC, snapshot and disk are
 * deleted. A background-process entry is shown for the whole run, and failures come back as false,
 * not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.Network.Fluent.Models;
using RG = Microsoft.Azure.Management.ResourceManager.Fluent.Models;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.Network.Fluent.NetworkInterface.Definition;
using System.IO;
using System.Windows;
using Task = System.Threading.Tasks.Task;
using RunCommandInput = Microsoft.Azure.Management.Compute.Fluent.Models.RunCommandInput;
using RunCommandInputParameter = Microsoft.Azure.Management.Compute.Fluent.Models.RunCommandInputParameter;
using InstanceViewStatus = Microsoft.Azure.Management.Compute.Fluent.Models.InstanceViewStatus;
using VirtualMachineExtensionInstanceView = Microsoft.Azure.Management.Compute.Fluent.Models.VirtualMachineExtensionInstanceView;
using PowerState = Microsoft.Azure.Management.Compute.Fluent.PowerState;
using System.Security.Cryptography;
using Microsoft.Azure.Management.Compute.Fluent.VirtualMachine.Definition;
using Microsoft.Azure.Management.Compute.Fluent.VirtualMachineScaleSet.Update;
using Microsoft.Rest.Azure;
using Microsoft.Azure.Management.Compute.Fluent.VirtualMachineExtension.UpdateDefinition;
using Microsoft.Azure.Management.Compute.Fluent.VirtualMachine.Update;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Azure.Management.Fluent;
using System.Net.Http;
using Azure.Core;
using Azure;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Compute.Models;
using Azure.ResourceManager.Network;
using Azure.ResourceManager.Network.Models;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.ResourceGraph.Models;
using Azure.ResourceManager.ResourceGraph;
using Azure.ResourceManager.Resources.Models;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Data.SQLite;
using static System.Security.Policy.ApplicationTrust;
using System.IO.Compression;
using System.Management.Automation;

namespace WVDAdmin
{
    public partial class WVD
    {
        // BUILD WVD CUSTOM IMAGES //
        public static async Task<bool> CreateAvdCustomImageFromTemplateVm(IVirtualMachine templateVm, IResourceGroup targetImageResourceGroup, string targetImageName, DeploymentTagsClass deploymentTagsClass, string scriptPath)
        {
            // The returned Guid identifies the progress entry; every return path below, including
            // the catch, passes it to ViewBackGroundProcessesSub so the entry is removed again.
            Guid Thread = App.WvdMainForm.ViewBackGroundProcessesAdd(templateVm?.Name, "Creating an image from a template VM");

            try
            {
                // BUILD REQUIRED SERVICE CLIENTS //
                ArmClient armClient = await GetArmClient();
                // Both the newer ARM client and the Fluent client are built for the subscription
                // parsed from the template VM's resource id, because the steps below use both
                // APIs.
                SubscriptionResource armSubscription = await GetArmSubscription(WVD.GetSubscriptionFromResourceId(templateVm.Id));
                Microsoft.Azure.Management.Fluent.Azure azurePlain = await GetAzureAuthentication(WVD.GetSubscriptionFromResourceId(templateVm.Id));

                // GET CONFIGURATION INFORMATION //
                string temporaryPrefix = "TEMP-" + templateVm.Name + "-S-" + DateTime.UtcNow.ToString("s").Replace(":", "");
                // StandardLRS is the fallback SKU for the temporary disk when the template has an
                // unmanaged disk or the disk lookup returns null; otherwise the temporary disk
                // copies the template disk's SKU.
                DiskSkuTypes templateDiskSkuType = DiskSkuTypes.StandardLRS;
                if (templateVm.OSDiskId == null)
                { Log.Warning(templateVm.Name + ": Cannot detect managed disk. Working with a non-managed disk system"); }
                else
                { IDisk sourceOsDisk = azurePlain.Disks.GetById(templateVm.OSDiskId); templateDiskSkuType = sourceOsDisk?.Sku ?? DiskSkuTypes.StandardLRS; }
                // Caller tags plus marker tags end up on the captured image only, not on the
                // temporary resources.
                Dictionary<string, string> deploymentTags = new Dictionary<string, string>();
                if (deploymentTagsClass?.AsTuple() != null)
                {
                    // Pairs with an empty key or value are skipped, and a duplicate key makes Add
                    // throw, which is swallowed, so the first value for a key wins.
                    foreach (Tuple<string, string> tag in deploymentTagsClass.AsTuple())
                    { if (!string.IsNullOrEmpty(tag.Item1) & !string.IsNullOrEmpty(tag.Item2)) { try { deploymentTags.Add(tag.Item1, tag.Item2); } catch (Exception) { } } }
                }
                // The four marker tags are added unless NoTags is set; if a caller tag already
                // uses one of these keys, Add throws and the empty catch skips the remaining
                // markers too.
                try { if(MainWindow.NoTags() == false) { deploymentTags.Add("WVD.Create","WVDAdmin"); deploymentTags.Add("AVD.CreatedAt", DateTime.UtcNow.ToString("s")); deploymentTags.Add("AVD.SourceVM", templateVm.Id); deploymentTags.Add("AVD.Type", "Image"); } } catch { }

                // Deallocate VM //
                if (templateVm.PowerState != PowerState.Deallocated)
                {
                    // Deallocating first means the snapshot is taken from a disk that no running
                    // guest is writing to.
                    Log.Info(templateVm.Name + ": Deallocating template vm"); await templateVm.DeallocateAsync();
                }

                // Check for secure boot //
                bool believeSecureBootVM = false;
                Azure.Response<VirtualMachineResource> fetchArmVm = await armClient.GetVirtualMachineResource(new ResourceIdentifier(templateVm.Id)).GetAsync();
                // Any non-null SecurityType on the template counts as secure boot; the method
                // returns before any temporary resource exists, so there is nothing to clean up.
                if (fetchArmVm != null && fetchArmVm.Value.HasData && fetchArmVm.Value.Data?.SecurityProfile?.SecurityType != null)
                {
                    believeSecureBootVM = true;
                    Log.Warning(templateVm.Name + ": Secure boot VM detected - building an image from a secure boot enabled VM is not supported. Please a use a non-secure boot VM as a Golden Master or select a prepared compute gallery definition as target."); App.WvdMainForm.ViewBackGroundProcessesSub(Thread); return false;
                }

                // SNAPSHOT & DISK //
                Log.Info(templateVm.Name + ": Creating temporary snapshot of template vm");
                ISnapshot temporarySnapshot;
                // A managed OS disk is snapshotted directly; without a managed disk id the
                // snapshot is built from the template's VHD URI.
                if (templateVm.OSDiskId != null)
                { temporarySnapshot = await azurePlain.Snapshots.Define(temporaryPrefix).WithRegion(templateVm.Region).WithExistingResourceGroup(templateVm.ResourceGroupName).WithWindowsFromDisk(templateVm.OSDiskId).WithTag("WVD.ImageSource", templateVm.Name).CreateAsync(); }
                else
                { temporarySnapshot = await azurePlain.Snapshots.Define(temporaryPrefix).WithRegion(templateVm.Region).WithExistingResourceGroup(templateVm.ResourceGroupName).WithWindowsFromVhd(templateVm.OSUnmanagedDiskVhdUri).WithTag("WVD.ImageSource", templateVm.Name).CreateAsync(); }
                // The "hhmmss" format uses a 12-hour clock and contains no colons, so 15:04:09 UTC
                // gives the VM name TEMP-030409 and the disk name TEMP-030409_OS.
                string temporaryVmPrefix = "TEMP-" + DateTime.UtcNow.ToString("hhmmss").Replace(":", "");
                Log.Info(templateVm.Name + ": Creating temporary disk for temporary vm");
                IDisk temporaryOsDisk = await azurePlain.Disks.Define(temporaryVmPrefix + "_OS").WithRegion(templateVm.Region).WithExistingResourceGroup(templateVm.ResourceGroupName).WithWindowsFromSnapshot(temporarySnapshot).WithSku(templateDiskSkuType).WithTag("WVD.Type", "Temporary").CreateAsync();

                // TEMPORARY VM
                IVirtualMachine temporaryVm = null;
                if (believeSecureBootVM == true)
                { // Secure Boot Workaround using ArmClient / https://github.com/Azure/azure-sdk-for-net/issues/34419 //

                    // SEC: Provision Temporary VM!
                    ResourceGroupResource fetchArmRg = (await armSubscription.GetResourceGroups().GetAsync(templateVm.ResourceGroupName)).Value;
                    Azure.Response<NetworkInterfaceResource> fetchArmNetConnector = await armClient.GetNetworkInterfaceResource(new ResourceIdentifier(templateVm.PrimaryNetworkInterfaceId)).GetAsync();
                    NetworkInterfaceData temporaryVmNetDef = new NetworkInterfaceData
                    {
                        Location = fetchArmVm.Value.Data.Location,
                        IPConfigurations =
                        {
                            new NetworkInterfaceIPConfigurationData
                            {
                                Name = "Default",
                                Subnet = new SubnetData()
                                {
                                    Id = fetchArmNetConnector.Value.Data.IPConfigurations.FirstOrDefault().Subnet.Id
                                },
                                PrivateIPAddressVersion = NetworkIPVersion.IPv4,
                                PrivateIPAllocationMethod = NetworkIPAllocationMethod.Dynamic
                            },
                        }
                    };
                    Log.Info(templateVm.Name + ": Creating temporary nic");
                    var temporaryVmNetCreate = await fetchArmRg.GetNetworkInterfaces().CreateOrUpdateAsync(Azure.WaitUntil.Completed, string.Format("nic-vmTempName-{0}", Guid.NewGuid()), temporaryVmNetDef);
                    Log.Info(templateVm.Name + ": Creating temporary vm for generalization");
                    VirtualMachineData temporaryVmDef = new VirtualMachineData(new AzureLocation(fetchArmNetConnector.Value.Data.Location?.Name))
                    {
                        HardwareProfile = new VirtualMachineHardwareProfile() { VmSize = fetchArmVm.Value.Data.HardwareProfile.VmSize },
                        LicenseType = fetchArmVm.Value.Data.LicenseType,
                        Location = fetchArmVm.Value.Data.Location,
                        SecurityProfile = fetchArmVm.Value.Data.SecurityProfile,
                        StorageProfile = new VirtualMachineStorageProfile()
                        {
                            OSDisk = new VirtualMachineOSDisk(DiskCreateOptionType.Attach)
                            {
                                ManagedDisk = new VirtualMachineManagedDisk { Id = new ResourceIdentifier(temporaryOsDisk.Id) },
                                DiskSizeGB = temporaryOsDisk.SizeInGB,
                                OSType = SupportedOperatingSystemType.Windows,
                                Caching = CachingType.ReadWrite,
                            },
                        },
                        NetworkProfile = new VirtualMachineNetworkProfile()
                        {
                            NetworkInterfaces = {
                                new VirtualMachineNetworkInterfaceReference()
                                {
                                    Id = new ResourceIdentifier(temporaryVmNetCreate.Value.Data.Id),
                                    DeleteOption = ComputeDeleteOption.Delete,
                                    Primary = true,
                                },
                            },
                        },
                        Tags = { { "WVD.Type", "Temporary" } },
                    };
                    var temporaryVmCreate = await fetchArmRg.GetVirtualMachines().CreateOrUpdateAsync(Azure.WaitUntil.Completed, temporaryVmPrefix, temporaryVmDef);
                    temporaryVm = await azurePlain.VirtualMachines.GetByIdAsync(temporaryVmCreate.Value.Data.Id);
                }
                else
                {
                    // REGULAR PROVISIONING
                    Log.Info(templateVm.Name + ": Creating temporary vm for generalization");
                    // The temporary VM joins the same virtual network and subnet as the template's
                    // primary NIC, gets no public IP, keeps the template's size and boots from the
                    // copied disk as a specialized Windows disk.
                    temporaryVm = await azurePlain.VirtualMachines.Define(temporaryVmPrefix)
                        .WithRegion(templateVm.Region)
                        .WithExistingResourceGroup(templateVm.ResourceGroupName)
                        .WithExistingPrimaryNetwork(templateVm.GetPrimaryNetworkInterface().PrimaryIPConfiguration.GetNetwork())
                        .WithSubnet(templateVm.GetPrimaryNetworkInterface().PrimaryIPConfiguration.SubnetName)
                        .WithPrimaryPrivateIPAddressDynamic()
                        .WithoutPrimaryPublicIPAddress()
                        .WithSpecializedOSDisk(temporaryOsDisk, OperatingSystemTypes.Windows)
                        .WithOSDiskStorageAccountType(StorageAccountTypes.StandardSSDLRS)
                        .WithSize(templateVm.Size)
                        .WithTag("WVD.Type", "Temporary")
                        .WithOSDiskCaching(CachingTypes.ReadWrite)
                        .CreateAsync();
                }
                
                // PROCESSING //
                if (string.IsNullOrEmpty(scriptPath))
                {
                    // Finalize Image Locally
                    Log.Info(templateVm?.Name + ": Applying local script engine and generalizing vm");
                    // The default script sits in the application's base directory; a variant with
                    // the Azure AD friendly name inserted before ".v31.ps1" takes precedence when
                    // that file exists, e.g. a friendly name X selects
                    // "...Image-Processing.X.v31.ps1".
                    string fracturedImageProcessingV31 = AppDomain.CurrentDomain.BaseDirectory + "\\SYDELIX-WVD-Image-Processing.v31.ps1";
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\SYDELIX-WVD-Image-Processing." + MainWindow.DataContextBinding.AuthAzureAdFriendlyName + ".v31.ps1"))
                    { fracturedImageProcessingV31 = AppDomain.CurrentDomain.BaseDirectory + "\\SYDELIX-WVD-Image-Processing." + MainWindow.DataContextBinding.AuthAzureAdFriendlyName + ".v31.ps1"; Log.Info(templateVm.Name + ": Using alternative script: " + fracturedImageProcessingV31); }

                    // The whole script file is sent inline as the Run Command script lines, and
                    // the "-Mode Generalize" parameter selects what the script does.
                    string[] fracturedPs1Content = System.IO.File.ReadAllLines(fracturedImageProcessingV31);
                    RunCommandInput generalizeCommand = new RunCommandInput()
                    {
                        CommandId = "RunPowerShellScript",
                        Script = new List<string>(fracturedPs1Content),
                        Parameters = new List<RunCommandInputParameter>() { new RunCommandInputParameter("-Mode", "Generalize") },
                    };
                    bool scriptErrorFlag = false;
                    // Run Command returns only after the script has run, so this path does not
                    // poll the power state the way the extension path does.
                    var execResult = await temporaryVm.RunCommandAsync(generalizeCommand);
                    foreach (InstanceViewStatus component in execResult.Value)
                    {
                        // Both sides are lowercased, so a status code containing "/StdErr/" in any
                        // casing together with a non-empty message counts as an error; the loop
                        // checks every status so each error is logged before the run is abandoned.
                        if (component.Code.ToLower().Contains("/StdErr/".ToLower()) & !string.IsNullOrEmpty(component.Message))
                        { Log.Error(templateVm?.Name + ": An error occured running the script: " + component.Message); scriptErrorFlag = true; }
                    }
                    if (scriptErrorFlag == true)
                    {
                        // The VM is deleted before its NIC and disk because Azure does not delete
                        // a NIC or disk while it is still attached to a VM; the NIC id is read
                        // from the already loaded temporaryVm object.
                        Log.Info(templateVm.Name + ": Cleaning up");
                        await azurePlain.VirtualMachines.DeleteByIdAsync(temporaryVm.Id);
                        await azurePlain.NetworkInterfaces.DeleteByIdAsync(temporaryVm.NetworkInterfaceIds.First());
                        await azurePlain.Snapshots.DeleteByIdAsync(temporarySnapshot.Id);
                        await azurePlain.Disks.DeleteByIdAsync(temporaryOsDisk.Id);
                        App.WvdMainForm.ViewBackGroundProcessesSub(Thread);
                        return false;
                    }
                }
                else
                {
                    // Finalize Image Remotely in an Azure Storage Account
                    Log.Info(templateVm.Name + ": Applying script engine and generalizing vm");
                    // The extension downloads the processing script and the two agent installers
                    // by joining scriptPath and the file names with a backslash, then runs the
                    // script in Generalize mode and redirects its output to a log file inside the
                    // guest.
                    IVirtualMachine updatedVm = await temporaryVm.Update()
                        .DefineNewExtension("CustomScriptExtension")
                        .WithPublisher("Microsoft.Compute")
                        .WithType("CustomScriptExtension")
                        .WithVersion("1.9")
                        .WithoutMinorVersionAutoUpgrade()
                        .WithPublicSettings(new Dictionary<string, Object>() { { "FileUris", new string[] { scriptPath + "\\SYDELIX-WVD-Image-Processing.ps1", scriptPath + "\\Microsoft.RDInfra.RDAgent.msi", scriptPath + "\\Microsoft.RDInfra.RDAgentBootLoader.msi" } } })
                        .WithPublicSetting("commandToExecute", "powershell -ExecutionPolicy Unrestricted -File SYDELIX-WVD-Image-Processing.ps1 -Mode Generalize >%windir%\\system32\\logfiles\\WVD.PreCustomizing.log")
                        .Attach()
                        .ApplyAsync();

                    VirtualMachineExtensionInstanceView state = null;
                    IReadOnlyDictionary<string, IVirtualMachineExtension> RemoteExtensions = updatedVm.ListExtensions();
                    if (RemoteExtensions.Any())
                    {
                        // The extension is looked up by its key, so only an extension named
                        // exactly "CustomScriptExtension" has its instance view read.
                        var CustomScriptExtension = RemoteExtensions.FirstOrDefault(n => n.Key == "CustomScriptExtension");
                        if (CustomScriptExtension.Value != null)
                        {
                            state = await CustomScriptExtension.Value.GetInstanceViewAsync();
                            Log.Info(templateVm?.Name + ": Getting state of the CustomScriptExtension");
                        }
                    }

                    // The generalize script is expected to shut the guest down when it finishes,
                    // so power-off is the completion signal. The loop re-reads the power state
                    // every 5 seconds; a guest that has not stopped within 60 minutes, e.g. after a
                    // failed sysprep, fails the capture.
                    DateTime powerOffDeadline = DateTime.UtcNow.AddMinutes(60);
                    while (temporaryVm.PowerState != PowerState.Stopped)
                    {
                        // The exception is caught by the outer catch, which logs the message and
                        // returns false.
                        if (DateTime.UtcNow > powerOffDeadline)
                            throw new Exception("The temporary vm did not power off after generalizing");
                        Log.Info(templateVm.Name + ": Waiting for the temporary vm (power off)");
                        // PowerState is read from the locally cached VM object, so without
                        // RefreshAsync the loop would never see the guest stop.
                        await temporaryVm.RefreshAsync();
                        await Task.Delay(5 * 1000);
                    }
                }

                // WRAP UP AND DEPROVISION //
                Log.Info(templateVm.Name + ": Deallocating temporary vm");
                // Generalize is only accepted for a stopped or deallocated VM, so deallocation has
                // to come first, and the image can only be captured after the VM is marked
                // generalized.
                await temporaryVm.DeallocateAsync();
                Log.Info(templateVm.Name + ": Finalizing temporary vm");
                await temporaryVm.GeneralizeAsync();
                Log.Info(templateVm.Name + ": Creating image");

                //
                // Check Source Hyper-V Generation
                //

                HyperVGenerationTypes hyperVGenType = HyperVGenerationTypes.V1;
                // The image's Hyper-V generation is copied from the temporary disk, which comes
                // from the template's snapshot; a null or "V1" value keeps V1, so a Generation 2
                // source is not captured as a V1 image.
                if (temporaryOsDisk.HyperVGeneration?.Value == "V2") { hyperVGenType = HyperVGenerationTypes.V2; }

                // The image uses the template's region but the caller's target resource group and
                // name, and it carries the collected deployment tags.
                IVirtualMachineCustomImage temporaryImage = await azurePlain.VirtualMachineCustomImages.Define(targetImageName).WithRegion(templateVm.Region).WithExistingResourceGroup(targetImageResourceGroup).WithHyperVGeneration(hyperVGenType).FromVirtualMachine(temporaryVm.Id).WithTags(deploymentTags).CreateAsync();
                // Adding the image to the cached list and rebuilding the schema lets the
                // application show the new image without a full reload.
                WVD.AzRes.CustomImages.Add(temporaryImage);
                BuildSchemaIncremental();
                Log.Info(templateVm.Name + ": Cleaning up");
                // Cleanup follows the same order as the script-error path: first the VM, then its
                // NIC, the snapshot and the disk.
                await azurePlain.VirtualMachines.DeleteByIdAsync(temporaryVm.Id);
                await azurePlain.NetworkInterfaces.DeleteByIdAsync(temporaryVm.NetworkInterfaceIds.First());
                await azurePlain.Snapshots.DeleteByIdAsync(temporarySnapshot.Id);
                await azurePlain.Disks.DeleteByIdAsync(temporaryOsDisk.Id);
                Log.Info(templateVm.Name + ": Image ready: Image '" + targetImageName + "' in resource group '" + targetImageResourceGroup.Name + "'");
                
                // WRITE CLEANUP //
                armClient = null;
                armSubscription = null;
                azurePlain = null;
                temporaryPrefix = null;
                templateDiskSkuType = null;
                deploymentTags = null;
                fetchArmVm = null;
                temporarySnapshot = null;
                temporaryVmPrefix = null;
                temporaryOsDisk = null;
                temporaryVm = null;
            }
            catch(Exception err)
            {
                // The log line joins the outer and inner exception messages, because SDK failures
                // often put the useful detail in the inner exception.
                Log.Error(templateVm.Name + ": Creation of a new image from template failed: " + err.Message + " - " + err?.InnerException?.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(Thread);
                return false;
            }

            // Only a run that gets through capture and cleanup without an exception reaches this
            // point and returns true.
            App.WvdMainForm.ViewBackGroundProcessesSub(Thread);
            return true;
        }
    }
}
