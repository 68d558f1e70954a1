/*
 * Event handlers of the main window that act on hosts and user sessions. Most bulk actions walk
 * the checked rows of the DgHosts grid and call WVD for each one. Enable, disable and remove then
 * rebuild that grid from WVD.RdsTenants, keeping the host pool whose Uuid text equals
 * TbHostHostPool.Text. The OnChange handlers switch action buttons on only when their form in
 * DataContextBinding is complete, and copy password box contents into it. Other handlers reload
 * resources, keep deployment tags in the registry, pick icons as base64 BMP text through the shell
 * icon dialog, and filter the session grids by free text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Win32;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Logs off every session on the v2 host whose Id equals _lastUid, after two confirmations.
        /// Sessions are matched by SessionHostId, and each logoff is awaited before the next
        /// starts.
        /// </summary>
        private async void LogoffUserSessionsForSessionHostV2(object sender, RoutedEventArgs e)
        {
            var sessionHost = WVD.Wvd2.SessionHosts.FirstOrDefault(n => n.Id == _lastUid);

            // If no v2 host matches the last selected id, the handler ends without showing any
            // dialog.
            if (sessionHost == null) return;

            // No is the default button, so pressing Enter does not give consent.
            if (MessageBox.Show("Do you want to logoff all users?", "Security consent",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;

            // ToList takes a fixed snapshot, so the count shown in the second prompt is the same
            // set the loop later walks.
            var userSessions = WVD.Wvd2.UserSessions.Where(n => n.SessionHostId == sessionHost.SessionHostId).ToList();

            // With zero sessions the handler returns before the second prompt, so the user never
            // sees "Logoff all (0) sessions?".
            if (userSessions.Count == 0) return;

            // Shows the count, for example "Logoff all (3) sessions?". Only OK continues; Cancel
            // or closing the dialog does nothing.
            if (MessageBox.Show(
                    string.Format(
                        "Logoff all ({0}) sessions?",
                        userSessions.Count),
                    "Security consent", MessageBoxButton.OKCancel,
                    MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                foreach (var session in userSessions)
                    await WVD.LogoffRestUserSessionAsync(session.Id, true);
        }

        /// <summary>
        /// Switches off new logons for each checked host and writes each host through
        /// SetRdsSessionHost. Bound properties are refreshed only for writes that return true.
        /// </summary>
        private async void DisableLogonSessionHostFromList(object sender, RoutedEventArgs e)
        {
            Log.Info("Disable logons for session hosts:");

            // Walks the grid's default view rather than the raw list. Every row must be a
            // WVD.SessionHost for the cast in the foreach to succeed.
            foreach (WVD.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHosts.ItemsSource))
                if (sessionHost.IsChecked)
                {
                    // The flag is changed on the bound row object itself, and that same object is
                    // then passed to SetRdsSessionHost.
                    sessionHost.AllowNewSession = false;

                    if (WVD.SetRdsSessionHost(sessionHost))
                        DataContextBinding.PropertiesChanged();
                }

            // Clearing the source and then assigning a new list makes the grid rebuild its rows
            // from current data. If no host pool Uuid matches the text box, the grid gets an empty
            // list.
            DgHosts.ItemsSource = null;
            DgHosts.ItemsSource = WVD.RdsTenants
                .SelectMany(n => n.HostPools.Where(m => m.Uuid.ToString() == TbHostHostPool.Text)
                    .SelectMany(o => o.SessionHosts)).ToList();
        }

        /// <summary>
        /// Same flow as disabling logons, but sets AllowNewSession to true on each checked host
        /// before writing it.
        /// </summary>
        private async void EnableLogonSessionHostFromList(object sender, RoutedEventArgs e)
        {
            Log.Info("Enable logons for session hosts:");

            foreach (WVD.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHosts.ItemsSource))
                if (sessionHost.IsChecked)
                {
                    sessionHost.AllowNewSession = true;

                    if (WVD.SetRdsSessionHost(sessionHost))
                        DataContextBinding.PropertiesChanged();
                }

            // Rebuilds the grid from the host pool named by TbHostHostPool.Text, the same way as
            // after disabling.
            DgHosts.ItemsSource = null;
            DgHosts.ItemsSource = WVD.RdsTenants
                .SelectMany(n => n.HostPools.Where(m => m.Uuid.ToString() == TbHostHostPool.Text)
                    .SelectMany(o => o.SessionHosts)).ToList();
        }

        /// <summary>
        /// Logs off users on the checked hosts without any confirmation. For each checked host, it
        /// gathers sessions from the matching host pools whose SessionHostName equals the host's
        /// name, logs each one and passes it to LogoffRdsUserMessageAsync.
        /// </summary>
        private async void LogoffSessionHostFromList(object sender, RoutedEventArgs e)
        {
            foreach (WVD.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHosts.ItemsSource))
                if (sessionHost.IsChecked)
                {
                    var userSessions = WVD.RdsTenants
                        .SelectMany(n => n.HostPools.Where(m => m.Uuid.ToString() == TbHostHostPool.Text)
                            .SelectMany(o => o.UserSessions)).Where(u => u.SessionHostName == sessionHost.SessionHostName).ToList();

                    foreach (var userSession in userSessions)
                    {
                        // The null-conditional accesses mean a null session logs empty names
                        // instead of throwing here.
                        Log.Info("Logging of user " + userSession?.UserPrincipalName + " from " +
                                 userSession?.SessionHostName);

                        WVD.LogoffRdsUserMessageAsync(userSession);
                    }
                }
        }

        /// <summary>
        /// After one OK/Cancel prompt, asks WVD to bring each checked host's machine to the Running
        /// power state. Hosts are found by their azureVmId.
        /// </summary>
        private async void StartSessionHostFromList(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Would you like to start the selected hosts?", "Start hosts?",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel) return;

            foreach (WVD.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHosts.ItemsSource))
                if (sessionHost.IsChecked)
                {
                    // GetAzVmFromId returns a pair. Item1 and Item2 are tested separately, so
                    // whichever is non-null gets the request, and both do when both are set.
                    var virtualMachine = WVD.GetAzVmFromId(sessionHost.azureVmId);

                    if (virtualMachine.Item1 != null)
                        WVD.ChangeAzVmPowerStateAsync(virtualMachine.Item1, PowerState.Running);

                    if (virtualMachine.Item2 != null)
                        WVD.ChangeAzVmPowerStateAsync(virtualMachine.Item2, PowerState.Running);
                }
        }

        /// <summary>
        /// Same flow as starting, but requests PowerState.Deallocated for each non-null item of the
        /// pair.
        /// </summary>
        private async void StopSessionHostFromList(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Would you like to stop the selected hosts?", "Stop hosts?",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel) return;

            foreach (WVD.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHosts.ItemsSource))
                if (sessionHost.IsChecked)
                {
                    var virtualMachine = WVD.GetAzVmFromId(sessionHost.azureVmId);

                    if (virtualMachine.Item1 != null)
                        WVD.ChangeAzVmPowerStateAsync(virtualMachine.Item1, PowerState.Deallocated);

                    if (virtualMachine.Item2 != null)
                        WVD.ChangeAzVmPowerStateAsync(virtualMachine.Item2, PowerState.Deallocated);
                }
        }

        /// <summary>
        /// Same confirmation and pair lookup as start and stop, but calls RestartAzVmAsync for each
        /// non-null item.
        /// </summary>
        private async void RestartSessionHostFromList(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Would you like to restart the selected hosts?", "Restart hosts?",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel) return;

            foreach (WVD.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHosts.ItemsSource))
                if (sessionHost.IsChecked)
                {
                    var virtualMachine = WVD.GetAzVmFromId(sessionHost.azureVmId);

                    if (virtualMachine.Item1 != null)
                        WVD.RestartAzVmAsync(virtualMachine.Item1);

                    if (virtualMachine.Item2 != null)
                        WVD.RestartAzVmAsync(virtualMachine.Item2);
                }
        }

        /// <summary>
        /// Three answers: Yes deletes the Azure machine and removes the host, No only removes the
        /// host registration, and Cancel ends before anything changes.
        /// </summary>
        private async void RemoveSessionHostFromList(object sender, RoutedEventArgs e)
        {
            var deleteVm = MessageBox.Show("Would you like to delete the Azure vm at the same time?",
                "Delete Azure vm as well?", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (deleteVm == MessageBoxResult.Cancel) return;

            foreach (WVD.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHosts.ItemsSource))
                if (sessionHost.IsChecked && sessionHost != null)
                {
                    // Looks for a plain virtual machine first. Only when its Item1 is null does it
                    // look up a scale set instance, whose deletion passes true as the second
                    // argument.
                    var virtualMachine = WVD.GetAzVirtualMachine(sessionHost);

                    if (virtualMachine.Item1 != null)
                    {
                        if (deleteVm == MessageBoxResult.Yes)
                            WVD.RemoveAzVmAsync(virtualMachine.Item1);
                    }
                    else
                    {
                        var scaleSetInstance = WVD.GetAzScaleSetInstance(sessionHost);

                        if (scaleSetInstance.Item1 != null && deleteVm == MessageBoxResult.Yes)
                            WVD.RemoveAzVmAsync(scaleSetInstance.Item1, true);
                    }

                    // Host removal runs whatever the answer on machine deletion was. On success
                    // the host's Uuid is removed from the tree schema and the grid is rebuilt,
                    // once for each removed host.
                    if (WVD.RemoveRdsSessionHost(sessionHost))
                    {
                        WVD.RemoveItemFromSchema(sessionHost.Uuid.ToString(), true);

                        Log.Info("Resource removed");

                        DgHosts.ItemsSource = null;
                        DgHosts.ItemsSource = WVD.RdsTenants
                            .SelectMany(n => n.HostPools.Where(m => m.Uuid.ToString() == TbHostHostPool.Text)
                                .SelectMany(o => o.SessionHosts)).ToList();
                    }
                    else
                    {
                        Log.Error("Resource could not be removed");
                    }
                }
        }

        /// <summary>
        /// Runs the script chosen in the combo box on the checked hosts. SpecialType picks one of
        /// three special flows, each ending in a return; any other type gets the generic prompt at
        /// the end. Every exception is caught and only its message is logged.
        /// </summary>
        private async void CustomScriptSessionHostFromList(object sender, RoutedEventArgs e)
        {
            try
            {
                // When nothing is selected, customScript is null. Reading SpecialType then throws,
                // and the catch block logs it.
                var customScript = (CustomScript) CoCustomScriptSessionHostFromList.SelectedItem;

                if (customScript.SpecialType == "DesktopInstallerScript")
                {
                    // App installer flow: data is loaded before the modal dialog opens. Only when
                    // the dialog reports ReturnOk does each checked host's machine run the script,
                    // with the selected Ids as the argument.
                    var appSelector = new AppSelector();
                    await appSelector.InitializeData();

                    appSelector.ShowDialog();

                    if (appSelector.ReturnOk)
                        foreach (WVD.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHosts.ItemsSource))
                            if (sessionHost.IsChecked)
                                WVD.RunScriptOnVm(sessionHost.azureVmId, customScript.FilePath,
                                    "WVD.AppInstaller.log", appSelector.Ids);

                    // Returning here keeps the special flow from falling through to the generic
                    // prompt below.
                    return;
                }

                if (customScript.SpecialType == "EnableHibernation")
                {
                    // Hibernation flow: after OK, each checked host gets a VmShortInfo. Its Name
                    // is the host name up to the first dot, so "host-0.domain.local" gives
                    // "host-0". Its Id is the resolved machine's Id, or null when Item1 is null.
                    if (MessageBox.Show(
                            "Would you like run '" + customScript.Name +
                            "' on all selected virtual machines?\n\nDescription:\n" + customScript.Description + "\n",
                            customScript?.Name ?? "", MessageBoxButton.OKCancel,
                            MessageBoxImage.Question) == MessageBoxResult.OK)
                        foreach (WVD.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHosts.ItemsSource))
                            if (sessionHost.IsChecked)
                                WVD.EnableHibernation(new WVD.VmShortInfo
                                {
                                    Name = sessionHost.SessionHostName.Split('.')[0],
                                    Id = WVD.GetAzVmFromId(sessionHost.azureVmId).Item1?.Id,
                                    VmId = sessionHost.azureVmId
                                }, customScript.FilePath);

                    return;
                }

                // Log Analytics flow: runs only if the dialog returns OK with a workspace
                // selected.
                if (customScript.SpecialType == "pririvoAzureMonitor")
                {
                    var customLogAnalytics = new CustomLogAnalytics();
                    customLogAnalytics.ShowDialog();

                    if (customLogAnalytics.ReturnOk && customLogAnalytics.LogAnalyticsWorkspace != null)
                    {
                        // Keys and workspace details are fetched one after the other using the
                        // same workspace Id. Both must be non-null before any script runs.
                        var keys = await WVD.GetKeysForLogAnalyticsWorkspaceAsync(customLogAnalytics.LogAnalyticsWorkspace.Id);
                        var workspace = await WVD.GetLogAnalyticsWorkspaceAsync(customLogAnalytics.LogAnalyticsWorkspace.Id);

                        // The script argument joins customerId, primarySharedKey and LicenseKey
                        // with semicolons, for example "id;key;license", and output goes to its
                        // own log file.
                        if (keys != null && workspace != null)
                            foreach (WVD.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHosts.ItemsSource))
                                if (sessionHost.IsChecked)
                                    WVD.RunScriptOnVm(sessionHost.azureVmId, customScript.FilePath,
                                        "WVD.AzureMonitor4WVD-pririvo.log",
                                        workspace.properties.customerId + ";" + keys.primarySharedKey + ";" +
                                        customLogAnalytics.LicenseKey);
                    }

                    return;
                }

                // Generic flow: any answer other than Cancel runs the script. Each checked host
                // runs it with an empty argument string, logging to "WVD.Custom.log".
                if (MessageBox.Show(
                        "Would you like run '" + customScript.Name +
                        "' on all selected session hosts?\n\nDescription:\n" + customScript.Description + "\n",
                        customScript?.Name ?? "", MessageBoxButton.OKCancel,
                        MessageBoxImage.Question) != MessageBoxResult.Cancel)
                    foreach (WVD.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHosts.ItemsSource))
                        if (sessionHost.IsChecked)
                            WVD.RunScriptOnVm(sessionHost.azureVmId, customScript.FilePath, "WVD.Custom.log", "");
            }
            catch (Exception exception)
            {
                Log.Error("An error has been raised: " + exception.Message);
            }
        }

        /// <summary>
        /// Host data is refreshed first and awaited, then user sessions. Both calls receive null as
        /// sender and event arguments.
        /// </summary>
        private async void RefreshSessionHostFromList(object sender, RoutedEventArgs e)
        {
            await RefreshSessionHostsAsync(null, null);
            await RefreshUserSessionsAsync(null, null);
        }

        /// <summary>
        /// Disconnects each checked v2 session one at a time, awaiting each call. Sessions stay
        /// open on the host rather than being logged off.
        /// </summary>
        private async void DisconnectUserSessionsFromList(object sender, RoutedEventArgs e)
        {
            foreach (WVD.V2.UserSession session in CollectionViewSource.GetDefaultView(DgSessionsV2.ItemsSource))
                if (session.IsChecked)
                {
                    Log.Info("Logging of session " + session.SessionId + " of user " +
                             session.Properties.UserPrincipalName + " from " + session.SessionHostName);

                    await WVD.DisconnectRestUserSessionAsync(session.Id, true);
                }
        }

        /// <summary>
        /// Records one background job: raises the counter shown in the UI and returns the Guid of
        /// the new job entry. Pass that Guid to ViewBackGroundProcessesSub when the job ends, so
        /// the counter and the job list stay in step.
        /// </summary>
        public Guid ViewBackGroundProcessesAdd(string name, string description)
        {
            DataContextBinding.BackGroundProcesses++;
            DataContextBinding.PropertiesChanged();

            return DataContextBinding.Jobs.Add(name, description);
        }

        /// <summary>
        /// Ends a job started with ViewBackGroundProcessesAdd. Calling it once per Add keeps the
        /// counter from drifting below or above the real number of jobs.
        /// </summary>
        public void ViewBackGroundProcessesSub(Guid id)
        {
            DataContextBinding.BackGroundProcesses--;
            DataContextBinding.PropertiesChanged();

            DataContextBinding.Jobs.Sub(id);
        }

        /// <summary>
        /// Lets the user pick a local executable, starting in Program Files. The same path is
        /// stored as both the app path and the icon path, then the form is re-validated through
        /// GrpRemoteApp_OnChange.
        /// </summary>
        private void BrowseLocalApps(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            openFileDialog.ShowDialog();

            // A cancelled dialog leaves FileName empty, so the remote app fields stay unchanged.
            if (!string.IsNullOrEmpty(openFileDialog.FileName))
            {
                DataContextBinding.RemoteApp.FilePath = openFileDialog.FileName;
                DataContextBinding.RemoteApp.IconPath = openFileDialog.FileName;
                DataContextBinding.PropertiesChanged();
                GrpRemoteApp_OnChange(null, null);
            }
        }

        /// <summary>
        /// Same as BrowseLocalApps, but writes to the v2 remote app properties and re-validates
        /// with GrpRemoteAppV2_OnChange.
        /// </summary>
        private void BrowseLocalAppsV2(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            openFileDialog.ShowDialog();

            if (!string.IsNullOrEmpty(openFileDialog.FileName))
            {
                DataContextBinding.RemoteAppV2.Properties.FilePath = openFileDialog.FileName;
                DataContextBinding.RemoteAppV2.Properties.IconPath = openFileDialog.FileName;

                DataContextBinding.PropertiesChanged();
                GrpRemoteAppV2_OnChange(null, null);
            }
        }

        private void TextBox_TextChanged_2(object sender, TextChangedEventArgs e)
        {
        }


        /// <summary>
        /// Enables the rollout button only when every nested check passes; any failure falls
        /// through and disables it. The machine name must be set. There must be a source: a custom
        /// VM, a marketplace image outside custom image mode, or a gallery image in custom image
        /// mode. Host pool, subnet and resource group are required, plus a VM size for single
        /// machines or a scale set size for scale sets, and a storage type. Domain details are
        /// needed unless AadOnly is set, and local admin credentials are always needed.
        /// </summary>
        private void GrpRollout_OnChange(object sender, RoutedEventArgs e)
        {
            if (DataContextBinding.Rollout.VmName != "")
                if ((DataContextBinding.Rollout.CustomVmMode && DataContextBinding.Rollout.Vm != null) ||
                    (!DataContextBinding.Rollout.CustomImageMode && DataContextBinding.Rollout.Image != null) || 
                    (DataContextBinding.Rollout.CustomImageMode && DataContextBinding.Rollout.GalleryImage != null))
                    if (DataContextBinding.Rollout.HostPool != null && DataContextBinding.Rollout.Subnet != null &&
                        DataContextBinding.Rollout.ResourceGroup != null)
                        if (DataContextBinding.Rollout.VmSize?.Name != null || DataContextBinding.Rollout.IsScaleSet)
                            if (DataContextBinding.Rollout.VmScaleSetSize?.Name != null || !DataContextBinding.Rollout.IsScaleSet)
                                if (DataContextBinding.Rollout.StorageType?.Name != null)
                                    if (DataContextBinding.Rollout.AadOnly || DataContextBinding.Rollout.DomainJoinUserName != "" &&
                                        PbDomainJoinUserPassword.Password != "" && DataContextBinding.Rollout.DomainFqdn != "")
                                        if (DataContextBinding.Rollout.LocalAdminName != "" && PbLocalAdminPassword.Password != "")
                                        {
                                            // && binds tighter than ||, so AadOnly alone passes
                                            // the domain check, and then an empty domain join
                                            // password is still copied below.
                                            BtImageRollout.IsEnabled = true;

                                            // PasswordBox.Password cannot be data bound in WPF, so
                                            // the values are copied into the rollout model here,
                                            // and only once the form is valid.
                                            DataContextBinding.Rollout.DomainJoinUserPassword = PbDomainJoinUserPassword.Password;
                                            DataContextBinding.Rollout.LocalAdminPassword = PbLocalAdminPassword.Password;

                                            return;
                                        }


            // Reached whenever any check fails, including when VmName is empty.
            BtImageRollout.IsEnabled = false;
        }
        

        /// <summary>
        /// All five fields are required for a scale set update, with no Azure-AD-only alternative.
        /// The passwords are copied only when the button is enabled.
        /// </summary>
        private void GrpUpdateScaleSet_OnChange(object sender, RoutedEventArgs e)
        {
            if (DataContextBinding.UpdateScaleSet.DomainJoinUserName != "" &&
                PbUpdateScaleSetDomainJoinUserPassword.Password != "" &&
                DataContextBinding.UpdateScaleSet.LocalAdminName != "" &&
                PbUpdateScaleSetLocalAdminPassword.Password != "" &&
                DataContextBinding.UpdateScaleSet.DomainFqdn != "")
            {
                BtUpdateScaleSet.IsEnabled = true;

                DataContextBinding.UpdateScaleSet.DomainJoinUserPassword =
                    PbUpdateScaleSetDomainJoinUserPassword.Password;
                DataContextBinding.UpdateScaleSet.LocalAdminPassword =
                    PbUpdateScaleSetLocalAdminPassword.Password;
            }
            else
            {
                BtUpdateScaleSet.IsEnabled = false;
            }
        }

        /// <summary>
        /// Image capture needs a non-empty image name, a selected VM and a resource group.
        /// </summary>
        private void GrpCapture_OnChange(object sender, RoutedEventArgs e)
        {
            if (DataContextBinding.Capture.ImageName != "" && DataContextBinding.Capture.Vm != null &&
                DataContextBinding.Capture.ResourceGroup != null)
                BtCaptureImage.IsEnabled = true;
            else
                BtCaptureImage.IsEnabled = false;
        }

        /// <summary>
        ///     Hyperlink request navigation event to load documentation webpage in default browser.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // getting the path of the directory
            var assemblyPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
            // Any link starting with "http", including https, is opened as given. Any other link
            // is treated as relative to the assembly folder, so "docs\help.html" becomes the
            // assembly directory plus "\docs\help.html".
            var uriToLaunch = e.Uri.ToString();

            // check if uri comes from web or local folder
            if (!uriToLaunch.StartsWith("http"))
                uriToLaunch = assemblyPath + "\\" + uriToLaunch;

            var ps = new ProcessStartInfo(uriToLaunch);
            Process.Start(ps);
            // Marking the event handled stops the hyperlink from also trying to navigate inside
            // the window.
            e.Handled = true;
        }

        /// <summary>
        /// Starts the v1 and v2 loads before awaiting either, so they can run at the same time;
        /// each runs only when its flag is set. One catch covers both awaits, so a v1 failure skips
        /// the v2 await and the session grid update.
        /// </summary>
        private async void BtRefreshWvd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Task<bool> wvdResourcesTask = null;

                if (_v1)
                    wvdResourcesTask = WVD.GetWvdResources();

                Task<bool> wvd2ResourcesTask = null;

                if (_v2)
                    wvd2ResourcesTask = WVD.GetWvd2Resources();

                if (_v1)
                    await wvdResourcesTask;

                if (_v2)
                {
                    await wvd2ResourcesTask;

                    // Clearing the source first makes the grid re-read the session list even if it
                    // is the same collection object.
                    DgSessionsV2.ItemsSource = null;
                    DgSessionsV2.ItemsSource = WVD.Wvd2.UserSessions;
                }
            }
            catch (Exception exc)
            {
                Log.Error("Cannot load the WVD resources: " + exc.Message);
            }

            // The tree is rebuilt even after a failed load, with whatever data is present;
            // exceptions from the load are logged.
            if (_v1)
                WVD.BuildSchemaIncremental();

            if (_v2)
                WVD.TreeViewUpdateWvd2();

            // Clears any override cursor so the normal cursor returns.
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Reloads Azure resources and then rebuilds the tree. A load failure is logged, but the
        /// rebuild still runs.
        /// </summary>
        private async void BtRefreshAzure_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await WVD.GetAzureResources();
            }
            catch (Exception exc)
            {
                Log.Error("Cannot load the Azure resources: " + exc.Message);
            }

            WVD.BuildSchemaIncremental();
        }

        /// <summary>
        /// Reloads the user sessions of every host pool in the tenant stored in
        /// _lastTenantUidForSessions. A malformed id makes Guid.Parse throw, and an unknown tenant
        /// gives a null reference; both are caught and logged.
        /// </summary>
        private async void RefreshSessionsByTenant(object sender, RoutedEventArgs e)
        {
            try
            {
                var tenant = WVD.RdsTenants.FirstOrDefault(n => n.Uuid == Guid.Parse(_lastTenantUidForSessions));

                foreach (var hostpool in tenant.HostPools)
                {
                    // Clearing before AddRange keeps repeated refreshes from piling up duplicate
                    // sessions. Host pools are fetched one after another.
                    hostpool.UserSessions.Clear();
                    hostpool.UserSessions.AddRange(await WVD.GetRdsUserSessionsAsync(hostpool.TenantName,
                        hostpool.HostPoolName));
                }

                WVD.BuildSchemaIncremental();

                // The grid gets a new source for the same tenant id after the schema is rebuilt.
                DgSessions.ItemsSource = WVD.GetRdsUSerSessions(_lastTenantUidForSessions);

                Log.Info("Uses sessions for tenant refreshed.");
            }
            catch (Exception exc)
            {
                Log.Error("Cannot update user sessions for tenant: " + exc.Message);
            }
        }

        /// <summary>
        /// Refreshes the v2 sessions and rebinds the grid. The exception detail is dropped; only a
        /// fixed message is logged.
        /// </summary>
        private async void RefreshSessionsV2(object sender, RoutedEventArgs e)
        {
            try
            {
                await WVD.RefreshUserSessionsV2();

                DgSessionsV2.ItemsSource = null;
                DgSessionsV2.ItemsSource = WVD.Wvd2.UserSessions;
            }
            catch (Exception)
            {
                Log.Error("Cannot update user sessions.");
            }
        }

        /// <summary>
        /// Reads the stored tags from the registry each time the tab opens, then makes the tab
        /// visible and selects it.
        /// </summary>
        private void OpenTagTab(object sender, RoutedEventArgs e)
        {
            DataContextBinding.DeploymentTags.ReadFromRegistry();
            DataContextBinding.PropertiesChanged();

            TabTags.Visibility = Visibility.Visible;
            TabTags.IsSelected = true;
        }

        /// <summary>
        /// Tags reach the registry only through this explicit save.
        /// </summary>
        private void SaveTagsToRegistry(object sender, RoutedEventArgs e)
        {
            DataContextBinding.DeploymentTags.WriteToRegistry();
        }

        /// <summary>
        /// Any text change in the desktop form enables its save button; nothing is checked.
        /// </summary>
        private void GrpDesktopV2_OnChange(object sender, TextChangedEventArgs e)
        {
            BtDesktopSaveChangesV2.IsEnabled = true;
        }

        /// <summary>
        /// Opens the shell icon picker on System32\shell32.dll. Returns the chosen large icon as
        /// base64-encoded BMP bytes, or null if the user cancels.
        /// </summary>
        public string ShowIconPicker()
        {
            var iconIndex = 0;
            var myWindow = new WindowInteropHelper(this).Handle;

            var filePath = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\shell32.dll";
            // The buffer starts with the default path and has MAX_PATH capacity. The dialog can
            // replace the path with another chosen file, which is why text.ToString() is read
            // after the call.
            var text = new System.Text.StringBuilder(filePath, MAX_PATH);

            // iconIndex is passed by ref and receives the index the user picked.
            var result = PickIconDlg(myWindow, text, text.Capacity, ref iconIndex);

            // a result of zero means that the user clicked "cancel"
            if (result != 0)
            {
                // retrieve the selected icon
                var smallIcon = new IntPtr[1];
                var largeIcon = new IntPtr[1];
                // Extracts one large and one small icon at the chosen index, each into a
                // one-element handle array.
                ExtractIconEx(text.ToString(), iconIndex, largeIcon, smallIcon, 1);

                byte[] bytes = null;

                // The large icon is converted and encoded before DestroyIcon runs below, so the
                // handle is still valid while it is read.
                BitmapSource bitSourceLarge = Imaging.CreateBitmapSourceFromHIcon(
                    largeIcon[0],
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());

                BitmapEncoder encoder = new BmpBitmapEncoder();

                if (bitSourceLarge != null)
                {
                    encoder.Frames.Add(BitmapFrame.Create(bitSourceLarge));

                    using (var memoryStream = new MemoryStream())
                    {
                        encoder.Save(memoryStream);
                        bytes = memoryStream.ToArray();
                    }
                }

                // The base64 text of the BMP file bytes is what gets stored as icon content.
                var b64 = Convert.ToBase64String(bytes);

                // Both native icon handles are released after encoding; the small one is only
                // extracted and freed.
                DestroyIcon(largeIcon[0]);
                DestroyIcon(smallIcon[0]);

                return b64;
            }

            return null;
        }

        /// <summary>
        /// Stores a newly picked icon on the v2 desktop. IconHash is set to null together with the
        /// new content, then the desktop form's change handler enables saving.
        /// </summary>
        private void ImDesktopV2ChangeIcon(object sender, object e)
        {
            var iconContent = ShowIconPicker();
            if (!string.IsNullOrEmpty(iconContent))
            {
                DataContextBinding.DesktopV2.Properties.IconContent = iconContent;
                DataContextBinding.DesktopV2.Properties.IconHash = null;

                DataContextBinding.PropertiesChanged();

                GrpDesktopV2_OnChange(null, null);
            }
        }

        /// <summary>
        /// Same as the desktop icon change, but for the v2 remote app, re-validated through
        /// GrpRemoteAppV2_OnChange.
        /// </summary>
        private void ImAppV2ChangeIcon(object sender, object e)
        {
            var iconContent = ShowIconPicker();
            if (!string.IsNullOrEmpty(iconContent))
            {
                DataContextBinding.RemoteAppV2.Properties.IconContent = iconContent;
                DataContextBinding.RemoteAppV2.Properties.IconHash = null;

                DataContextBinding.PropertiesChanged();

                GrpRemoteAppV2_OnChange(null, null);
            }
        }

        /// <summary>
        /// Filters the v1 session grid by substring in any listed field. Comparison is
        /// case-insensitive through ToUpper, so "adm" matches "Admin@x". An empty filter removes
        /// filtering.
        /// </summary>
        private void TxtFilterChanged(object sender, TextChangedEventArgs e)
        {
            var filter = TbFilter.Text;
            var view = CollectionViewSource.GetDefaultView(DgSessions.ItemsSource);

            if (string.IsNullOrEmpty(filter))
            {
                view.Filter = null;
            }
            else
            {
                // The lambda captures the filter text at the time of this change, and each
                // keystroke replaces the filter. Items that are not WVD.UserSession are hidden,
                // and a null user principal name is treated as empty.
                view.Filter = o =>
                {
                    var userSession = o as WVD.UserSession;
                    return (userSession != null) && (
                           (userSession.UserPrincipalName ?? "").ToUpper().Contains(filter.ToUpper()) ||
                           userSession.HostPoolName.ToUpper().Contains(filter.ToUpper()) ||
                           userSession.SessionHostName.ToUpper().Contains(filter.ToUpper()) ||
                           userSession.AdUserName.ToUpper().Contains(filter.ToUpper()) ||
                           userSession.SessionState.ToUpper().Contains(filter.ToUpper()) ||
                           userSession.CreateTime.ToString().ToUpper().Contains(filter.ToUpper()) ||
                           userSession.ApplicationType.ToUpper().Contains(filter.ToUpper()));
                };
            }
        }

        /// <summary>
        /// Clears Select on every row in the view, so rows hidden by the filter keep their state.
        /// Reassigning the same source makes the grid redraw the checkbox column.
        /// </summary>
        private void UnCheckAllUserSessions(object sender, object e)
        {
            foreach (WVD.UserSessionSelectable userSession in CollectionViewSource.GetDefaultView(DgSessions.ItemsSource))
                userSession.Select = false;

            var backup = DgSessions.ItemsSource;
            DgSessions.ItemsSource = null;
            DgSessions.ItemsSource = backup;
        }

        /// <summary>
        /// Sets Select on every row the view yields, then rebinds the same source so the grid shows
        /// the change.
        /// </summary>
        private void CheckAllUserSessions(object sender, object e)
        {
            foreach (WVD.UserSessionSelectable userSession in CollectionViewSource.GetDefaultView(DgSessions.ItemsSource))
                userSession.Select = true;

            var backup = DgSessions.ItemsSource;
            DgSessions.ItemsSource = null;
            DgSessions.ItemsSource = backup;
        }

        /// <summary>
        /// Same filtering as TxtFilterChanged, but for v2 sessions. Rows whose Properties is null
        /// are hidden, and SessionState is compared through its ToString text.
        /// </summary>
        private void TxtFilterV2Changed(object sender, TextChangedEventArgs e)
        {
            var filter = TbFilterV2.Text;
            var view = CollectionViewSource.GetDefaultView(DgSessionsV2.ItemsSource);

            if (string.IsNullOrEmpty(filter))
            {
                view.Filter = null;
            }
            else
            {
                view.Filter = o =>
                {
                    var userSession = o as WVD.V2.UserSession;
                    return (userSession?.Properties != null) && (
                           (userSession.Properties.UserPrincipalName ?? "").ToUpper().Contains(filter.ToUpper()) ||
                           userSession.HostPoolName.ToUpper().Contains(filter.ToUpper()) ||
                           userSession.SessionHostName.ToUpper().Contains(filter.ToUpper()) ||
                           userSession.Properties.ActiveDirectoryUserName.ToUpper().Contains(filter.ToUpper()) ||
                           userSession.Properties.SessionState.ToString().ToUpper().Contains(filter.ToUpper()) ||
                           userSession.Properties.CreateTime.ToString().ToUpper().Contains(filter.ToUpper()) ||
                           userSession.Properties.ApplicationType.ToUpper().Contains(filter.ToUpper()));
                };
            }
        }
    }
}
