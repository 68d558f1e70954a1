/*
 * Event handlers for bulk actions on four grids: Azure Virtual Desktop session hosts, open Azure
 * Files handles, Azure virtual machines, and user sessions. Most handlers walk the grid's default
 * collection view, act only on rows whose IsChecked is true, and often ask for confirmation first.
 * Each checked row is handed to a helper that calls Azure; several of these helpers are started
 * without being awaited. The text filter handlers set a predicate on the same default view the
 * bulk actions enumerate, so rows hidden by a filter are skipped even when checked. Grids are
 * refreshed by setting ItemsSource to null and then assigning a new list.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Graph.RBAC.Fluent;
using Microsoft.Azure.Management.Graph.RBAC.Fluent.Models;
using Microsoft.Azure.Management.KeyVault.Fluent;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.Network.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Microsoft.Rest.Azure;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static WVDAdmin.WVD;
using static WVDAdmin.WVD.V2;
using SortDescription = System.ComponentModel.SortDescription;
using SessionHost = WVDAdmin.WVD.V2.SessionHost;
using UserSession = WVDAdmin.WVD.V2.UserSession;
using Microsoft.Azure.Management.Fluent;
using Azure.ResourceManager.Compute;
using System.Security.Cryptography.X509Certificates;
using Azure.ResourceManager.ResourceGraph;
using Azure.ResourceManager.ResourceGraph.Models;
using System.Windows.Markup;

namespace WVDAdmin
{
    public partial class MainWindow
    {
        /// <summary>
        /// Yes deletes each checked host's VM and removes its host pool registration. No removes
        /// only the registration, and Cancel does nothing. The count of checked rows is used only
        /// in the prompt text.
        /// </summary>
        private async void RemoveSessionHostFromListV2(object sender, RoutedEventArgs e)
        {
            var numberChecked = 0;

            // Enumerating the default view yields only rows that pass the current filter, so
            // checked rows hidden by a filter are neither counted nor removed.
            foreach (var item in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
                if (((SessionHost) item).IsChecked)
                    numberChecked++;

            var mb = MessageBox.Show($"Would you like to delete the {numberChecked} Azure VM(s) at the same time?", "Delete Azure vm as well?",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            // Both Yes and No reach the loop. The dialog result only decides whether the Azure VM
            // is deleted as well.
            if (mb != MessageBoxResult.Cancel)
                foreach (SessionHost? s in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
                {
                    if (s == null)
                        continue;
                    
                    if (!s.IsChecked) 
                        continue;

                    // A standalone VM is looked up first. Only when Item1 is null is the host
                    // tried as a scale set instance, and the true argument marks that case for the
                    // delete.
                    var azureVmTuple = GetAzVirtualMachine(s);
                    if (azureVmTuple.Item1 != null!)
                    {
                        // The VM deletion is not awaited, so removal of the registration below
                        // starts while the deletion is still running.
                        if (mb == MessageBoxResult.Yes)
                            RemoveAzVmAsync(azureVmTuple.Item1);
                    }
                    else
                    {
                        var azScaleSetVmTuple = GetAzScaleSetInstance(s);
                        if (azScaleSetVmTuple.Item1 != null! && mb == MessageBoxResult.Yes)
                            RemoveAzVmAsync(azScaleSetVmTuple.Item1, true);
                    }

                    // RemoveRestSessionHost reports success as a bool. Only on success is the host
                    // dropped from the schema and the grid rebuilt.
                    if (RemoveRestSessionHost(s))
                    {
                        RemoveItemFromSchemaV2(s.Id);

                        Log.Info("Resource removed");

                        // Clearing ItemsSource first forces the grid to rebind. Hosts are kept
                        // only if their Id begins with the host pool text plus a slash, ignoring
                        // case. For pool "hp1", "HP1/host-0" matches but "hp10/host-0" does not.
                        DgHostsV2.ItemsSource = null;
                        DgHostsV2.ItemsSource = Wvd2.SessionHosts
                            .Where(n => n.Id.StartsWith($"{TbHostHostPoolV2.Text}/", StringComparison.CurrentCultureIgnoreCase)).ToList();
                    }
                    else
                    {
                        Log.Error("Resource could not be removed");
                    }
                }
        }

        /// <summary>
        /// Runs the script selected in the combo box on every checked session host. The script's
        /// SpecialType picks which dialog gathers input and what argument string RunScriptOnVm
        /// receives, together with the VM id, script path and a log file name.
        /// </summary>
        private async void CustomScriptSessionHostFromListV2(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception in the branches below, including from this cast or a null
                // selection, is caught at the end and logged with its message only.
                var customScript = (CustomScript) CoCustomScriptSessionHostFromListV2.SelectedItem;

                // InitializeData is awaited before ShowDialog so the selector has its data when
                // the modal dialog opens. The chosen Ids become the script argument.
                if (customScript.SpecialType == "DesktopInstallerScript")
                {
                    var asd = new AppSelector();
                    await asd.InitializeData();
                    asd.ShowDialog();

                    if (!asd.ReturnOk) 
                        return;
                    
                    foreach (SessionHost? s in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
                        if (s.IsChecked)
                            RunScriptOnVm(s?.Properties?.VirtualMachineId, customScript.FilePath, "WVD.AppInstaller.log", asd.Ids);
                }
                else if (customScript.SpecialType == "ParameterStringScript")
                {
                    // The text the user types becomes the script argument, with an empty string
                    // used when Parameter is null.
                    var asd = new AskForParameter($"Would you like run '{customScript.Name}' on all selected virtual machines?\n\nDescription:\n{customScript.Description}\n");
                    asd.ShowDialog();

                    if (!asd.ReturnOk)
                        return;
                    
                    foreach (SessionHost? s in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
                        if (s.IsChecked)
                            RunScriptOnVm(s?.Properties?.VirtualMachineId, customScript.FilePath, "WVD.AzureMonitor4WVD-pririvo.log", asd?.Parameter ?? "");
                }
                else if (customScript.SpecialType == "EnableHibernation")
                {
                    var hint = $"Would you like run '{customScript.Name}' on all selected virtual machines?\n\nDescription:\n{customScript.Description}\n";
                    var mb = MessageBox.Show(hint, customScript?.Name ?? "", MessageBoxButton.OKCancel, MessageBoxImage.Question);

                    if (mb != MessageBoxResult.OK)
                        return;

                    // EnableHibernation takes a VmShortInfo, so one is built from the host's short
                    // name, resource id and VM id. This matches the rows of the VM grid.
                    foreach (SessionHost? s in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
                        if (s.IsChecked)
                            EnableHibernation(new VmShortInfo
                            {
                                Name = s.ShortName,
                                Id = s.Properties.ResourceId,
                                VmId = s.Properties.VirtualMachineId
                            }, customScript.FilePath);
                }
                else if (customScript.SpecialType == "pririvoAzureMonitor")
                {
                    // The user picks a Log Analytics workspace and enters a license key. Both the
                    // shared keys and the workspace details are fetched by the workspace Id, and
                    // if either comes back null nothing is run on any host.
                    var caw = new CustomLogAnalytics();
                    caw.ShowDialog();

                    if (!caw.ReturnOk || caw.LogAnalyticsWorkspace == null)
                        return;
                    
                    var keys = await GetKeysForLogAnalyticsWorkspaceAsync(caw.LogAnalyticsWorkspace.Id);
                    var workspace = await GetLogAnalyticsWorkspaceAsync(caw.LogAnalyticsWorkspace.Id);

                    if (keys == null || workspace == null)
                        return;
                    
                    // The argument joins three values with semicolons: customer id, primary shared
                    // key and license key, for example "c1;k1;L1".
                    foreach (SessionHost? s in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
                        if (s.IsChecked)
                            RunScriptOnVm(s?.Properties?.VirtualMachineId, customScript.FilePath,
                                "WVD.AzureMonitor4WVD-pririvo.log",
                                $"{workspace.properties.customerId};{keys.primarySharedKey};{caw.LicenseKey}");
                }
                else
                {
                    // Scripts with any other SpecialType get a plain confirmation and an empty
                    // argument.
                    var hint = $"Would you like run '{customScript.Name}' on all selected session hosts?\n\nDescription:\n{customScript.Description}\n";
                    var mb = MessageBox.Show(hint, customScript?.Name ?? "", MessageBoxButton.OKCancel, MessageBoxImage.Question);

                    if (mb == MessageBoxResult.Cancel) 
                        return;

                    foreach (SessionHost? s in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
                        if (s.IsChecked)
                            RunScriptOnVm(s?.Properties?.VirtualMachineId, customScript.FilePath, "WVD.Custom.log", "");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"An error has been raised: {ex.Message}");
            }
        }

        /// <summary>
        /// Lists the shares of the storage account named in TbFsh, then queries each share's open
        /// handles one share at a time and merges them into one handler object. Handles with an
        /// empty Path are dropped. When the share list is null or empty, the grid is bound to the
        /// handle list of the freshly created handler.
        /// </summary>
        private async void RefreshHandlesFromList(object sender, RoutedEventArgs e)
        {
            var sharesList = await GetSharesFromFileStorageAsync(TbFsh?.Text);

            var handles = new AzureFilesHandler();

            if (sharesList != null && sharesList.Shares.Share.Any())
                foreach (var share in sharesList.Shares.Share)
                {
                    var item = await GetHandlesFromFileShareAsync(TbFsh?.Text, share.Name);
                    if (item != null && item.Entries.Handle.Any())
                        handles.Entries.Handle.AddRange(item.Entries.Handle.Where(n => !string.IsNullOrEmpty(n.Path)));
                }

            DgFsh.ItemsSource = null;
            DgFsh.ItemsSource = handles?.Entries?.Handle;
        }

        /// <summary>
        /// Closes the checked handles one after another, awaiting each call. The grid is not
        /// reloaded here, so closed handles stay listed until the next refresh.
        /// </summary>
        private async void TerminateHandlesFromList(object sender, RoutedEventArgs e)
        {
            foreach (AzureFilesHandler.Handle? h in CollectionViewSource.GetDefaultView(DgFsh.ItemsSource))
                if (h.IsChecked)
                    await CloseHandlesFromFileShareAsync(TbFsh.Text, h);
        }

        /// <summary>
        /// Filters handles by share name, path or client IP, case-insensitively through ToUpper. A
        /// null share name counts as an empty string, and empty filter text removes the filter.
        /// </summary>
        private void TxtFilterHandlesChanged(object sender, TextChangedEventArgs e)
        {
            var filter = TbFshFilter.Text;

            var c = CollectionViewSource.GetDefaultView(DgFsh.ItemsSource);

            if (string.IsNullOrEmpty(filter))
            {
                c.Filter = null;
            }
            else
            {
                c.Filter = o =>
                {
                    var h = o as AzureFilesHandler.Handle;
                    return (h.ShareName ?? "").ToUpper().Contains(filter.ToUpper()) ||
                           h.Path.ToUpper().Contains(filter.ToUpper()) ||
                           h.ClientIp.ToUpper().Contains(filter.ToUpper());
                };
            }
        }

        /// <summary>
        /// Shows the wait cursor while the stored resource graph query runs, then restores the
        /// previous cursor. The grid is rebound only when the result is not null, so a null result
        /// leaves the previous rows visible.
        /// </summary>
        private async void RefreshVmInfosFromList(object sender, RoutedEventArgs e)
        {
            var oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            var queryContent = _vmShortInfoQuery;
            AzRes.VmShortInfos = await ResourceGraph.QueryResourceGraph<VmShortInfo>(queryContent);

            if (AzRes.VmShortInfos != null)
                DgVms.ItemsSource = AzRes.VmShortInfos;

            Mouse.OverrideCursor = oldCursor;
        }

        /// <summary>
        /// ChangeAzVmPowerStateAsync is given a VM object here, so each checked row is matched
        /// against AzRes.Vms by VMId. Rows with no match there are skipped without a message. The
        /// power changes are not awaited.
        /// </summary>
        private async void StartVmsFromList(object sender, RoutedEventArgs e)
        {
            var count = 0;
            foreach (VmShortInfo c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                if (c.IsChecked)
                    count++;

            if (MessageBox.Show($"Would you like to start the {count} selected hosts?", "Start hosts?", MessageBoxButton.OKCancel,
                     MessageBoxImage.Question) == MessageBoxResult.Cancel)
                 return;
            
            foreach (VmShortInfo c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                if (c.IsChecked)
                {
                    var v = AzRes.Vms.FirstOrDefault(n => n.VMId == c.VmId);

                    if (v != null!)
                        ChangeAzVmPowerStateAsync(v, PowerState.Running);
                }
        }

        /// <summary>
        /// Deallocates each checked VM by passing its resource id directly, so no lookup in
        /// AzRes.Vms is needed. The calls are not awaited.
        /// </summary>
        private async void StopVmsFromList(object sender, RoutedEventArgs e)
        {
            var count = 0;
            foreach (VmShortInfo c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                if (c.IsChecked)
                    count++;

            if (MessageBox.Show($"Would you like to stop the {count} selected host(s)?", "Stop hosts?", MessageBoxButton.OKCancel,
                     MessageBoxImage.Question) == MessageBoxResult.Cancel)
                return;
            
            foreach (VmShortInfo c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                if (c.IsChecked)
                    ChangeAzVmPowerStateAsync(c.Id, PowerState.Deallocated);
        }

        /// <summary>
        /// Same as stopping, except the third argument is true, which the prompt describes as
        /// hibernate or stop.
        /// </summary>
        private async void HibernateVmsFromList(object sender, RoutedEventArgs e)
        {
            var count = 0;
            foreach (VmShortInfo c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                if (c.IsChecked)
                    count++;

            if (MessageBox.Show($"Would you like to hibernate or stop the {count} selected host(s)?", "Hibernate hosts?", MessageBoxButton.OKCancel,
                     MessageBoxImage.Question) == MessageBoxResult.Cancel)
                return;
            
            foreach (VmShortInfo c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                if (c.IsChecked)
                     ChangeAzVmPowerStateAsync(c.Id, PowerState.Deallocated, true);
        }

        /// <summary>
        /// Each VM object is fetched by resource id and awaited, so lookups run one at a time. The
        /// restarts themselves are started without waiting.
        /// </summary>
        private async void RestartVmsFromList(object sender, RoutedEventArgs e)
        {
            var count = 0;
            foreach (VmShortInfo c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                if (c.IsChecked)
                    count++;

            if (MessageBox.Show($"Would you like to restart the selected {count} host(s)?", "Restart hosts?", MessageBoxButton.OKCancel,
                     MessageBoxImage.Question) == MessageBoxResult.Cancel)
                return;

            foreach (VmShortInfo c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                if (c.IsChecked)
                {
                    var v = await GetVmByResourceId(c.Id);

                    if (v != null!)
                        RestartAzVmAsync(v);
                }
        }

        /// <summary>
        /// Each checked VM is fetched by resource id and then deleted without awaiting the
        /// deletion. Unlike the session host removal, there is no scale set fallback here.
        /// </summary>
        private async void RemoveVmsList(object sender, RoutedEventArgs e)
        {
            var count = 0;
            foreach (VmShortInfo c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                if (c.IsChecked)
                    count++;

            if (MessageBox.Show($"Would you like to delete the {count} selected Azure VM(s)?", "Delete Azure vms?", MessageBoxButton.OKCancel,
                     MessageBoxImage.Question) == MessageBoxResult.Cancel)
                return;

            foreach (VmShortInfo c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                if (c.IsChecked)
                {
                    var v = await GetVmByResourceId(c.Id);

                    if (v != null!)
                        RemoveAzVmAsync(v);
                }
        }

        /// <summary>
        /// Nothing happens unless the size dialog returns OK and a size was chosen. Every checked
        /// VM then gets that same size.
        /// </summary>
        private async void ChangeVmsList(object sender, RoutedEventArgs e)
        {
            var win = new SelectVmType();
            win.ShowDialog();

            if (!win.ReturnOk || win.ListItems.VmSize == null!) 
                return;
            
            foreach (VmShortInfo c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                if (c.IsChecked)
                {
                    var v = await GetVmByResourceId(c.Id);

                    if (v != null!)
                        ChangeAzVmSizeAsync(v, win.ListItems.VmSize);
                }
        }

        /// <summary>
        /// Same dispatch on SpecialType as the session host version, but keyed by each row's VmId.
        /// The hibernation branch passes the row itself because it is already a VmShortInfo.
        /// </summary>
        private async void CustomScriptVmsFromList(object sender, RoutedEventArgs e)
        {
            try
            {
                var customScript = (CustomScript) CoCustomScriptVmsFromList.SelectedItem;

                if (customScript.SpecialType == "DesktopInstallerScript")
                {
                    var asd = new AppSelector();
                    await asd.InitializeData();
                    asd.ShowDialog();

                    if (!asd.ReturnOk)
                        return;
                    
                    foreach (VmShortInfo? c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                        if (c.IsChecked)
                            RunScriptOnVm(c.VmId, customScript.FilePath, "WVD.AppInstaller.log", asd.Ids);
                }
                else if (customScript.SpecialType == "ParameterStringScript")
                {
                    var asd = new AskForParameter($"Would you like run '{customScript.Name}' on all selected virtual machines?\n\nDescription:\n{customScript.Description}\n");
                    asd.ShowDialog();

                    if (!asd.ReturnOk) 
                        return;
                    
                    foreach (VmShortInfo? c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                        if (c.IsChecked)
                            RunScriptOnVm(c.VmId, customScript.FilePath, "WVD.AzureMonitor4WVD-pririvo.log", asd?.Parameter ?? "");
                }
                else if (customScript.SpecialType == "EnableHibernation")
                {
                    var hint = $"Would you like run '{customScript.Name}' on all selected virtual machines?\n\nDescription:\n{customScript.Description}\n";
                    var mb = MessageBox.Show(hint, customScript?.Name ?? "", MessageBoxButton.OKCancel, MessageBoxImage.Question);

                    if (mb != MessageBoxResult.OK) return;
                    
                    foreach (VmShortInfo? c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                        if (c.IsChecked)
                            EnableHibernation(c, customScript.FilePath);
                }
                else if (customScript.SpecialType == "pririvoAzureMonitor")
                {
                    var caw = new CustomLogAnalytics();
                    caw.ShowDialog();

                    if (!caw.ReturnOk || caw.LogAnalyticsWorkspace == null)
                        return;
                    
                    var keys = await GetKeysForLogAnalyticsWorkspaceAsync(caw.LogAnalyticsWorkspace.Id);
                    var workspace = await GetLogAnalyticsWorkspaceAsync(caw.LogAnalyticsWorkspace.Id);

                    if (keys == null || workspace == null) 
                        return;
                    
                    foreach (VmShortInfo? c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                        if (c.IsChecked)
                            RunScriptOnVm(c.VmId, customScript.FilePath, "WVD.AzureMonitor4WVD-pririvo.log",
                                $"{workspace.properties.customerId};{keys.primarySharedKey};{caw.LicenseKey}");
                }
                else
                {
                    var hint = $"Would you like run '{customScript.Name}' on all selected virtual machines?\n\nDescription:\n{customScript.Description}\n";
                    var mb = MessageBox.Show(hint, customScript?.Name ?? "", MessageBoxButton.OKCancel, MessageBoxImage.Question);

                    if (mb == MessageBoxResult.Cancel) 
                        return;
                    
                    foreach (VmShortInfo? c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                        if (c.IsChecked)
                            RunScriptOnVm(c.VmId, customScript.FilePath, "WVD.Custom.log", "");
                }
            }
            catch (Exception ex)
            {
                // Logs the message plus the stack traces of the exception and of up to two levels
                // of inner exception.
                Log.Error($"An error has been raised: {ex.Message} {ex.StackTrace} {ex?.InnerException?.StackTrace} {ex?.InnerException?.InnerException?.StackTrace}");
            }
        }

        /// <summary>
        /// Clears IsChecked on every item of AzRes.VmShortInfos, including rows hidden by the
        /// filter. All is used only to visit each element, which is why the lambda always returns
        /// true, since All stops at the first false.
        /// </summary>
        private void UnCheckAllVms(object sender, object e)
        {
            AzRes.VmShortInfos.All(c =>
            {
                c.IsChecked = false;
                return true;
            });

            DgVms.ItemsSource = null;
            // A new list gets its own default view, so a filter set on the old view no longer
            // applies until the filter text changes again.
            DgVms.ItemsSource = AzRes.VmShortInfos.ToList();
        }

        /// <summary>
        /// Unlike UnCheckAllVms, this sets IsChecked only on rows that pass the current filter. The
        /// following rebind then drops that filter from the grid.
        /// </summary>
        private void CheckAllVms(object sender, object e)
        {
            foreach (VmShortInfo c in CollectionViewSource.GetDefaultView(DgVms.ItemsSource))
                c.IsChecked = true;

            DgVms.ItemsSource = null;
            DgVms.ItemsSource = AzRes.VmShortInfos.ToList();
        }

        /// <summary>
        /// Filter text has three modes: empty clears the filter, the keyword "!orphanhosts" (any
        /// case) picks a special view, and anything else is a substring search.
        /// </summary>
        private void TxtFilterVmsChanged(object sender, TextChangedEventArgs e)
        {
            var filter = TbVmsFilter.Text;

            var c = CollectionViewSource.GetDefaultView(DgVms.ItemsSource);

            if (string.IsNullOrEmpty(filter))
            {
                c.Filter = null;
            }
            else if (string.Equals(filter, "!orphanhosts", StringComparison.CurrentCultureIgnoreCase))
            {
                // The orphan view keeps VMs tagged as session hosts (IsSessionHostTagged == 1)
                // whose name matches no classic session host name and no V2 host ShortName,
                // ignoring case. The classic host list is built once when the filter is set, and
                // stays empty if there are no tenants.
                var classicHosts = new List<WVD.SessionHost>();

                if (RdsTenants != null && RdsTenants.Any())
                    classicHosts = RdsTenants.SelectMany(n => n.HostPools).SelectMany(m => m.SessionHosts).ToList();
                
                c.Filter = o =>
                {
                    var h = o as VmShortInfo;
                    return h.IsSessionHostTagged == 1 &&
                           classicHosts.FirstOrDefault(n => string.Equals(n.SessionHostName, h.Name, StringComparison.CurrentCultureIgnoreCase)) == null &&
                           Wvd2.SessionHosts.FirstOrDefault(n => string.Equals(n.ShortName, h.Name, StringComparison.CurrentCultureIgnoreCase)) == null;
                };
            }
            else
            {
                // A row matches if the filter text appears, ignoring case, in its name, resource
                // group, power state, size, provisioning state, VM id or location. A null name is
                // treated as empty.
                c.Filter = o =>
                {
                    var h = o as VmShortInfo;
                    return (h.Name ?? "").ToUpper().Contains(filter.ToUpper()) || h.ResourceGroup.ToUpper().Contains(filter.ToUpper()) ||
                           h.PowerState.ToUpper().Contains(filter.ToUpper()) || h.VmSize.ToUpper().Contains(filter.ToUpper()) ||
                           h.ProvisioningState.ToUpper().Contains(filter.ToUpper()) || h.VmId.ToUpper().Contains(filter.ToUpper()) ||
                           h.Location.ToUpper().Contains(filter.ToUpper());
                };
            }
        }

        /// <summary>
        /// Delegates to RefreshSessionHostsV2, passing null for both sender and event arguments.
        /// </summary>
        private async void RefreshSessionHostFromListV2(object sender, RoutedEventArgs e)
        {
            RefreshSessionHostsV2(null, null);
        }

        /// <summary>
        /// Disconnects each checked session without confirmation, awaiting each REST call before
        /// the next one starts.
        /// </summary>
        private async void DisconnectUserSessionsFromListV2(object sender, RoutedEventArgs e)
        {
            foreach (UserSession? s in CollectionViewSource.GetDefaultView(DgSessionsV2.ItemsSource))
                if (s.IsChecked)
                {
                    Log.Info($"Logging of session {s.SessionId} of user {s.Properties.UserPrincipalName} from {s.SessionHostName}");
                    await DisconnectRestUserSessionAsync(s.Id);
                }
        }

        private async void LogoffUserSessionsFromListV2(object sender, RoutedEventArgs e)
        {
            // No is the default button, so pressing Enter on the dialog does not log anyone off.
            if (MessageBox.Show("Do you want to logoff all selected users?", "Security consent", MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            
            foreach (UserSession? s2 in CollectionViewSource.GetDefaultView(DgSessionsV2.ItemsSource))
                if (s2.IsChecked)
                {
                    Log.Info($"Logging of session {s2.SessionId} of user {s2.Properties.UserPrincipalName} from {s2.SessionHostName}");
                    await LogoffRestUserSessionAsync(s2.Id);
                }
        }

        /// <summary>
        /// Works on the classic tenant model. It finds the session host whose Uuid equals _lastUid
        /// parsed as a Guid and returns silently if there is none. After one confirmation it
        /// gathers sessions with that host name, tenant, tenant group and host pool.
        /// </summary>
        private void LogoffUserSessionsForSessionHost(object sender, RoutedEventArgs e) 
        {
            var session = RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.SessionHosts).FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));

            if (session == null) 
                return;
            
            if (MessageBox.Show("Do you want to logoff all users?", "Security consent", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            
            var userSessions = RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.UserSessions).Where(c=>c.SessionHostName == session.SessionHostName && c.TenantName == session.TenantName && c.TenantGroupName == session.TenantGroupName && c.HostPoolName == session.HostPoolName).ToList();
                
            // A second prompt shows the session count and is skipped when there are no sessions.
            // The host view is refreshed afterwards whether or not anyone was logged off.
            if (userSessions.Count != 0 && MessageBox.Show($"Logoff all ({userSessions.Count}) sessions?", "Security consent", MessageBoxButton.OKCancel,
                    MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                foreach (var tmp in userSessions)
                    LogoffRdsUserMessage(tmp);

            RefreshSessionHost(null, null);
        }

    }
}
