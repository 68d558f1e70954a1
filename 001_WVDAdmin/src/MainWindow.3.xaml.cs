/*
 * Handles tree actions for Windows Virtual Desktop resources in two models: classic RDS tenants,
 * found by a Guid Uuid parsed from _lastUid, and the ARM-based V2 model, found by the Id string
 * held in _lastUid. Most handlers follow one path: find the selected item from _lastUid, ask for
 * input in a dialog, build a resource object, send it through a WVD create, PUT or remove call,
 * and on success update the in-memory cache and the tree, then log the outcome. _lastUid is shared
 * state and must hold the current selection before any handler runs. MigrateHostPool copies a
 * classic host pool, with its app groups, desktops and apps, into V2 resources.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using static WVDAdmin.WVD.V2;

namespace WVDAdmin
{
      public partial class MainWindow
    {
        #region Actions

        /// <summary>
        /// Creates a V2 pool that is Shared (persistent stays false) and balances sessions
        /// breadth-first.
        /// </summary>
        private void AddNewSharedHostPoolV2(object sender, RoutedEventArgs e)
        {
            AddNewHostPoolV2(SessionHostLoadBalancingAlgorithm.BreadthFirst);
        }
        
        /// <summary>
        /// Creates a V2 pool whose type is Personal because persistent is true, using the
        /// Persistent balancing value.
        /// </summary>
        private void AddNewPersistentHostPoolV2(object sender, RoutedEventArgs e)
        {
            AddNewHostPoolV2(SessionHostLoadBalancingAlgorithm.Persistent, true);
        }

        /// <summary>
        /// Builds a V2 host pool from the wizard and creates it in Azure. Nothing happens unless
        /// the wizard returns a name, a location and an Id. wizard.Id is the prefix of the resource
        /// Id. For example, Id "/subscriptions/s/resourceGroups/rg" and name "hp1" give
        /// "/subscriptions/s/resourceGroups/rg/providers/Microsoft.DesktopVirtualization/hostpools/hp1".
        /// MaxSessionLimit is always set to 999999.
        /// </summary>
        private void AddNewHostPoolV2(SessionHostLoadBalancingAlgorithm loadBalancer, bool persistent = false)
        {
            var wizard = new AddNewEntityV2();
            wizard.ShowDialog();
            if (!string.IsNullOrEmpty(wizard.ResourceName) &&
                !string.IsNullOrEmpty(wizard.Location) &&
                !string.IsNullOrEmpty(wizard.Id))
            {
                HostPool hpool = new HostPool()
                {
                    Location = wizard.Location,
                    Name = wizard.ResourceName,
                    Id = wizard.Id +
                         $"/providers/Microsoft.DesktopVirtualization/hostpools/" + wizard.ResourceName,
                    Properties = new HostPool.HostPoolProperties()
                    {
                        HostPoolType = persistent ? HostPoolType.Personal : HostPoolType.Shared,
                        LoadBalancerType = loadBalancer,
                        MaxSessionLimit = 999999,
                    }
                };
                // The object returned by the PUT, not hpool, is what gets cached, so the cache
                // holds the server's view of the pool.
                HostPool result = WVD.PutRestHostPool(hpool, true);             
                
                // Success is judged by a returned pool with a non-null Id.
                if (result?.Id != null)
                {
                    // The pool is added to WVD.Wvd2 before the tree is rebuilt, so the refresh
                    // picks it up.
                    WVD.Wvd2.HostPools.Add(result);
                    WVD.TreeViewUpdateWvd2();
                    Log.Info("Resource created");
                }
                else
                {
                    Log.Error("Resource could not be created");
                }
            }
        }

        /// <summary>
        /// Removes a classic host pool. Guid.Parse runs inside the predicate for each pool it
        /// checks, so _lastUid must be a Guid string or a FormatException is thrown. If no pool
        /// matches, nothing is removed and nothing is logged.
        /// </summary>
        private void RemoveHostPool(object sender, RoutedEventArgs e)
        {
            var selHp = WVD.RdsTenants.SelectMany(a => a.HostPools).FirstOrDefault(d => d.Uuid == Guid.Parse(_lastUid));
            if (selHp != null)
            {
                var sres = WVD.RemoveRdsHostPool(selHp);
                if (sres)
                {
                    // The tree node is removed only after the service reports success, so a failed
                    // removal leaves the tree as it was.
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
        /// V2 items are matched by comparing their full ARM Id with _lastUid, an ordinal,
        /// case-sensitive string comparison.
        /// </summary>
        private void RemoveHostPoolV2(object sender, RoutedEventArgs e)
        {
            var selHp = WVD.Wvd2.HostPools.FirstOrDefault(d => d.Id == _lastUid);
            if (selHp != null)
            {
                var sres = WVD.RemoveRestHostPool(selHp, true);
                if (sres)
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
        /// Both wrappers pass the classic group type through. The value decides whether a remote
        /// desktop is attached below.
        /// </summary>
        private void AddNewApplicationGroup4Desktop(object sender, RoutedEventArgs e)
        {
            AddNewApplicationGroup(sender, e, WVD.AppGroupResource.Desktop);
        }

        private void AddNewApplicationGroup4Apps(object sender, RoutedEventArgs e)
        {
            AddNewApplicationGroup(sender, e, WVD.AppGroupResource.RemoteApp);
        }
        
        /// <summary>
        /// Creates a classic app group under the host pool selected by _lastUid. The wizard is
        /// shown before the pool is looked up, so a missing pool is reported only after a name is
        /// entered. The tenant, tenant group and host pool names come from the selected pool.
        /// </summary>
        private void AddNewApplicationGroup(object sender, RoutedEventArgs e, WVD.AppGroupResource type)
        {
            var wizard = new AddNewEntity();
            wizard.ShowDialog();
            if (!string.IsNullOrEmpty(wizard.ResourceName))
            {
                var selHp = WVD.RdsTenants.SelectMany(a => a.HostPools).FirstOrDefault(b => b.Uuid == Guid.Parse(_lastUid));
                if (selHp != null)
                {
                    var appGroup = new WVD.AppGroup()
                    {
                        TenantName = selHp.TenantName,
                        TenantGroupName = selHp.TenantGroupName,
                        HostPoolName = selHp.HostPoolName,
                        AppGroupName = wizard.ResourceName,
                        ResourceType = type,
                        RemoteDesktop = null,
                        ManagedUsers = null
                    };
                    // NewRdsAppGroup returns the created group, or null on failure. From here on,
                    // the returned object replaces the locally built one.
                    appGroup = WVD.NewRdsAppGroup(appGroup);
                    if (null != appGroup)
                    {
                        if (type == WVD.AppGroupResource.Desktop)
                        {
                            // A desktop group gets a fixed remote desktop named "Remote Desktop",
                            // with the friendly name "Session Desktop", scoped to the same tenant,
                            // pool and group.
                            appGroup.RemoteDesktop = new WVD.RemoteDesktop()
                            {
                                AppGroupName = wizard.ResourceName,
                                HostPoolName = selHp.HostPoolName,
                                RemoteDesktopName = "Remote Desktop",
                                FriendlyName = "Session Desktop",
                                TenantGroupName =  selHp.TenantGroupName,
                                TenantName = selHp.TenantName
                            };
                        }
                        // The group is cached under the pool whether or not the remote desktop
                        // setting below succeeds.
                        selHp.AppGroups.Add(appGroup);

                        if (type == WVD.AppGroupResource.Desktop)
                        {
                            var sres = WVD.SetRdsRemoteDesktop(appGroup.RemoteDesktop);
                            if (sres)
                            {
                                // appGroup was added to selHp.AppGroups just above, so First finds
                                // an entry with its Uuid and does not throw here.
                                var appGroupAfter = selHp.AppGroups.First(a => a.Uuid == appGroup.Uuid);
                                if (appGroupAfter != null)
                                {
                                    appGroupAfter.RemoteDesktop = appGroup.RemoteDesktop;
                                }
                            }
                        }

                        // The incremental schema rebuild runs for both group types and whatever
                        // SetRdsRemoteDesktop returned.
                        WVD.BuildSchemaIncremental();
                        Log.Info("Resource created");
                    }
                    else
                    {
                        Log.Error("Resource could not be created");
                    }
                }
                else
                {
                    Log.Error("Cannot add resource while source resource not found");
                }
            }
        }

        private void AddNewApplicationGroup4DesktopV2(object sender, RoutedEventArgs e)
        {
            AddNewApplicationGroupV2(sender, e, AppGroupResource.Desktop);
        }
        
        private void AddNewApplicationGroup4AppsV2(object sender, RoutedEventArgs e)
        {
            AddNewApplicationGroupV2(sender, e, AppGroupResource.RemoteApp);
        }
        
        /// <summary>
        /// Creates a V2 app group under the host pool picked through the tree's app-group container
        /// node. The container's _lastUid carries the pool Id behind a "Container-AppGroups;"
        /// marker. For example,
        /// "Container-AppGroups;/subscriptions/s/resourceGroups/rg/providers/Microsoft.DesktopVirtualization/hostpools/hp1"
        /// gives the pool Id. Replace removes every occurrence of the marker, not just a leading
        /// one. If no pool matches, the method returns without a message.
        /// </summary>
        private void AddNewApplicationGroupV2(object sender, RoutedEventArgs e, AppGroupResource type)
        { 
            var selectedHpv2 = WVD.Wvd2.HostPools.FirstOrDefault(d => d.Id == _lastUid.Replace("Container-AppGroups;", ""));
            if (!string.IsNullOrEmpty(selectedHpv2?.Id))
            {
                var wizard = new AddNewEntity();
                wizard.ShowDialog();
                if (!string.IsNullOrEmpty(wizard.ResourceName))
                {
                    // The group takes the pool's location and sits in the pool's resource group.
                    // HostPoolArmPath links it back to the pool by the pool's full Id.
                    AppGroup result = new AppGroup()
                    {
                        Location = selectedHpv2.Location,
                        Name = wizard.ResourceName,                        
                        Id = WVD.GetResourceGroupPathFromResourceId(selectedHpv2.Id) + $"/providers/Microsoft.DesktopVirtualization/applicationgroups/" + wizard.ResourceName,
                        Properties = new AppGroup.AppGroupProperties()
                        {
                            HostPoolArmPath = selectedHpv2.Id,
                            ApplicationGroupType = type
                        }
                    };
                    result = WVD.PutRestAppGroup(result, true);

                    if (result?.Id != null)
                    {
                        WVD.Wvd2.AppGroups.Add(result);
                        WVD.TreeViewUpdateWvd2();
                        Log.Info("Resource created");
                    }
                    else
                    {
                        Log.Error("Resource could not be created");
                    }
                }
            }
        }

        /// <summary>
        /// Flattens tenants into pools into groups to find the classic group with the selected
        /// Uuid. The same Guid.Parse rule applies.
        /// </summary>
        private void RemoveApplicationGroup(object sender, RoutedEventArgs e)
        {
            var selAg = WVD.RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.AppGroups).FirstOrDefault(d => d.Uuid == Guid.Parse(_lastUid));
            if (selAg != null)
            {
                var sres = WVD.RemoveRdsAppGroup(selAg);
                if (sres)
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
        
        private void RemoveApplicationGroupV2(object sender, RoutedEventArgs e)
        {
            var selAg = WVD.Wvd2.AppGroups.FirstOrDefault(d => d.Id == _lastUid);
            if (selAg != null)
            {
                var sres = WVD.RemoveRestAppGroup(selAg, true);
                if (sres)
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
        /// Unlinks an app group from a workspace. The node key has the form
        /// "appGroupLink;&lt;workspaceId&gt;;&lt;appGroupId&gt;". For example,
        /// "appGroupLink;/ws/w1;/ag/a1" becomes ["/ws/w1", "/ag/a1"], so index 0 is the workspace
        /// and index 1 is the group. With fewer than two parts, both Ids are empty strings.
        /// </summary>
        private void RemoveApplicationGroupLinkV2(object sender, RoutedEventArgs e)
        {
            var uidItems = _lastUid.Replace("appGroupLink;", "").Split(';');
            string appGroupId = uidItems.Length > 1 ? uidItems[1] : "";
            string workspaceId =uidItems.Length > 1 ? uidItems[0] : "";

            var selAg = WVD.Wvd2.AppGroups.FirstOrDefault(d => d.Id == appGroupId);
            var selWk = WVD.Wvd2.Workspaces.FirstOrDefault(d => d.Id == workspaceId);
            if (selAg != null && selWk != null)
            {
                // The PUT is sent with ws, which is obtained from Clone, and the workspace in the
                // cache takes its reference list from the server's answer only after a successful
                // PUT.
                var ws = selWk.Clone();
                var newArr = ws.Properties.ApplicationGroupReferences.ToList();
                // List.Remove drops only the first exact match. If the Id is not in the list, it
                // returns false and the unchanged list is still sent.
                newArr.Remove(appGroupId);
                ws.Properties.ApplicationGroupReferences = newArr.ToArray();
                var expectedWs = WVD.PutRestWorkspace(ws, true);
                if (!string.IsNullOrEmpty(expectedWs?.Id))
                {
                    selWk.Properties.ApplicationGroupReferences = expectedWs.Properties.ApplicationGroupReferences;
                    WVD.TreeViewUpdateWvd2();
                    Log.Info("Resource removed");
                }
                else
                {
                    Log.Error("Resource could not be removed");
                }
            }
        }
        
        /// <summary>
        /// Adds a classic remote app to the selected app group. The variable is named selHp but
        /// holds an app group. Desktop groups are refused with a message before any dialog opens.
        /// </summary>
        private void AddNewRemoteApp(object sender, RoutedEventArgs e)
        {
            var selHp = WVD.RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.AppGroups).FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (selHp != null)
            {
                if (selHp.ResourceType == WVD.AppGroupResource.Desktop)
                {
                    MessageBox.Show("You cannot add a remote application to a remote desktop group. Add your application to an application group.", "Application Group", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                
                var wizard = new AddNewEntity();
                wizard.ShowDialog();
                if (!string.IsNullOrEmpty(wizard.ResourceName))
                {
                    // The app starts with a placeholder file and icon path, icon index 0, shown in
                    // the web feed, with command-line use allowed. The user is expected to edit
                    // these after creation.
                    var remoteApp = new WVD.RemoteApp()
                    {
                        TenantName = selHp.TenantName,
                        TenantGroupName = selHp.TenantGroupName,
                        HostPoolName = selHp.HostPoolName,
                        AppGroupName = selHp.AppGroupName,                       
                        RemoteAppName = wizard.ResourceName,
                        FilePath = @"C:\Program Files\Path to your application executable",
                        IconPath = @"C:\Program Files\Path to your application executable",
                        ShowInWebFeed = true,
                        CommandLineSetting = WVD.CommandLineSetting.Allow,
                        IconIndex = 0
                    };
                    remoteApp = WVD.NewRdsRemoteApp(remoteApp);
                    if (null != remoteApp)
                    {
                        // The returned app, not the local object, is cached under the group, and
                        // then the schema is rebuilt incrementally.
                        selHp.RemoteApps.Add(remoteApp);
                        WVD.BuildSchemaIncremental();
                        Log.Info("Resource created");
                    }
                    else
                    {
                        Log.Error("Resource could not be created");
                    }
                }
                else
                {
                    Log.Error("Cannot add resource while source resource not found");
                }
            }
        }
        
        /// <summary>
        /// Publishes apps picked from the start menu of the selected V2 app group. Desktop groups
        /// are refused first. The cursor shows busy while the PUTs run, and the previous cursor is
        /// restored afterwards.
        /// </summary>
        private void AddNewRemoteAppV2FromStartmenu(object sender, RoutedEventArgs e)
        {
            var selectedAg = WVD.Wvd2.AppGroups.FirstOrDefault(d => d.Id == _lastUid);
            if (selectedAg != null)
            {
                if (selectedAg.Properties.ApplicationGroupType == AppGroupResource.Desktop)
                {
                    MessageBox.Show("You cannot add a remote application to a remote desktop group. Add your application to an application group.", "Application Group", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                
                var wizard = new StartMenuSelector(selectedAg);
                wizard.ShowDialog();
                if (wizard.ReturnOk)
                {
                    var oldCursor = Mouse.OverrideCursor;
                    Mouse.OverrideCursor=Cursors.Wait;
                    foreach (var app in wizard.SelectedApps())
                    {
                        // Each start-menu item is turned into an app Id. Every '+' becomes 'P' and
                        // the start-menu segment becomes the applications segment. For example,
                        // ".../applicationgroups/ag1/startmenuitems/Notepad++" gives
                        // ".../applicationgroups/ag1/applications/NotepadPP".
                        app.Id = app.Id.Replace("+","P").Replace("/startmenuitems/", @"/applications/");
                        app.Properties.ShowInPortal = true;
                        // Each app is PUT on its own. A failure is logged and the loop goes on, so
                        // some apps can be created while others are not.
                        var expectedApp = WVD.PutRestApp(app, true); 
                        if (expectedApp?.Id != null)
                        {
                            WVD.Wvd2.Apps.Add(expectedApp);
                            Log.Info("Resource created " + expectedApp.ShortName);
                        }
                        else
                        {
                            Log.Error("Resource could not be created");
                        }
                    }
                    Mouse.OverrideCursor=oldCursor;
                    // The tree is rebuilt once after all PUTs rather than once per app.
                    WVD.TreeViewUpdateWvd2();
                }
            }
        }
        
        /// <summary>
        /// Creates a single V2 app with placeholder paths under the selected app group. The app Id
        /// is the group Id plus "/applications/&lt;name&gt;". For example, group Id
        /// ".../applicationgroups/ag1" and name "calc" give
        /// ".../applicationgroups/ag1/applications/calc".
        /// </summary>
        private void AddNewRemoteAppV2(object sender, RoutedEventArgs e)
        {
            var selectedAg = WVD.Wvd2.AppGroups.FirstOrDefault(d => d.Id == _lastUid);
            if (selectedAg != null)
            {
                if (selectedAg.Properties.ApplicationGroupType == AppGroupResource.Desktop)
                {
                    MessageBox.Show("You cannot add a remote application to a remote desktop group. Add your application to an application group.", "Application Group", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                
                var wizard = new AddNewEntity();
                wizard.ShowDialog();
                if (!string.IsNullOrEmpty(wizard.ResourceName))
                {
                    var result = new WVD.V2.App()
                    {
                        Name = wizard.ResourceName,
                        Id = selectedAg.Id + $"/applications/" + wizard.ResourceName,
                        Type = @"Microsoft.WindowsVirualDesktop/applicationGroups/applications",
                        Properties = new WVD.V2.App.AppProperties()
                        {
                            FilePath = @"C:\Program Files\Path to your application executable",
                            IconPath = @"C:\Program Files\Path to your application executable",
                            ShowInPortal = true,
                            CommandLineSetting = CommandLineSetting.Allow,
                            IconIndex = 0,
                            CommandLineArguments = "",
                            Description = "",
                            FriendlyName = ""
                        }
                    };
                    result = WVD.PutRestApp(result, true);

                    if (result?.Id != null)
                    {
                        WVD.Wvd2.Apps.Add(result);
                        WVD.TreeViewUpdateWvd2();
                        Log.Info("Resource created");
                    }
                    else
                    {
                        Log.Error("Resource could not be created");
                    }
                }
                else
                {
                    Log.Error("Cannot add resource while source resource not found");
                }
            }
        }
        
        /// <summary>
        /// Flattens tenants, pools, groups and apps to find the classic app with the selected Uuid.
        /// selHp holds a remote app here.
        /// </summary>
        private void RemoveRemoteApp(object sender, RoutedEventArgs e)
        {
            var selHp = WVD.RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.AppGroups).SelectMany(c => c.RemoteApps).FirstOrDefault(d => d.Uuid == Guid.Parse(_lastUid));
            if (selHp != null)
            {
                var sres = WVD.RemoveRdsRemoteApp(selHp);
                if (sres)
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
        /// Removes a V2 app found by exact Id. The tree node is removed only if the service removal
        /// succeeded.
        /// </summary>
        private void RemoveRemoteAppV2(object sender, RoutedEventArgs e)
        {
            var selectedAp = WVD.Wvd2.Apps.FirstOrDefault(d => d.Id == _lastUid);
            if (selectedAp != null)
            {
                var sres = WVD.RemoveRestApp(selectedAp, true);
                if (sres)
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
        /// Removes a V2 desktop found by exact Id. It uses the same success-gated removal of the
        /// tree node as the other V2 removals.
        /// </summary>
        private void RemoveRemoteDesktopV2(object sender, RoutedEventArgs e)
        {
            var selectedAp = WVD.Wvd2.Desktops.FirstOrDefault(d => d.Id == _lastUid);
            if (selectedAp != null)
            {
                var sres = WVD.RemoveRestDesktop(selectedAp, true);
                if (sres)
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
        /// Shows the registration token of the selected classic host pool. The token is requested
        /// with the arguments 3, 1 and false.
        /// </summary>
        private void GetSessionHostRegistration(object sender, RoutedEventArgs e)
        {
            var selHp = WVD.RdsTenants.SelectMany(a => a.HostPools).FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (selHp != null)
            {
                // The token, host pool name and expiry shown below all come from this response
                // object. If no registration is returned, no dialog is shown.
                var response = WVD.GetRdsSessionHostRegistration(selHp, 3, 1, false);
                if (response == null)
                {
                    return;
                }
                // AddNewEntity is reused as a read-only display. The token goes into the text box
                // so it can be copied, and hiding Cancel leaves a single way to close the dialog.
                var result = new AddNewEntity
                {
                    TbResource = {Text = response.Token},
                    TbText = {Text = $"This is the access token for the host pool {response.HostPoolName} and is valid to {response.ExpirationTime}"},
                    Cancel = {Visibility = Visibility.Hidden}
                };
                result.ShowDialog();
            }
        }

        /// <summary>
        /// Copies a classic host pool into V2. The wizard name starts as the classic pool's name.
        /// Order matters: the pool is created first, because each group uses its Id as
        /// HostPoolArmPath; each group is created before its desktop and apps, whose Ids derive
        /// from the group Id.
        /// </summary>
        private void MigrateHostPool(object sender, RoutedEventArgs e)
        {
            var selHp = WVD.RdsTenants.SelectMany(a => a.HostPools).FirstOrDefault(c => c.Uuid == Guid.Parse(_lastUid));
            if (selHp != null)
            {
                var wizard = new AddNewEntityV2();
                wizard.TbResource.Text = selHp.HostPoolName;
                wizard.ShowDialog();
                if (wizard.ReturnOk)
                {
                    PersonalDesktopAssignmentType personalAssignment = PersonalDesktopAssignmentType.Automatic;
                    // The assignment type is Automatic only when the classic value is present and
                    // Automatic; a missing value gives Direct.
                    if (selHp.AssignmentType.HasValue &&
                        selHp.AssignmentType.Value == WVD.SessionHostAssignmentType.Automatic)
                    {
                        personalAssignment = PersonalDesktopAssignmentType.Automatic;
                    }
                    else
                    {
                        personalAssignment = PersonalDesktopAssignmentType.Direct;
                    }
                    
                    var loadBalancer = SessionHostLoadBalancingAlgorithm.BreadthFirst;
                    // BreadthFirst and DepthFirst carry over. Every other value, including a
                    // missing one, maps to Persistent.
                    switch (selHp.LoadBalancerType)
                    {
                        case WVD.SessionHostLoadBalancingAlgorithm.BreadthFirst:
                            loadBalancer = SessionHostLoadBalancingAlgorithm.BreadthFirst;
                            break;
                        case WVD.SessionHostLoadBalancingAlgorithm.DepthFirst:
                            loadBalancer = SessionHostLoadBalancingAlgorithm.DepthFirst;
                            break;
                        default:                            
                            loadBalancer = SessionHostLoadBalancingAlgorithm.Persistent;
                            break;
                    }
                    
                    var hostPoolType = HostPoolType.Personal;
                    // The pool is Personal only when the classic balancer is Persistent, and
                    // Shared otherwise. For example, a DepthFirst classic pool becomes a Shared
                    // DepthFirst V2 pool.
                    if (selHp.LoadBalancerType.HasValue &&
                        selHp.LoadBalancerType.Value == WVD.SessionHostLoadBalancingAlgorithm.Persistent)
                    {
                        hostPoolType = HostPoolType.Personal;
                    }
                    else
                    {
                           hostPoolType = HostPoolType.Shared;
                    }
                    
                    HostPool hostPoolV2 = new HostPool()
                    {
                        Location = wizard.Location,
                        Name = wizard.ResourceName,
                        Id = wizard.Id +
                             $"/providers/Microsoft.DesktopVirtualization/hostpools/" + wizard.ResourceName,
                        Properties = new HostPool.HostPoolProperties()
                        {
                            CustomRdpProperty = selHp.CustomRdpProperty,
                            Description = selHp.Description,
                            FriendlyName = selHp.FriendlyName,
                            HostPoolType = hostPoolType,
                            LoadBalancerType = loadBalancer,
                            MaxSessionLimit = selHp.MaxSessionLimit ?? 999999,
                            ValidationEnvironment = selHp.ValidationEnv,
                            PersonalDesktopAssignmentType = personalAssignment,
                            Ring = selHp.Ring
                        }
                    };
                    hostPoolV2 = WVD.PutRestHostPool(hostPoolV2, true);
                    // A failed result, null or without an Id, stops the whole migration. Resources
                    // already created stay in Azure and in the cache, but the tree is not
                    // refreshed, because the refresh only runs at the end.
                    if (hostPoolV2?.Id == null)
                    {
                        return;
                    }
                    // RemoveAll before Add keeps one cached entry per Id, so migrating onto an
                    // existing Id replaces it instead of duplicating it.
                    WVD.Wvd2.HostPools.RemoveAll(n => n.Id == hostPoolV2.Id);
                    WVD.Wvd2.HostPools.Add(hostPoolV2);
                    foreach (var appGroup in selHp.AppGroups)
                    {
                        // The group goes into the resource group taken from wizard.Id.
                        // ResourceType.Value throws if the classic group has no type, so every
                        // migrated group must have one.
                        AppGroup appGroupV2 = new AppGroup()
                        {
                            Name = appGroup.AppGroupName,
                            Location = wizard.Location,
                            Id = WVD.GetResourceGroupPathFromResourceId(wizard.Id) + $"/providers/Microsoft.DesktopVirtualization/applicationgroups/" + appGroup.AppGroupName,
                            Properties = new AppGroup.AppGroupProperties()
                            {
                                FriendlyName = appGroup.FriendlyName,
                                Description = appGroup.Description,
                                HostPoolArmPath = hostPoolV2.Id,
                                ApplicationGroupType = appGroup.ResourceType.Value == WVD.AppGroupResource.Desktop ? AppGroupResource.Desktop : AppGroupResource.RemoteApp
                            }
                        };
                        appGroupV2 = WVD.PutRestAppGroup(appGroupV2, true);
                        // A failed group stops the migration, like a failed pool. Earlier groups
                        // and their children stay created and cached.
                        if (appGroupV2?.Id == null)
                        {
                            return;
                        }
                        WVD.Wvd2.AppGroups.RemoveAll(n => n.Id == appGroupV2.Id);
                        WVD.Wvd2.AppGroups.Add(appGroupV2);
                        
                        if (appGroup.ResourceType.Value == WVD.AppGroupResource.Desktop)
                        {
                            // A desktop group needs a non-null RemoteDesktop. Its desktop Id is
                            // the group's path plus "/desktops/<name>". For example, group "ag1"
                            // with desktop "Remote Desktop" ends in
                            // ".../applicationgroups/ag1/desktops/Remote Desktop".
                            Desktop desktopV2 = new Desktop()
                            {
                                Name = appGroup.RemoteDesktop.RemoteDesktopName,
                                Id = WVD.GetResourceGroupPathFromResourceId(appGroupV2.Id) +
                                     $"/providers/Microsoft.DesktopVirtualization/applicationgroups/" +
                                     appGroup.AppGroupName + "/desktops/" + appGroup.RemoteDesktop.RemoteDesktopName,
                                Properties = new Desktop.DesktopProperties()
                                {
                                    FriendlyName = appGroup.RemoteDesktop.FriendlyName,
                                    Description = appGroup.RemoteDesktop.Description
                                }
                            };
                            desktopV2 = WVD.PutRestDesktop(desktopV2, true);
                            // Only a null return stops the migration here. The group checks above
                            // also test the Id.
                            if (desktopV2 == null)
                            {
                                return;
                            }
                            WVD.Wvd2.Desktops.RemoveAll(n => n.Id == desktopV2.Id);
                            WVD.Wvd2.Desktops.Add(desktopV2);
                        }
                        foreach (var app in appGroup.RemoteApps)
                        {
                            CommandLineSetting command = CommandLineSetting.Allow;
                            // Allow and DoNotAllow carry over. Any other classic setting,
                            // including a missing one, becomes Require.
                            switch (app.CommandLineSetting)
                            {
                                case WVD.CommandLineSetting.Allow:
                                    command = CommandLineSetting.Allow;
                                    break;
                                case WVD.CommandLineSetting.DoNotAllow:
                                    command = CommandLineSetting.DoNotAllow;
                                    break;
                                default:                            
                                    command = CommandLineSetting.Require;
                                    break;
                            }

                            // The classic app's required command line becomes the V2 arguments. A
                            // missing icon index becomes 0, and a missing web-feed flag makes the
                            // app show in the portal.
                            WVD.V2.App appV2 = new WVD.V2.App()
                            {
                                Name = app.RemoteAppName,
                                Id = appGroupV2.Id + $"/applications/" + app.RemoteAppName,
                                Properties = new WVD.V2.App.AppProperties()
                                {
                                    FriendlyName = app.FriendlyName,
                                    Description = app.Description,
                                    CommandLineArguments = app.RequiredCommandLine,
                                    CommandLineSetting = command,
                                    FilePath = app.FilePath,
                                    IconIndex = app.IconIndex ?? 0,
                                    IconPath = app.IconPath,
                                    ShowInPortal = app.ShowInWebFeed ?? true
                                }
                            };
                            appV2 = WVD.PutRestApp(appV2, true);
                            if (appV2 == null)
                            {
                                return;
                            }
                            WVD.Wvd2.Apps.RemoveAll(n => n.Id == appV2.Id);
                            WVD.Wvd2.Apps.Add(appV2);
                        }
                    }
                    // The tree is rebuilt only after the pool, all groups, desktops and apps are
                    // done. An early return skips it.
                    WVD.TreeViewUpdateWvd2();
                }
            }
        }
        
        /// <summary>
        /// Shows the registration token of a V2 host pool picked through its session-host container
        /// node, whose key carries a "Container-SessionHosts;" marker. Unlike the classic handler,
        /// the message uses the cached pool name, not a name from the response. No dialog appears
        /// when no token is returned.
        /// </summary>
        private void GetSessionHostRegistrationV2(object sender, RoutedEventArgs e)
        {
            var selectedHpv2 = WVD.Wvd2.HostPools.FirstOrDefault(d => d.Id == _lastUid.Replace("Container-SessionHosts;", ""));
            if (selectedHpv2 != null)
            {
                var response = WVD.GetWvd2SessionHostRegistration(selectedHpv2, 3, 1, false);
                if (response != null)
                {
                    var result = new AddNewEntity
                    {
                        TbResource = {Text = response.Token},
                        TbText =
                        {
                            Text =
                                $"This is the access token for the host pool {selectedHpv2.Name} and is valid to {response.ExpirationTime}"
                        },
                        Cancel = {Visibility = Visibility.Hidden}
                    };
                    result.ShowDialog();
                }
            }
        }

        #endregion
    }
}
