/*
 * Loads Azure Virtual Desktop resources from ARM into the shared Wvd2 lists and builds the AVD
 * branch of the main window's tree from them. GetWvd2Resources first reads subscriptions into
 * _restAzureSubscriptions, which the workspace and host pool readers then loop over. Host pools
 * and app groups then drive per-item requests for session hosts, user sessions, apps and desktops.
 * TreeViewUpdateWvd2 reads only the Wvd2 lists, so it must run after they are filled.
 * RemoveItemFromSchemaV2 and RefreshUserSessionsV2 change those lists afterwards, and the former
 * can rebuild the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Builds two subtrees under one root. Workspaces go under subscription, then workspace,
        /// then app group link. Host pools go under subscription, then host pool, then containers
        /// for session hosts (with their user sessions) and app groups (with apps and desktops).
        /// Each node is first looked up with GetSubTreeViewItemById, and NewTreeView is used only
        /// when that returns null. Children are filled before they are attached to their parent.
        /// </summary>
        public static void TreeViewUpdateWvd2()
        {
            var v2RootUpdate = GetTreeViewItem(App.WvdMainForm.trMM, "V2WvdRoot");
            if (v2RootUpdate != null)
            {
                // Pruning runs only when the root already exists; on the first build there are no
                // old nodes to check against Wvd2.
                RemoveTreeViewItemsIfNotExistInWvd2(v2RootUpdate);
            }

            // The threshold is strict: 100 sessions are still shown, while 101 skip every session
            // node and log the warning instead.
            var showUserSessions = true;
            if ((Wvd2.UserSessions != null) && (Wvd2.UserSessions.Count > 100))
            {
                showUserSessions = false;
                WVD.Log.Warning($"WVD2: Don't showing user sessions node under the session hosts to save time starting WVDAdmin. Session count is higher then 100 ({Wvd2.UserSessions.Count})");
            }

            // On the first call all three top nodes are created here; on later calls the existing
            // ones are reused and updated.
            var v2Root = GetTreeViewItem(App.WvdMainForm.trMM, "V2WvdRoot") ?? NewTreeView("V2WvdRoot", "AVD", "WVDV2.png", "V2WvdRoot");
            var v2Workspaces = GetSubTreeViewItemById(v2Root.Items, "V2WorkspacesRoot") ?? NewTreeView("V2WorkspacesRoot", "Workspaces", "WVDV2.png", "V2WorkspacesRoot");
            var v2HostPools = GetSubTreeViewItemById(v2Root.Items, "V2HostPoolsRoot") ?? NewTreeView("V2HostPoolsRoot", "Host Pools", "HostPool-V2.png", "V2HostPoolsRoot");

            // Workspaces are grouped and sorted by subscription, and each group gets a node with
            // the id "V2WorkspacesSub" followed by the subscription.
            foreach (var ws in Wvd2.Workspaces.GroupBy(x => x.Subscription).OrderBy(x => x.Key))
            {
                var wssub = GetSubTreeViewItemById(v2Workspaces.Items, "V2WorkspacesSub" + ws.Key) ?? NewTreeView("V2WorkspacesSub" + ws.Key, ws.Key, "Subscription.png", "V2WorkspacesSub");

                foreach (var w in ws.OrderBy(x => x.Name))
                {
                    var ws_workspace = GetSubTreeViewItemById(wssub.Items, w.Id) ?? NewTreeView(w.Id, w.Name, "WVDV2.png", "V2Workspace");

                    // The null-conditional checks skip workspaces that have no properties or no
                    // app group references, so those get no link nodes.
                    if (w?.Properties?.ApplicationGroupReferences != null)
                    {
                        foreach (var appGroupId in w?.Properties?.ApplicationGroupReferences.OrderBy(x => x))
                        {
                            var linkedAppGroup = appGroupId;
                            // A reference that matches no loaded app group leaves appGroup null,
                            // so the link node gets a null name and an id ending in an empty app
                            // group part.
                            var appGroup = Wvd2.AppGroups.FirstOrDefault(x => x.Id == linkedAppGroup);
                            var ws_appGroupId = GetSubTreeViewItemById(ws_workspace.Items, appGroup?.Id);
                            // The link id joins the workspace id and the app group id, so one app
                            // group linked from two workspaces gets two distinct ids.
                            ws_appGroupId = ws_appGroupId ?? NewTreeView("appGroupLink;" + w.Id + ";" + appGroup?.Id, appGroup?.Name, "AppGroupLink-V2.png", "V2AppGroupLink");

                            AddOrUpdateTreeViewNode(ws_workspace, ws_appGroupId);
                        }
                    }

                    // The workspace is attached only after all its link nodes have been added, and
                    // its subscription node is attached after all its workspaces.
                    AddOrUpdateTreeViewNode(wssub, ws_workspace);
                }
                AddOrUpdateTreeViewNode(v2Workspaces, wssub);
            }

            // Sessions are grouped by the SessionHostId of the host they run on; the lookup below
            // matches the group key against each host's SessionHostId.
            var groupedUserSessions = Wvd2.UserSessions.GroupBy(x => x.SessionHostId).OrderBy(x => x.Key).ToList();
            // Host pools are grouped by subscription the same way, with "V2HostpoolSub" as the id
            // prefix of the subscription node.
            foreach (var hps in Wvd2.HostPools.GroupBy(x => x.Subscription).OrderBy(x => x.Key))
            {
                var hpssub = GetSubTreeViewItemById(v2HostPools.Items, "V2HostpoolSub" + hps.Key) ?? NewTreeView("V2HostpoolSub" + hps.Key, hps.Key, "Subscription.png", "V2HostPoolsSub");

                foreach (var hp in hps.OrderBy(x => x.Name))
                {
                    var hp_hostpool = GetSubTreeViewItemById(hpssub.Items, hp.Id) ?? NewTreeView(hp.Id, hp.Name, "HostPool-V2.png", "V2HostPool");
                    // Both container ids carry the host pool id, so every host pool has its own
                    // "Session hosts" and "App Groups" containers.
                    var hp_sessionhosts = GetSubTreeViewItemById(hp_hostpool.Items, "Container-SessionHosts;" + hp.Id) ?? NewTreeView("Container-SessionHosts;" + hp.Id, "Session hosts", "VMs.png", "V2SessionHosts");
                    var hp_appBaseDeployment = GetSubTreeViewItemById(hp_hostpool.Items, "Container-AppGroups;" + hp.Id) ?? NewTreeView("Container-AppGroups;" + hp.Id, "App Groups", "AppGroup-V2.png", "V2AppGroups");
                    AddOrUpdateTreeViewNode(hp_hostpool, hp_sessionhosts);

                    // Session hosts are matched on HostPoolId rather than on the full Id, and are
                    // ordered by FQDN.
                    foreach (var sh in Wvd2.SessionHosts.Where(x => x.HostPoolId == hp.HostPoolId).OrderBy(x => x.Fqdn))
                    {
                        string image = "RemoteDesktop-unknown.png";
                        // Shutdown and Unavailable share the off icon. Available gets the normal
                        // icon, and any other status falls into the failed icon.
                        switch (sh.Properties.Status)
                        {
                            case V2.SessionHostStatus.Available:
                                image = "RemoteDesktop.png";
                                break;
                            case V2.SessionHostStatus.Shutdown:
                                image = "RemoteDesktop-off.png";
                                break;
                            case V2.SessionHostStatus.Unavailable:
                                image = "RemoteDesktop-off.png";
                                break;

                            default:
                                image = "RemoteDesktop-Failed.png";
                                break;
                        }
                        // The chosen status image is passed both to the lookup and to NewTreeView.
                        var sh_sessionhost = GetSubTreeViewItemById(hp_sessionhosts.Items, sh.Id, image) ?? NewTreeView(sh.Id.ToString(), sh.Fqdn, image, "V2SessionHost");

                        if (showUserSessions)
                        {
                            // A linear scan over the per-host groups, repeated once for each
                            // session host.
                            var sessions = groupedUserSessions.FirstOrDefault(x => x.Key == sh.SessionHostId);
                            // A host with no sessions has no group, so FirstOrDefault returns null
                            // and no user nodes are added.
                            if (sessions != null)
                            {
                                foreach (var session in sessions)
                                {
                                    var sh_session = GetSubTreeViewItemById(sh_sessionhost.Items, session.Id) ?? NewTreeView(session.Id.ToString(), session.Properties.UserPrincipalName, "User.png", "V2UserSession");
                                    AddOrUpdateTreeViewNode(sh_sessionhost, sh_session);
                                }
                            }
                        }

                        AddOrUpdateTreeViewNode(hp_sessionhosts, sh_sessionhost);
                    }

                    // App groups belong to a host pool when their HostPoolArmPath equals the host
                    // pool's full Id, unlike session hosts, which are matched on HostPoolId.
                    foreach (var ag in Wvd2.AppGroups.Where(x => x.Properties.HostPoolArmPath == hp.Id).OrderBy(x => x.Name))
                    {
                        var ag_appGroup = GetSubTreeViewItemById(hp_appBaseDeployment.Items, ag.Id) ?? NewTreeView(ag.Id, ag.Name, "AppGroup-V2.png", "V2AppGroup");

                        // Apps and desktops are matched on AppGroupId and sorted by friendly name.
                        // Their nodes are always built with NewTreeView, without a lookup, and
                        // then handed to AddOrUpdateTreeViewNode.
                        foreach (var ag_app in Wvd2.Apps.Where(x => x.AppGroupId == ag.AppGroupId).OrderBy(x => x.Properties.FriendlyName))
                        {
                            var ag_dep = NewTreeView(ag_app.Id.ToString(), ag_app.Name, ag_app.BitmapImage, "V2App");
                            AddOrUpdateTreeViewNode(ag_appGroup, ag_dep);
                        }

                        foreach (var ag_desktop in Wvd2.Desktops.Where(x => x.AppGroupId == ag.AppGroupId).OrderBy(x => x.Properties.FriendlyName))
                        {
                            var ag_dep = NewTreeView(ag_desktop.Id.ToString(), ag_desktop.Name, ag_desktop.BitmapImage, "V2Desktop");
                            AddOrUpdateTreeViewNode(ag_appGroup, ag_dep);
                        }

                        AddOrUpdateTreeViewNode(hp_appBaseDeployment, ag_appGroup);
                    }

                    // The host pool gets both filled containers before it is attached to its
                    // subscription node.
                    AddOrUpdateTreeViewNode(hp_hostpool, hp_sessionhosts);
                    AddOrUpdateTreeViewNode(hp_hostpool, hp_appBaseDeployment);
                    AddOrUpdateTreeViewNode(hpssub, hp_hostpool);
                }
                AddOrUpdateTreeViewNode(v2HostPools, hpssub);
            }

            AddOrUpdateTreeViewNode(v2Root, v2Workspaces);
            AddOrUpdateTreeViewNode(v2Root, v2HostPools);

            // The root is added to the tree only when neither lookup finds it, so repeated calls
            // never add a second AVD root.
            if ((GetTreeViewItem(App.WvdMainForm.trMM, "V2WvdRoot") == null) && (!TreeViewItemExist(App.WvdMainForm.trMM.Items, v2Root.Uid)))
            {
                App.WvdMainForm.trMM.Items.Add(v2Root);
            }
        }

        /// <summary>
        /// Removes the id from all seven lists, so callers need not say what kind of resource it
        /// is; lists that lack the id stay unchanged. Passing refreshSchema as false lets a caller
        /// remove several items and rebuild the tree once.
        /// </summary>
        public static void RemoveItemFromSchemaV2(string id, bool refreshSchema = true)
        {
            Wvd2.HostPools.RemoveAll(n => n.Id == id);
            Wvd2.SessionHosts.RemoveAll(n => n.Id == id);
            Wvd2.AppGroups.RemoveAll(n => n.Id == id);
            Wvd2.Apps.RemoveAll(n => n.Id == id);
            Wvd2.Desktops.RemoveAll(n => n.Id == id);
            Wvd2.UserSessions.RemoveAll(n => n.Id == id);
            Wvd2.Workspaces.RemoveAll(n => n.Id == id);

            if (refreshSchema)
            {
                TreeViewUpdateWvd2();
            }
        }

        /// <summary>
        /// Runs in three phases. Subscriptions are read synchronously first, because the async
        /// workspace and host pool readers loop over _restAzureSubscriptions. Next the workspace,
        /// host pool and app group reads start together. Finally each awaited host pool or app
        /// group starts its own child requests. Wvd2 is assigned only at the end, so the tree never
        /// sees half-loaded lists. The method returns true in every case, and errors only show up
        /// as the logged _lastException.
        /// </summary>
        public static async Task<bool> GetWvd2Resources()
        {
            RefreshWvdAuthentication();

            // Cleared before any request starts, so a non-null value after the awaits is reported
            // as an error from this load.
            _lastException = null;

            /***
             * Getting subscriptions from ARM
             * ***/
            Mouse.OverrideCursor = Cursors.Wait;
            // GetRestSubscriptions is synchronous and blocks here, so the wait cursor covers its
            // whole run.
            _restAzureSubscriptions = GetRestSubscriptions();
            Mouse.OverrideCursor = null;

            List<WVD.V2.Workspace> workspaces = new List<WVD.V2.Workspace>();
            List<WVD.V2.HostPool> hostPools = new List<WVD.V2.HostPool>();
            List<WVD.V2.AppGroup> appGroups = new List<WVD.V2.AppGroup>();
            List<WVD.V2.SessionHost> sessionHosts = new List<WVD.V2.SessionHost>();
            List<WVD.V2.UserSession> userSessions = new List<WVD.V2.UserSession>();
            List<WVD.V2.App> apps = new List<WVD.V2.App>();
            List<WVD.V2.Desktop> desktops = new List<WVD.V2.Desktop>();

            var oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            Log.Info("Reading workspaces from ARM");
            var workspacesTask = GetRestWorkspacesAsync(log: false);
            Log.Info("Reading hostpools from ARM");
            var hostPoolsTask = GetRestHostPoolsAsync(log: false);
            Log.Info("Reading app groups from ARM");
            var appGroupsTask = GetRestAppGroupsAsync(log: false);

            // Host pools are awaited first, because every session host and user session request
            // needs a host pool id. The workspace and app group reads keep running meanwhile.
            hostPools = await hostPoolsTask;

            Log.Info("Reading user sessions from ARM");
            List<Task<List<WVD.V2.SessionHost>>> sessionHostsTask = new List<Task<List<WVD.V2.SessionHost>>>();
            List<Task<List<WVD.V2.UserSession>>> userSessionsTask = new List<Task<List<WVD.V2.UserSession>>>();

            // OrEmptyIfNull lets a null host pool result start no child requests instead of
            // throwing.
            foreach (var hp in OrEmptyIfNull(hostPools))
            {
                sessionHostsTask.Add(GetRestSessionHostsByHostPoolAsync(id: hp.Id, log: true));
                // User sessions are requested once per host pool, not once per session host. With
                // 4 host pools, 4 session host tasks and 4 user session tasks start here.
                userSessionsTask.Add(GetRestUserSessionsBySessionHostOrHostPoolAsync(id: hp.Id, log: false));
            }

            // App groups are awaited only after the host pool children have started, so those
            // requests overlap with the app and desktop requests.
            appGroups = await appGroupsTask;

            Mouse.OverrideCursor = Cursors.Wait;
            Log.Info("Reading app and desktops from ARM");
            List<Task<List<WVD.V2.App>>> appTasks = new List<Task<List<V2.App>>>();
            List<Task<List<WVD.V2.Desktop>>> desktopTasks = new List<Task<List<V2.Desktop>>>();
            foreach (var ag in OrEmptyIfNull(appGroups))
            {
                appTasks.Add(GetRestAppsByAppGroupAsync(id: ag.Id, log: false));
                desktopTasks.Add(GetRestDesktopsByAppGroupAsync(id: ag.Id, log: false));
            }

            // The tasks are already running, so awaiting them in list order costs about as long as
            // the slowest one, not the sum. A null result becomes an empty list, so one failed
            // group leaves a gap but does not stop the load.
            foreach (var task in appTasks)
            {
                apps.AddRange((await task) ?? new List<V2.App>());
            }

            foreach (var task in desktopTasks)
            {
                desktops.AddRange((await task) ?? new List<V2.Desktop>());
            }

            foreach (var task in sessionHostsTask)
            {
                sessionHosts.AddRange((await task) ?? new List<V2.SessionHost>());
            }

            foreach (var task in userSessionsTask)
            {
                userSessions.AddRange((await task) ?? new List<V2.UserSession>());
            }

            // Workspaces are awaited last, because nothing else depends on them.
            workspaces = await workspacesTask;

            // The cursor goes back to the value saved before the parallel phase.
            Mouse.OverrideCursor = oldCursor;

            if (_lastException != null)
            {
                Log.Error("An error occured running parallel tasks: " + _lastException.Message);
            }

            /***
             * Save results to objects
             * ***/
            Wvd2.Workspaces = workspaces;
            Wvd2.HostPools = hostPools;
            Wvd2.AppGroups = appGroups;
            Wvd2.SessionHosts = sessionHosts;
            Wvd2.Apps = apps;
            Wvd2.Desktops = desktops;
            Wvd2.UserSessions = userSessions;
            

            return true;
        }

        /// <summary>
        /// Requests sessions again for each host pool currently in Wvd2.HostPools and waits for all
        /// of them. It then clears and refills the existing Wvd2.UserSessions instance in place, so
        /// the list is only empty between those two calls. The tree is not rebuilt here.
        /// </summary>
        public static async Task RefreshUserSessionsV2()
        {
            List<Task<List<WVD.V2.UserSession>>> userSessionsTask = new List<Task<List<WVD.V2.UserSession>>>();
            List<WVD.V2.UserSession> userSessions = new List<WVD.V2.UserSession>();

            foreach (var hp in Wvd2.HostPools)
            {
                userSessionsTask.Add(GetRestUserSessionsBySessionHostOrHostPoolAsync(id: hp.Id, log: false));
            }

            foreach (var task in userSessionsTask)
            {
                userSessions.AddRange((await task) ?? new List<V2.UserSession>());
            }

            Wvd2.UserSessions.Clear();
            Wvd2.UserSessions.AddRange(userSessions);

        }

        public static async Task<AadObjectsResponse> GetGraphDirectoryObjectsAsync(AadObjectsGetQuery ids)
        {
            // An empty id array returns an empty response at once, with no token refresh and no
            // HTTP call.
            if (ids.Ids.Length == 0)
            {
                return new AadObjectsResponse();
            }

            RefreshGraphAuthentication();

            // A new client is built on each call, carrying the Graph access token that the refresh
            // above provides.
            var client = new HttpClient { DefaultRequestHeaders = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessTokenGraph.Token) } };
            var response = await client.PostAsync(GraphUri + "/v1.0/directoryObjects/getByIds", new StringContent(JsonConvert.SerializeObject(ids), Encoding.UTF8, "application/json"));
            var resultResponse = await response.Content.ReadAsStringAsync();
            // On a non-success status the response body is logged, and an empty response is
            // returned instead of an exception.
            if (!response.IsSuccessStatusCode)
            {
                Log.Error("Cannot access graph API. Check the permissions for the service principal. Message: " + resultResponse);
                return new AadObjectsResponse();
            }

            return JsonConvert.DeserializeObject<AadObjectsResponse>(resultResponse);
        }

        #region Rest V2
        #region GET
        /// <summary>
        /// Getting Azure Subscriptions
        /// </summary>
        /// <returns>List with subscriptions</returns>
        public static List<WVD.RestAzureSubscription> GetRestSubscriptions()
        {
            RefreshWvdAuthentication();

            // One GET lists the subscriptions; the loop below then makes one more GET per
            // subscription for its resource groups.
            var subscriptions = GetListFromRest<RestAzureSubscription>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + "/subscriptions?api-version=2019-10-01"));
            // The null-conditional lets the log line run even when the listing returned null.
            Log.Info($"Reading subscriptions. Got {subscriptions?.Count}");

            // Work around: Have to make another call to the subscriptions because of missing ResourceGroups in the List at this time
            foreach (var subscription in OrEmptyIfNull(subscriptions))
            {
                subscription.RestAzureResourceGroups = GetListFromRest<WVD.RestAzureResourceGroup>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + "/subscriptions/" + subscription.subscriptionId + "/resourcegroups?api-version=2019-10-01"));
            }

            return subscriptions;
        }

        /// <summary>
        /// Loops over the cached subscriptions, one after another. If subscriptions have not been
        /// loaded yet, it returns an empty list.
        /// </summary>
        public static List<WVD.V2.Workspace> GetRestWorkspaces(bool log = true)
        {
            List<WVD.V2.Workspace> workspaces = new List<WVD.V2.Workspace>();

            if (_restAzureSubscriptions != null)
            {
                foreach (var sub in _restAzureSubscriptions)
                {
                    workspaces.AddRange(GetRestWorkspaces(sub.subscriptionId, log: log));
                }
            }
            return workspaces;
        }

        /// <summary>
        /// Each subscription is awaited before the next one starts, so subscriptions are read in
        /// sequence, not in parallel.
        /// </summary>
        public static async Task<List<WVD.V2.Workspace>> GetRestWorkspacesAsync(bool log = true)
        {
            List<WVD.V2.Workspace> workspaces = new List<WVD.V2.Workspace>();

            if (_restAzureSubscriptions != null)
            {
                foreach (var sub in _restAzureSubscriptions)
                {
                    workspaces.AddRange(await GetRestWorkspacesAsync(sub.subscriptionId, log: log));
                }
            }
            return workspaces;
        }

        /// <summary>
        /// Reads in two steps. A resource listing filtered to workspaces supplies the ids, and each
        /// id is then fetched in full with a newer API version. For 3 workspaces that is 1 listing
        /// request plus 3 detail requests.
        /// </summary>
        public static List<WVD.V2.Workspace> GetRestWorkspaces(string subscription, bool log = true)
        {
            List<WVD.V2.Workspace> workspaceList = new List<WVD.V2.Workspace>();

            var resources = GetListFromRest<WVD.RestAzureResource>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + "/subscriptions/" + subscription + "/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/workspaces'&api-version=2019-10-01"), log: log);
            foreach (var resource in OrEmptyIfNull(resources))
            {
                var workspace = WorkRestResourceFromRest<V2.Workspace>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + resource.id + "?api-version=2024-04-03"), log: log);
                // The log flag controls only these progress lines; the same flag is also passed on
                // to the REST helpers.
                if (log)
                {
                    Log.Info("Working on workspace " + workspace.Name);
                }
                workspaceList.Add(workspace);
            }
            return workspaceList;
        }

        /// <summary>
        /// Mirrors the synchronous reader, but awaits the listing and each detail request one after
        /// another.
        /// </summary>
        public static async Task<List<WVD.V2.Workspace>> GetRestWorkspacesAsync(string subscription, bool log = true)
        {
            List<WVD.V2.Workspace> workspaceList = new List<WVD.V2.Workspace>();

            var resources = await GetListFromRestAsync<WVD.RestAzureResource>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + "/subscriptions/" + subscription + "/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/workspaces'&api-version=2019-10-01"), log: log);
            foreach (var resource in OrEmptyIfNull(resources))
            {
                var workspace = await WorkRestResourceFromRestAsync<V2.Workspace>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + resource.id + "?api-version=2024-04-03"), log: log);
                if (log)
                {
                    Log.Info("Working on workspace " + workspace.Name);
                }
                workspaceList.Add(workspace);
            }
            return workspaceList;
        }

        /// <summary>
        /// Synchronous counterpart of GetRestHostPoolsAsync; it returns an empty list when no
        /// subscriptions are cached.
        /// </summary>
        public static List<WVD.V2.HostPool> GetRestHostPools(bool log = true)
        {
            List<WVD.V2.HostPool> hostPools = new List<WVD.V2.HostPool>();

            if (_restAzureSubscriptions != null)
            {
                foreach (var subscription in _restAzureSubscriptions)
                {
                    hostPools.AddRange(GetRestHostPools(subscription.subscriptionId, log: log));
                }
            }

            return hostPools;
        }

        /// <summary>
        /// Reads subscriptions one after another. GetWvd2Resources starts this as one task that
        /// runs alongside the workspace and app group reads.
        /// </summary>
        public static async Task<List<WVD.V2.HostPool>> GetRestHostPoolsAsync(bool log = true)
        {
            List<WVD.V2.HostPool> hostpools = new List<WVD.V2.HostPool>();

            if (_restAzureSubscriptions != null)
            {
                foreach (var sub in _restAzureSubscriptions)
                {
                    hostpools.AddRange(await GetRestHostPoolsAsync(sub.subscriptionId, log: log));
                }
            }
            return hostpools;
        }

        /// <summary>
        /// Uses the same list-then-fetch pattern as the workspace reader, with the host pool
        /// resource type as the filter. Each pool's detail GET uses the newer API version.
        /// </summary>
        public static List<WVD.V2.HostPool> GetRestHostPools(string subscription, bool log = true)
        {
            List<WVD.V2.HostPool> hostPoolList = new List<WVD.V2.HostPool>();

            var resources = GetListFromRest<WVD.RestAzureResource>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + "/subscriptions/" + subscription + "/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/hostpools'&api-version=2019-10-01"), log: log);
            foreach (var resource in OrEmptyIfNull(resources))
            {
                var hostPool = WorkRestResourceFromRest<V2.HostPool>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + resource.id + "?api-version=2024-04-03"), log: log);
                if (log)
                {
                    Log.Info("Working on hostpool " + hostPool.Name);
                }
                hostPoolList.Add(hostPool);
            }
            return hostPoolList;
        }
        #endregion
        #endregion
    }
}
