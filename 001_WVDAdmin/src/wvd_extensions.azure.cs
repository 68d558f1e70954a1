/*
 * Captures a template VM as a reusable Windows image. It deallocates the VM, copies its OS disk
 * into a snapshot and then a temporary disk, boots a temporary VM from that disk, and runs a
 * generalize script inside it. It then waits for the guest to power off, generalizes the VM in
 * Azure and captures it. A secure-boot VM is written only as a version of the chosen Azure Compute
 * Gallery definition; any other VM becomes a managed image and, when a gallery is selected, also a
 * gallery version. The background-process entry added at the start is removed before every return,
 * and the outcome is reported as a bool rather than thrown.
 */
using Azure.ResourceManager.Compute;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Graph.RBAC.Fluent;
using Microsoft.Azure.Management.Graph.RBAC.Fluent.Models;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.Network.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Microsoft.Rest.Azure.OData;
using Microsoft.Rest.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Returns false when the gallery definition and disk Hyper-V generations differ, when the
        /// local generalize script reports stderr output, or when any step throws. Returns true
        /// only after the image or gallery version is created and the temporary resources are
        /// deleted. capture must carry the template VM. When UseComputeGallery is set, it must also
        /// carry the gallery, image definition and target locations.
        /// </summary>
        public async static Task<bool> CreateImageFromTemplateVM(Capture capture, DeploymentTagsClass deploymentTagsClass)
        {
            // Initialised before the try so the catch can always hand it to
            // ViewBackGroundProcessesSub, even if the failure comes before the entry was added.
            Guid bgProcessGuid = Guid.Empty;
            // Kept at method scope because the secure-boot path deletes this NIC again by id after
            // the temporary VM and its own NIC are removed.
            Microsoft.Azure.Management.Network.Fluent.INetworkInterface nic = null;
            // The null-conditional only protects this read; the rest of the method dereferences
            // templateVm directly.
            var templateVm = capture?.Vm;

            try
            {
                MainWindow _WvdMainForm = App.WvdMainForm;
                string _vmName = templateVm?.Name;
                bgProcessGuid = _WvdMainForm.ViewBackGroundProcessesAdd(_vmName, "Creating an image from a template VM using Azure Compute Gallery");

                // The ARM client and the fluent Azure object are both prepared for the template
                // VM's subscription. Later steps mix them: the ARM client reads security profiles,
                // creates secure-boot VMs and writes gallery versions, and the fluent API handles
                // disks, snapshots, NICs, managed images and VM operations.
                var armClient = await GetArmClient();
                await GetArmSubscription(GetSubscriptionFromResourceId(templateVm.Id));
                Microsoft.Azure.Management.Fluent.Azure azure = await WVD.GetAzureAuthentication(WVD.GetSubscriptionFromResourceId(templateVm.Id));

                // The "s" format is yyyy-MM-ddTHH:mm:ss; stripping the colons makes the timestamp
                // usable in a resource name. The result is used only as the snapshot name.
                string temporaryVmName = ("TEMP-" + templateVm.Name + "-S-" + DateTime.UtcNow.ToString("s")).Replace(":", "");
                // Stays Standard LRS for an unmanaged disk; for a managed disk it is replaced
                // below, so the temporary disk gets the same SKU as the template's OS disk.
                Microsoft.Azure.Management.Compute.Fluent.Models.DiskSkuTypes diskSku = Microsoft.Azure.Management.Compute.Fluent.Models.DiskSkuTypes.StandardLRS;
                var azureGallery = capture.UseComputeGallery;

                Log.Info(templateVm.Name + ": Creating an image from a template VM using Azure Compute Gallery");

                if (templateVm.OSDiskId == null)
                {
                    Log.Warning(templateVm.Name + ": Cannot detect managed disk. Working with a non-managed disk system");
                }
                else
                {
                    // The disk is read only to copy its SKU.
                    Microsoft.Azure.Management.Compute.Fluent.IDisk temporaryDisk = azure.Disks.GetById(templateVm.OSDiskId);
                    diskSku = temporaryDisk.Sku;
                }

                // Entries with an empty key or value are skipped. A repeated key makes Add throw,
                // which is swallowed, so the first value for a key wins.
                Dictionary<string, string> tags = new Dictionary<string, string>();
                if (deploymentTagsClass?.AsTuple() != null)
                {
                    foreach (var tag in deploymentTagsClass.AsTuple())
                    {
                        if (!string.IsNullOrEmpty(tag.Item1) & !string.IsNullOrEmpty(tag.Item2))
                        {
                            try
                            {
                                tags.Add(tag.Item1, tag.Item2);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                try
                {
                    // The fixed tags share one try block. If a user-supplied tag already uses one
                    // of these keys, that Add throws and the fixed tags after it are not added.
                    if (!MainWindow.NoTags())
                    {
                        tags.Add("WVD.Create", "WVDAdmin");
                        tags.Add("AVD.CreatedAt", DateTime.UtcNow.ToString("s"));
                        tags.Add("AVD.SourceVM", templateVm.Id);
                        tags.Add("AVD.Type", "Image");
                    }
                }
                catch
                {
                }

                // The template is deallocated so its OS disk is not being written while the
                // snapshot is taken.
                if (templateVm.PowerState != PowerState.Deallocated)
                {
                    Log.Info(templateVm.Name + ": Deallocating template VM");
                    await templateVm.DeallocateAsync();
                }

                // An empty, "1.0.0" or "0.0.0" version means the next free version should be
                // chosen. If the gallery image has no versions yet, a given version is kept and an
                // empty entry becomes "1.0.0".
                if (azureGallery && (string.IsNullOrEmpty(capture.GalleryVersion) || capture.GalleryVersion == "1.0.0" || capture.GalleryVersion == "0.0.0"))
                {
                    // Placeholder only; it is overwritten whenever an existing version is found.
                    string tmp = "0.0.0";
                    // The image id is escaped for a Kusto string literal, and the trailing "/"
                    // keeps the match to children of this definition. For example, versions of
                    // image "img10" do not match a prefix ending in "img1/". Num weights the three
                    // dotted parts so that the sort is numeric, which puts 1.10.0 above 1.9.0
                    // where a string sort would not.
                    var resources = await ResourceGraph.QueryResourceGraph<GeneralResourceClassSimple>("resources\r\n" +
                        "| where type == \"microsoft.compute/galleries/images/versions\" and id startswith \"" + capture.GalleryImage.Id?.Replace("\\", "\\\\").Replace("\"", "\\\"") + "/\"\r\n" +
                        "| project Id=id, Name=name, A=split(name,\".\")[0], B=split(name,\".\")[1], C=split(name,\".\")[2]\r\n" +
                        "| extend Num=A*2147483647*2147483647+B*2147483647+C\r\n" +
                        "| order by Num desc");
                    // Because of the descending sort, the first row is the highest existing
                    // version.
                    if (resources != null && resources.Count > 0)
                    {
                        // int.Parse throws on a name whose first three parts are not integers;
                        // that exception ends the capture through the outer catch.
                        int part1 = int.Parse(resources[0].Name.Split('.')[0]);
                        int part2 = int.Parse(resources[0].Name.Split('.')[1]);
                        int part3 = int.Parse(resources[0].Name.Split('.')[2]);
                        // Each part rolls over at 99: 1.2.3 becomes 1.2.4, 1.2.99 becomes 1.3.0,
                        // and 1.99.99 becomes 2.0.0. A part already above 99 rolls over too, so
                        // 1.2.150 becomes 1.3.0.
                        if (part3 < 99)
                        {
                            part3 = part3 + 1;
                        }
                        else if (part2 < 99)
                        {
                            part2 = part2 + 1;
                            part3 = 0;
                        }
                        else
                        {
                            part1 = part1 + 1;
                            part2 = 0;
                            part3 = 0;
                        }
                        tmp = $"{part1}.{part2}.{part3}";
                        capture.GalleryVersion = tmp;
                    }
                    else if (string.IsNullOrEmpty(capture.GalleryVersion))
                    {
                        capture.GalleryVersion = "1.0.0";
                    }
                }

                bool secureBootEnabled = false;
                // The template is read through the ARM client because its SecurityProfile is used
                // both here and later for the secure-boot temporary VM.
                var vm = await armClient.GetVirtualMachineResource(new Azure.Core.ResourceIdentifier(templateVm.Id)).GetAsync();
                if (vm != null && vm.Value.HasData)
                {
                    // Any non-null security type counts as secure boot; the specific type is not
                    // checked here.
                    if (vm.Value.Data?.SecurityProfile?.SecurityType != null)
                    {
                        secureBootEnabled = true;
                    }
                }

                bool isKnown;
                // The template is a known session host when any loaded session host's ShortName
                // equals its name, ignoring case. Only such a VM is started again after imaging,
                // because deallocation would otherwise leave it off.
                isKnown = Wvd2.SessionHosts.FindIndex(n => string.Equals(n.ShortName, templateVm.Name, StringComparison.CurrentCultureIgnoreCase)) > -1;

                if (isKnown)
                {
                    Log.Info(templateVm.Name + ": The template VM is a known session host and will be started after the imaging");
                }

                Azure.Response<Azure.ResourceManager.Compute.GalleryImageResource> sharedImageDefinition = null;
                string image_hyperVGen = "";

                if (azureGallery)
                {
                    // The gallery image definition is reached step by step through subscription,
                    // resource group, gallery and image name. Any level that does not exist makes
                    // the call throw, which fails the capture.
                    var gimgSub = await armClient.GetSubscriptions().GetAsync(Helper.GetPartOfId(capture.Gallery.Id, 2));
                    var gimgRg = await gimgSub.Value.GetResourceGroupAsync(capture.Gallery.ResourceGroupName);
                    var gimgGal = await gimgRg.Value.GetGalleryAsync(capture.Gallery.Name);
                    var gimgPic = await gimgGal.Value.GetGalleryImageAsync(capture.GalleryImage.Name);
                    sharedImageDefinition = gimgPic;

                    // Only V1 maps to "V1"; every other value, including a missing one, maps to
                    // "V2". The string stays empty when no gallery is used, and that skips the
                    // generation check below.
                    image_hyperVGen = sharedImageDefinition?.Value?.Data?.HyperVGeneration == Azure.ResourceManager.Compute.Models.HyperVGeneration.V1 ? "V1" : "V2";
                }

                if (secureBootEnabled)
                {
                    if (!azureGallery)
                    {
                        Log.Info(templateVm.Name + ": The VM is secure-boot-enabled. Please select a secure-boot-enabled Gallery definition in Azure Computer Gallery to store the image. You may have to create a Gallery and definition in the Azure Portal first.");
                        throw new Exception("No secure-boot enabled image definition configured");
                    }

                    // The definition qualifies when any of its feature values equals
                    // "TrustedLaunch", ignoring case, whatever that feature's name is.
                    if (!(sharedImageDefinition != null && sharedImageDefinition.Value != null && sharedImageDefinition.Value.Data != null && sharedImageDefinition.Value.Data.Features.Count(n => string.Equals(n.Value, "TrustedLaunch", StringComparison.CurrentCultureIgnoreCase)) > 0))
                    {
                        Log.Error(templateVm.Name + ": The VM is secure boot enabled. Please select a secure-boot-enabled Gallery definition in Azure Computer Gallery to store the image. The select Gallery definition is not secure-boot-enabled.");
                        throw new Exception("Image Gallery Definition not secure-boot-enabled");
                    }

                    Log.Info(templateVm.Name + ": The VM is secure-boot-enabled. The image will be stored directly to the selected Gallery definition");
                }

                if (templateVm.PowerState != PowerState.Deallocated)
                {
                    Log.Info(templateVm.Name + ": Deallocating template VM");
                    await templateVm.DeallocateAsync();
                }

                // V1 is kept for an unmanaged disk or for a managed disk that does not report V2.
                // The two variables carry the same generation for the two fluent builders that use
                // different enum types.
                var hyperVgenType = Microsoft.Azure.Management.Compute.Fluent.Models.HyperVGeneration.V1;
                var hyperVgenTypeType = Microsoft.Azure.Management.Compute.Fluent.Models.HyperVGenerationTypes.V1;

                if (templateVm.OSDiskId != null)
                {
                    if (string.Equals((await azure.Disks.GetByIdAsync(templateVm.OSDiskId)).HyperVGeneration?.Value, "V2", StringComparison.CurrentCultureIgnoreCase))
                    {
                        hyperVgenType = Microsoft.Azure.Management.Compute.Fluent.Models.HyperVGeneration.V2;
                        hyperVgenTypeType = Microsoft.Azure.Management.Compute.Fluent.Models.HyperVGenerationTypes.V2;
                    }
                }

                // A VM whose generation differs from the gallery definition's is refused, since
                // no gallery version could be created from it.
                if (!string.IsNullOrEmpty(image_hyperVGen))
                {
                    // For example, a V1 OS disk against a V2 gallery definition sets nomatch. The
                    // method then returns false directly, so no temporary resources have been
                    // created yet and nothing needs cleaning up.
                    bool nomatch = false;
                    nomatch = nomatch || (image_hyperVGen == "V2" && hyperVgenTypeType == Microsoft.Azure.Management.Compute.Fluent.Models.HyperVGenerationTypes.V1);
                    nomatch = nomatch || (image_hyperVGen == "V1" && hyperVgenTypeType == Microsoft.Azure.Management.Compute.Fluent.Models.HyperVGenerationTypes.V2);
                    if (nomatch)
                    {
                        Log.Error(templateVm.Name + ": The HyperV version of the gallery definition and the VM doesn't match.");
                        App.WvdMainForm.ViewBackGroundProcessesSub(bgProcessGuid);
                        return false;
                    }
                }

                Log.Info(templateVm.Name + ": Creating temporary snapshot of template VM");
                Microsoft.Azure.Management.Compute.Fluent.ISnapshot snapshot;
                // The snapshot is taken from the VHD blob for an unmanaged disk, or from the
                // managed OS disk otherwise. It is the source of the temporary disk and is deleted
                // during cleanup.
                if (templateVm.OSDiskId == null)
                {
                    snapshot = await azure.Snapshots.Define(temporaryVmName)
                        .WithRegion(templateVm.Region)
                        .WithExistingResourceGroup(templateVm.ResourceGroupName)
                        .WithWindowsFromVhd(templateVm.OSUnmanagedDiskVhdUri, null)
                        .WithTag("WVD.ImageSource", templateVm.Name)
                        .CreateAsync(default(CancellationToken), true);
                }
                else
                {
                    snapshot = await azure.Snapshots.Define(temporaryVmName)
                        .WithRegion(templateVm.Region)
                        .WithExistingResourceGroup(templateVm.ResourceGroupName)
                        .WithWindowsFromDisk(templateVm.OSDiskId)
                        .WithTag("WVD.ImageSource", templateVm.Name)
                        .CreateAsync(default(CancellationToken), true);
                }

                // The "hh" format is a 12-hour clock, so the same name recurs every 12 hours. This
                // base name is shared by the temporary disk, the temporary NIC and the temporary
                // VM.
                string diskName = "TEMP-" + DateTime.UtcNow.ToString("hhmmss").Replace(":", "");
                Log.Info(templateVm.Name + ": Creating temporary disk for temporary VM");
                // The disk is given the template's Hyper-V generation and SKU, so the temporary VM
                // boots with the same generation that was checked against the gallery definition.
                var disk = await azure.Disks.Define(diskName + "_OS")
                                .WithRegion(templateVm.Region)
                                .WithExistingResourceGroup(templateVm.ResourceGroupName)
                                .WithWindowsFromSnapshot(snapshot)
                                .WithHyperVGeneration(hyperVgenType)
                                .WithSku(diskSku)
                                .WithTag("WVD.Type", "Temporary")
                                .CreateAsync(default(CancellationToken), true);

                // This ARM copy of the template VM supplies the location, license, security,
                // hardware and capability settings that the secure-boot temporary VM reuses.
                var r2 = await armClient.GetSubscriptions().GetAsync(Helper.GetPartOfId(templateVm.Id, 2));
                var r1 = await r2.Value.GetResourceGroupAsync(templateVm.ResourceGroupName);
                var result = await r1.Value.GetVirtualMachineAsync(templateVm.Name);

                Microsoft.Azure.Management.Compute.Fluent.IVirtualMachine temporaryVm = null;
                string nicIpConf = templateVm.GetPrimaryNetworkInterface().PrimaryIPConfiguration.GetNetwork().Id + "/subnets/" + templateVm.GetPrimaryNetworkInterface().PrimaryIPConfiguration.SubnetName;

                // The temporary NIC is placed in the same virtual network and subnet as the
                // template's primary NIC and gets a dynamic private IP.
                nic = await azure.NetworkInterfaces.Define("nic-" + diskName)
                    .WithRegion(templateVm.Region)
                    .WithExistingResourceGroup(templateVm.ResourceGroupName)
                    .WithExistingPrimaryNetwork(templateVm.GetPrimaryNetworkInterface().PrimaryIPConfiguration.GetNetwork())
                    .WithSubnet(templateVm.GetPrimaryNetworkInterface().PrimaryIPConfiguration.SubnetName)
                    .WithPrimaryPrivateIPAddressDynamic()
                    .WithTags(tags)
                    .CreateAsync(default(CancellationToken), true);


                if (secureBootEnabled)
                {
                    // A secure-boot VM is created through the ARM client so the template's
                    // security profile and additional capabilities can be copied unchanged. The
                    // temporary disk is attached as its OS disk, and the NIC is marked for
                    // deletion together with the VM.
                    Azure.ResourceManager.Compute.VirtualMachineData data = new Azure.ResourceManager.Compute.VirtualMachineData(new Azure.Core.AzureLocation(result.Value.Data.Location))
                    {
                        LicenseType = result.Value.Data.LicenseType,
                        SecurityProfile = result.Value.Data.SecurityProfile,
                        HardwareProfile = result.Value.Data.HardwareProfile,
                        AdditionalCapabilities = result.Value.Data.AdditionalCapabilities,
                        NetworkProfile = new Azure.ResourceManager.Compute.Models.VirtualMachineNetworkProfile()
                        {
                            NetworkInterfaces =
                            {
                                new Azure.ResourceManager.Compute.Models.VirtualMachineNetworkInterfaceReference{ Id=new Azure.Core.ResourceIdentifier(nic.Id), DeleteOption=Azure.ResourceManager.Compute.Models.ComputeDeleteOption.Delete, Primary=true }
                            }
                        },
                        StorageProfile = new Azure.ResourceManager.Compute.Models.VirtualMachineStorageProfile
                        {
                            OSDisk = new Azure.ResourceManager.Compute.Models.VirtualMachineOSDisk(Azure.ResourceManager.Compute.Models.DiskCreateOptionType.Attach)
                            {
                                ManagedDisk = new Azure.ResourceManager.Compute.Models.VirtualMachineManagedDisk
                                {
                                    Id = new Azure.Core.ResourceIdentifier(disk.Id)
                                },
                                OSType = Azure.ResourceManager.Compute.Models.SupportedOperatingSystemType.Windows
                            }
                        }
                    };

                    // Tags are copied one by one; a key that is already present is skipped.
                    foreach (var kvPair in tags)
                    {
                        try
                        {
                            data.Tags.Add(kvPair.Key, kvPair.Value);
                        }
                        catch
                        {

                        }
                    }

                    Log.Info(templateVm.Name + ": Creating secure-boot enabled temporary VM for generalization");
                    // WaitUntil.Completed blocks until the VM exists. It is then reloaded as a
                    // fluent VM so the generalize, power and delete steps below work the same on
                    // both paths.
                    var operation = await r1.Value.GetVirtualMachines().CreateOrUpdateAsync(Azure.WaitUntil.Completed, diskName, data);
                    temporaryVm = await azure.VirtualMachines.GetByIdAsync(operation.Value.Id);
                }
                else
                {
                    Log.Info(templateVm.Name + ": Creating temporary VM for generalization");
                    // Without secure boot, the fluent builder attaches the temporary disk as a
                    // specialized Windows OS disk and uses the template's VM size.
                    temporaryVm = await azure.VirtualMachines.Define(diskName)
                        .WithRegion(templateVm.Region)
                        .WithExistingResourceGroup(templateVm.ResourceGroupName)
                        .WithExistingPrimaryNetworkInterface(nic)
                        .WithSpecializedOSDisk(disk, Microsoft.Azure.Management.Compute.Fluent.Models.OperatingSystemTypes.Windows)
                        .WithOSDiskStorageAccountType(StorageAccountTypes.StandardSSDLRS)
                        .WithOSDiskCaching(CachingTypes.ReadWrite)
                        .WithSize(templateVm.Size)
                        .WithTags(tags)
                        .CreateAsync(default(CancellationToken), true);
                }


                // With no ScriptPath, a PowerShell script next to the executable is sent through
                // Run Command. With a ScriptPath, the script and two installer files are pulled
                // from that path by the Custom Script Extension.
                if (string.IsNullOrEmpty(capture.ScriptPath))
                {
                    Log.Info(templateVm?.Name + ": Applying local script engine and generalizing VM");

                    string scriptFile = AppDomain.CurrentDomain.BaseDirectory + "\\SYDELIX-WVD-Image-Processing.v31.ps1";
                    // A script whose name includes the signed-in tenant's friendly name takes
                    // precedence over the default script when such a file exists.
                    if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\SYDELIX-WVD-Image-Processing." + MainWindow.DataContextBinding.AuthAzureAdFriendlyName + ".v31.ps1"))
                    {
                        scriptFile = AppDomain.CurrentDomain.BaseDirectory + "\\SYDELIX-WVD-Image-Processing." + MainWindow.DataContextBinding.AuthAzureAdFriendlyName + ".v31.ps1";
                        Log.Info(templateVm.Name + ": Using alternative script: " + scriptFile);
                    }

                    var scriptFileLines = System.IO.File.ReadAllLines(scriptFile);

                    // The whole file is sent as the script lines and called with -Mode Generalize.
                    var runCommand = new Microsoft.Azure.Management.Compute.Fluent.Models.RunCommandInput
                    {
                        CommandId = "RunPowerShellScript",
                        Script = new List<string>(scriptFileLines),
                        Parameters = new List<Microsoft.Azure.Management.Compute.Fluent.Models.RunCommandInputParameter> {
                        new Microsoft.Azure.Management.Compute.Fluent.Models.RunCommandInputParameter("-Mode", "Generalize")
                        }
                    };

                    bool executionHasError = false;

                    var result1 = await temporaryVm.RunCommandAsync(runCommand);

                    // A status whose code contains "/stderr/" (compared in lower case) and whose
                    // message is non-empty counts as a script error. Every such message is logged
                    // before the decision.
                    foreach (var n in result1.Value)
                    {
                        if ((n.Code).ToLower().Contains("/StdErr/".ToLower()) & !string.IsNullOrEmpty(n.Message))
                        {
                            Log.Error(templateVm?.Name + ": An error occured running the script: " + n.Message);
                            executionHasError = true;
                        }
                    }

                    // On a script error the temporary VM, its NIC, the snapshot and the disk are
                    // deleted in that order, and the method returns false without touching the
                    // template.
                    if (executionHasError)
                    {
                        Log.Info(templateVm.Name + ": Cleaning up");
                        await azure.VirtualMachines.DeleteByIdAsync(temporaryVm.Id);
                        await azure.NetworkInterfaces.DeleteByIdAsync(temporaryVm.NetworkInterfaceIds.First());
                        await azure.Snapshots.DeleteByIdAsync(snapshot.Id);
                        await azure.Disks.DeleteByIdAsync(disk.Id);

                        App.WvdMainForm.ViewBackGroundProcessesSub(bgProcessGuid);
                        return false;
                    }
                }
                else
                {
                    Log.Info(templateVm.Name + ": Applying script engine and generalizing VM");

                    // The extension downloads the listed files from ScriptPath and runs the script
                    // with -Mode Generalize, writing the script's output to a log file in the
                    // guest.
                    var updatedVm = await temporaryVm.Update()
                        .DefineNewExtension("CustomScriptExtension")
                        .WithPublisher("Microsoft.Compute")
                        .WithType("CustomScriptExtension")
                        .WithVersion("1.9")
                        .WithoutMinorVersionAutoUpgrade()
                        .WithPublicSettings(new Dictionary<string, object>
                        {
                            { "FileUris", new string[] {
                                capture.ScriptPath + "\\SYDELIX-WVD-Image-Processing.ps1",
                                capture.ScriptPath + "\\Microsoft.RDInfra.RDAgent.msi",
                                capture.ScriptPath + "\\Microsoft.RDInfra.RDAgentBootLoader.msi" } }
                        })
                        .WithPublicSetting("commandToExecute", "powershell -ExecutionPolicy Unrestricted -File SYDELIX-WVD-Image-Processing.ps1 -Mode Generalize >%windir%\\system32\\logfiles\\WVD.PreCustomizing.log")
                        .Attach()
                        .ApplyAsync(default(CancellationToken), true);

                    // The extension's instance view is only retrieved here. Whether generalization
                    // worked is judged by the power-off wait below.
                    Microsoft.Azure.Management.Compute.Fluent.Models.VirtualMachineExtensionInstanceView veii = null;
                    var ext = updatedVm.ListExtensions();
                    if (ext.Any())
                    {
                        var customscriptextension = (ext.FirstOrDefault(n => n.Key == "CustomScriptExtension")).Value;
                        if (customscriptextension != null)
                        {
                            veii = await customscriptextension.GetInstanceViewAsync();
                            Log.Info(templateVm?.Name + ": Getting state of the CustomScriptExtension");
                        }
                    }
                }

                // Generalization is expected to end with the guest shutting itself down. A guest
                // that has not stopped within 60 minutes, e.g. after a failed sysprep, fails the
                // capture.
                DateTime powerOffDeadline = DateTime.UtcNow.AddMinutes(60);
                // The VM state is refreshed every 5 seconds. The exception raised at the deadline
                // is handled by the outer catch, which logs it and returns false.
                while (temporaryVm.PowerState != PowerState.Stopped)
                {
                    if (DateTime.UtcNow > powerOffDeadline)
                        throw new Exception("The temporary vm did not power off after generalizing");
                    Log.Info(templateVm.Name + ": Waiting for the temporary vm (power off)");
                    await temporaryVm.RefreshAsync();
                    await Task.Delay(5000);
                }

                // The VM is deallocated before Azure marks it generalized, and both steps come
                // before any image or gallery version is captured from it.
                Log.Info(templateVm.Name + ": Deallocating temporary VM");
                await temporaryVm.DeallocateAsync();

                Log.Info(templateVm.Name + ": Finalizing temporary VM");
                await temporaryVm.GeneralizeAsync();

                // Secure-boot VMs are captured only into the gallery. The earlier checks guarantee
                // that a gallery and a TrustedLaunch definition are set.
                if (secureBootEnabled)
                {
                    Log.Info(templateVm.Name + ": Creating image directly into Azure Compute gallery");

                    Log.Info(templateVm.Name + ": Creating image to shared image definition " + capture.GalleryImage.Name + " with version name " + capture.GalleryVersion);

                    IList<Azure.ResourceManager.Compute.Models.TargetRegion> allTargetRegion = new List<Azure.ResourceManager.Compute.Models.TargetRegion>();
                    // Each selected gallery location becomes a target region with one replica on
                    // Premium LRS.
                    foreach (Microsoft.Azure.Management.ResourceManager.Fluent.ILocation TargetRegion in capture.GalleryLocations)
                    {
                        allTargetRegion.Add(new Azure.ResourceManager.Compute.Models.TargetRegion(TargetRegion.Name)
                        {
                            RegionalReplicaCount = 1,
                            StorageAccountType = Azure.ResourceManager.Compute.Models.ImageStorageAccountType.PremiumLrs
                        });
                    }

                    // The version is created in the template VM's region, and its source is the
                    // generalized temporary VM itself.
                    Azure.ResourceManager.Compute.GalleryImageVersionData data = new Azure.ResourceManager.Compute.GalleryImageVersionData(templateVm.RegionName)
                    {
                        Tags =
                        {
                            new KeyValuePair<string, string>("AVD.Type", "ImageVersion")
                        },
                        PublishingProfile = new Azure.ResourceManager.Compute.Models.GalleryImageVersionPublishingProfile()
                        {
                            StorageAccountType = Azure.ResourceManager.Compute.Models.ImageStorageAccountType.StandardLrs,
                            ReplicaCount = 1
                        },
                        StorageProfile = new Azure.ResourceManager.Compute.Models.GalleryImageVersionStorageProfile()
                        {
                            GallerySource = new Azure.ResourceManager.Compute.Models.GalleryArtifactVersionFullSource()
                            {
                                VirtualMachineId = new Azure.Core.ResourceIdentifier(temporaryVm.Id)
                            }
                        }
                    };
                    // The definition's own location is always added as a target region. For
                    // example, with selected locations westeurope and northeurope and a definition
                    // in eastus, the version is published to three regions; if eastus were already
                    // selected, it would be listed only once.
                    Azure.ResourceManager.Compute.Models.TargetRegion lastRegion = new Azure.ResourceManager.Compute.Models.TargetRegion((string)sharedImageDefinition.Value.Data.Location)
                    {
                        RegionalReplicaCount = 1,
                        StorageAccountType = Azure.ResourceManager.Compute.Models.ImageStorageAccountType.PremiumLrs
                    };

                    bool _lastRegionInList = false;
                    foreach (var b in allTargetRegion)
                    {
                        data.PublishingProfile.TargetRegions.Add(b);
                        if (string.Equals(b.Name, lastRegion.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            _lastRegionInList = true;
                        }
                    }
                    if (!_lastRegionInList)
                    {
                        data.PublishingProfile.TargetRegions.Add(lastRegion);
                    }

                    // The version is named with capture.GalleryVersion, as resolved above, and the
                    // call waits until creation completes.
                    await sharedImageDefinition.Value.GetGalleryImageVersions().CreateOrUpdateAsync(Azure.WaitUntil.Completed, capture.GalleryVersion, data);

                    try
                    {
                        // The new version is added to the in-memory resource lists and the schema
                        // is rebuilt. A failure here is ignored so it cannot turn a completed
                        // capture into a failed one.
                        var img = await azure.GalleryImageVersions.GetByGalleryImageAsync(capture.Gallery.ResourceGroupName, capture.Gallery.Name, capture.GalleryImage.Name, capture.GalleryVersion);
                        AzRes.GalleryImagesVersions.Add(new CustomGalleryImageVersion() { GalleryImageVersion = img });
                        BuildSchemaIncremental();
                    }
                    catch (Exception)
                    {

                    }

                    Log.Info(templateVm.Name + ": Cleaning up");
                    await azure.VirtualMachines.DeleteByIdAsync(temporaryVm.Id);
                    await azure.NetworkInterfaces.DeleteByIdAsync(temporaryVm.NetworkInterfaceIds.First());
                    await azure.Snapshots.DeleteByIdAsync(snapshot.Id);
                    await azure.Disks.DeleteByIdAsync(disk.Id);

                    // The temporary NIC is deleted again by id. If the error message contains
                    // "seconds", the code waits 3 minutes and 1 second and retries once. Any other
                    // failure, or a second failure, is only logged and does not fail the capture.
                    if (nic != null)
                    {
                        try
                        {
                            await azure.NetworkInterfaces.DeleteByIdAsync(nic.Id);
                        }
                        catch (Exception r1nsEx)
                        {
                            if (r1nsEx.Message.Contains("seconds"))
                            {
                                Log.Info(templateVm.Name + ": Have to wait for 3 minutes before the NIC can be deleted");
                                await Task.Delay(3 * 60 * 1000 + 1000);
                                try
                                {
                                    await azure.NetworkInterfaces.DeleteByIdAsync(nic.Id);
                                }
                                catch (Exception r1nsEx1)
                                {
                                    Log.Error(templateVm.Name + ": Cannot delete NIC: " + r1nsEx1.Message);
                                }

                            }
                            else
                            {
                                Log.Error(templateVm.Name + ": Cannot delete NIC: " + r1nsEx.Message);
                            }
                        }
                    }

                }
                else
                {
                    Log.Info(templateVm.Name + ": Creating image");

                    // The managed image is created in capture.ResourceGroup, in the template's
                    // region, from the generalized temporary VM, with the disk's Hyper-V
                    // generation.
                    var Image2 = await azure.VirtualMachineCustomImages.Define(capture.ImageName)
                        .WithRegion(templateVm.Region)
                        .WithExistingResourceGroup(capture.ResourceGroup.Name)
                        .WithHyperVGeneration(hyperVgenTypeType)
                        .FromVirtualMachine(temporaryVm.Id)
                        .WithTags(tags)
                        .CreateAsync(default(CancellationToken), true);
                    // The in-memory resource lists and schema are updated so the new image shows
                    // up without a full reload.
                    AzRes.CustomImages.Add(Image2);
                    BuildSchemaIncremental();
                    Log.Info(templateVm.Name + ": Image ready: Image '" + capture.ImageName + "' in resource group '" + capture.ResourceGroup.Name + "'");

                    // The gallery version is built the same way as on the secure-boot path, again
                    // using the temporary VM as its source. Here the default replica storage is
                    // Premium LRS and the definition's own region uses Standard LRS, the reverse
                    // of the secure-boot path.
                    if (azureGallery)
                    {
                        Log.Info(templateVm.Name + ": Creating image to shared image definition " + capture.GalleryImage.Name + " with version name " + capture.GalleryVersion);

                        IList<Azure.ResourceManager.Compute.Models.TargetRegion> allTargetRegion = new List<Azure.ResourceManager.Compute.Models.TargetRegion>();
                        foreach (Microsoft.Azure.Management.ResourceManager.Fluent.ILocation TargetRegion in capture.GalleryLocations)
                        {
                            allTargetRegion.Add(new Azure.ResourceManager.Compute.Models.TargetRegion(TargetRegion.Name)
                            {
                                RegionalReplicaCount = 1,
                                StorageAccountType = Azure.ResourceManager.Compute.Models.ImageStorageAccountType.PremiumLrs
                            });
                        }

                        Azure.ResourceManager.Compute.GalleryImageVersionData data = new Azure.ResourceManager.Compute.GalleryImageVersionData(templateVm.RegionName)
                        {
                            Tags =
                            {
                                new KeyValuePair<string, string>("AVD.Type", "ImageVersion")
                            },
                            PublishingProfile = new Azure.ResourceManager.Compute.Models.GalleryImageVersionPublishingProfile()
                            {
                                StorageAccountType = Azure.ResourceManager.Compute.Models.ImageStorageAccountType.PremiumLrs,
                                ReplicaCount = 1
                            },
                            StorageProfile = new Azure.ResourceManager.Compute.Models.GalleryImageVersionStorageProfile()
                            {
                                GallerySource = new Azure.ResourceManager.Compute.Models.GalleryArtifactVersionFullSource()
                                {
                                    VirtualMachineId = new Azure.Core.ResourceIdentifier(temporaryVm.Id)
                                }
                            }
                        };
                        Azure.ResourceManager.Compute.Models.TargetRegion lastRegion = new Azure.ResourceManager.Compute.Models.TargetRegion((string)sharedImageDefinition.Value.Data.Location)
                        {
                            RegionalReplicaCount = 1,
                            StorageAccountType = Azure.ResourceManager.Compute.Models.ImageStorageAccountType.StandardLrs
                        };

                        bool _lastRegionInList = false;
                        foreach (var b in allTargetRegion)
                        {
                            data.PublishingProfile.TargetRegions.Add(b);
                            if (string.Equals(b.Name, lastRegion.Name, StringComparison.CurrentCultureIgnoreCase))
                            {
                                _lastRegionInList = true;
                            }
                        }
                        if (!_lastRegionInList)
                        {
                            data.PublishingProfile.TargetRegions.Add(lastRegion);
                        }

                        // The temporary VM still exists at this point, which the VM-sourced
                        // gallery version depends on; cleanup follows only after this call
                        // completes.
                        await sharedImageDefinition.Value.GetGalleryImageVersions().CreateOrUpdateAsync(Azure.WaitUntil.Completed, capture.GalleryVersion, data);

                        try
                        {
                            var img = await azure.GalleryImageVersions.GetByGalleryImageAsync(capture.Gallery.ResourceGroupName, capture.Gallery.Name, capture.GalleryImage.Name, capture.GalleryVersion);
                            AzRes.GalleryImagesVersions.Add(new CustomGalleryImageVersion() { GalleryImageVersion = img });
                            BuildSchemaIncremental();
                        }
                        catch (Exception)
                        {

                        }

                    }

                    // Deleting the temporary VM, its NIC, the snapshot and the disk leaves only
                    // the managed image and any gallery version.
                    Log.Info(templateVm.Name + ": Cleaning up");
                    await azure.VirtualMachines.DeleteByIdAsync(temporaryVm.Id);
                    await azure.NetworkInterfaces.DeleteByIdAsync(temporaryVm.NetworkInterfaceIds.First());
                    await azure.Snapshots.DeleteByIdAsync(snapshot.Id);
                    await azure.Disks.DeleteByIdAsync(disk.Id);
                }

                // The template stays deallocated unless it is a known session host.
                if (isKnown)
                {
                    Log.Info(templateVm.Name + ": Starting the template VM while it was a known session host");
                    await templateVm.StartAsync();
                }

                Log.Info(templateVm.Name + ": Done");

                armClient = null;
                azure = null;
                temporaryVmName = null;
                diskSku = null;
                tags = null;
                sharedImageDefinition = null;
                image_hyperVGen = null;
                hyperVgenType = null;
                hyperVgenTypeType = null;
                snapshot = null;
                diskName = null;
                disk = null;
                r1 = null;
                result = null;
                temporaryVm = null;
            }
            catch (Exception ex1)
            {
                // Any exception, including the power-off timeout and gallery lookup failures, ends
                // here. Temporary resources created before the failure are not removed on this
                // path.
                Log.Error(templateVm.Name + ": Creation of a new image from template failed: " + ex1.Message);

                App.WvdMainForm.ViewBackGroundProcessesSub(bgProcessGuid);
                return false;
            }

            // Reached only when the try completed; the entry added at the start is removed before
            // reporting success.
            App.WvdMainForm.ViewBackGroundProcessesSub(bgProcessGuid);
            return true;
        }
    }
}
