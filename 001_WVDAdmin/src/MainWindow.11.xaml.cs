/*
 * Handles the rollout button of the main window. It first saves the user's current rollout
 * selections to the registry. It then builds a session host registration for the chosen host pool
 * and deploys either one scale set or a number of individual virtual machines. The registration
 * path depends on the host pool's TenantGroupName: a marker value selects the newer host pool
 * model, which is looked up in the cached WVD.Wvd2.HostPools list; any other non-empty value
 * selects the classic model; an empty value yields a placeholder registration with no token. For
 * newer host pools the handler can also fetch Log Analytics workspace IDs and shared keys and
 * collect settings from host pool tags, and it passes all of these as plain strings, together with
 * the registration, into the WVD deployment helpers.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Win32;
using Microsoft.Rest.Azure;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Policy;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using static WVDAdmin.WVD;
using static WVDAdmin.WVD.V2;
using static System.Net.Mime.MediaTypeNames;
using System.Web;
using Microsoft.Rest.Azure.OData;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window

    {
        public delegate void NoArgDelegate();



        /// <summary>
        /// Runs the whole rollout on the UI thread with awaits in between. It saves the selections,
        /// resolves the storage type, and then splits on IsScaleSet into two branches. Each branch
        /// builds its own registration and monitor settings before calling the deployment helpers.
        /// Returning early on a null registration or a null snapshot ends the handler without
        /// deploying and without logging here.
        /// </summary>
        private async void BuildRolloutButton_Click(object sender, RoutedEventArgs e)
        {
            // Because this is an async void handler, an exception escaping it would be raised on
            // the UI dispatcher. This try turns failures in the handler's own steps into a single
            // log line instead.
            try
            {
                // The selections are remembered as IDs or names, and the null-conditionals store
                // null for anything not selected. The write to the registry happens before any
                // validation or deployment, so even a rollout that later fails keeps these
                // choices.
                DataContextBinding.Rollout.LastImage = DataContextBinding.Rollout.Image?.IVirtualMachineCustomImageObj?.Id;
                DataContextBinding.Rollout.LastGalleryImage = DataContextBinding.Rollout.GalleryImage?.CustomGalleryImageVersionObj?.GalleryImageVersion?.Id;
                DataContextBinding.Rollout.LastHostPool = DataContextBinding.Rollout.HostPool?.Uuid.ToString();
                DataContextBinding.Rollout.LastSubnet = DataContextBinding.Rollout.Subnet?.ListName;
                DataContextBinding.Rollout.LastResourceGroup = DataContextBinding.Rollout.ResourceGroup?.IResourceGroupObj?.Id;
                DataContextBinding.Rollout.LastVmSize = DataContextBinding.Rollout.VmSize?.Name;
                DataContextBinding.Rollout.LastVmVmScaleSetSize = DataContextBinding.Rollout.VmScaleSetSize?.Name;
                DataContextBinding.Rollout.LastAvSet = DataContextBinding.Rollout.AvSet?.Id;
                DataContextBinding.Rollout.LastStorageType = DataContextBinding.Rollout.StorageType?.Name;
                DataContextBinding.Rollout.WriteToRegistry();

                // Shared results filled by the branches below. The tag-derived strings start
                // empty, while the workspace IDs and keys start null and stay null unless a
                // primary key is found. The key vault and enableIaasAv values are only filled on
                // the virtual machine path.
                string writeOnceLogAnalytics = "";
                string writeOnceSepagoMonitor = "";
                string logAnalyticsWorkspaceId = null;
                string logAnalyticsWorkspaceSharedKey = null;
                string sepagoLogAnalyticsWorkspaceId = null;
                string sepagoLogAnalyticsWorkspaceSharedKey = null;
                string keyVaultId = "";
                string keyVaultKeyUri = "";
                string sepagoLicense = "";
                string enableIaasAv = "";

                // The selected storage entry is resolved with GetValue and cast. If nothing is
                // selected, StorageType is null and this throws, which lands in the catch at the
                // end before anything is deployed.
                var storageAccountType = (StorageAccountTypes)DataContextBinding.Rollout.StorageType.GetValue(this);
                // Scale sets and single VMs use different size selections, so each branch resolves
                // only its own.
                if (DataContextBinding.Rollout.IsScaleSet)
                {
                    var vmScaleSetSize = (VirtualMachineScaleSetSkuTypes)DataContextBinding.Rollout.VmScaleSetSize.GetValue(this);

                    //Provision WVD Host Pool / Workspace Registration

                    int tokenRetentionDays = int.Parse(ConfigurationManager.AppSettings["WVD.Token.Retention.WVD2.Days"] ?? "29");
                    // The scale set path derives the token lifetime from the setting
                    // WVD.Token.Retention.WVD2.Days, defaulting to 29. It passes two thirds of it
                    // as the next argument, using integer division, so 29 gives 58 / 3 = 19.
                    WVD.RegistrationInfo wvdRegistration = new WVD.RegistrationInfo();
                    if (!string.IsNullOrEmpty(DataContextBinding.Rollout.HostPool.TenantGroupName))
                    {
                        // This is a verbatim string, so the marker compared is the literal text
                        // with two backslashes on each side of WVD2. Any other non-empty group
                        // name is treated as a classic host pool.
                        if (DataContextBinding.Rollout.HostPool.TenantGroupName == @"\\WVD2\\")  //wvd2
                        {
                            // For newer host pools the selected entry carries the host pool's
                            // resource ID in TenantName, and it is matched against the cached Id.
                            // If nothing matches, hostPool is null, and the member accesses below
                            // throw into the outer catch.
                            var hostPool = WVD.Wvd2.HostPools.FirstOrDefault(n => n.Id == DataContextBinding.Rollout.HostPool.TenantName);

                            var wvd2Registration = WVD.GetWvd2SessionHostRegistration(hostPool, tokenRetentionDays, (tokenRetentionDays * 2) / 3, false);

                            // The explicit cast of the nullable ExpirationTime throws if the
                            // registration has no expiration. That exception is also handled by
                            // the outer catch.
                            wvdRegistration.ExpirationTime = (DateTime)wvd2Registration.ExpirationTime;
                            wvdRegistration.HostPoolName = hostPool.Name;
                            // Packs the model marker, the subscription and the resource group of
                            // the host pool into one colon-separated string,
                            // "WVD2:<subscription>:<resource group>", for the deployment helpers.
                            wvdRegistration.TenantGroupName = "WVD2:" + WVD.GetSubscriptionFromResourceId(hostPool.Id) + ":" + WVD.GetResourceGroupFromResourceId(hostPool.Id);
                            wvdRegistration.Token = wvd2Registration.Token;
                            wvdRegistration.TenantName = WVD.GetResourceGroupNameFromResourceId(hostPool.Id);

                            // Matching tags are appended with a leading separator. Two matching
                            // tags with values a and b give ";a;b", and no matches leave the empty
                            // string, as does a host pool without tags.
                            foreach (var tag in hostPool?.Tags ?? new Dictionary<string, object>())
                            {
                                // Prefix match, so every tag whose key starts with this text
                                // contributes its trimmed value to writeOnceLogAnalytics, in
                                // dictionary enumeration order.
                                if (tag.Key.StartsWith("WVD.Default.ASG."))
                                {
                                    writeOnceLogAnalytics = writeOnceLogAnalytics + ";" + tag.Value.ToString().Trim();
                                }
                                if (tag.Key.StartsWith("WVD.Default.LBPool."))
                                {
                                    writeOnceSepagoMonitor = writeOnceSepagoMonitor + ";" + tag.Value.ToString().Trim();
                                }
                            }

                            /***************** Azure Monitor *****************/

                            if (DataContextBinding.Rollout.UseHostPoolLogAnalyticsForAzMonitor)
                            {
                                Log.Info("Try to get log analytics workspace from host pool");
                                // Looks for a workspace through the host pool's diagnostic
                                // settings. The ID and key are set together, and only when a
                                // non-empty primary shared key comes back. A missing workspace
                                // leaves both null, and deployment then proceeds without them.
                                var logAnalyticsWorkspace = await WVD.GetLogAnalyticsFromDiagnosticSettings(hostPool.Id);
                                if (logAnalyticsWorkspace != null)
                                {
                                    var workspaceKeys = await WVD.GetKeysForLogAnalyticsWorkspaceAsync(logAnalyticsWorkspace.id);
                                    if (workspaceKeys != null && !string.IsNullOrEmpty(workspaceKeys.primarySharedKey))
                                    {
                                        logAnalyticsWorkspaceId = logAnalyticsWorkspace?.properties?.customerId;
                                        logAnalyticsWorkspaceSharedKey = workspaceKeys.primarySharedKey;
                                    }
                                }
                            }

                            /***************** sepago *****************/

                            if (DataContextBinding.Rollout.UseHostPoolLogAnalyticsForPririvoMonitor)
                            {
                                // On the scale set path the second monitoring option only logs a
                                // warning. No workspace is looked up, and none is passed to
                                // AddScaleSetFromImage.
                                Log.Warning("Please include sepago Azure Monitor in the template image");
                            }
                        }
                        else //wvd fall / classic
                        {
                            // The classic registration is built directly from the selected host
                            // pool object, with the same lifetime arguments as above. Only this
                            // branch can leave wvdRegistration null.
                            wvdRegistration = WVD.GetRdsSessionHostRegistration(DataContextBinding.Rollout.HostPool, tokenRetentionDays, (tokenRetentionDays * 2) / 3, false);

                            /***************** Azure Monitor *****************/

                            if (DataContextBinding.Rollout.UseHostPoolLogAnalyticsForAzMonitor)
                            {
                                Log.Warning("Installing Azure Monitor for a WVD Fall / Classic environment is currently not implemented");
                            }
                        }

                        // A null registration stops the rollout before anything is created. Any
                        // message about the failure is left to the registration helper.
                        if (wvdRegistration == null)
                            return;
                    }
                    else
                    {
                        // Used when no host pool is selected. The VMs are domain-joined but get an
                        // empty token, a never-expiring date and "-" as the host pool and group
                        // names. TenantName is left unset.
                        wvdRegistration.Token = "";
                        wvdRegistration.ExpirationTime = DateTime.MaxValue;
                        wvdRegistration.HostPoolName = "-";
                        wvdRegistration.TenantGroupName = "-";

                        Log.Info("Rolling out domain-joined scale set instance(s) without joining WVD");
                    }

                    // A scale set is created under the entered name as is. The virtual machine
                    // path instead derives one name per machine.
                    string virtualMachineScaleSetName = DataContextBinding.Rollout.VmName;

                    // Snapshot mode has no scale set equivalent. It only logs a warning, and the
                    // handler then finishes normally without deploying.
                    if (DataContextBinding.Rollout.CustomVmMode) //snapshot
                    {
                        Log.Warning("This operation is not supported with Scale Sets");
                    }
                    else
                    {
                        if (DataContextBinding.Rollout.CustomImageMode) //custom image
                        {
                            // The two calls differ only in the image source: the selected gallery
                            // image version here, and the marketplace image below. Count sets the
                            // number of instances, and the host pool tag values go in as
                            // writeOnceLogAnalytics.
                            WVD.AddScaleSetFromImage(virtualMachineScaleSetName, vmScaleSetSize, DataContextBinding.Rollout.ResourceGroup.IResourceGroupObj, DataContextBinding.Rollout.GalleryImage, storageAccountType, DataContextBinding.Rollout.LocalAdminName, DataContextBinding.Rollout.LocalAdminPassword, DataContextBinding.DeploymentTags, WVD.VirtualAvSetNameForZones, DataContextBinding.Rollout.AvSet, DataContextBinding.Rollout.DomainJoinUserName, DataContextBinding.Rollout.DomainJoinUserPassword, DataContextBinding.Rollout.DomainJoinOu, DataContextBinding.Rollout.DomainFqdn, WVD.TenantId, logAnalyticsWorkspaceId, logAnalyticsWorkspaceSharedKey, DataContextBinding.Rollout.IsLicenseTypeClient, wvdRegistration, DataContextBinding.Rollout.Subnet.ISubnetObj, DataContextBinding.Rollout.Count, false, writeOnceLogAnalytics);
                        }
                        else //platform marketplace image
                        {
                            WVD.AddScaleSetFromImage(virtualMachineScaleSetName, vmScaleSetSize, DataContextBinding.Rollout.ResourceGroup.IResourceGroupObj, DataContextBinding.Rollout.Image, storageAccountType, DataContextBinding.Rollout.LocalAdminName, DataContextBinding.Rollout.LocalAdminPassword, DataContextBinding.DeploymentTags, WVD.VirtualAvSetNameForZones, DataContextBinding.Rollout.AvSet, DataContextBinding.Rollout.DomainJoinUserName, DataContextBinding.Rollout.DomainJoinUserPassword, DataContextBinding.Rollout.DomainJoinOu, DataContextBinding.Rollout.DomainFqdn, WVD.TenantId, logAnalyticsWorkspaceId, logAnalyticsWorkspaceSharedKey, DataContextBinding.Rollout.IsLicenseTypeClient, wvdRegistration, DataContextBinding.Rollout.Subnet.ISubnetObj, DataContextBinding.Rollout.Count, false, writeOnceLogAnalytics);
                        }
                    }
                }
                else
                {
                    // On this path the registration is requested with fixed arguments 3 and 1,
                    // instead of the configured retention the scale set path uses.
                    var vmSize = (VirtualMachineSizeTypes)DataContextBinding.Rollout.VmSize.GetValue(this);

                    //Provision WVD Host Pool / Workspace Registration

                    WVD.RegistrationInfo wvdRegistration = new WVD.RegistrationInfo();
                    // Declared outside the if so that the tag loop further down can read the
                    // matched host pool.
                    WVD.V2.HostPool hostPool = null;
                    if (!string.IsNullOrEmpty(DataContextBinding.Rollout.HostPool.TenantGroupName))
                    {
                        if (DataContextBinding.Rollout.HostPool.TenantGroupName == @"\\WVD2\\")  //wvd2
                        {
                            hostPool = WVD.Wvd2.HostPools.FirstOrDefault(n => n.Id == DataContextBinding.Rollout.HostPool.TenantName);

                            var wvd2Registration = WVD.GetWvd2SessionHostRegistration(hostPool, 3, 1, false);

                            wvdRegistration.ExpirationTime = (DateTime)wvd2Registration.ExpirationTime;
                            wvdRegistration.HostPoolName = hostPool.Name;
                            wvdRegistration.TenantGroupName = "WVD2:" + WVD.GetSubscriptionFromResourceId(hostPool.Id) + ":" + WVD.GetResourceGroupFromResourceId(hostPool.Id);
                            wvdRegistration.Token = wvd2Registration.Token;
                            wvdRegistration.TenantName = WVD.GetResourceGroupNameFromResourceId(hostPool.Id);

                            /***************** Azure Monitor *****************/

                            if (DataContextBinding.Rollout.UseHostPoolLogAnalyticsForAzMonitor)
                            {
                                Log.Info("Try to get log analytics workspace from host pool");
                                var logAnalyticsWorkspace = await WVD.GetLogAnalyticsFromDiagnosticSettings(hostPool.Id);
                                if (logAnalyticsWorkspace != null)
                                {
                                    var workspaceKeys = await WVD.GetKeysForLogAnalyticsWorkspaceAsync(logAnalyticsWorkspace.id);
                                    if (workspaceKeys != null && !string.IsNullOrEmpty(workspaceKeys.primarySharedKey))
                                    {
                                        logAnalyticsWorkspaceId = logAnalyticsWorkspace?.properties?.customerId;
                                        logAnalyticsWorkspaceSharedKey = workspaceKeys.primarySharedKey;
                                    }
                                }
                            }

                            /***************** sepago *****************/

                            if (DataContextBinding.Rollout.UseHostPoolLogAnalyticsForPririvoMonitor)
                            {
                                // The settings are read from the current user's Rollout\Default
                                // key. The key is created if it is missing, so later reads return
                                // the supplied "" defaults instead of failing.
                                Log.Info("Try to get sepago configuration from registry");
                                string sepagoWorkspaceResourceId = "";
                                string keyPath = WVD.RegKeyPath + @"\Rollout\Default";
                                // The using declaration disposes the key when the enclosing
                                // monitoring block ends.
                                using var key = Registry.CurrentUser.OpenSubKey(keyPath) ?? Registry.CurrentUser.CreateSubKey(keyPath);
                                try
                                {
                                    // If a value is stored with a non-string type, the cast
                                    // throws. The empty catch below then swallows it, keeping
                                    // whatever was read before the failure.
                                    sepagoLicense = (string)key.GetValue("LogAnalyticsCustomSetting01", "");
                                    sepagoWorkspaceResourceId = (string)key.GetValue("LogAnalyticsDefaultPririvoMonitorWorkspace", "");

                                    // Only when no workspace is configured does the handler ask
                                    // the user through a modal dialog. If the user cancels, both
                                    // values stay as read, and no second workspace is used.
                                    if (string.IsNullOrEmpty(sepagoWorkspaceResourceId))
                                    {
                                        var dialogWorkspace = new CustomLogAnalytics();
                                        dialogWorkspace.ShowDialog();
                                        if (dialogWorkspace.ReturnOk)
                                        {
                                            sepagoWorkspaceResourceId = dialogWorkspace.LogAnalyticsWorkspace?.Id;
                                            sepagoLicense = dialogWorkspace.LicenseKey;
                                        }
                                    }
                                }
                                catch { }

                                if (!string.IsNullOrEmpty(sepagoWorkspaceResourceId))
                                {
                                    // The workspace is fetched first, to read its customerId. The
                                    // keys are then requested with the same resource ID, and the
                                    // ID and key are set only together, when a non-empty primary
                                    // key exists.
                                    var sepagoLogAnalyticsWorkspace = await WVD.GetLogAnalyticsWorkspaceAsync(sepagoWorkspaceResourceId);
                                    if (sepagoLogAnalyticsWorkspace != null)
                                    {
                                        var workspaceKeys = await WVD.GetKeysForLogAnalyticsWorkspaceAsync(sepagoWorkspaceResourceId);
                                        if (workspaceKeys != null && !string.IsNullOrEmpty(workspaceKeys.primarySharedKey))
                                        {
                                            sepagoLogAnalyticsWorkspaceId = sepagoLogAnalyticsWorkspace?.properties?.customerId;
                                            sepagoLogAnalyticsWorkspaceSharedKey = workspaceKeys.primarySharedKey;
                                        }
                                    }
                                }
                            }

                            // Unlike the scale set path, this loop also reads key vault and second
                            // NIC settings. ASG values are appended without trimming here, in the
                            // same ";a;b" form.
                            if (hostPool?.Tags != null)
                            {
                                foreach (var tag in hostPool.Tags)
                                {
                                    if (tag.Key.StartsWith("WVD.Default.ASG."))
                                    {
                                        writeOnceLogAnalytics = writeOnceLogAnalytics + ";" + tag.Value.ToString();
                                    }
                                    if (tag.Key.StartsWith("WVD.Default.LBPool."))
                                    {
                                        writeOnceSepagoMonitor = writeOnceSepagoMonitor + ";" + tag.Value.ToString().Trim();
                                    }
                                    // Prefix matches on single-value settings overwrite each
                                    // other, so when several tags match, the last one in
                                    // enumeration order wins.
                                    if (tag.Key.StartsWith("WVD.Default.KeyVault.Id"))
                                    {
                                        keyVaultId = tag.Value.ToString();
                                    }
                                    if (tag.Key.StartsWith("WVD.Default.KeyVault.KeyUri"))
                                    {
                                        keyVaultKeyUri = tag.Value.ToString();
                                    }
                                    // The value of any tag starting with WVD.Default.VM.2ndNic is
                                    // passed to the VM helper in the enableIaasAv argument.
                                    if (tag.Key.StartsWith("WVD.Default.VM.2ndNic"))
                                    {
                                        enableIaasAv = tag.Value.ToString();
                                    }
                                }
                            }
                        }
                        else //wvd fall
                        {
                            // The classic registration uses the same fixed 3 and 1 arguments as
                            // the newer path on this branch.
                            wvdRegistration = WVD.GetRdsSessionHostRegistration(DataContextBinding.Rollout.HostPool, 3, 1, false);

                            /***************** Azure Monitor *****************/

                            if (DataContextBinding.Rollout.UseHostPoolLogAnalyticsForAzMonitor)
                            {
                                Log.Warning("Installing Azure Monitor for a WVD Fall / Classic environment is currently not implemented");
                            }
                        }

                        // Stops before a snapshot is taken or any VM is created if the
                        // registration could not be built.
                        if (wvdRegistration == null)
                            return;
                    }
                    else
                    {
                        wvdRegistration.Token = "";
                        wvdRegistration.ExpirationTime = DateTime.MaxValue;
                        wvdRegistration.HostPoolName = "-";
                        wvdRegistration.TenantGroupName = "-";

                        Log.Info("Rolling out domain-joined virtual machine(s) without joining WVD");
                    }

                    ISnapshot vmSnapShot = null;
                    if (DataContextBinding.Rollout.CustomVmMode)
                    {
                        // Snapshot mode first copies the selected source VM, and every new VM is
                        // built from that one snapshot. A null snapshot ends the rollout silently
                        // here.
                        vmSnapShot = await WVD.CreateSnapShotFromVmAsync(DataContextBinding.Rollout.Vm.Id);

                        if (vmSnapShot == null)
                            return;
                    }

                    List<Task> tasks = new List<Task>();
                    // With a Count of 0 no VM is created. In snapshot mode the empty task list
                    // then completes at once, and the snapshot is deleted straight away.
                    for (int i = 0; i < DataContextBinding.Rollout.Count; i++)
                    {
                        // Each iteration asks for a name for index i, based on the entered name
                        // and the subscription of the target resource group.
                        string virtualMachineName = WVD.GetNextVmName(DataContextBinding.Rollout.VmName, WVD.GetSubscriptionFromResourceId(DataContextBinding.Rollout.ResourceGroup.IResourceGroupObj.Id), i);
                        if (DataContextBinding.Rollout.CustomVmMode)
                        {
                            // Only this branch keeps the returned task, because the snapshot must
                            // outlive every creation that reads from it.
                            tasks.Add(WVD.CreateVmFromImageAsync(virtualMachineName, vmSnapShot, DataContextBinding.Rollout.ResourceGroup.IResourceGroupObj, DataContextBinding.Rollout.Subnet.ISubnetObj, DataContextBinding.Rollout.LocalAdminName, DataContextBinding.Rollout.LocalAdminPassword, storageAccountType, vmSize, DataContextBinding.Rollout.DomainJoinUserName, DataContextBinding.Rollout.DomainJoinUserPassword, DataContextBinding.Rollout.DomainJoinOu, DataContextBinding.Rollout.DomainFqdn, wvdRegistration, DataContextBinding.Rollout.IsLicenseTypeClient, DataContextBinding.Rollout.DiskSizeInGb, DataContextBinding.Rollout.AvSet, DataContextBinding.DeploymentTags, writeOnceLogAnalytics, DataContextBinding.Rollout.IsNetworkAccelerated, DataContextBinding.Rollout.AadOnly, DataContextBinding.Rollout.DownloadAgent, DataContextBinding.Rollout.RegisterMem, DataContextBinding.Rollout.EnableSecureBoot, DataContextBinding.Rollout.EnableHibernation, writeOnceSepagoMonitor, logAnalyticsWorkspaceId, logAnalyticsWorkspaceSharedKey, sepagoLogAnalyticsWorkspaceId, sepagoLogAnalyticsWorkspaceSharedKey, sepagoLicense, keyVaultId, keyVaultKeyUri, enableIaasAv, false));
                        }
                        else if (DataContextBinding.Rollout.CustomImageMode)
                        {
                            // Same arguments as the snapshot branch except the image source, which
                            // here is the selected gallery image version.
                            WVD.CreateVmFromImageAsync(virtualMachineName, DataContextBinding.Rollout.GalleryImage, DataContextBinding.Rollout.ResourceGroup.IResourceGroupObj, DataContextBinding.Rollout.Subnet.ISubnetObj, DataContextBinding.Rollout.LocalAdminName, DataContextBinding.Rollout.LocalAdminPassword, storageAccountType, vmSize, DataContextBinding.Rollout.DomainJoinUserName, DataContextBinding.Rollout.DomainJoinUserPassword, DataContextBinding.Rollout.DomainJoinOu, DataContextBinding.Rollout.DomainFqdn, wvdRegistration, DataContextBinding.Rollout.IsLicenseTypeClient, DataContextBinding.Rollout.DiskSizeInGb, DataContextBinding.Rollout.AvSet, DataContextBinding.DeploymentTags, writeOnceLogAnalytics, DataContextBinding.Rollout.IsNetworkAccelerated, DataContextBinding.Rollout.AadOnly, DataContextBinding.Rollout.DownloadAgent, DataContextBinding.Rollout.RegisterMem, DataContextBinding.Rollout.EnableSecureBoot, DataContextBinding.Rollout.EnableHibernation, writeOnceSepagoMonitor, logAnalyticsWorkspaceId, logAnalyticsWorkspaceSharedKey, sepagoLogAnalyticsWorkspaceId, sepagoLogAnalyticsWorkspaceSharedKey, sepagoLicense, keyVaultId, keyVaultKeyUri, enableIaasAv, false);
                        }
                        else //platform marketplace image
                        {
                            // Same arguments again, with the marketplace image as the source.
                            WVD.CreateVmFromImageAsync(virtualMachineName, DataContextBinding.Rollout.Image, DataContextBinding.Rollout.ResourceGroup.IResourceGroupObj, DataContextBinding.Rollout.Subnet.ISubnetObj, DataContextBinding.Rollout.LocalAdminName, DataContextBinding.Rollout.LocalAdminPassword, storageAccountType, vmSize, DataContextBinding.Rollout.DomainJoinUserName, DataContextBinding.Rollout.DomainJoinUserPassword, DataContextBinding.Rollout.DomainJoinOu, DataContextBinding.Rollout.DomainFqdn, wvdRegistration, DataContextBinding.Rollout.IsLicenseTypeClient, DataContextBinding.Rollout.DiskSizeInGb, DataContextBinding.Rollout.AvSet, DataContextBinding.DeploymentTags, writeOnceLogAnalytics, DataContextBinding.Rollout.IsNetworkAccelerated, DataContextBinding.Rollout.AadOnly, DataContextBinding.Rollout.DownloadAgent, DataContextBinding.Rollout.RegisterMem, DataContextBinding.Rollout.EnableSecureBoot, DataContextBinding.Rollout.EnableHibernation, writeOnceSepagoMonitor, logAnalyticsWorkspaceId, logAnalyticsWorkspaceSharedKey, sepagoLogAnalyticsWorkspaceId, sepagoLogAnalyticsWorkspaceSharedKey, sepagoLicense, keyVaultId, keyVaultKeyUri, enableIaasAv, false);
                        }

                        // The pause follows every iteration once Count exceeds 20, including the
                        // last one. For example, 30 VMs add 30 × 2.5 s = 75 s before the loop
                        // ends.
                        if (DataContextBinding.Rollout.Count > 20)
                            await Task.Delay(2500); //wait a couple seconds before continuing to spawn new VMs to not exhaust system resources
                    }

                    // In snapshot mode the snapshot is deleted only after every creation task
                    // collected above has finished.
                    if (DataContextBinding.Rollout.CustomVmMode && vmSnapShot != null)
                    {
                        await Task.WhenAll(tasks.ToArray()); //wait for all VMs to be created

                        await WVD.DeleteSnapShotAsync(vmSnapShot);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The selections already written to the
                // registry stay in place.
                Log.Error($"Rollout failed: {ex.Message}");
            }
        }
    }
}
