/*
 * Keeps the administration window in step with the cached host-pool data in RdsTenants.
 * ExecHttpSendAsync sends a JSON body to a REST endpoint with the bearer token in _wvdToken. The
 * UpdateRdsTenants overloads and RemoveItemFromSchema change the cached tenant → host pool → app
 * group / session host / user session hierarchy. BuildSchemaIncremental then makes the trMM tree
 * match that cache by removing nodes whose Uuid is gone and adding nodes for new entries. Nodes
 * are matched by Uid, which holds the entity's Guid text. Every node is built by NewTreeView, so
 * the label is always the second child of the header StackPanel, and later code reads it from
 * there.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Sends obj as JSON with the given HTTP method and returns (success, response body). On
        /// failure it returns false and an empty body, and it logs the error only when logError is
        /// true. The mouse shows the wait cursor while the request runs.
        /// </summary>
        private static async Task<Tuple<bool, string>> ExecHttpSendAsync(string uri, object obj, string method, bool logError = true)
        {
            // Saves whatever cursor override was active so that a nested call puts back the outer
            // caller's cursor, not the default one.
            System.Windows.Input.Cursor oldCursor = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            var result = "";
            var ErrorRaise = false;

            using (var client = new WebClient())
            {
                // Content-Type is set because the body is always the Newtonsoft serialization of
                // obj; a null obj serializes to "null".
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // The header is built from _wvdToken when the call is made, so the token must be
                // set before the first call.
                client.Headers.Add("Authorization", "Bearer " + _wvdToken.access_token);

                var retryCount = 0;
                // The body runs once. Success sets retryCount to 1, and each catch raises it from
                // 0 to 1, so the continue statements end the loop and no second attempt is made.
                while (retryCount < 1)
                {
                    try
                    {
                        // UploadStringTaskAsync sends the body with the verb in method (for
                        // example "PATCH" or "POST") and returns the response body as a string.
                        result = await client.UploadStringTaskAsync(uri, method, JsonConvert.SerializeObject(obj));

                        ErrorRaise = false;
                        Log.Info("Data updated successfully");
                        retryCount = 1;
                    }
                    catch (WebException e)
                    {
                        ErrorRaise = true;
                        // When the server answered with an error status, its response body is read
                        // and added to the log so the service's error text is kept next to the
                        // exception message.
                        if (logError) Log.Error("Can't access api: " + e.Message + "\n" + (e.Response != null ? new StreamReader(e.Response.GetResponseStream()).ReadToEnd() : ""));
                        retryCount++;
                        // On a WebException the method waits 300 ms before leaving the loop; other
                        // exceptions skip this delay.
                        await Task.Delay(300);
                        continue;
                    }
                    catch (Exception e)
                    {
                        ErrorRaise = true;
                        if (logError) Log.Error("Can't access api: " + e.Message);
                        retryCount++;
                        continue;
                    }
                }
            }
            // Reached after both success and failure, because every exception inside the loop is
            // caught.
            System.Windows.Input.Mouse.OverrideCursor = oldCursor;

            // Item1 is the inverse of ErrorRaise, so it is true only when the last attempt
            // succeeded; Item2 stays "" after a failure.
            return new Tuple<bool, string>(!ErrorRaise, result);
        }

        /// <summary>
        /// Replaces a cached app group's desktop with remoteDesktop. The tenant is found by name,
        /// then the host pool by name, then the app group by name. If any lookup misses, nothing
        /// changes.
        /// </summary>
        public static void UpdateRdsTenants(RemoteDesktop remoteDesktop)
        {
            int i = RdsTenants.FindIndex(a => a.tenantName == remoteDesktop.TenantName);
            if (i >= 0)
            {
                int h = RdsTenants[i].HostPools.FindIndex(b => b.HostPoolName == remoteDesktop.HostPoolName);
                if (h >= 0)
                {
                    int j = RdsTenants[i].HostPools[h].AppGroups.FindIndex(c => c.AppGroupName == remoteDesktop.AppGroupName);
                    if (j >= 0)
                    {
                        // An app group holds one desktop rather than a list, so the new object
                        // replaces it only when the desktop names match; a desktop with a
                        // different name is ignored.
                        if (RdsTenants[i].HostPools[h].AppGroups[j].RemoteDesktop.RemoteDesktopName == remoteDesktop.RemoteDesktopName)
                            RdsTenants[i].HostPools[h].AppGroups[j].RemoteDesktop = remoteDesktop;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the cached remote app that has the same Uuid. It walks tenant name → host pool
        /// name → app group name first, so an app whose TenantName, HostPoolName or AppGroupName no
        /// longer match its cached parents is not found, and nothing changes.
        /// </summary>
        public static void UpdateRdsTenants(RemoteApp remoteApp)
        {
            int i = RdsTenants.FindIndex(a => a.tenantName == remoteApp.TenantName);
            if (i >= 0)
            {
                int h = RdsTenants[i].HostPools.FindIndex(b => b.HostPoolName == remoteApp.HostPoolName);
                if (h >= 0)
                {
                    int j = RdsTenants[i].HostPools[h].AppGroups.FindIndex(c => c.AppGroupName == remoteApp.AppGroupName);
                    if (j >= 0)
                    {
                        int k = RdsTenants[i].HostPools[h].AppGroups[j].RemoteApps.FindIndex(d => d.Uuid == remoteApp.Uuid);
                        if (k >= 0)
                        {
                            RdsTenants[i].HostPools[h].AppGroups[j].RemoteApps[k] = remoteApp;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a whole cached app group, which also drops its old RemoteApps and
        /// RemoteDesktop. At this level the match is by Uuid, not by name, so a renamed group still
        /// replaces its old entry.
        /// </summary>
        public static void UpdateRdsTenants(AppGroup appGroup)
        {
            int i = RdsTenants.FindIndex(a => a.tenantName == appGroup.TenantName);
            if (i >= 0)
            {
                int h = RdsTenants[i].HostPools.FindIndex(b => b.HostPoolName == appGroup.HostPoolName);
                if (h >= 0)
                {
                    int j = RdsTenants[i].HostPools[h].AppGroups.FindIndex(c => c.Uuid == appGroup.Uuid);
                    if (j >= 0)
                    {
                        RdsTenants[i].HostPools[h].AppGroups[j] = appGroup;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a session host inside its host pool by Uuid. It follows the same tenant name
        /// and host pool name path as the overloads above and does nothing when either lookup
        /// misses.
        /// </summary>
        public static void UpdateRdsTenants(SessionHost sessionHost)
        {
            int i = RdsTenants.FindIndex(a => a.tenantName == sessionHost.TenantName);
            if (i >= 0)
            {
                int h = RdsTenants[i].HostPools.FindIndex(b => b.HostPoolName == sessionHost.HostPoolName);
                if (h >= 0)
                {
                    int j = RdsTenants[i].HostPools[h].SessionHosts.FindIndex(c => c.Uuid == sessionHost.Uuid);
                    if (j >= 0)
                    {
                        RdsTenants[i].HostPools[h].SessionHosts[j] = sessionHost;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a user session by Uuid in the host pool named by the session's own TenantName
        /// and HostPoolName.
        /// </summary>
        public static void UpdateRdsTenants(UserSession userSession)
        {
            int i = RdsTenants.FindIndex(a => a.tenantName == userSession.TenantName);
            if (i >= 0)
            {
                int h = RdsTenants[i].HostPools.FindIndex(b => b.HostPoolName == userSession.HostPoolName);
                if (h >= 0)
                {
                    int j = RdsTenants[i].HostPools[h].UserSessions.FindIndex(c => c.Uuid == userSession.Uuid);
                    if (j >= 0)
                    {
                        RdsTenants[i].HostPools[h].UserSessions[j] = userSession;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a whole host pool by Uuid within the tenant found by name, which replaces its
        /// app groups, session hosts and user sessions with those on hostPool.
        /// </summary>
        public static void UpdateRdsTenants(HostPool hostPool)
        {
            int i = RdsTenants.FindIndex(a => a.tenantName == hostPool.TenantName);
            if (i >= 0)
            {
                int h = RdsTenants[i].HostPools.FindIndex(b => b.Uuid == hostPool.Uuid);
                if (h >= 0)
                {
                    RdsTenants[i].HostPools[h] = hostPool;
                }
            }
        }

        /// <summary>
        /// Turns text into a stable Guid. Equal strings, ignoring case, always give the same Guid,
        /// so a name can be used as a repeatable identifier.
        /// </summary>
        public static Guid GetMd5HashAsGuid(string text)
        {
            // Guid.Parse reads the dashed hex string in text order, so the Guid's string form
            // shows the hash digits in the same order.
            string output = GetMd5Hash(text);

            return Guid.Parse(output);
        }

        /// <summary>
        /// Returns the MD5 of the lower-cased text in Guid layout. Null text throws at ToLower.
        /// Empty text gets an empty hash string, so the first Substring throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetMd5Hash(string text)
        {
            string output = GetMd5HashCode(text.ToLower());

            // BitConverter writes the 16 hash bytes as 16 hex pairs joined by dashes (47
            // characters); dropping the dashes leaves 32 hex digits.
            output = output.Replace("-", "");

            // The 32 digits are cut at offsets 0, 8, 12, 16 and 20 into groups of 8-4-4-4-12
            // digits, 36 characters in all, which is the shape Guid.Parse accepts.
            output = output.Substring(0, 8) + "-" + output.Substring(8, 4) + "-" + output.Substring(12, 4) + "-" + output.Substring(16, 4) + "-" + output.Substring(20, 12);

            return output;
        }

        /// <summary>
        /// Hashes the text's bytes under Encoding.Default, so text outside ASCII can give different
        /// bytes, and so a different hash, on machines with different default encodings.
        /// </summary>
        public static string GetMd5HashCode(string text)
        {
            // Null and empty input both return string.Empty instead of hashing zero bytes.
            if (text == null || text.Length <= 0)
                return string.Empty;
            var md5 = new MD5CryptoServiceProvider();
            // Lower-cased here as well as by GetMd5Hash, so callers of this method alone also get
            // a case-insensitive hash.
            var bt = System.Text.Encoding.Default.GetBytes(text.ToLower());
            return BitConverter.ToString(md5.ComputeHash(bt));
        }

        public static TreeViewItem NewTreeView(string uid, string header, string imagePath, object tag = null, bool allowDrop = false)
        {
            // Loads imagePath from the application's Images resource folder through a pack URI; a
            // name that is not in the resources fails when WPF loads the image.
            return NewTreeView(uid, header, new BitmapImage(new Uri(@"pack://application:,,/Images/" + imagePath)), tag, allowDrop);
        }

        /// <summary>
        /// Builds a collapsed node whose header is a horizontal StackPanel holding a 16×16 Image at
        /// index 0 and a Label at index 1. BuildSchemaIncremental, GetSubTreeViewItemById and
        /// GetSubTreeViewItemByName cast those children by index, so this layout must not change.
        /// </summary>
        public static TreeViewItem NewTreeView(string uid, string header, BitmapImage bitmapImage, object tag = null, bool allowDrop = false)
        {
            TreeViewItem item = new TreeViewItem
            {
                Uid = uid,
                IsExpanded = false,
                AllowDrop = allowDrop,
                Tag = tag
            };

            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Horizontal;

            Image img = new Image();
            img.Source = bitmapImage;
            img.Width = 16;
            img.Height = 16;

            Label lbl = new Label();
            lbl.Content = header;

            stackPanel.Children.Add(img);
            stackPanel.Children.Add(lbl);

            item.Header = stackPanel;

            return item;
        }

        /// <summary>
        /// Depth-first, parent-before-children search of the whole tree for the first node with Uid
        /// equal to uid (case-sensitive). It returns null when no node matches. Each item is cast
        /// to TreeViewItem, so a collection holding other item types throws.
        /// </summary>
        public static TreeViewItem GetTreeViewItem(TreeView treeView, string uid, ItemCollection treeViewItems = null)
        {
            if (treeViewItems == null)
                treeViewItems = treeView.Items;

            foreach (TreeViewItem item in treeViewItems)
            {
                if (item.Uid == uid)
                    return item;
                else
                if (item.Items.Count > -1)
                {
                    TreeViewItem itemFound = GetTreeViewItem(treeView, uid, item.Items);
                    if (itemFound != null)
                        return itemFound;
                }
            }
            return null;
        }

        /// <summary>
        /// Makes trMM match RdsTenants without rebuilding it, so untouched nodes keep their
        /// expansion state. It works in this order: remove tenant nodes, then host pool nodes, add
        /// missing app groups, work through each host pool child by Tag, then add missing host
        /// pools.
        /// </summary>
        public static void BuildSchemaIncremental()
        {
            TreeViewUpdateAzure();

            // Walks root nodes from last to first, so removing the current node does not shift the
            // indexes still to be visited.
            for (int ix = App.WvdMainForm.trMM.Items.Count; ix > 0; ix--)
            {
                var rootTrItems = (TreeViewItem)App.WvdMainForm.trMM.Items[ix - 1];

                // The Azure and V2 root nodes are left alone, and tenant nodes are handled only
                // while _V1 is true.
                if ((rootTrItems.Uid != "AzureRoot" && (rootTrItems.Uid != "V2WvdRoot" && rootTrItems.Uid != "V2AzureRoot") && _V1))
                {
                    //remove tenants
                    if (RdsTenants.All(a => a.Uuid.ToString() != rootTrItems.Uid))
                        App.WvdMainForm.trMM.Items.Remove(rootTrItems);

                    //handle sub nodes
                    var tenantTree = WVD.GetTreeViewItem(App.WvdMainForm.trMM, rootTrItems.Uid);
                    // A null tenantTree gives a count of 0, so the host pool loop is skipped for a
                    // removed tenant.
                    for (int a = tenantTree?.Items?.Count ?? 0; a > 0; a--)
                    {
                        //get hostpool
                        var hostPools = (TreeViewItem)tenantTree.Items[a - 1];

                        var grid = (StackPanel)hostPools.Header;
                        var lbl = (Label)grid.Children[1];
                        _ = lbl.Content;

                        //remove host pools
                        if (RdsTenants.SelectMany(a => a.HostPools).All(a => a.Uuid.ToString() != hostPools.Uid))
                        {
                            tenantTree.Items.Remove(hostPools);
                        }

                        var hostPoolTree = WVD.GetTreeViewItem(App.WvdMainForm.trMM, hostPools.Uid);

                        // Null when the pool node was removed above (its pool is gone): go on with the
                        // next node.
                        if (hostPoolTree == null)
                            continue;

                        //APPGROUP SCHEMA
                        var hp = GetRdsHostPool(hostPools.Uid);

                        // Adds a node for each cached app group not yet under the pool, tagged
                        // "AppGroup" so the Tag switch below handles it in this same pass.
                        foreach (AppGroup b in hp.AppGroups)
                            if (TreeViewItemExist(hostPoolTree.Items, b.Uuid) == false)
                            {
                                var appGroupTree = NewTreeView(b.Uuid.ToString(), b.AppGroupName, "App.png", "AppGroup");
                                hostPoolTree.Items.Add(appGroupTree);
                            }

                        // Walks the pool's children from last to first because branches below may
                        // remove the current child. Each child is handled by its Tag: "AppGroup",
                        // "SessionHosts" or "UserSessions".
                        for (int b = hostPoolTree.Items.Count; b > 0; b--)
                        {
                            //get appgroup
                            var appGroup = (TreeViewItem)hostPoolTree.Items[b - 1];
                            _ = (Label)((StackPanel)hostPoolTree.Header).Children[1];
                            var appGroupLbl = (Label)((StackPanel)appGroup.Header).Children[1];

                            //add remote apps
                            if ((appGroup.Tag as string) == "AppGroup")
                            {
                                AppGroup newAppGroup = GetRdsAppGroup(appGroup.Uid);

                                // The group node is dropped when no cached app group in any tenant
                                // or pool has its Uuid; otherwise its remote apps and desktop are
                                // brought up to date.
                                if (RdsTenants.SelectMany(a => a.HostPools).SelectMany(a => a.AppGroups)
                                        .All(a => a.Uuid.ToString() != appGroup.Uid))
                                {
                                    hostPoolTree.Items.Remove(appGroup);
                                }
                                else
                                {
                                    var appGroupTree = WVD.GetTreeViewItem(App.WvdMainForm.trMM, appGroup.Uid);

                                    //search for deleted remote apps in appgroups
                                    for (int c = appGroupTree.Items.Count; c > 0; c--)
                                    {
                                        var remoteApp = (TreeViewItem)appGroupTree.Items[c - 1];

                                        // A remote-app node is dropped when its Uuid is missing
                                        // from every cached group. This happens only when the
                                        // group's type is RemoteApp, so children of other group
                                        // types are kept.
                                        if (RdsTenants.SelectMany(a => a.HostPools).SelectMany(a => a.AppGroups).SelectMany(a => a.RemoteApps)
                                                .All(a => a.Uuid.ToString() != remoteApp.Uid))
                                            if (newAppGroup.ResourceType == AppGroupResource.RemoteApp)
                                                appGroupTree.Items.Remove(remoteApp);
                                    }

                                    //update remote apps in tree
                                    foreach (var remoteApp in newAppGroup.RemoteApps)
                                        if (TreeViewItemExist(appGroupTree.Items, remoteApp.Uuid) == false)
                                        {
                                            var remoteAppTree = NewTreeView(remoteApp.Uuid.ToString(), remoteApp.RemoteAppName,
                                                "App.png", "App");
                                            appGroupTree.Items.Add(remoteAppTree);
                                        }

                                    //update rd in tree
                                    if (newAppGroup.RemoteDesktop?.RemoteDesktopName != null)
                                    {
                                        var remoteDesktop = newAppGroup.RemoteDesktop;

                                        var remoteDesktopLbl = (Label)((StackPanel)appGroupTree.Header).Children[1];

                                        if (TreeViewItemExist(appGroupTree.Items, remoteDesktop.Uuid) == false)
                                        {
                                            var remoteAppTree = NewTreeView(remoteDesktop.Uuid.ToString(),
                                                remoteDesktop.RemoteDesktopName, "RemoteDesktopConnect.png",
                                                "Desktop");
                                            appGroupTree.Items.Add(remoteAppTree);
                                        }
                                    }
                                }
                            }

                            //add session hosts
                            if ((appGroup.Tag as string) == "SessionHosts")
                            {
                                var sessionHostItem = appGroup;

                                // Removes session-host nodes whose Uuid is missing from the cached
                                // session hosts of every pool. This goes from last to first so
                                // each removal leaves the earlier indexes in place.
                                for (int c = sessionHostItem.Items.Count; c > 0; c--)
                                {
                                    //get session host
                                    var sessionHost = (TreeViewItem)sessionHostItem.Items[c - 1];

                                    IEnumerable<SessionHost> sessionHostIEnumerable = RdsTenants.SelectMany(a => a.HostPools).SelectMany(a => a.SessionHosts)
                                        .Where(a => a.Uuid.ToString() == sessionHost.Uid);

                                    if (!sessionHostIEnumerable.Any())
                                        sessionHostItem.Items.Remove(sessionHost);
                                }

                                ((Label)((StackPanel)sessionHostItem.Header).Children[1]).Content =
                                    $"Session Hosts ({hp.SessionHosts.Count})";

                                foreach (var sessionHost in hp.SessionHosts)
                                {
                                    // A host is shown with the unknown icon unless a virtual
                                    // machine or, failing that, a scale-set instance is found for
                                    // it.
                                    var image = "RemoteDesktop-unknown.png";
                                    var vm = WVD.GetAzVirtualMachine(sessionHost);

                                    if (vm.Item1 != null && vm.Item2)
                                    {
                                        // Item2 must also be true for the icon to depend on the
                                        // VM. The "off" icon is used only when power-state
                                        // checking is on and the machine is not Running. With
                                        // checking off, any found machine gets the normal icon.
                                        if (CheckPowerStateInTreeView && vm.Item1.PowerState != PowerState.Running)
                                            image = "RemoteDesktop-off.png";
                                        else
                                            image = "RemoteDesktop.png";
                                    }
                                    else
                                    {
                                        // Tried only when no usable virtual machine was found. It
                                        // applies the same power-state rule to the scale-set
                                        // instance.
                                        var scaleSetInstance = WVD.GetAzScaleSetInstance(sessionHost);
                                        if (scaleSetInstance.Item1 != null && scaleSetInstance.Item2)
                                        {
                                            if (CheckPowerStateInTreeView &&
                                                scaleSetInstance.Item1.PowerState != PowerState.Running)
                                                image = "RemoteDesktop-off.png";
                                            else
                                                image = "RemoteDesktop.png";
                                        }
                                    }

                                    // A new host gets a node. An existing one is removed and
                                    // rebuilt with the newly chosen icon, which moves it to the
                                    // end of the list and collapses it.
                                    if (TreeViewItemExist(sessionHostItem.Items, sessionHost.Uuid) == false)
                                    {
                                        var sessionHostTree = NewTreeView(sessionHost.Uuid.ToString(), sessionHost.SessionHostName,
                                            image,
                                            "SessionHost");
                                        sessionHostItem.Items.Add(sessionHostTree);
                                    }
                                    else
                                    {
                                        sessionHostItem.Items.Remove(GetSubTreeViewItemById(sessionHostItem.Items, sessionHost.Uuid.ToString()));
                                        var sessionHostTree = NewTreeView(sessionHost.Uuid.ToString(), sessionHost.SessionHostName,
                                            image,
                                            "SessionHost");
                                        sessionHostItem.Items.Add(sessionHostTree);
                                    }
                                }
                            }

                            //add sessions
                            if ((appGroup.Tag as string) == "UserSessions")
                            {
                                var userSessionItem = appGroup;

                                //remove obsolete users
                                for (int c = userSessionItem.Items.Count; c > 0; c--)
                                {
                                    //get user session
                                    var userSession = (TreeViewItem)userSessionItem.Items[c - 1];

                                    IEnumerable<UserSession> userSessionIEnumerable = RdsTenants.SelectMany(a => a.HostPools).SelectMany(a => a.UserSessions)
                                        .Where(a => a.Uuid.ToString() == userSession.Uid);

                                    if (!userSessionIEnumerable.Any())
                                        userSessionItem.Items.Remove(userSession);
                                }

                                ((Label)((StackPanel)userSessionItem.Header).Children[1]).Content =
                                    $"User Sessions ({hp.UserSessions.Count})";

                                // Sessions are labelled by user principal name, and only missing
                                // ones are added; an existing node keeps its label.
                                foreach (var userSession in hp.UserSessions)
                                    if (TreeViewItemExist(userSessionItem.Items, userSession.Uuid) == false)
                                    {
                                        var userSessionTree = NewTreeView(userSession.Uuid.ToString(), userSession.UserPrincipalName, "User.png",
                                            "UserSession");
                                        userSessionItem.Items.Add(userSessionTree);
                                    }
                            }
                        }
                    }

                    //HOST POOL SCHEMA
                    List<HostPool> pool = RdsTenants.FirstOrDefault(a => a.Uuid.ToString() == tenantTree?.Uid)?.HostPools;
                    if (pool != null)
                        foreach (HostPool p in pool)
                            if (TreeViewItemExist(tenantTree.Items, p.Uuid) == false)
                            {
                                var newHostPool = NewTreeView(p.Uuid.ToString(), p.HostPoolName, "HostPool.png", "HostPool");
                                tenantTree.Items.Add(newHostPool);
                            }
                }
            }
        }

        /// <summary>
        /// Checks whether any direct child (not deeper nodes) has this Guid as Uid. Guid.ToString
        /// gives lower-case hex, and the comparison ignores case, so upper-case Uids also match.
        /// </summary>
        private static bool TreeViewItemExist(ItemCollection treeView, Guid uid)
        {
            foreach (TreeViewItem item in treeView)
                if (string.Equals(item.Uid, uid.ToString(), StringComparison.CurrentCultureIgnoreCase))
                    return true;

            return false;
        }

        /// <summary>
        /// Same direct-children check by a plain string id, ignoring case.
        /// </summary>
        private static bool TreeViewItemExist(ItemCollection treeView, string id)
        {
            foreach (TreeViewItem item in treeView)
                if (string.Equals(item.Uid, id, StringComparison.CurrentCultureIgnoreCase))
                    return true;

            return false;
        }

        /// <summary>
        /// Adds newItem only when no direct child has its Uid; an existing node is left as it is,
        /// not replaced.
        /// </summary>
        private static void AddOrUpdateTreeViewNode(TreeViewItem targetItem, TreeViewItem newItem)
        {
            if (!TreeViewItemExist(targetItem.Items, newItem.Uid))
                targetItem.Items.Add(newItem);
        }

        /// <summary>
        /// Returns the first direct child whose Tag text matches, ignoring case, or null. A child
        /// with a null Tag throws when ToString is called on it.
        /// </summary>
        private static TreeViewItem GetSubTreeViewItemByTag(ItemCollection treeView, string tag)
        {
            foreach (TreeViewItem item in treeView)
                if (string.Equals(item.Tag.ToString(), tag, StringComparison.CurrentCultureIgnoreCase))
                    return item;

            return null;
        }

        /// <summary>
        /// Finds a direct child by Uid. When newImage or header is given, it also changes that
        /// child's icon or label before returning it.
        /// </summary>
        private static TreeViewItem GetSubTreeViewItemById(ItemCollection treeView, string id, string newImage = null, string header = null)
        {
            foreach (TreeViewItem item in treeView)
                if (string.Equals(item.Uid, id, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (newImage != null)
                    {
                        // Any failure, such as a header that is not a StackPanel, is swallowed,
                        // and the item is still returned without the change.
                        try
                        {
                            var sp = (StackPanel)item.Header;
                            var child = sp.Children;
                            var img = child[0];
                            // Checks the runtime type name so that only the Image at index 0 gets
                            // the new source.
                            if (img.GetType().Name == "Image")
                                ((Image)img).Source = new BitmapImage(new Uri(@"pack://application:,,/Images/" + newImage));

                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (header != null)
                    {
                        try
                        {
                            var sp = (StackPanel) item.Header;
                            var child = sp.Children;
                            var img = child[1];
                            // Only a Label at index 1 gets the new text, matching the header
                            // layout from NewTreeView.
                            if (img.GetType().Name == "Label")
                                ((Label)img).Content = header;

                        }
                        catch (Exception )
                        {
                        }
                    }

                    return item;
                }

            return null;
        }

        /// <summary>
        /// Finds a direct child by its visible label text, ignoring case, and returns the first
        /// match. It relies on the NewTreeView header layout, so a node built another way throws on
        /// the casts.
        /// </summary>
        private static TreeViewItem GetSubTreeViewItemByName(ItemCollection treeView, string name)
        {
            foreach (TreeViewItem item in treeView)
                if (string.Equals(((Label)((StackPanel)item.Header).Children[1]).Content.ToString(), name, StringComparison.CurrentCultureIgnoreCase))
                    return item;

            return null;
        }

        /// <summary>
        /// Removes the cached entity with this Guid, whatever its level, then rebuilds the tree
        /// unless refreshSchema is false. A uid that is not a Guid makes Guid.Parse throw, and the
        /// catch logs that as a warning.
        /// </summary>
        public static void RemoveItemFromSchema(string uid, bool refreshSchema = true)
        {
            try
            {
                Guid guid = Guid.Parse(uid);

                foreach (WVD.RdsTenant rdsTenant in WVD.RdsTenants)
                {
                    // Every match is followed by break. Removing from a list while foreach is
                    // enumerating it would throw on the next step, and break leaves that loop
                    // first.
                    if (rdsTenant.Uuid == guid)
                    {
                        RdsTenants.Remove(rdsTenant);
                        // A tenant match ends the whole search; the loops below cover the tenant's
                        // children.
                        break;
                    }
                    // Lower-level breaks leave only their own loop, so the search goes on through
                    // the other lists, and one entity per list can be removed for the same Guid.
                    foreach (HostPool hostPool in rdsTenant.HostPools)
                    {
                        if (hostPool.Uuid == guid)
                        {
                            rdsTenant.HostPools.Remove(hostPool);
                            break;
                        }
                        foreach (AppGroup appGroup in hostPool.AppGroups)
                        {
                            if (appGroup.Uuid == guid)
                            {
                                hostPool.AppGroups.Remove(appGroup);
                                break;
                            }

                            foreach (RemoteApp remoteApp in appGroup.RemoteApps)
                            {
                                if (remoteApp.Uuid == guid)
                                {
                                    appGroup.RemoteApps.Remove(remoteApp);
                                    break;
                                }
                            }
                        }
                        foreach (SessionHost sessionHost in hostPool.SessionHosts)
                        {
                            if (sessionHost.Uuid == guid)
                            {
                                hostPool.SessionHosts.Remove(sessionHost);
                                break;
                            }
                        }
                        foreach (UserSession userSession in hostPool.UserSessions)
                        {
                            if (userSession.Uuid == guid)
                            {
                                hostPool.UserSessions.Remove(userSession);
                                break;
                            }
                        }
                    }
                }

                // Passing false lets a caller remove several items and rebuild the tree once at
                // the end.
                if (refreshSchema)
                    BuildSchemaIncremental();
            }
            catch (Exception e)
            {
                // Exceptions thrown while rebuilding the tree are caught here as well, so a tree
                // error after a successful removal shows only as this warning.
                Log.Warning("Couldn't update view schema. Message: " + e.Message);
            }
        }

        /// <summary>
        /// Moves a machine that is not yet a known session host: only the VM is passed, with no
        /// session host and no source pool.
        /// </summary>
        public static async Task<bool> MoveSessionHost(IVirtualMachine sourceVm, HostPool targetHostPool, bool keepUser)
        {
            return await MoveSessionHostInternal(null, null, targetHostPool, keepUser, sourceVm);
        }

        public static async Task<bool> MoveSessionHost(SessionHost sessionHost, HostPool sourceHostPool, HostPool targetHostPool, bool keepUser)
        {
            return await MoveSessionHostInternal(sessionHost, sourceHostPool, targetHostPool, keepUser);
        }

        public static async Task<bool> MoveSessionHost(V2.SessionHost sessionHost, HostPool sourceHostPool, HostPool targetHostPool, bool keepUser)
        {
            return  await MoveSessionHostInternal(sessionHost, sourceHostPool, targetHostPool, keepUser);
        }

        /// <summary>
        /// V2 pools are wrapped in the cached HostPool type so the shared move routine can take
        /// them. Each wrapper carries only a marked name, a group name and the pool's Id as
        /// TenantName; all other HostPool members keep their defaults.
        /// </summary>
        public static async Task<bool> MoveSessionHost(V2.SessionHost sessionHost, V2.HostPool sourceHostPool, V2.HostPool targetHostPool, bool keepUser)
        {
            var _sourceHostPool = new HostPool
            {
                HostPoolName = $"{sourceHostPool.Name} ²",
                TenantGroupName = @"\\WVD2\\",
                TenantName = sourceHostPool.Id
            };


            var _targetHostPool = new HostPool
            {
                HostPoolName = $"{targetHostPool.Name} ²",
                TenantGroupName = @"\\WVD2\\",
                TenantName = targetHostPool.Id
            };


            return await WVD.MoveSessionHostInternal(sessionHost, _sourceHostPool, _targetHostPool, keepUser);
        }
    }
}
