/*
 * Builds authenticated Azure management clients and reads the Windows Virtual Desktop (WVD) object
 * tree from the RDS management API. The Azure clients come in two kinds: one ARM client cached for
 * the whole runtime, and fluent clients built fresh on each call. Each kind uses either the
 * primary service principal or an alternative one, and calls SetAzurePartnerAdminLink once per
 * tenant. GetWvdResources fills WVD.RdsTenants with host pools, session hosts, user sessions and
 * app groups, and BuildTreeViewFromSchema must run after it to turn that data into tree nodes.
 * AzClean lists or deletes network interfaces and managed disks that nothing is attached to.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Net.Http;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Network;
using System.Windows.Input;
using System.Linq;
using System.Security;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Azure.Core.Pipeline;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Returns the shared ArmClient, creating it on first use for the configured cloud. If
        /// connecting fails it logs the error and returns null rather than throwing, so callers
        /// must check the result.
        /// </summary>
        public static async Task<Azure.ResourceManager.ArmClient> GetArmClient()
        {
            // Once a client is cached, later calls skip credential creation and the partner-link
            // step entirely.
            if (WVD._armClient != null)
            {
                return WVD._armClient;
            }

            // Public cloud is the default; the three checks below replace both the token authority
            // and the ARM endpoint as a pair, so a token is never requested from one cloud for
            // another cloud's endpoint.
            var authorityUri = Azure.Identity.AzureAuthorityHosts.AzurePublicCloud;
            var armEnv = Azure.ResourceManager.ArmEnvironment.AzurePublicCloud;
            if (WVD.AzureEnv == AzureEnvironment.AzureChinaCloud)
            {
                authorityUri = Azure.Identity.AzureAuthorityHosts.AzureChina;
                armEnv = Azure.ResourceManager.ArmEnvironment.AzureChina;
            }
            if (WVD.AzureEnv == AzureEnvironment.AzureGermanCloud)
            {
                authorityUri = Azure.Identity.AzureAuthorityHosts.AzureGermany;
                armEnv = Azure.ResourceManager.ArmEnvironment.AzureGermany;
            }
            if (WVD.AzureEnv == AzureEnvironment.AzureUSGovernment)
            {
                authorityUri = Azure.Identity.AzureAuthorityHosts.AzureGovernment;
                armEnv = Azure.ResourceManager.ArmEnvironment.AzureGovernment;
            }

            var tokenOptions = new ClientSecretCredentialOptions
            {
                AuthorityHost = authorityUri
            };
            ClientSecretCredential clientCreds;

            try
            {
                // An empty alternative app id means the primary service principal is used;
                // otherwise all three alternative values (tenant, app, secret) are used together.
                if (string.IsNullOrEmpty(WVD.AzResAlternativeAppId))
                {
                    clientCreds = new ClientSecretCredential(WVD.TenantId, WVD.AppId, WVD.AppSecret, tokenOptions);
                    // _onceOnRuntimeLastAadTenantList makes the partner link run only once per
                    // tenant id for the process lifetime, whichever of the client factories in
                    // this file reaches that tenant first.
                    if (!WVD._onceOnRuntimeLastAadTenantList.Contains(WVD.TenantId))
                    {
                        await WVD.SetAzurePartnerAdminLink(WVD.TenantId, WVD.AppId, WVD.AppSecret);
                        WVD._onceOnRuntimeLastAadTenantList.Add(WVD.TenantId);
                    }
                }
                else
                {
                    clientCreds = new ClientSecretCredential(WVD.AzResAlternativeTenantId, WVD.AzResAlternativeAppId, WVD.AzResAlternativeAppSecret, tokenOptions);
                    if (!WVD._onceOnRuntimeLastAadTenantList.Contains(WVD.AzResAlternativeTenantId))
                    {
                        await WVD.SetAzurePartnerAdminLink(WVD.AzResAlternativeTenantId, WVD.AzResAlternativeAppId, WVD.AzResAlternativeAppSecret);
                        WVD._onceOnRuntimeLastAadTenantList.Add(WVD.AzResAlternativeTenantId);
                    }
                }

                // Checked again because the awaited partner-link call can yield, and another
                // caller may have created and cached the client in the meantime.
                if (WVD._armClient == null)
                {
                    var httpClient = new HttpClient();
                    // The same fixed header name and value is sent as the user agent by the fluent
                    // clients below, so every client type carries it.
                    httpClient.DefaultRequestHeaders.Add("pid-00000000-0000-0000-0000-000000000000", "0");
                    var clientOptions = new Azure.ResourceManager.ArmClientOptions { Environment = armEnv, Transport = new Azure.Core.Pipeline.HttpClientTransport(httpClient) };
                    // No default subscription is given, so callers pick a subscription themselves.
                    WVD._armClient = new Azure.ResourceManager.ArmClient(clientCreds, null, clientOptions);
                }

                return WVD._armClient;
            }
            catch (Exception ex)
            {
                Log.Error("Can not connect to Azure with service principal: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a fluent Azure entry point fresh on every call, with no caching. Without
        /// subscriptionId it binds to the principal's default subscription; with one it binds to
        /// that subscription. Failures are logged and yield null.
        /// </summary>
        public static async Task<Microsoft.Azure.Management.Fluent.Azure> GetAzureAuthentication(string subscriptionId = null)
        {
            try
            {
                Microsoft.Azure.Management.ResourceManager.Fluent.Authentication.AzureCredentials azCred;
 
                if (string.IsNullOrEmpty(WVD.AzResAlternativeAppId))
                {
                    azCred = SdkContext.AzureCredentialsFactory.FromServicePrincipal(WVD.AppId, WVD.AppSecret, WVD.TenantId, WVD.AzureEnv);

                    if (!WVD._onceOnRuntimeLastAadTenantList.Contains(WVD.TenantId))
                    {
                        await WVD.SetAzurePartnerAdminLink(WVD.TenantId, WVD.AppId, WVD.AppSecret);
                        WVD._onceOnRuntimeLastAadTenantList.Add(WVD.TenantId);
                    }
                }
                else
                {
                    azCred = SdkContext.AzureCredentialsFactory.FromServicePrincipal(WVD.AzResAlternativeAppId, WVD.AzResAlternativeAppSecret, WVD.AzResAlternativeTenantId, WVD.AzureEnv);

                    if (!WVD._onceOnRuntimeLastAadTenantList.Contains(WVD.AzResAlternativeTenantId))
                    {
                        await WVD.SetAzurePartnerAdminLink(WVD.AzResAlternativeTenantId, WVD.AzResAlternativeAppId, WVD.AzResAlternativeAppSecret);
                        WVD._onceOnRuntimeLastAadTenantList.Add(WVD.AzResAlternativeTenantId);
                    }
                }

                // AzClean relies on both forms: the default form to enumerate subscriptions, then
                // one instance per subscription id.
                if (string.IsNullOrEmpty(subscriptionId))
                {
                    return (Microsoft.Azure.Management.Fluent.Azure)Microsoft.Azure.Management.Fluent.Azure.Configure().WithUserAgent("pid-00000000-0000-0000-0000-000000000000", "0").Authenticate(azCred).WithDefaultSubscription();
                }

                return (Microsoft.Azure.Management.Fluent.Azure)Microsoft.Azure.Management.Fluent.Azure.Configure().WithUserAgent("pid-00000000-0000-0000-0000-000000000000", "0").Authenticate(azCred).WithSubscription(subscriptionId);
            }
            catch (Exception ex)
            {
                Log.Error("Can not connect to Azure with service principal: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a fluent RestClient for the configured Azure environment using the same
        /// credential choice and once-per-tenant partner link as the other factories. Returns null
        /// after logging on failure.
        /// </summary>
        public static async Task<Microsoft.Azure.Management.ResourceManager.Fluent.Core.RestClient> GetAzureRestClient()
        {
            try
            {
                Microsoft.Azure.Management.ResourceManager.Fluent.Authentication.AzureCredentials azCred;

                if (string.IsNullOrEmpty(WVD.AzResAlternativeAppId))
                {
                    azCred = SdkContext.AzureCredentialsFactory.FromServicePrincipal(WVD.AppId, WVD.AppSecret, WVD.TenantId, WVD.AzureEnv);

                    if (!WVD._onceOnRuntimeLastAadTenantList.Contains(WVD.TenantId))
                    {
                        await WVD.SetAzurePartnerAdminLink(WVD.TenantId, WVD.AppId, WVD.AppSecret);
                        WVD._onceOnRuntimeLastAadTenantList.Add(WVD.TenantId);
                    }
                }
                else
                {
                    azCred = SdkContext.AzureCredentialsFactory.FromServicePrincipal(WVD.AzResAlternativeAppId, WVD.AzResAlternativeAppSecret, WVD.AzResAlternativeTenantId, WVD.AzureEnv);

                    if (!WVD._onceOnRuntimeLastAadTenantList.Contains(WVD.AzResAlternativeTenantId))
                    {
                        await WVD.SetAzurePartnerAdminLink(WVD.AzResAlternativeTenantId, WVD.AzResAlternativeAppId, WVD.AzResAlternativeAppSecret);
                        WVD._onceOnRuntimeLastAadTenantList.Add(WVD.AzResAlternativeTenantId);
                    }
                }

                return Microsoft.Azure.Management.ResourceManager.Fluent.Core.RestClient.Configure()
                    .WithEnvironment(WVD.AzureEnv)
                    .WithCredentials(azCred)
                    .WithUserAgent("pid-00000000-0000-0000-0000-000000000000", "0")
                    .Build();
            }
            catch (Exception ex)
            {
                Log.Error("Can not connect to Azure with service principal: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Synchronous variant that returns only the authenticated stage, not bound to any
        /// subscription. It never calls SetAzurePartnerAdminLink. Passing
        /// ignoreAlternativeCredentials forces the primary principal even when alternative
        /// credentials are set.
        /// </summary>
        public static Microsoft.Azure.Management.Fluent.Azure.IAuthenticated GetAzureAdAuthentication(string subscriptionId = null, bool ignoreAlternativeCredentials = false)
        {
            try
            {
                Microsoft.Azure.Management.ResourceManager.Fluent.Authentication.AzureCredentials azCred;

                if (ignoreAlternativeCredentials || string.IsNullOrEmpty(WVD.AzResAlternativeAppId))
                {
                    azCred = SdkContext.AzureCredentialsFactory.FromServicePrincipal(WVD.AppId, WVD.AppSecret, WVD.TenantId, WVD.AzureEnv);
                }
                else
                {
                    azCred = SdkContext.AzureCredentialsFactory.FromServicePrincipal(WVD.AzResAlternativeAppId, WVD.AzResAlternativeAppSecret, WVD.AzResAlternativeTenantId, WVD.AzureEnv);
                }

                if (string.IsNullOrEmpty(subscriptionId))
                {
                    return Microsoft.Azure.Management.Fluent.Azure.Configure().WithUserAgent("pid-00000000-0000-0000-0000-000000000000", "0").Authenticate(azCred);
                }

                return Microsoft.Azure.Management.Fluent.Azure.Configure().WithUserAgent("pid-00000000-0000-0000-0000-000000000000", "0").Authenticate(azCred);
            }
            catch (Exception ex)
            {
                Log.Error("Can not connect to Azure with service principal: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Loads every RDS tenant with its host pools and their children into WVD.RdsTenants,
        /// showing the wait cursor meanwhile. Host pools of one tenant are processed concurrently
        /// and all are awaited before the next tenant starts.
        /// </summary>
        public static async Task<bool> GetWvdResources()
        {
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            // A null tenant list is replaced by an empty one, so later code and
            // BuildTreeViewFromSchema can enumerate without null checks.
            WVD.RdsTenants = WVD.GetRdsTenants();
            if (WVD.RdsTenants == null)
            {
                WVD.RdsTenants = new List<RdsTenant>();
            }

            if (WVD.RdsTenants != null)
            {
                foreach (var rdsTenant in WVD.RdsTenants)
                {
                    Log.Info("Working on rds tenant " + rdsTenant.tenantName);
                    var hostpools = WVD.GetRdsHostPools(rdsTenant.tenantName);

                    var tasks = new List<Task>();

                    foreach (var rdsHostPool in hostpools)
                    {
                        // Throttle: waits in 500 ms steps while MaxParTasks or more tasks are
                        // unfinished, but at most MaxParTasks steps. With MaxParTasks = 4 it waits
                        // at most 2 seconds and then starts the next pool anyway.
                        int upperSkip = MaxParTasks;
                        while (tasks.Where(n => !n.IsCompleted).Count() > (MaxParTasks - 1) && upperSkip > 0)
                        {
                            await Task.Delay(500);
                            upperSkip--;
                            Log.Info("Waiting for free tasks...");
                        }

                        // StartNew with an async lambda yields Task<Task>. Unwrap returns the
                        // inner task, so awaiting it waits for the whole lambda, not just its
                        // first await. Scheduling on the current synchronization context runs the
                        // bodies on the caller's (UI) thread, so the shared lists are added to one
                        // continuation at a time.
                        tasks.Add(Task.Factory.StartNew(async () =>
                        {
                            Log.Info("Working on rds hostpool " + rdsHostPool.HostPoolName);
                            // The pool is attached to its tenant before its children are loaded,
                            // so tenant pool order follows task execution, not API order.
                            rdsTenant.HostPools.Add(rdsHostPool);
                            Log.Info("Reading session hosts");
                            // All three reads start before any is awaited, so they run in
                            // parallel.
                            Task<List<WVD.SessionHost>> sessionHostsTask = WVD.GetRdsSessionHostsAsync(rdsTenant.tenantName, rdsHostPool.HostPoolName);
                            Log.Info("Reading user sessions");
                            Task<List<WVD.UserSession>> rdsUserSessionsTask = WVD.GetRdsUserSessionsAsync(rdsTenant.tenantName, rdsHostPool.HostPoolName);
                            Log.Info("Reading app groups");
                            Task<List<WVD.AppGroup>> rdsAppGroupsTask = WVD.GetRdsAppGroupsAsync(rdsTenant.tenantName, rdsHostPool.HostPoolName);

                            var rdsSessionHosts = await sessionHostsTask;
                            Log.Info($"Found {rdsSessionHosts.Count} session hosts in host pool");
                            foreach (var sessionHost in rdsSessionHosts)
                            {
                                rdsHostPool.SessionHosts.Add(sessionHost);
                            }

                            // User sessions are only awaited and copied when the session hosts
                            // report at least one session in total. Their request was already
                            // started above either way.
                            if (rdsHostPool.SessionHosts.Sum(n => n.Sessions) > 0)
                            {
                                var rdsUserSessions = await rdsUserSessionsTask;
                                Log.Info($"Found {rdsUserSessions.Count} user sessions in host pool");
                                foreach (var rdsUserSession in rdsUserSessions)
                                {
                                    rdsHostPool.UserSessions.Add(rdsUserSession);
                                }
                            }

                            var rdsAppGroups = await rdsAppGroupsTask;
                            foreach (var rdsAppGroup in rdsAppGroups)
                            {
                                Log.Info("Working on app group " + rdsAppGroup.AppGroupName);
                                rdsHostPool.AppGroups.Add(rdsAppGroup);

                                // Desktop groups hold a single remote desktop, fetched one group
                                // at a time; every other group type gets its remote app list,
                                // which may be null and is then skipped.
                                if (rdsAppGroup.ResourceType == AppGroupResource.Desktop)
                                {
                                    var rdsDesktop = await WVD.GetRdsRemoteDesktopAsync(rdsTenant.tenantName, rdsHostPool.HostPoolName, rdsAppGroup.AppGroupName);
                                    Log.Info("Found desktop " + rdsDesktop.FriendlyName);
                                    rdsAppGroup.RemoteDesktop = rdsDesktop;
                                }
                                else
                                {
                                    var rdsRemoteApps = await WVD.GetRdsRemoteAppsAsync(rdsTenant.tenantName, rdsHostPool.HostPoolName, rdsAppGroup.AppGroupName);
                                    Log.Info($"Found {rdsRemoteApps?.Count} apps in app group");
                                    if (rdsRemoteApps != null)
                                    {
                                        foreach (var rdsRemoteApp in rdsRemoteApps)
                                        {
                                            rdsAppGroup.RemoteApps.Add(rdsRemoteApp);
                                        }
                                    }
                                }
                            }
                        }, CancellationToken.None, TaskCreationOptions.AttachedToParent, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap());
                    }

                    // Awaiting each task in turn also surfaces any exception thrown inside a host
                    // pool's lambda here.
                    foreach (Task ts in tasks)
                    {
                        await ts;
                    }

                    Log.Info("Reading WVD API finished.");
                }
            }

            // Prepare data for "other" views
            MainWindow.DataContextBinding.Rollout.HostPools = WVD.RdsTenants?.SelectMany(a => a.HostPools).OrderBy(b => b.HostPoolName).ToList();

            // The previous cursor is restored only on this normal exit path.
            Mouse.OverrideCursor = oldCursor;

            return true;
        }

        /// <summary>
        /// Turns WVD.RdsTenants into tree nodes under App.WvdMainForm.trMM. Node keys are the
        /// objects' Uuid strings. Only runs when tenants are loaded and the _V1 flag is set.
        /// TreeViewUpdateAzure is called in every case.
        /// </summary>
        public static void BuildTreeViewFromSchema()
        {
            if (WVD.RdsTenants != null && WVD._V1)
            {
                foreach (RdsTenant rdsTenant in WVD.RdsTenants)
                {
                    TreeViewItem rdsTenantTreeView = NewTreeView(rdsTenant.Uuid.ToString(), rdsTenant.tenantName, "tenant.png", "Tenant");

                    foreach (HostPool rdsHostPool in rdsTenant.HostPools)
                    {
                        TreeViewItem rdsHostPoolTreeView = NewTreeView(rdsHostPool.Uuid.ToString(), rdsHostPool.HostPoolName, "HostPool.png", "HostPool");
                        // The "Session Hosts" and "User Sessions" group nodes reuse the host
                        // pool's Uuid as their key and are told apart by their last argument.
                        // Their labels show the counts, e.g. "Session Hosts (3)".
                        TreeViewItem sessionHostsTreeView = NewTreeView(rdsHostPool.Uuid.ToString(), $"Session Hosts ({rdsHostPool.SessionHosts.Count})", "HostPool.png", "SessionHosts");
                        TreeViewItem userSessionsTreeView = NewTreeView(rdsHostPool.Uuid.ToString(), $"User Sessions ({rdsHostPool.UserSessions.Count})", "User.png", "UserSessions");

                        foreach (AppGroup rdsAppGroup in rdsHostPool.AppGroups)
                        {
                            TreeViewItem rdsAppGroupTreeView = NewTreeView(rdsAppGroup.Uuid.ToString(), rdsAppGroup.AppGroupName, "App.png", "AppGroup");

                            if (rdsAppGroup.ResourceType == AppGroupResource.Desktop)
                            {
                                // Assumes RemoteDesktop was set for desktop groups by
                                // GetWvdResources.
                                TreeViewItem rdsDesktopTreeView = NewTreeView(rdsAppGroup.RemoteDesktop.Uuid.ToString(), rdsAppGroup.RemoteDesktop.FriendlyName, "RemoteDesktopConnect.png", "Desktop");
                                rdsAppGroupTreeView.Items.Add(rdsDesktopTreeView);
                            }
                            else
                            {

                                foreach (RemoteApp rdsRemoteApp in rdsAppGroup.RemoteApps)
                                {
                                    TreeViewItem rdsRemoteAppTreeView = NewTreeView(rdsRemoteApp.Uuid.ToString(), rdsRemoteApp.RemoteAppName, "App.png", "App");
                                    rdsAppGroupTreeView.Items.Add(rdsRemoteAppTreeView);
                                }

                            }

                            // App groups are added to the pool node before the session host and
                            // user session group nodes, so they appear first.
                            rdsHostPoolTreeView.Items.Add(rdsAppGroupTreeView);
                        }

                        foreach (SessionHost sessionHost in rdsHostPool.SessionHosts)
                        {
                            // Icon choice: the unknown icon is kept unless a matching VM or scale
                            // set instance is found with its second tuple value true. Then the off
                            // icon is used only when CheckPowerStateInTreeView is on and the power
                            // state is not Running; otherwise the normal icon is used.
                            string imageName = "RemoteDesktop-unknown.png";
                            var hostVm = WVD.GetAzVirtualMachine(sessionHost);
                            if (hostVm.Item1 != null && hostVm.Item2)
                            {
                                imageName = (WVD.CheckPowerStateInTreeView && hostVm.Item1.PowerState != Microsoft.Azure.Management.Compute.Fluent.PowerState.Running) ? "RemoteDesktop-off.png" : "RemoteDesktop.png";
                            }
                            else
                            {
                                // The scale set instance lookup is only tried when no plain VM
                                // matched.
                                var hostScaleSetVm = WVD.GetAzScaleSetInstance(sessionHost);
                                if (hostScaleSetVm.Item1 != null && hostScaleSetVm.Item2)
                                {
                                    imageName = (WVD.CheckPowerStateInTreeView && hostScaleSetVm.Item1.PowerState != Microsoft.Azure.Management.Compute.Fluent.PowerState.Running) ? "RemoteDesktop-off.png" : "RemoteDesktop.png";
                                }
                            }
                            TreeViewItem sessionHostTreeView = NewTreeView(sessionHost.Uuid.ToString(), sessionHost.SessionHostName, imageName, "SessionHost");
                            sessionHostsTreeView.Items.Add(sessionHostTreeView);
                        }

                        foreach (UserSession userSession in rdsHostPool.UserSessions)
                        {
                            TreeViewItem userSessionTreeView = NewTreeView(userSession.Uuid.ToString(), userSession.UserPrincipalName, "User.png", "UserSession");
                            userSessionsTreeView.Items.Add(userSessionTreeView);
                        }

                        rdsHostPoolTreeView.Items.Add(sessionHostsTreeView);
                        rdsHostPoolTreeView.Items.Add(userSessionsTreeView);

                        rdsTenantTreeView.Items.Add(rdsHostPoolTreeView);
                    }

                    // A tenant node is added only if no node with its Uuid exists yet, so
                    // rebuilding does not duplicate tenants; an existing tenant node is left as it
                    // is.
                    if (WVD.GetTreeViewItem(App.WvdMainForm.trMM, rdsTenant.Uuid.ToString()) == null)
                    {
                        App.WvdMainForm.trMM.Items.Add(rdsTenantTreeView);
                    }
                }
            }

            WVD.TreeViewUpdateAzure();
        }

        /// <summary>
        /// Walks every subscription visible to the principal and finds NICs without a VM and disks
        /// without a managing resource. With preview true it only logs them; otherwise it also
        /// deletes them. Progress is shown as a background job entry.
        /// </summary>
        public static async Task AzClean(bool preview)
        {
            Guid jobId = Guid.Empty;
            try
            {
                jobId = App.WvdMainForm.ViewBackGroundProcessesAdd("Azure", "Cleaning up unused disks and nics");
                // Lists subscriptions through the default-subscription client, then creates a
                // client for each subscription id.
                var baseSubs = await (await WVD.GetAzureAuthentication()).Subscriptions.ListAsync();
                foreach (var baseSub in baseSubs)
                {
                    var azBaseSub = await WVD.GetAzureAuthentication(baseSub.SubscriptionId);

                    var nics = await azBaseSub.NetworkInterfaces.ListAsync();
                    foreach (var nic in nics)
                    {
                        // A NIC counts as unused when it has no attached virtual machine id.
                        if (string.IsNullOrEmpty(nic?.Inner?.VirtualMachine?.Id))
                        {
                            var pref = preview ? "Unused" : "Deleting unused";
                            Log.Info(pref + " nic in rg " + nic.ResourceGroupName + ": " + nic.Name);
                            if (!preview)
                            {
                                // Each delete is wrapped on its own, so one failed removal is
                                // logged as a warning and the scan continues with the next
                                // resource.
                                try
                                {
                                    await azBaseSub.NetworkInterfaces.DeleteByIdAsync(nic.Id);
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning("Couldn't remove resource " + nic.Name + ": " + ex.Message);
                                }
                            }
                        }
                    }

                    var disks = await azBaseSub.Disks.ListAsync();
                    foreach (var disk in disks)
                    {
                        // A disk counts as unused when its ManagedBy value is empty, i.e. no VM
                        // owns it.
                        if (string.IsNullOrEmpty(disk?.Inner?.ManagedBy))
                        {
                            var pref = preview ? "Unused" : "Deleting unused";
                            Log.Info(pref + " disk in rg " + disk.ResourceGroupName + ": " + disk.Name);
                            if (!preview)
                            {
                                try
                                {
                                    await azBaseSub.Disks.DeleteByIdAsync(disk.Id);
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning("Couldn't remove resource " + disk.Name + ": " + ex.Message);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any other failure, such as a listing or authentication error, stops the scan of
                // all remaining subscriptions.
                Log.Error("While cleaning-up unused resources; " + ex.Message);
            }

            // Runs after the try/catch, so the background job entry is removed whether or not the
            // cleanup failed.
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
        }

        #region RdsApiCore

        /// <summary>
        /// Each method below calls CheckAuthentication first, then builds a URI under DeploymentUrl
        /// and the configured tenant group. Reads deserialize the JSON body into the given types;
        /// writes return the success flag of the HTTP helper. The synchronous reads use
        /// RdsApiPageSizeSync with an empty LastEntry. The result can be null, which
        /// GetWvdResources handles.
        /// </summary>
        public static List<RdsTenant> GetRdsTenants()
        {
            CheckAuthentication();

            string uri = WVD.DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{WVD.TenantGroup}/Tenants?PageSize={RdsApiPageSizeSync}&LastEntry=&SortField=TenantName&IsDescending=False&InitialSkip=0";
            string response = WVD.ExecHttpGet(uri);
            List<RdsTenant> responseObjects = JsonConvert.DeserializeObject<List<RdsTenant>>(response);
            return responseObjects;
        }

        public static List<HostPool> GetRdsHostPools(string tenant)
        {
            CheckAuthentication();

            string uri = WVD.DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{WVD.TenantGroup}/Tenants/{tenant}/HostPools/?PageSize={RdsApiPageSizeSync}&LastEntry=&SortField=HostPoolName&IsDescending=False&InitialSkip=0";
            string response = WVD.ExecHttpGet(uri);
            List<HostPool> responseObjects = JsonConvert.DeserializeObject<List<HostPool>>(response);
            return responseObjects;
        }

        public static HostPool GetRdsHostPoolFromEndpoint(string tenant, string hostPool)
        {
            CheckAuthentication();

            string uri = WVD.DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{WVD.TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}?PageSize={RdsApiPageSizeSync}&LastEntry=&SortField=HostPoolName&IsDescending=False&InitialSkip=0";
            string response = WVD.ExecHttpGet(uri);
            HostPool responseObject = JsonConvert.DeserializeObject<HostPool>(response);
            return responseObject;
        }

        /// <summary>
        /// Sends the whole host pool object as a PATCH body to the path built from its TenantName
        /// and HostPoolName, and returns only whether the call succeeded.
        /// </summary>
        public static bool SetRdsHostPool(HostPool hostPool)
        {
            CheckAuthentication();

            string uri = WVD.DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{WVD.TenantGroup}/Tenants/{hostPool.TenantName}/HostPools/{hostPool.HostPoolName}";
            var response = WVD.ExecHttpPatch(uri, hostPool);
            return response.Item1;
        }

        /// <summary>
        /// POSTs the host pool and returns the object the API sends back, or null when the request
        /// reports failure, so callers get the server's view of the new pool.
        /// </summary>
        public static HostPool NewRdsHostPool(HostPool hostPool)
        {
            CheckAuthentication();

            string uri = WVD.DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{WVD.TenantGroup}/Tenants/{hostPool.TenantName}/HostPools/{hostPool.HostPoolName}";
            var response = WVD.ExecHttpPost(uri, hostPool);
            if (!response.Item1)
            {
                return null;
            }
            else
            {
                HostPool newHostPool = JsonConvert.DeserializeObject<HostPool>(response.Item2);
                return newHostPool;
            }
        }

        /// <summary>
        /// Force=True is added to the delete request for the named host pool; the result is the
        /// helper's success flag.
        /// </summary>
        public static bool RemoveRdsHostPool(HostPool hostPool)
        {
            CheckAuthentication();

            string uri = WVD.DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{WVD.TenantGroup}/Tenants/{hostPool.TenantName}/HostPools/{hostPool.HostPoolName}?Force=True";
            return WVD.ExecHttpDelete(uri, hostPool);
        }

        public static List<SessionHost> GetRdsSessionHosts(string tenant, string hostPool)
        {
            CheckAuthentication();

            string uri = WVD.DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{WVD.TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/SessionHosts?PageSize={RdsApiPageSizeSync}&LastEntry=&SortField=SessionHostName&IsDescending=False&InitialSkip=0";
            string response = WVD.ExecHttpGet(uri);
            List<SessionHost> responseObjects = JsonConvert.DeserializeObject<List<SessionHost>>(response);
            return responseObjects;
        }

        /// <summary>
        /// Async variant: uses RdsApiPageSize instead of RdsApiPageSizeSync, leaves out LastEntry,
        /// and also passes the sort field name to ExecHttpGetAsync. GetWvdResources starts this for
        /// each host pool.
        /// </summary>
        public static async Task<List<SessionHost>> GetRdsSessionHostsAsync(string tenant, string hostPool)
        {
            CheckAuthentication();

            string sortField = "SessionHostName";
            string uri = WVD.DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{WVD.TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/SessionHosts?PageSize={RdsApiPageSize}&SortField={sortField}&IsDescending=False&InitialSkip=0";
            string response = await WVD.ExecHttpGetAsync(uri, sortField);
            List<SessionHost> responseObjects = JsonConvert.DeserializeObject<List<SessionHost>>(response);
            return responseObjects;
        }

        /// <summary>
        /// Addresses one session host by name in the path; the paging and sort query parameters are
        /// still sent.
        /// </summary>
        public static SessionHost GetRdsSessionHostFromEndpoint(string tenant, string hostPool, string sessionHostName)
        {
            CheckAuthentication();

            string uri = WVD.DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{WVD.TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/SessionHosts/{sessionHostName}?PageSize={RdsApiPageSizeSync}&LastEntry=&SortField=SessionHostName&IsDescending=False&InitialSkip=0";
            string response = WVD.ExecHttpGet(uri);
            SessionHost responseObject = JsonConvert.DeserializeObject<SessionHost>(response);
            return responseObject;
        }

        /// <summary>
        /// Async single-host read with the same paging and sort-field handling as
        /// GetRdsSessionHostsAsync.
        /// </summary>
        public static async Task<SessionHost> GetRdsSessionHostFromEndpointAsync(string tenant, string hostPool, string sessionHostName)
        {
            CheckAuthentication();

            string sortField = "SessionHostName";
            string uri = WVD.DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{WVD.TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/SessionHosts/{sessionHostName}?PageSize={RdsApiPageSize}&SortField={sortField}&IsDescending=False&InitialSkip=0";
            string response = await WVD.ExecHttpGetAsync(uri, sortField);
            SessionHost responseObject = JsonConvert.DeserializeObject<SessionHost>(response);
            return responseObject;
        }

        /// <summary>
        /// PATCHes the session host object to the path built from its own tenant, host pool and
        /// host names, and returns the success flag only.
        /// </summary>
        public static bool SetRdsSessionHost(SessionHost sessionHost)
        {
            CheckAuthentication();

            string uri = WVD.DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{WVD.TenantGroup}/Tenants/{sessionHost.TenantName}/HostPools/{sessionHost.HostPoolName}/SessionHosts/{sessionHost.SessionHostName}";
            var response = WVD.ExecHttpPatch(uri, sessionHost);
            return response.Item1;
        }

        #endregion
    }
}
