/*
 * Event handlers for the main window that act on session hosts and user sessions in two data
 * models. One is the tenant-based model under WVD.RdsTenants, where the current tree selection is
 * found by parsing _lastUid as a Guid. The other is the REST-based model under WVD.Wvd2, where
 * rows are matched by their string Id. Handlers either refresh cached lists and rebind grids, or
 * send messages after a SendUserMessage dialog, or start mstsc.exe to shadow a session, or change
 * logon permission and VM power state. Grid-driven handlers walk the default collection view of
 * DgSessions, DgSessionsV2 or DgHostsV2 and act only on rows whose Select or IsChecked flag is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using System.Data.SQLite;
using Newtonsoft.Json.Linq;

namespace WVDAdmin
{
    /// <inheritdoc cref="Window" />
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Reloads the session hosts of the host pool whose Uuid equals _lastUid. _lastUid must
        /// hold a Guid string, because Guid.Parse throws on anything else. If no pool matches,
        /// nothing happens.
        /// </summary>
        private async Task RefreshSessionHostsAsync(object sender, RoutedEventArgs e)
        {
            var em = WVD.RdsTenants.SelectMany(a => a.HostPools).FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (em != null)
            {
                Log.Info("Working on host pool " + em.HostPoolName);
                try
                {
                    // The cached list is cleared before the fetch, so it is replaced rather than
                    // appended to. If the fetch throws, the list stays empty and the error is only
                    // logged.
                    em.SessionHosts.Clear();
                    em.SessionHosts.AddRange(await WVD.GetRdsSessionHostsAsync(em.TenantName, em.HostPoolName));

                    // Setting ItemsSource to null first makes the grid drop its old view before
                    // the new list is bound.
                    DgHosts.ItemsSource = null;
                    // The grid shows hosts of the pool whose Uuid string equals
                    // TbHostHostPool.Text. This filter is separate from the _lastUid lookup above.
                    DgHosts.ItemsSource = WVD.RdsTenants.SelectMany(n => n.HostPools.Where(m => m.Uuid.ToString() == TbHostHostPool.Text).SelectMany(o => o.SessionHosts)).ToList();
                }
                catch (Exception ex)
                {
                    Log.Error("Couldn't refresh session hosts: " + ex.Message);
                }
                // The schema is rebuilt even after a failed fetch, so the tree reflects whatever
                // the lists now hold.
                WVD.BuildSchemaIncremental();
            }
        }
        /// <summary>
        /// Event-handler wrapper that awaits the Task-returning version below.
        /// </summary>
        private async void RefreshUserSessions(object sender, RoutedEventArgs e)
        {
            await RefreshUserSessionsAsync(null, null);


        }

        /// <summary>
        /// Same pattern as the session host refresh, but for user sessions. No grid is rebound
        /// here; only the cached list and the schema change.
        /// </summary>
        private async Task RefreshUserSessionsAsync(object sender, RoutedEventArgs e)
        {
            var em = WVD.RdsTenants.SelectMany(a => a.HostPools).FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (em != null)
            {
                Log.Info("Working on host pool " + em.HostPoolName);
                try
                {
                    em.UserSessions.Clear();
                    em.UserSessions.AddRange(await WVD.GetRdsUserSessionsAsync(em.TenantName, em.HostPoolName));

                }
                catch (Exception ex)
                {
                    Log.Error("Couldn't refresh user sessions: " + ex.Message);
                }
                WVD.BuildSchemaIncremental();
            }
        }
        /// <summary>
        /// The resources must be fetched before the Azure tree is redrawn, or the tree would show
        /// the old data.
        /// </summary>
        private async void RefreshAzResources(object sender, RoutedEventArgs e)
        {
            await WVD.GetAzureResources();
            WVD.TreeViewUpdateAzure();
        }

        /// <summary>
        /// Sends one message to every selected row of DgSessions. An empty title from the dialog
        /// counts as a cancel and nothing is sent.
        /// </summary>
        private async void SendUserMessagesFromList(object sender, RoutedEventArgs e)
        {
            var sendUserMessage = new SendUserMessage();
            sendUserMessage.ShowDialog();
            if (string.IsNullOrEmpty(sendUserMessage.Titel)) return;


            // Each send is awaited before the next selected row is visited, so the messages go out
            // one at a time in view order.
            foreach (WVD.UserSessionSelectable s in CollectionViewSource.GetDefaultView(DgSessions.ItemsSource))
            {
                if (s.Select)
                {
                    Log.Info($"Send message to session {s.SessionId} for user {s.UserPrincipalName} on {s.SessionHostName}");
                    await WVD.SendRdsUserMessageAsync(new WVD.UserMessage
                    { SessionHostName = s.SessionHostName, HostPoolName = s.HostPoolName, TenantName = s.TenantName, TenantGroupName = s.TenantGroupName, SessionId = s.SessionId, MessageTitle = sendUserMessage.Titel, MessageBody = sendUserMessage.Message });
                }
            }
        }

        /// <summary>
        /// REST variant of the list send. Each message is addressed only by the session's resource
        /// Id instead of the tenant, pool, host and session number fields.
        /// </summary>
        private async void SendUserMessagesFromListV2(object sender, RoutedEventArgs e)
        {
            var sendUserMessage = new SendUserMessage();
            sendUserMessage.ShowDialog();
            if (string.IsNullOrEmpty(sendUserMessage.Titel)) return;


            foreach (WVD.V2.UserSession s in CollectionViewSource.GetDefaultView(DgSessionsV2.ItemsSource))
            {
                if (s.IsChecked)
                {
                    Log.Info("Send message to session " + s.SessionId + " for user " + s.Properties.UserPrincipalName + " on " + s.SessionHostName);
                    await WVD.SendRestUserMessageAsync(new WVD.V2.UserMessage { Id = s.Id, MessageTitle = sendUserMessage.Titel, MessageBody = sendUserMessage.Message }, true);
                }
            }
        }

        /// <summary>
        /// Sends a message to the single user session selected in the tree, found by matching its
        /// Uuid against _lastUid. Returns silently if no cached session matches.
        /// </summary>
        private void SendUserMessage(object sender, RoutedEventArgs e)
        {
            var em = WVD.RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.UserSessions).FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (em == null) return;

            var sendUserMessage = new SendUserMessage();
            sendUserMessage.ShowDialog();
            if (string.IsNullOrEmpty(sendUserMessage.Titel)) return;

            WVD.SendRdsUserMessage(new WVD.UserMessage
            { SessionHostName = em.SessionHostName, HostPoolName = em.HostPoolName, TenantName = em.TenantName, TenantGroupName = em.TenantGroupName, SessionId = em.SessionId, MessageTitle = sendUserMessage.Titel, MessageBody = sendUserMessage.Message });
        }

        /// <summary>
        /// Opens an RDP shadow session for each selected row of DgSessions. The confirmation box is
        /// shown once per selected row, so three selected sessions mean three prompts and up to
        /// three mstsc windows.
        /// </summary>
        private void MirrorUserSessionFromList(object sender, RoutedEventArgs e)
        {
            foreach (WVD.UserSessionSelectable s in CollectionViewSource.GetDefaultView(DgSessions.ItemsSource))
            {
                if (s.Select)
                    if (MessageBox.Show("WVDAdmin must connect to the session host using RDP for mirroring a user session. Make sure that you are connected to the same network as the session host, and port 3389 is not blocked. You have to login with a proper account (local admin).\n" +
                                        "The user has to confirm the session mirroring.", "Mirroring User Session", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) ==
                        MessageBoxResult.OK)
                    {
                        var psi = new ProcessStartInfo
                        {
                            CreateNoWindow = false,
                            UseShellExecute = false,
                            FileName = @"mstsc.exe"
                        };
                        // For host "sh-0" and session 3 without the flag, the arguments become
                        // "/v:sh-0 /control /shadow:3 /prompt". With _MstscNoConsent set,
                        // /noconsentprompt replaces /prompt.
                        if (WVD._MstscNoConsent)
                        {
                            Log.Info("Consent is set to NoConsentPrompt");
                            psi.Arguments = $"/v:{s.SessionHostName} /control /shadow:{s.SessionId} /noconsentprompt";
                        }
                        else
                        {
                            psi.Arguments = $"/v:{s.SessionHostName} /control /shadow:{s.SessionId} /prompt";
                        }
                        // A failed launch is logged and the loop continues with the next selected
                        // row.
                        try
                        {
                            Process.Start(psi);
                        }
                        catch (Exception efxff)
                        {
                            Log.Error("Couldn't start mstsc.exe to mirror session: " + efxff.Message);
                        }
                    }
            }
        }

        /// <summary>
        /// REST variant of the list mirroring. It uses DgSessionsV2 rows and their IsChecked flag,
        /// with the same prompt and argument rules.
        /// </summary>
        private void MirrorUserSessionFromListV2(object sender, RoutedEventArgs e)
        {
            foreach (WVD.V2.UserSession s in CollectionViewSource.GetDefaultView(DgSessionsV2.ItemsSource))
            {
                if (s.IsChecked)
                    if (MessageBox.Show("WVDAdmin must connect to the session host using RDP for mirroring a user session. Make sure that you are connected to the same network as the session host, and port 3389 is not blocked. You have to login with a proper account (local admin).\n" +
                                        "The user has to confirm the session mirroring.", "Mirroring User Session", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) ==
                        MessageBoxResult.OK)
                    {
                        var psi = new ProcessStartInfo
                        {
                            CreateNoWindow = false,
                            UseShellExecute = false,
                            FileName = @"mstsc.exe"
                        };
                        if (WVD._MstscNoConsent)
                        {
                            Log.Info("Consent is set to NoConsentPrompt");
                            psi.Arguments = "/v:" + s.SessionHostName + " /control /shadow:" + s.SessionId + " /noconsentprompt";
                        }
                        else
                        {
                            psi.Arguments = "/v:" + s.SessionHostName + " /control /shadow:" + s.SessionId + " /prompt";
                        }
                        try
                        {
                            Process.Start(psi);
                        }
                        catch (Exception efxff)
                        {
                            Log.Error("Couldn't start mstsc.exe to mirror session: " + efxff.Message);
                        }
                    }
            }
        }

        /// <summary>
        /// Mirrors the single user session selected in the tree. Nothing happens if _lastUid
        /// matches no cached session or if the user cancels the prompt.
        /// </summary>
        private void MirrorUserSession(object sender, RoutedEventArgs e)
        {
            var em = WVD.RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.UserSessions).FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (em != null)
                if (MessageBox.Show("WVDAdmin must connect to the session host using RDP for mirroring a user session. Make sure that you are connected to the same network as the session host, and port 3389 is not blocked. You have to login with a proper account (local admin).\n" +
                                    "The user has to confirm the session mirroring.", "Mirroring User Session", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) ==
                    MessageBoxResult.OK)
                {
                    var psi = new ProcessStartInfo
                    {
                        CreateNoWindow = false,
                        UseShellExecute = false,
                        FileName = @"mstsc.exe"
                    };
                    if (WVD._MstscNoConsent)
                    {
                        Log.Info("Consent is set to NoConsentPrompt");
                        psi.Arguments = $"/v:{em.SessionHostName} /control /shadow:{em.SessionId} /noconsentprompt";
                    }
                    else
                    {
                        psi.Arguments = $"/v:{em.SessionHostName} /control /shadow:{em.SessionId} /prompt";
                    }
                    try
                    {

                        Process.Start(psi);
                    }
                    catch (Exception efxff)
                    {
                        Log.Error("Couldn't start mstsc.exe to mirror session: " + efxff.Message);
                    }
                }
        }

        /// <summary>
        /// Messages every cached user session on the session host selected in the tree. The data
        /// comes from the cached lists, not from a fresh fetch.
        /// </summary>
        private void SendUserMessagesForSessionHost(object sender, RoutedEventArgs e)
        {
            var em = WVD.RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.SessionHosts).FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (em == null) return;
            // Sessions must match host name, tenant, tenant group and pool. This way a host name
            // that also exists in another pool does not pull in that pool's sessions.
            var eml = WVD.RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.UserSessions).Where(c => c.SessionHostName == em.SessionHostName && c.TenantName == em.TenantName && c.TenantGroupName == em.TenantGroupName && c.HostPoolName == em.HostPoolName).ToList();

            // Returns before the dialog opens when the host has no cached sessions, so the user is
            // never asked for a message that would go nowhere.
            if (eml.Count == 0) return;

            var sendUserMessage = new SendUserMessage();
            sendUserMessage.ShowDialog();
            if (string.IsNullOrEmpty(sendUserMessage.Titel)) return;

            foreach (WVD.UserSession s in eml)
            {
                WVD.SendRdsUserMessage(new WVD.UserMessage
                { SessionHostName = s.SessionHostName, HostPoolName = s.HostPoolName, TenantName = s.TenantName, TenantGroupName = s.TenantGroupName, SessionId = s.SessionId, MessageTitle = sendUserMessage.Titel, MessageBody = sendUserMessage.Message });
            }
        }

        /// <summary>
        /// REST variant: the host is found by comparing its string Id with _lastUid, and its
        /// sessions are found by SessionHostId.
        /// </summary>
        private async void SendUserMessagesForSessionHostV2(object sender, RoutedEventArgs e)
        {
            WVD.V2.SessionHost sessionHostV2 = WVD.Wvd2.SessionHosts.FirstOrDefault(n => n.Id == _lastUid);

            if (sessionHostV2 != null)
            {
                // Only sessions already cached in WVD.Wvd2.UserSessions are included. If the list
                // is empty, the handler returns before any dialog is shown.
                var eml = WVD.Wvd2.UserSessions.Where(n => n.SessionHostId == sessionHostV2.SessionHostId).ToList();

                if (eml.Count == 0) return;

                var sendUserMessage = new SendUserMessage();
                sendUserMessage.ShowDialog();
                if (string.IsNullOrEmpty(sendUserMessage.Titel)) return;

                foreach (var s in eml)
                {
                    Log.Info("Send message to session " + s.SessionId + " for user " + s.Properties.UserPrincipalName + " on " + s.SessionHostName);
                    await WVD.SendRestUserMessageAsync(new WVD.V2.UserMessage { Id = s.Id, MessageTitle = sendUserMessage.Titel, MessageBody = sendUserMessage.Message }, true);
                }
            }
        }

        /// <summary>
        /// Logs off the user session selected in the tree, then refreshes its session host.
        /// </summary>
        private void LogoffUserSession(object sender, RoutedEventArgs e)
        {
            var em = WVD.RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.UserSessions).FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (em != null)
            {
                WVD.LogoffRdsUserMessage(em);
                // The session's host is refreshed after the logoff request, so _lastUid moves to it.
                _lastUid = WVD.GetRdsSessionHost(em)?.Uuid.ToString() ?? _lastUid;
                // RefreshSessionHost runs after _lastUid is reassigned. If GetRdsSessionHost finds
                // no host, _lastUid keeps the session's id.
                RefreshSessionHost(null, null);
            }
        }

        /// <summary>
        /// The dialog defaults to No, and any answer other than Yes leaves every session untouched.
        /// The selected sessions are then logged off one after another in view order.
        /// </summary>
        private async void LogoffUserSessionsFromList(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Do you want to logoff all selected users?", "Security consent", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) !=
                MessageBoxResult.Yes) return;
            foreach (WVD.UserSessionSelectable s in CollectionViewSource.GetDefaultView(DgSessions.ItemsSource))
            {
                if (s.Select)
                {
                    Log.Info($"Logging of session {s.SessionId} of user {s.UserPrincipalName} from {s.SessionHostName}");
                    await WVD.LogoffRdsUserMessageAsync(s);
                }


            }
        }

        /// <summary>
        /// The flag is set on the local row before the PUT. If the PUT returns nothing or an item
        /// without an Id, the row keeps the changed flag but the cached list is not updated.
        /// </summary>
        private async void DisableLogonSessionHostFromListV2(object sender, RoutedEventArgs e)
        {
            Log.Info("Disable logons for session hosts:");

            foreach (WVD.V2.SessionHost s in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
            {


                if (s.IsChecked)
                {
                    s.Properties.AllowNewSession = false;
                    var newItem = await WVD.PutRestSessionHostAsync(s, true);
                    if (newItem?.Id != null)
                    {
                        // The returned item replaces the cached one. IsChecked is copied over so
                        // the row stays selected after the grid is rebound.
                        newItem.IsChecked = s.IsChecked;
                        DataContextBinding.PropertiesChanged();
                        // RemoveAll followed by Add moves the updated host to the end of the
                        // cached list.
                        WVD.Wvd2.SessionHosts.RemoveAll(n => n.Id == newItem.Id);
                        WVD.Wvd2.SessionHosts.Add(newItem);
                        WVD.TreeViewUpdateWvd2();
                    }
                }
            }

            DgHostsV2.ItemsSource = null;
            // The grid is rebound to hosts whose Id starts with the pool text plus "/", ignoring
            // case. Pool ".../hostPools/hp1" matches ".../hostPools/hp1/sessionHosts/sh-0" but not
            // ".../hostPools/hp10/...", because of the slash.
            DgHostsV2.ItemsSource = WVD.Wvd2.SessionHosts.Where(n => n.Id.StartsWith(TbHostHostPoolV2.Text + "/", StringComparison.CurrentCultureIgnoreCase)).ToList();
        }

        /// <summary>
        /// Same steps as disabling logons, but sets AllowNewSession to true.
        /// </summary>
        private async void EnableLogonSessionHostFromListV2(object sender, RoutedEventArgs e)
        {
            Log.Info("Enable logons for session hosts:");

            foreach (WVD.V2.SessionHost s in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
            {


                if (s.IsChecked)
                {
                    s.Properties.AllowNewSession = true;
                    var newItem = await WVD.PutRestSessionHostAsync(s, true);
                    if (newItem?.Id != null)
                    {
                        newItem.IsChecked = s.IsChecked;
                        DataContextBinding.PropertiesChanged();
                        WVD.Wvd2.SessionHosts.RemoveAll(n => n.Id == newItem.Id);
                        WVD.Wvd2.SessionHosts.Add(newItem);
                        WVD.TreeViewUpdateWvd2();
                    }
                }
            }

            DgHostsV2.ItemsSource = null;
            DgHostsV2.ItemsSource = WVD.Wvd2.SessionHosts.Where(n => n.Id.StartsWith(TbHostHostPoolV2.Text + "/", StringComparison.CurrentCultureIgnoreCase)).ToList();
        }

        /// <summary>
        /// Logs off every cached user session on each checked host. Sessions are matched by
        /// SessionHostId, and no confirmation is asked.
        /// </summary>
        private async void LogoffSessionHostFromListV2(object sender, RoutedEventArgs e)
        {
            foreach (WVD.V2.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
            {
                if (sessionHost.IsChecked)
                {
                    var ees = WVD.Wvd2.UserSessions.Where(n => n.SessionHostId == sessionHost.SessionHostId).ToList();
                    foreach (var adkeytem in ees)
                    {
                        // The null-conditional access lets a session without Properties still be
                        // logged, with an empty user name.
                        Log.Info("Logging of user " + adkeytem?.Properties?.UserPrincipalName + " from " + adkeytem.SessionHostName);
                        WVD.LogoffRestUserSessionAsync(adkeytem.Id, true);
                    }
                }
            }
        }

        /// <summary>
        /// A first pass counts the checked hosts for the prompt text, so three checked hosts give
        /// "start the selected 3 host(s)". With none checked, the prompt still appears and then
        /// nothing is started.
        /// </summary>
        private async void StartSessionHostFromListV2(object sender, RoutedEventArgs e)
        {
            var numSessions = 0;
            foreach (WVD.V2.SessionHost s in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
            {
                if (s.IsChecked)
                {
                    numSessions++;
                }
            }

            if (MessageBox.Show($"Would you like to start the selected {numSessions} host(s)?", "Start hosts?", MessageBoxButton.OKCancel, MessageBoxImage.Question) ==
                MessageBoxResult.Cancel)
                return;

            foreach (WVD.V2.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
            {

                if (sessionHost.IsChecked)
                {
                    var id = sessionHost.Properties.VirtualMachineId;
                    // GetAzVmFromId returns a pair. Each non-null item is asked to reach the
                    // Running state, so a host can issue up to two requests.
                    var vm = WVD.GetAzVmFromId(sessionHost.Properties.VirtualMachineId);
                    if (vm.Item1 != null)
                        WVD.ChangeAzVmPowerStateAsync(vm.Item1, PowerState.Running);
                    if (vm.Item2 != null)
                        WVD.ChangeAzVmPowerStateAsync(vm.Item2, PowerState.Running);


                }
            }
        }

        /// <summary>
        /// Same counting and prompt as starting hosts. Only Cancel, including closing the box,
        /// stops the handler.
        /// </summary>
        private async void HibernateSessionHostFromListV2(object sender, RoutedEventArgs e)
        {
            var numSessions = 0;
            foreach (WVD.V2.SessionHost s in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
            {
                if (s.IsChecked)
                {
                    numSessions++;
                }
            }

            if (MessageBox.Show($"Would you like to hibernate or stop the {numSessions} selected host(s)?", "Hibernate hosts?", MessageBoxButton.OKCancel, MessageBoxImage.Question) ==
                MessageBoxResult.Cancel)
                return;

            foreach (WVD.V2.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
            {
                if (sessionHost.IsChecked)
                {
                    var id = sessionHost.Properties.VirtualMachineId;
                    // The first item of the pair is passed by its Id with an extra true argument,
                    // while the second is passed as is. Both target the Deallocated state.
                    var vm = WVD.GetAzVmFromId(sessionHost.Properties.VirtualMachineId);
                    if (vm.Item1 != null)
                        WVD.ChangeAzVmPowerStateAsync(vm.Item1.Id, PowerState.Deallocated, true);
                    if (vm.Item2 != null)
                        WVD.ChangeAzVmPowerStateAsync(vm.Item2, PowerState.Deallocated);
                }
            }
        }

        /// <summary>
        /// Same counting and prompt as the other power handlers. Each non-null item of the pair is
        /// asked to reach the Deallocated state.
        /// </summary>
        private async void StopSessionHostFromListV2(object sender, RoutedEventArgs e)
        {
            var numSessions = 0;
            foreach (WVD.V2.SessionHost s in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
            {
                if (s.IsChecked)
                {
                    numSessions++;
                }
            }

            if (MessageBox.Show($"Would you like to stop the {numSessions} selected host(s)?", "Stop hosts?", MessageBoxButton.OKCancel, MessageBoxImage.Question) ==
                MessageBoxResult.Cancel)
                return;

            foreach (WVD.V2.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
            {

                if (sessionHost.IsChecked)
                {
                    var id = sessionHost.Properties.VirtualMachineId;
                    var vm = WVD.GetAzVmFromId(sessionHost.Properties.VirtualMachineId);
                    if (vm.Item1 != null)
                        WVD.ChangeAzVmPowerStateAsync(vm.Item1, PowerState.Deallocated);
                    if (vm.Item2 != null)
                        WVD.ChangeAzVmPowerStateAsync(vm.Item2, PowerState.Deallocated);
                }
            }
        }

        /// <summary>
        /// Same counting and prompt. Each non-null item of the VM pair gets its own restart
        /// request.
        /// </summary>
        private async void RestartSessionHostFromListV2(object sender, RoutedEventArgs e)
        {
            var numSessions = 0;
            foreach (WVD.V2.SessionHost s in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
            {
                if (s.IsChecked)
                {
                    numSessions++;
                }
            }

            if (MessageBox.Show($"Would you like to restart the {numSessions} selected host(s)?", "Restart hosts?", MessageBoxButton.OKCancel, MessageBoxImage.Question) ==
                MessageBoxResult.Cancel)
                return;

            foreach (WVD.V2.SessionHost sessionHost in CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
            {

                if (sessionHost.IsChecked)
                {
                    var id = sessionHost.Properties.VirtualMachineId;
                    var vm = WVD.GetAzVmFromId(sessionHost.Properties.VirtualMachineId);
                    if (vm.Item1 != null)
                        WVD.RestartAzVmAsync(vm.Item1);
                    if (vm.Item2 != null)
                        WVD.RestartAzVmAsync(vm.Item2);
                }
            }
        }
    }
}
