/*
 * Handles the context-menu actions for session hosts and Azure VMs: moving one or all session
 * hosts to another host pool, joining a VM to a pool, removing a session host (optionally with its
 * VM), and starting or restarting the VM behind a session host. Every handler begins from the tree
 * selection held in _lastUid (or _lastAzureId for bare VMs) and resolves it against either the
 * classic RdsTenants model or the Wvd2 model. Each then looks up the backing Azure VM and, failing
 * that, a scale set instance. Target pools always come from the SelectTargetHostPool dialog, and
 * the actual work is handed to WVD helper methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;

namespace WVDAdmin
{
    public partial class MainWindow
    {
        #region Events

        /// <summary>
        /// Moves every session host of the selected classic host pool. _lastUid must parse as a
        /// GUID, or Guid.Parse throws before anything is shown; a GUID that matches no pool returns
        /// silently.
        /// </summary>
        private async void ChangeHostPools(object sender, RoutedEventArgs e)
        {
            var hostpool = WVD.RdsTenants.SelectMany(a => a.HostPools).FirstOrDefault(d => d.Uuid == Guid.Parse(_lastUid));
            if (hostpool == null) return;

            var result = MessageBox.Show("Are you sure to move all session hosts of the host pool? Make sure that all session hosts are running and based on a roll out with WVDAdmin to access the agent installation inside the VMs or have connection to the internet to download these files. Please test the move to another host pool with a single session host first.", 
                "Move Session Host",MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (result != MessageBoxResult.OK) return;

            // ShowDialog blocks until the dialog closes; ReturnOk and the list selection are read
            // afterwards, so closing the dialog or selecting nothing ends the handler with no
            // change.
            SelectTargetHostPool frmSethp = new SelectTargetHostPool();
            frmSethp.ShowDialog();
            if (!frmSethp.ReturnOk) return;

            var targetHostPool = frmSethp.LbAppGroups.SelectedItem as WVD.HostPool;
            if (targetHostPool == null) return;

            // IsChecked is a nullable bool; an indeterminate checkbox counts as keep users, the
            // same as checked.
            var keepUser = frmSethp.ChKeepUsers.IsChecked.GetValueOrDefault(true);

            // Caps the loop at 20 concurrent iterations, but each iteration only queues work on
            // the dispatcher, so the cap limits queuing threads rather than concurrent moves.
            var options = new ParallelOptions { MaxDegreeOfParallelism = 20 };

            // Parallel.For returns once every host has been queued, not when the moves finish; the
            // handler's own task therefore completes while moves still run. Each iteration gets
            // its own i, so every queued lambda reads a distinct index.
            Parallel.For(0, hostpool.SessionHosts.Count, options, i =>
            {
                // The work is marshalled to the UI thread so WPF objects and logging can be
                // touched. Each async lambda runs until its first await, then yields, so moves
                // interleave on the single dispatcher thread. Exceptions in these lambdas are not
                // observed by this handler.
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // Indexes into the live SessionHosts list when the lambda runs, not when it
                    // was queued, so the list must not shrink in between or the index can fall out
                    // of range.
                    var sessionHost = hostpool.SessionHosts[i];
                    if (sessionHost is null) return;

                    // Item1 is the matched VM or null; the other handlers use Item2 to tell
                    // whether the name matched a single VM.
                    var azureVm = WVD.GetAzVirtualMachine(sessionHost);
                    if (azureVm.Item1 != null)
                    {
                        if (targetHostPool == null)
                        {
                            return;
                        }

                        // The source pool is found again by tenant path and pool name instead of
                        // reusing hostpool, so each host is matched against the pool recorded on
                        // the host itself.
                        var sourceTenant =
                            WVD.RdsTenants.FirstOrDefault(a => a.TenantPath == sessionHost.TenantPath);

                        var sourceHostPool =
                            sourceTenant?.HostPools.FirstOrDefault(b => b.HostPoolName == sessionHost.HostPoolName);

                        // When source and target are the same pool, the host is unregistered first
                        // so that MoveSessionHost can register it again; unlike the single-host
                        // handler, no confirmation is asked here.
                        if (sourceHostPool != null && sourceHostPool.Uuid == targetHostPool.Uuid)
                        {
                            Log.Info(azureVm.Item1.Name +
                                     ": Removing session host from old host pool");
                            await WVD.RemoveRdsSessionHostAsync(sessionHost);
                        }

                        // sourceHostPool may be null if the tenant or pool name no longer
                        // resolves; it is passed through as is.
                        await WVD.MoveSessionHost(sessionHost, sourceHostPool, targetHostPool, keepUser);
                    }
                    else if (WVD.GetAzScaleSetInstance(sessionHost).Item1 is { } scaleSetInstance)
                    {
                        // Scale set instances are only logged, not moved; hosts matching neither a
                        // VM nor an instance are skipped without a message.
                        Log.Warning(scaleSetInstance.Name + ": Scale set instances cannot be moved.");
                    }
                }), null);
            });
        }

        /// <summary>
        /// Joins a plain Azure VM, chosen by _lastAzureId, to a host pool picked in the dialog.
        /// Only a VM whose reported power state is Running may proceed, since joining needs the
        /// machine up.
        /// </summary>
        private async void AddVmToHostPool(object sender, RoutedEventArgs e)
        {
            var azVm = WVD.AzRes.Vms.FirstOrDefault(a => a.Id == _lastAzureId);
            if (azVm != null)
            {
                azVm.Update();
                if (azVm.PowerState != Microsoft.Azure.Management.Compute.Fluent.PowerState.Running)
                {
                    MessageBox.Show("Please start the VM before joining it to a host pool", "Add Session Host",
                        MessageBoxButton.OK);
                    return;
                }

                SelectTargetHostPool frmSethp = new SelectTargetHostPool();
                frmSethp.ShowDialog();
                if (!frmSethp.ReturnOk) return;
                // The pattern both filters out a null or non-HostPool selection and binds
                // targetHostPool for the call below.
                if (frmSethp.LbAppGroups.SelectedItem is not WVD.HostPool { } targetHostPool)
                {
                    return;
                }

                // This overload takes the VM itself rather than a session host, as there is no
                // source pool to leave.
                await WVD.MoveSessionHost(azVm, targetHostPool, frmSethp.ChKeepUsers.IsChecked.GetValueOrDefault(true));
            }
        }

        /// <summary>
        /// Moves one classic session host, found across all tenants and pools by the GUID in
        /// _lastUid, to a target pool. The VM must be running; a stopped VM gets a message and
        /// nothing changes.
        /// </summary>
        private async void ChangeHostPool(object sender, RoutedEventArgs e)
        {
            var sessionHost = WVD.RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.SessionHosts).
                FirstOrDefault(d => d.Uuid == Guid.Parse(_lastUid));

            if (sessionHost != null)
            {
                var azureVm = WVD.GetAzVirtualMachine(sessionHost);
                if (azureVm.Item1 != null)
                {
                    if (azureVm.Item1.PowerState != Microsoft.Azure.Management.Compute.Fluent.PowerState.Running)
                    {
                        MessageBox.Show("Please start the session host before moving it to another host pool", "Move Session Host",
                            MessageBoxButton.OK);
                        return;
                    }
                    SelectTargetHostPool frmSe = new SelectTargetHostPool();
                    frmSe.ShowDialog();
                    if (!frmSe.ReturnOk) return;
                    if (frmSe.LbAppGroups.SelectedItem is not WVD.HostPool { } targetHostPool)
                    {
                        return;
                    }

                    var sourceTenant = WVD.RdsTenants.FirstOrDefault(a => a.TenantPath == sessionHost.TenantPath);
                      
                    var sourceHostPool = sourceTenant?.HostPools.FirstOrDefault(b =>
                        b.HostPoolName == sessionHost.HostPoolName);

                    
                    // Same pool as source and target is allowed, but as remove-then-re-add; the
                    // user must confirm with Yes because a failure after removal leaves the host
                    // unassigned.
                    if (sourceHostPool != null && sourceHostPool.Uuid == targetHostPool.Uuid)
                    {
                        var resultMessage = MessageBox.Show("Target and source host pool are the same. The session host will remove first and then re-assigned. If the moving operations fails you have to assign the session host manually. Are you sure?", "Move Session Host",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (resultMessage != MessageBoxResult.Yes)
                        {
                            return;
                        }

                        Log.Info(azureVm.Item1.Name + ": Removing session host from old host pool");
                        await WVD.RemoveRdsSessionHostAsync(sessionHost);
                    }

                    // MoveSessionHost receives the source pool, which may be null if the host's
                    // tenant or pool no longer resolves in RdsTenants.
                    await WVD.MoveSessionHost(sessionHost, sourceHostPool, targetHostPool, frmSe.ChKeepUsers.IsChecked.GetValueOrDefault(true));
                }
                else if (WVD.GetAzScaleSetInstance(sessionHost).Item1 != null)
                {
                    MessageBox.Show("Scale set instances cannot be moved.", "Move Session Host", MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// The Wvd2 counterpart of ChangeHostPools. The selected container node's id carries a
        /// "Container-SessionHosts;" prefix that is stripped to get the pool id, e.g.
        /// "Container-SessionHosts;/subscriptions/x" becomes "/subscriptions/x".
        /// </summary>
        private async void ChangeHostPoolsV2(object sender, RoutedEventArgs e)
        {
            var hostPool = WVD.Wvd2.HostPools.FirstOrDefault(d => d.Id == _lastUid.Replace("Container-SessionHosts;", ""));
            if (hostPool == null) return;

            var result = MessageBox.Show("Are you sure to move all session hosts of the host pool? Make sure that all session hosts are running and based on a roll out with WVDAdmin to access the agent installation inside the VMs or have connection to the internet to download these files. Please test the move to another host pool with a single session host first.",
                "Move Session Host", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (result != MessageBoxResult.OK) return;

            SelectTargetHostPool frmSethp = new SelectTargetHostPool();
            frmSethp.ShowDialog();
            if (!frmSethp.ReturnOk) return;

            var targetHostPool = frmSethp.LbAppGroups.SelectedItem as WVD.HostPool;
            if (targetHostPool == null) return;

            var keepUser = frmSethp.ChKeepUsers.IsChecked.GetValueOrDefault(true);

            var options = new ParallelOptions { MaxDegreeOfParallelism = 20 };

            // The host list is filtered by HostPoolId and copied with ToList before the loop, so
            // the queued lambdas index a fixed snapshot rather than the shared Wvd2 collection.
            var sessionHosts = WVD.Wvd2.SessionHosts.Where( n=> n.HostPoolId == hostPool.HostPoolId).ToList();

            Parallel.For(0, sessionHosts.Count, options, i =>
            {
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // Each lambda works on a clone, so changes made during the move do not touch
                    // the entry held in Wvd2.SessionHosts.
                    var sessionHost = sessionHosts[i].Clone();
                    if (sessionHost is null) return;

                    var azureVm = WVD.GetAzVirtualMachine(sessionHost);
                    if (azureVm.Item1 != null)
                    {
                        // The source pool is looked up again per host from the host's own
                        // HostPoolId.
                        var sourceHp = WVD.Wvd2.HostPools.FirstOrDefault(n => n.HostPoolId == sessionHost.HostPoolId);

                        // Builds a classic-shaped HostPool descriptor from the Wvd2 pool, so the
                        // Uuid comparison and MoveSessionHost handle it through the same type as a
                        // classic pool. The " ²" suffix and the group name mark it as a Wvd2 pool;
                        // its Id is carried in TenantName.
                        var sourceHostPool = new WVD.HostPool()
                        {
                            HostPoolName = sourceHp.Name + " ²",
                            TenantGroupName = "\\\\WVD2\\\\",
                            TenantName = sourceHp.Id
                        };

                        // Because this runs once per host, a same-pool move shows one confirmation
                        // per session host, each answered separately.
                        if (sourceHostPool.Uuid == targetHostPool.Uuid)
                        {
                            var resultMessage = MessageBox.Show("Target and source host pool are the same. The session host will remove first and then re-assigned. If the moving operations fails you have to assign the session host manually. Are you sure?", "Move Session Host",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning);
                            if (resultMessage != MessageBoxResult.Yes)
                            {
                                return;
                            }


                            Log.Info(azureVm.Item1.Name + ": Removing session host from old host pool");
                            // Wvd2 hosts are unregistered through the REST call rather than the
                            // classic RDS call used for tenant-based hosts.
                            await WVD.RemoveRestSessionHostAsync(sessionHost, true);
                        }

                        await WVD.MoveSessionHost(sessionHost, sourceHostPool, targetHostPool, keepUser);
                    }
                    else if (WVD.GetAzScaleSetInstance(sessionHost).Item1 is { } scaleSetInstance)
                    {
                        Log.Warning(scaleSetInstance.Name + ": Scale set instances cannot be moved.");
                    }
                }), null);
            });
        }

        /// <summary>
        /// The Wvd2 counterpart of ChangeHostPool: the host is found by its resource id in _lastUid
        /// and must be running before the target dialog opens.
        /// </summary>
        private async void ChangeHostPoolV2(object sender, RoutedEventArgs e)
        {
            var sessionHost = WVD.Wvd2.SessionHosts.FirstOrDefault(d => d.Id == _lastUid);

            if (sessionHost != null)
            {
                var azureVm = WVD.GetAzVirtualMachine(sessionHost);
                if (azureVm.Item1 != null)
                {
                    if (azureVm.Item1.PowerState != Microsoft.Azure.Management.Compute.Fluent.PowerState.Running)
                    {
                        MessageBox.Show("Please start the session host before moving it to another host pool", "Move Session Host",
                            MessageBoxButton.OK);
                        return;
                    }
                    SelectTargetHostPool frmSe = new SelectTargetHostPool();
                    frmSe.ShowDialog();
                    if (!frmSe.ReturnOk) return;
                    if (frmSe.LbAppGroups.SelectedItem is not WVD.HostPool { } targetHostPool)
                    {
                        return;
                    }

                    // sourceHp is the Wvd2 pool owning this host, resolved through HostPoolId, and
                    // is then wrapped in a classic-shaped HostPool as in ChangeHostPoolsV2.
                    var sourceHp = WVD.Wvd2.HostPools.FirstOrDefault(n => n.HostPoolId == sessionHost.HostPoolId);

                    var sourceHostPool = new WVD.HostPool()
                    {
                        HostPoolName = sourceHp.Name + " ²",
                        TenantGroupName = "\\\\WVD2\\\\",
                        TenantName = sourceHp.Id
                    };

                    // A same-pool choice needs explicit Yes; the host is then removed via REST
                    // before being re-added by MoveSessionHost.
                    if (sourceHostPool != null && sourceHostPool.Uuid == targetHostPool.Uuid)
                    {
                        var resultMessage = MessageBox.Show("Target and source host pool are the same. The session host will remove first and then re-assigned. If the moving operations fails you have to assign the session host manually. Are you sure?", "Move Session Host",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (resultMessage != MessageBoxResult.Yes)
                        {
                            return;
                        }

                        Log.Info(azureVm.Item1.Name + ": Removing session host from old host pool");
                        await WVD.RemoveRestSessionHostAsync(sessionHost, true);
                    }

                    await WVD.MoveSessionHost(sessionHost, sourceHostPool, targetHostPool,
                        frmSe.ChKeepUsers.IsChecked.GetValueOrDefault(true));
                }
                else if (WVD.GetAzScaleSetInstance(sessionHost).Item1 != null)
                {
                    MessageBox.Show("Scale set instances cannot be moved.", "Move Session Host", MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Removes a classic session host and offers to delete its Azure VM or scale set instance
        /// as well. The host is unregistered whenever the handler reaches that point, whatever the
        /// delete answer.
        /// </summary>
        private void RemoveSessionHost(object sender, RoutedEventArgs e)
        {
            var sessionHost = WVD.RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.SessionHosts).
                FirstOrDefault(d => d.Uuid == Guid.Parse(_lastUid));

            if (sessionHost != null)
            {
                var azureVm = WVD.GetAzVirtualMachine(sessionHost);
                if (azureVm.Item1 != null)
                {
                    // Item2 true means the name matched one VM; otherwise the warning names the
                    // resource group of the VM that was picked, so the user can check it is the
                    // right one.
                    var singleVmNote = azureVm.Item2
                        ? "There is only one Azure vm with this name."
                        : "Warning: There are more then one Azure vm with the given name. Vm in resource group is selected: " + azureVm.Item1.ResourceGroupName;

                    var result = MessageBox.Show($"Would you like to delete the Azure vm at the same time? Advice: {singleVmNote}", "Delete Azure vm as well?",
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                    // Cancel aborts the whole removal; No keeps the VM but still unregisters the
                    // session host below.
                    if (result == MessageBoxResult.Cancel) return;
                    if (result == MessageBoxResult.Yes)
                    {
                        // The delete call is not awaited, so unregistering below starts without
                        // waiting for the VM deletion to finish.
                        WVD.RemoveAzVmAsync(azureVm.Item1);
                    }
                }
                else
                {
                    var azureScaleSetInstanceVm = WVD.GetAzScaleSetInstance(sessionHost);
                    if (azureScaleSetInstanceVm.Item1 != null)
                    {
                        var singleVmNote = azureScaleSetInstanceVm.Item2
                            ? "There is only one Azure scale set instance with this name."
                            : "Warning: There are more then one Azure scale set instance with the given name.";

                        // Scale set instances get only Yes or No, so this branch cannot cancel the
                        // removal.
                        var result = MessageBox.Show($"Would you like to delete the Azure instance at the same time? Advice: {singleVmNote}",
                            "Delete scale set instance as well?",
                            MessageBoxButton.YesNo, MessageBoxImage.Question);

                        if (result == MessageBoxResult.Yes)
                        {
                            // The second argument selects the scale set instance variant of the
                            // delete.
                            WVD.RemoveAzVmAsync(azureScaleSetInstanceVm.Item1, true);
                        }
                    }
                }

                // The tree entry keyed by _lastUid is removed only when unregistering reports
                // success; on failure the entry stays and an error is logged.
                if (WVD.RemoveRdsSessionHost(sessionHost))
                {
                    WVD.RemoveItemFromSchema(_lastUid, true);
                    Log.Info("Resource removed");
                }
                else
                {
                    Log.Error("Resource could not be removed");
                }
            }
        }


        /// <summary>
        /// The Wvd2 counterpart of RemoveSessionHost: lookup by resource id, unregister through the
        /// REST call, and removal from the Wvd2 tree on success.
        /// </summary>
        private void RemoveSessionHostV2(object sender, RoutedEventArgs e)
        {
            var sessionHost = WVD.Wvd2.SessionHosts.FirstOrDefault(d => d.Id == _lastUid);

            if (sessionHost != null)
            {
                var azureVm = WVD.GetAzVirtualMachine(sessionHost);
                if (azureVm.Item1 != null)
                {
                    var singleVmNote = azureVm.Item2
                        ? "There is only one Azure vm with this name."
                        : "Warning: There are more then one Azure vm with the given name. Vm in resource group is selected: " + azureVm.Item1.ResourceGroupName;

                    var result = MessageBox.Show($"Would you like to delete the Azure vm at the same time? Advice: {singleVmNote}", "Delete Azure vm as well?",
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                    // As in the classic variant, Cancel stops everything and No unregisters the
                    // host while keeping the VM.
                    if (result == MessageBoxResult.Cancel) return;
                    if (result == MessageBoxResult.Yes)
                    {
                        WVD.RemoveAzVmAsync(azureVm.Item1);
                    }
                }
                else
                {
                    var azureScaleSetInstanceVm = WVD.GetAzScaleSetInstance(sessionHost);
                    if (azureScaleSetInstanceVm.Item1 != null)
                    {
                        var singleVmNote = azureScaleSetInstanceVm.Item2
                            ? "There is only one Azure scale set instance with this name."
                            : "Warning: There are more then one Azure scale set instance with the given name.";

                        var result = MessageBox.Show($"Would you like to delete the Azure instance at the same time? Advice: {singleVmNote}",
                            "Delete scale set instance as well?",
                            MessageBoxButton.YesNo, MessageBoxImage.Question);

                        if (result == MessageBoxResult.Yes)
                        {
                            WVD.RemoveAzVmAsync(azureScaleSetInstanceVm.Item1, true);
                        }
                    }
                }

                // The boolean result decides whether the tree item is dropped via
                // RemoveItemFromSchemaV2 or an error is logged.
                if (WVD.RemoveRestSessionHost(sessionHost, true))
                {
                    WVD.RemoveItemFromSchemaV2(_lastUid, true);
                    Log.Info("Resource removed");
                }
                else
                {
                    Log.Error("Resource could not be removed");
                }
            }
        }

        /// <summary>
        /// Deletes the Azure VM selected by _lastAzureId after an OK/Cancel consent that names the
        /// VM and its resource group; an unknown id does nothing.
        /// </summary>
        private void RemoveAzVm(object sender, RoutedEventArgs e)
        {

            var azVm = WVD.AzRes.Vms.FirstOrDefault(a => a.Id == _lastAzureId);

            if (azVm != null)
            {
                var result = MessageBox.Show($"Would you like to delete {azVm.Name} in resource group {azVm.ResourceGroupName}?", "Security consent",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning);

                if (result == MessageBoxResult.OK)
                {
                    WVD.RemoveAzVmAsync(azVm);
                }
            }
        }

        /// <summary>
        /// Starts the VM or scale set instance behind the selected session host, after a Yes/No
        /// question.
        /// </summary>
        private void StartSessionHost(object sender, RoutedEventArgs e)
        {
            var sessionHost = new WVD.SessionHost();
            // A _lastUid beginning with "/subscriptions/" is a Wvd2 resource id; only the FQDN is
            // copied into a fresh SessionHost, which is all the VM lookup below is given. Any
            // other value is parsed as a classic GUID.
            if (_lastUid != null && _lastUid.StartsWith("/subscriptions/"))
            {
                var hostPool = WVD.Wvd2.SessionHosts.FirstOrDefault(n => n.Id == _lastUid);
                // If no Wvd2 host matches, sessionHost stays an empty, non-null object and the
                // lookups below run with no name.
                if (hostPool != null) sessionHost.SessionHostName = hostPool.Fqdn;
            }
            else
            {
                sessionHost = WVD.RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.SessionHosts).
                    FirstOrDefault(d => d.Uuid == Guid.Parse(_lastUid));
            }

            // Only the classic lookup can yield null here, when the GUID matches no session host.
            if (sessionHost != null)
            {
                var azureVm = WVD.GetAzVirtualMachine(sessionHost);
                if (azureVm.Item1 != null)
                {
                    // With a unique match no advice text is appended; otherwise the prompt names
                    // the resource group of the chosen VM.
                    var singleVmNote = azureVm.Item2
                        ? ""
                        : $" Advice: Warning: There are more then one Azure vm with the given name. Vm in resource group is selected: {azureVm.Item1.ResourceGroupName}";

                    var result = MessageBox.Show($"Would you like to start the Azure vm?{singleVmNote}", "Change power state",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        // Requests the Running power state without awaiting, so the handler
                        // returns while the start is in progress.
                        WVD.ChangeAzVmPowerStateAsync(azureVm.Item1, Microsoft.Azure.Management.Compute.Fluent.PowerState.Running);
                    }
                }
                else
                {
                    var azureScaleSetInstanceVm = WVD.GetAzScaleSetInstance(sessionHost);
                    if (azureScaleSetInstanceVm.Item1 != null)
                    {
                        var singleVmNote = azureScaleSetInstanceVm.Item2
                            ? ""
                            : " Advice: Warning: There are more then one Azure scale set instance with the given name.";

                        var result = MessageBox.Show($"Would you like to start the Azure instance?{singleVmNote}", "Change power state",
                            MessageBoxButton.YesNo, MessageBoxImage.Question);

                        if (result == MessageBoxResult.Yes)
                        {
                            WVD.ChangeAzVmPowerStateAsync(azureScaleSetInstanceVm.Item1, Microsoft.Azure.Management.Compute.Fluent.PowerState.Running);
                        }
                    }
                    else
                    {
                        // Neither a VM nor a scale set instance matched, which the message
                        // attributes to either a naming mismatch or missing read rights of the
                        // service principal.
                        Log.Warning("Cannot find an Azure vm which match the session host " + sessionHost.SessionHostName +
                                    ". Check the permission for the service principal if this message is unexpected.");
                    }
                }
            }
        }

        /// <summary>
        /// Restarts the VM or scale set instance behind the selected session host, resolving the
        /// selection exactly as StartSessionHost does.
        /// </summary>
        private void RestartSessionHost(object sender, RoutedEventArgs e)
        {
            var sessionHost = new WVD.SessionHost();
            // Wvd2 selections use the FQDN as the session host name; classic ones are looked up by
            // GUID.
            if (_lastUid != null && _lastUid.StartsWith("/subscriptions/"))
            {
                var hostPool = WVD.Wvd2.SessionHosts.FirstOrDefault(n => n.Id == _lastUid);
                if (hostPool != null) sessionHost.SessionHostName = hostPool.Fqdn;
            }
            else
            {
                sessionHost = WVD.RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.SessionHosts).
                    FirstOrDefault(d => d.Uuid == Guid.Parse(_lastUid));
            }

            if (sessionHost != null)
            {
                var azureVm = WVD.GetAzVirtualMachine(sessionHost);
                if (azureVm.Item1 != null)
                {
                    var singleVmNote = azureVm.Item2
                        ? ""
                        : $" Advice: Warning: There are more then one Azure vm with the given name. Vm in resource group is selected: {azureVm.Item1.ResourceGroupName}";

                    var result = MessageBox.Show($"Would you like to restart the Azure vm?{singleVmNote}", "Change power state", 
                        MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        // The restart is started without awaiting; progress and errors are left to
                        // RestartAzVmAsync.
                        WVD.RestartAzVmAsync(azureVm.Item1);
                    }
                }
                else
                {
                    var azureScaleSetInstanceVm = WVD.GetAzScaleSetInstance(sessionHost);
                    if (azureScaleSetInstanceVm.Item1 != null)
                    {
                        var singleVmNote = azureScaleSetInstanceVm.Item2
                            ? ""
                            : $" Advice: Warning: There are more then one Azure scale set instances with the given name.";

                        var result = MessageBox.Show($"Would you like to restart the Azure instance?{singleVmNote}", "Change power state",
                            MessageBoxButton.YesNo, MessageBoxImage.Question);

                        if (result == MessageBoxResult.Yes)
                        {
                            // Scale set instances go through the same restart call as VMs, with no
                            // extra flag.
                            WVD.RestartAzVmAsync(azureScaleSetInstanceVm.Item1);
                        }
                    }
                    else
                    {
                        // The warning includes the name used in the lookup, which helps compare it
                        // with the VM names in Azure.
                        Log.Warning("Cannot find an Azure vm which match the session host " + sessionHost.SessionHostName +
                                    ". Check the permission for the service principal if this message is unexpected.");
                    }
                }
            }
        }

        #endregion
    }
}
