/*
 * Event handlers for the main window that act on the item last selected in the tree, found through
 * _lastUid, or through _lastAzureId for plain Azure resources. An id starting with
 * "/subscriptions/" is looked up in the WVD.Wvd2 cache, and any other id is parsed as a Guid and
 * looked up in WVD.RdsTenants. The power handlers turn a session host into an Azure VM or, failing
 * that, a scale set instance, ask the user, then pass the change to WVD. The refresh handlers
 * re-read one object from the service and replace or drop its cached copy. Then they rebuild the
 * tree and call DataContextBinding.PropertiesChanged so the bound views show the new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Azure;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.Storage.Fluent;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Microsoft.Win32;
using Clipboard = System.Windows.Clipboard;
using HostPool = WVDAdmin.WVD.HostPool;
using SessionHost = WVDAdmin.WVD.SessionHost;

namespace WVDAdmin
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Looks for an Azure VM first and a scale set instance second, and only the first match is
        /// used. For a v2 id with no matching host, host keeps its empty name and the lookups still
        /// run with that name.
        /// </summary>
        private void DeallocateSessionHost(object sender, RoutedEventArgs e)
        {
            // Starts as an empty object so the v2 branch has something to fill; the classic branch
            // replaces it with the match, or with null.
            var host = new SessionHost();
            // Az v2 change
            if (_lastUid != null && _lastUid.StartsWith("/subscriptions/"))
            {
                var sh = WVD.Wvd2.SessionHosts.FirstOrDefault(n => n.Id == _lastUid);
                if (sh != null) host.SessionHostName = sh.Fqdn;
            }
            else
            {
                // Guid.Parse runs for each candidate, so an id that is not a Guid throws as soon
                // as any classic session host exists.
                host = WVD.RdsTenants
                    .SelectMany(a => a.HostPools)
                    .SelectMany(b => b.SessionHosts)
                    .FirstOrDefault(d => d.Uuid == Guid.Parse(_lastUid));
            }

            if (host != null)
            {
                // Item2 true counts as a single match; false adds a warning that names the
                // resource group of the VM that was picked.
                Tuple<IVirtualMachine, bool> result = WVD.GetAzVirtualMachine(host);
                IVirtualMachine vm = result.Item1;
                string warning;

                if (vm != null)
                {
                    warning = result.Item2
                        ? ""
                        : " Advice: Warning: There are more then one Azure vm with the given name. Vm in resource group " +
                          $"is selected: {vm.ResourceGroupName}";

                    // The power change runs only after Yes, and its result is not awaited here, so
                    // the handler goes on while the change is still under way.
                    if (MessageBox.Show("Would you like to deallocate the Azure vm?" + warning,
                            "Change power state", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                        MessageBoxResult.Yes)
                        WVD.ChangeAzVmPowerStateAsync(vm, PowerState.Deallocated);

                    // Returning here skips the scale set lookup, so a VM wins over a scale set
                    // instance with the same name.
                    return;
                }

                Tuple<IVirtualMachineScaleSetVM, bool> result2 = WVD.GetAzScaleSetInstance(host);
                IVirtualMachineScaleSetVM scaleSetVm = result2.Item1;

                if (scaleSetVm != null)
                {
                    warning = result2.Item2
                        ? ""
                        : " Advice: Warning: There are more then one Azure scale set instances with the given name.";

                    if (MessageBox.Show("Would you like to deallocate the Azure instance?" + warning,
                            "Change power state", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                        MessageBoxResult.Yes)
                        WVD.ChangeAzVmPowerStateAsync(scaleSetVm, PowerState.Deallocated);

                    return;
                }

                // Reached only when neither lookup found anything.
                Log.Warning("Cannot find an Azure vm which match the session host " + host.SessionHostName +
                            ". Check the permission for the service principal if this message is unexpected.");
            }
        }

        /// <summary>
        /// Same lookup order as DeallocateSessionHost. Only the VM branch asks for hibernation, and
        /// scale set instances are still just deallocated.
        /// </summary>
        private void HibernateSessionHost(object sender, RoutedEventArgs e)
        {
            var host = new SessionHost();
            // Az v2 change
            if (_lastUid != null && _lastUid.StartsWith("/subscriptions/"))
            {
                WVD.V2.SessionHost sh = WVD.Wvd2.SessionHosts.FirstOrDefault(n => n.Id == _lastUid);
                if (sh != null) host.SessionHostName = sh.Fqdn;
            }
            else
            {
                host = WVD.RdsTenants
                    .SelectMany(a => a.HostPools)
                    .SelectMany(b => b.SessionHosts)
                    .FirstOrDefault(d => d.Uuid == Guid.Parse(_lastUid));
            }

            if (host != null)
            {
                Tuple<IVirtualMachine, bool> result = WVD.GetAzVirtualMachine(host);
                IVirtualMachine vm = result.Item1;
                string warning;

                if (vm != null)
                {
                    warning = result.Item2
                        ? ""
                        : " Advice: Warning: There are more then one Azure vm with the given name. Vm in resource group " +
                          $"is selected: {vm.ResourceGroupName}";

                    // The VM is passed by Id together with a true flag, the same call
                    // HibernateAzVm uses, instead of the VM object passed for plain deallocation.
                    if (MessageBox.Show("Would you like to hibernate or deallocate the Azure vm?" + warning,
                            "Change power state", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                        MessageBoxResult.Yes)
                        WVD.ChangeAzVmPowerStateAsync(vm.Id, PowerState.Deallocated, true);

                    return;
                }

                Tuple<IVirtualMachineScaleSetVM, bool> result2 = WVD.GetAzScaleSetInstance(host);
                IVirtualMachineScaleSetVM scaleSetVm = result2.Item1;

                if (scaleSetVm != null)
                {
                    warning = result2.Item2
                        ? ""
                        : " Advice: Warning: There are more then one Azure scale set instances with the given name.";

                    // This prompt and call are the same as in DeallocateSessionHost, so a scale
                    // set instance is never offered hibernation.
                    if (MessageBox.Show("Would you like to deallocate the Azure instance?" + warning,
                            "Change power state", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                        MessageBoxResult.Yes)
                        WVD.ChangeAzVmPowerStateAsync(scaleSetVm, PowerState.Deallocated);

                    return;
                }

                Log.Warning("Cannot find an Azure vm which match the session host " + host.SessionHostName +
                            ". Check the permission for the service principal if this message is unexpected.");
            }
        }

        /// <summary>
        /// Runs AzClean with true and no prompt, while AzCleanAction calls it with false only after
        /// an OK that warns about deleting unassigned disks and network interfaces.
        /// </summary>
        private async void AzCleanpreview(object sender, RoutedEventArgs e)
        {
            await WVD.AzClean(true);
        }

        private async void AzCleanAction(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Are you sure to delete all unassigned disks and networkinterfaces?",
                    "Security consent", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                await WVD.AzClean(false);
        }

        /// <summary>
        /// The Azure resource handlers look up _lastAzureId in WVD.AzRes.Vms and do nothing when no
        /// VM matches. Start, restart and deallocate ask for no confirmation.
        /// </summary>
        private void StartAzVm(object sender, RoutedEventArgs e)
        {
            IVirtualMachine vm = WVD.AzRes.Vms.FirstOrDefault(a => a.Id == _lastAzureId);

            if (vm != null) WVD.ChangeAzVmPowerStateAsync(vm, PowerState.Running);
        }

        private void RestartAzVm(object sender, RoutedEventArgs e)
        {
            IVirtualMachine vm = WVD.AzRes.Vms.FirstOrDefault(a => a.Id == _lastAzureId);

            if (vm != null) WVD.RestartAzVmAsync(vm);
        }

        private void DeallocateAzVm(object sender, RoutedEventArgs e)
        {
            IVirtualMachine vm = WVD.AzRes.Vms.FirstOrDefault(a => a.Id == _lastAzureId);

            if (vm != null) WVD.ChangeAzVmPowerStateAsync(vm, PowerState.Deallocated);
        }

        private void HibernateAzVm(object sender, RoutedEventArgs e)
        {
            IVirtualMachine vm = WVD.AzRes.Vms.FirstOrDefault(a => a.Id == _lastAzureId);

            // Same Id-plus-true call as the VM branch of HibernateSessionHost.
            if (vm != null) WVD.ChangeAzVmPowerStateAsync(vm.Id, PowerState.Deallocated, true);
        }

        private void RemoveAzImage(object sender, RoutedEventArgs e)
        {
            IVirtualMachineCustomImage image = WVD.AzRes.CustomImages.FirstOrDefault(a => a.Id == _lastAzureId);

            // The && skips the prompt when no image matches, and the delete runs only on OK.
            if (image != null &&
                MessageBox.Show("Would you like to delete  " + image.Name +
                                " in resource group " + image.ResourceGroupName + "?", "Security consent",
                    MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                WVD.RemoveAzImageAsync(image);
        }

        /// <summary>
        /// Refreshes a classic host pool. The pool data is fetched synchronously first, then its
        /// app groups, session hosts and user sessions. A throw anywhere jumps to the catch, which
        /// logs it and restores the cursor.
        /// </summary>
        private async void RefreshHostPool(object sender, RoutedEventArgs e)
        {
            HostPool hostPool = WVD.RdsTenants
                .SelectMany(a => a.HostPools)
                .FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (hostPool != null)
            {
                Log.Info("Working on host pool " + hostPool.HostPoolName);
                // The cursor is restored on success and, in the catch below, when a request throws.
                Cursor oldCursor = Mouse.OverrideCursor;
                try
                {
                    // Clone takes hostPool by ref, and every later step, including the final
                    // binding, uses whatever hostPool holds after this call.
                    WVD.GetRdsHostPoolFromEndpoint(hostPool.TenantName, hostPool.HostPoolName).Clone(ref hostPool);

                    // The wait cursor is set only after the first synchronous fetch, so that fetch
                    // runs with the old cursor.
                    Mouse.OverrideCursor = Cursors.Wait;

                    // Prepare call
                    Task<List<WVD.AppGroup>> appGroupsTask = WVD.GetRdsAppGroupsAsync(hostPool.TenantName, hostPool.HostPoolName);
                    // All three requests are started before the first await, so they run at the
                    // same time; the awaits below then collect them in a fixed order.
                    Task<List<WVD.UserSession>> userSessionsTask = WVD.GetRdsUserSessionsAsync(hostPool.TenantName, hostPool.HostPoolName);
                    Task<List<WVD.SessionHost>> sessionHostsTask =
                        WVD.GetRdsSessionHostsAsync(hostPool.TenantName, hostPool.HostPoolName);

                    // Each Clear runs before its await, so if a request throws, that list is
                    // already empty when the catch runs.
                    hostPool.AppGroups.Clear();
                    hostPool.AppGroups.AddRange(await appGroupsTask);
                    hostPool.SessionHosts.Clear();
                    hostPool.SessionHosts.AddRange(await sessionHostsTask);
                    hostPool.UserSessions.Clear();
                    hostPool.UserSessions.AddRange(await userSessionsTask);

                    Mouse.OverrideCursor = oldCursor;
                }
                catch (Exception ex)
                {
                    Log.Error("Couldn't refresh host pool: " + ex.Message);
                    Mouse.OverrideCursor = oldCursor;
                }

                // Runs whether or not the refresh succeeded, so the tree and the bound view show
                // whatever state hostPool was left in.
                WVD.BuildSchemaIncremental();
                DataContextBinding.HostPool = hostPool;
                DataContextBinding.PropertiesChanged();
            }
        }

        /// <summary>
        /// Refreshes a v2 host pool. A null result means the pool is gone, so it is removed from
        /// the cache. The tree rebuild and binding below still run, and HostPoolV2 is then set to
        /// null.
        /// </summary>
        private async void RefreshHostPoolV2(object sender, RoutedEventArgs e)
        {
            WVD.V2.HostPool wvdHostPool = WVD.Wvd2.HostPools.FirstOrDefault(n => n.Id == _lastUid);

            if (wvdHostPool != null)
            {
                Log.Info("Working on host pool " + wvdHostPool.Name);
                WVD.V2.HostPool hostpoolResult = WVD.GetRestHostPool(wvdHostPool, true);
                if (hostpoolResult == null)
                {
                    WVD.Wvd2.HostPools.Remove(wvdHostPool);
                }
                else
                {
                    // Replacing at the old index keeps the pool's position in the cached list.
                    WVD.Wvd2.HostPools[WVD.Wvd2.HostPools.IndexOf(wvdHostPool)] = hostpoolResult;
                    // Both requests use the Id of the old cached pool and start before either is
                    // awaited.
                    Task<List<WVD.V2.SessionHost>> sessionHostsTask = WVD.GetRestSessionHostsByHostPoolAsync(wvdHostPool.Id, true);
                    Task<List<WVD.V2.UserSession>> userSessionsTask =
                        WVD.GetRestUserSessionsBySessionHostOrHostPoolAsync(wvdHostPool.Id, true);

                    // Both awaits finish before the cache is changed. Cached hosts and sessions
                    // with this pool's HostPoolId are then dropped and replaced, and a null result
                    // counts as an empty list, so the pool ends up with none.
                    List<WVD.V2.SessionHost> sessionHosts = await sessionHostsTask;
                    List<WVD.V2.UserSession> userSessions = await userSessionsTask;

                    // Remove all session hosts with given hostpool
                    WVD.Wvd2.SessionHosts.RemoveAll(n => n.HostPoolId == hostpoolResult.HostPoolId);
                    // Insert new session hosts
                    WVD.Wvd2.SessionHosts.AddRange(sessionHosts ?? new List<WVD.V2.SessionHost>());

                    // Remove all users with given hostpool
                    WVD.Wvd2.UserSessions.RemoveAll(n => n.HostPoolId == hostpoolResult.HostPoolId);
                    // Insert new users
                    WVD.Wvd2.UserSessions.AddRange(userSessions ?? new List<WVD.V2.UserSession>());
                }
                WVD.TreeViewUpdateWvd2();
                DataContextBinding.HostPoolV2 = hostpoolResult;
                // Clearing ItemsSource first makes the grid read the list again, even though the
                // same list object is assigned next.
                DgSessionsV2.ItemsSource = null;
                DgSessionsV2.ItemsSource = WVD.Wvd2.UserSessions;
                DataContextBinding.PropertiesChanged();
            }
        }

        /// <summary>
        /// Refreshes a classic app group and then reloads either its desktop or its remote apps,
        /// depending on its resource type.
        /// </summary>
        private async void RefreshAppGroup(object sender, RoutedEventArgs e)
        {
            WVD.AppGroup appGroup = WVD.RdsTenants
                .SelectMany(a => a.HostPools)
                .SelectMany(b => b.AppGroups)
                .FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (appGroup != null)
            {
                Log.Info("Working on app group " + appGroup.AppGroupName);
                // These are cleared before the request, so they stay empty if the group turns out
                // to be gone or the request throws.
                appGroup.RemoteDesktop = null;
                appGroup.RemoteApps.Clear();
                WVD.AppGroup result =
                    await WVD.GetRdsAppGroupFromEndPointAsync(appGroup.TenantName, appGroup.HostPoolName,
                        appGroup.AppGroupName);
                // A null result means the service no longer has the group. The owning pool is
                // found with First, which throws if no pool holds the Uuid. The group is then
                // removed and the tree rebuilt, and DataContextBinding is left unchanged on this
                // path.
                if (result == null)
                {
                    // situation: user clean up some app groups WVD servers without refresh the treeview
                    HostPool hostpool = WVD.RdsTenants
                        .SelectMany(a => a.HostPools)
                        .First(a => a.AppGroups.Find(b => b.Uuid == Guid.Parse(_lastUid)) != null);
                    hostpool.AppGroups.Remove(hostpool.AppGroups.First(b => b.Uuid == Guid.Parse(_lastUid)));
                    WVD.BuildSchemaIncremental();
                    return;
                }

                result.Clone(ref appGroup);

                // A Desktop group gets one RemoteDesktop, and every other resource type loads
                // remote apps; a null app list leaves RemoteApps empty.
                if (appGroup.ResourceType == WVD.AppGroupResource.Desktop)
                {
                    WVD.RemoteDesktop remoteDesktop = WVD.GetRdsRemoteDesktop(appGroup.TenantName,
                        appGroup.HostPoolName,
                        appGroup.AppGroupName);

                    // With a null desktop, the log line ends after "Found desktop " and
                    // RemoteDesktop becomes null.
                    Log.Info("Found desktop " + remoteDesktop?.FriendlyName);
                    appGroup.RemoteDesktop = remoteDesktop;
                }
                else
                {
                    List<WVD.RemoteApp> remoteApps = WVD.GetRdsRemoteApps(appGroup.TenantName, appGroup.HostPoolName,
                        appGroup.AppGroupName);
                    if (remoteApps != null)
                        foreach (WVD.RemoteApp remoteApp in remoteApps)
                        {
                            Log.Info("Found app " + remoteApp.RemoteAppName);
                            appGroup.RemoteApps.Add(remoteApp);
                        }
                }

                DataContextBinding.AppGroup = appGroup;
                DataContextBinding.PropertiesChanged();
                WVD.BuildSchemaIncremental();
            }
        }

        /// <summary>
        /// Replaces the whole workspace cache, then selects again the workspace with the previous
        /// Id.
        /// </summary>
        private async void RefreshWorkspaces(object sender, RoutedEventArgs e)
        {
            var currentWorkspace = WVD.Wvd2.Workspaces.FirstOrDefault(d => d.Id == _lastUid);

            List<WVD.V2.Workspace> freshworkspaces = await WVD.GetRestWorkspacesAsync(true);
            WVD.Wvd2.Workspaces.Clear();
            WVD.Wvd2.Workspaces.AddRange(freshworkspaces);

            try
            {
                // If no workspace matched _lastUid before, currentWorkspace is null and reading
                // its Id throws inside the lambda once the list has any item; the empty catch then
                // leaves Workspace unchanged. With an empty list the lambda never runs, and
                // Workspace becomes null.
                DataContextBinding.Workspace =
                    WVD.Wvd2.Workspaces.FirstOrDefault(n => n.Id == currentWorkspace.Id);
            }
            catch (Exception)
            {
            }

            WVD.TreeViewUpdateWvd2();
            DataContextBinding.PropertiesChanged();
        }

        /// <summary>
        /// Refreshes a classic session host. When the service no longer returns it, it is removed
        /// from its pool, found with First, which throws if no pool holds it. The binding below is
        /// still set to the local object that was just removed.
        /// </summary>
        private async void RefreshSessionHost(object sender, RoutedEventArgs e)
        {
            SessionHost sessionHost = WVD.RdsTenants
                .SelectMany(a => a.HostPools)
                .SelectMany(b => b.SessionHosts)
                .FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (sessionHost != null)
            {
                Log.Info("Working on session host " + sessionHost.SessionHostName);
                var resultSh =
                    await WVD.GetRdsSessionHostFromEndpointAsync(sessionHost.TenantName,
                        sessionHost.HostPoolName,
                        sessionHost.SessionHostName);
                if (resultSh == null)
                {
                    // situation: user clean up some session hosts WVD servers without refresh the treeview
                    HostPool hostpool = WVD.RdsTenants
                        .SelectMany(a => a.HostPools)
                        .First(a => a.SessionHosts.Find(b => b.Uuid == Guid.Parse(_lastUid)) != null);
                    hostpool.SessionHosts.Remove(
                        hostpool.SessionHosts.First(b => b.Uuid == Guid.Parse(_lastUid)));
                }
                else
                {
                    // Copies the fresh data through Clone by ref, so sessionHost holds the result
                    // that the binding then receives.
                    resultSh.Clone(ref sessionHost);
                }

                WVD.BuildSchemaIncremental();
                DataContextBinding.SessionHost = sessionHost;
                DataContextBinding.PropertiesChanged();
            }
        }

        /// <summary>
        /// Refreshes a v2 session host. The host data is fetched synchronously, and only the user
        /// sessions are awaited. On removal, SessionHostV2 is set to null because resultSh is null.
        /// </summary>
        private async void RefreshSessionHostV2(object sender, RoutedEventArgs e)
        {
            WVD.V2.SessionHost sessionHost = WVD.Wvd2.SessionHosts.FirstOrDefault(n => n.Id == _lastUid);

            if (sessionHost != null)
            {
                Log.Info("Working on session host " + sessionHost.Name);
                var resultSh =
                    WVD.GetRestSessionHost(sessionHost, true);
                if (resultSh == null)
                {
                    // situation: user clean up some session hosts WVD servers without refresh the treeview
                    WVD.Wvd2.SessionHosts.Remove(sessionHost);
                }
                else
                {
                    WVD.Wvd2.SessionHosts[WVD.Wvd2.SessionHosts.IndexOf(sessionHost)] = resultSh;
                    // sessionHost is still the old cached object, and its Id and SessionHostId
                    // pick which sessions are fetched and which cached ones are dropped.
                    List<WVD.V2.UserSession> userSessions =
                        await WVD.GetRestUserSessionsBySessionHostOrHostPoolAsync(sessionHost.Id, true);
                    // Remove all users with given sessionhost
                    WVD.Wvd2.UserSessions.RemoveAll(n => n.SessionHostId == sessionHost.SessionHostId);
                    // Insert new users
                    WVD.Wvd2.UserSessions.AddRange(userSessions ?? new List<WVD.V2.UserSession>());
                }
                WVD.TreeViewUpdateWvd2();
                DataContextBinding.SessionHostV2 = resultSh;
                DgSessionsV2.ItemsSource = null;
                DgSessionsV2.ItemsSource = WVD.Wvd2.UserSessions;
                DataContextBinding.PropertiesChanged();
            }
        }

        /// <summary>
        /// Reloads every session host and user session of one v2 pool, starting from the session
        /// host container node in the tree.
        /// </summary>
        private async void RefreshSessionHostsV2(object sender, RoutedEventArgs e)
        {
            // The container node's id is the pool Id with the prefix "Container-SessionHosts;" in
            // front, so removing that prefix gives the Id to match.
            WVD.V2.HostPool hostPool =
                WVD.Wvd2.HostPools.FirstOrDefault(d =>
                    d.Id == _lastUid.Replace("Container-SessionHosts;", ""));

            if (hostPool != null)
            {
                Log.Info("Working on host pool " + hostPool.Name);
                Task<List<WVD.V2.SessionHost>> sessionHostsTask =
                    WVD.GetRestSessionHostsByHostPoolAsync(hostPool.Id, true);
                Task<List<WVD.V2.UserSession>> userSessionsTask =
                    WVD.GetRestUserSessionsBySessionHostOrHostPoolAsync(hostPool.Id, true);

                // Both requests are already running, and the cache is changed only after both are
                // back; a null list removes this pool's cached entries without adding any.
                List<WVD.V2.SessionHost> sessionHosts = await sessionHostsTask;
                List<WVD.V2.UserSession> userSessions = await userSessionsTask;

                // Remove all session hosts with given hostpool
                WVD.Wvd2.SessionHosts.RemoveAll(n => n.HostPoolId == hostPool.HostPoolId);
                // Insert new session hosts
                WVD.Wvd2.SessionHosts.AddRange(sessionHosts ?? new List<WVD.V2.SessionHost>());

                // Remove all users with given hostpool
                WVD.Wvd2.UserSessions.RemoveAll(n => n.HostPoolId == hostPool.HostPoolId);
                // Insert new users
                WVD.Wvd2.UserSessions.AddRange(userSessions ?? new List<WVD.V2.UserSession>());

                WVD.TreeViewUpdateWvd2();
                DgSessionsV2.ItemsSource = null;
                DgSessionsV2.ItemsSource = WVD.Wvd2.UserSessions;
                DgHostsV2.ItemsSource = null;
                // The host grid shows only ids under the pool text plus "/", ignoring case. For
                // text ".../hostPools/hp1" this matches ".../hostPools/hp1/sessionHosts/vm0" but
                // not ".../hostPools/hp10/...", because of the trailing slash.
                DgHostsV2.ItemsSource =
                    WVD.Wvd2.SessionHosts.Where(n => n.Id.StartsWith(TbHostHostPoolV2.Text + "/", StringComparison.CurrentCultureIgnoreCase)).ToList();
                DataContextBinding.PropertiesChanged();
            }
        }

        /// <summary>
        /// Passes null for both sender and event args to RefreshSessionHostsAsync, which does the
        /// refresh.
        /// </summary>
        private async void RefreshSessionHosts(object sender, RoutedEventArgs e)
        {
            await RefreshSessionHostsAsync(null, null);
        }
    }
}
