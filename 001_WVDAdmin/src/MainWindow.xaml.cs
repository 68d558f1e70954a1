/*
 * Drives the main window's resource tree: reacting to node selection, loading all resource data
 * and editing an app group's managed users. On selection, TreeChanger reads the node's Tag to pick
 * a context menu from the tree's resources. It stores the node's Uid in _lastUid or _lastAzureId
 * for later menu actions and, for most kinds, looks up the object and its parents through WVD,
 * puts them on DataContextBinding and shows the matching tab. ReloadAllData starts the Azure load
 * and, when _v1 or _v2 is set, the other loads, awaits them, fills the session grids and rebuilds
 * the tree. The managed-user handlers add or remove users through WVD and then reload the list
 * with ManagedUsersRefresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Tree selection handler that switches on the selected TreeViewItem's Tag string. It is
        /// async only for the VmsRoot branch, which awaits a resource graph query; every other
        /// branch finishes synchronously.
        /// </summary>
        private async void TreeChanger(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            var selectedItem = trMM.SelectedItem as TreeViewItem;
            // If nothing is selected, the item is not a TreeViewItem or it has no Tag, the switch
            // value is null and the default branch sets the "no" context menu.
            switch (selectedItem?.Tag?.ToString())
            {
                case "Tenant":
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["Tenant"];
                    _lastUid = selectedItem.Uid;
                    // The session tenant is set here and in ReloadAllData, but not by other node
                    // kinds in this handler, so the sessions grid keeps showing this tenant after
                    // _lastUid moves on to other nodes.
                    _lastTenantUidForSessions = selectedItem.Uid;
                    DgSessions.ItemsSource = WVD.GetRdsUSerSessions(selectedItem.Uid);
                    // A fresh RdsTenant is created only to call GetRdsTenant. If no tenant
                    // matches, ?. yields null and the header ends after "Sessions for tenant: ",
                    // because concatenating null adds nothing.
                    GrpSession.Header = "Sessions for tenant: " + (new WVD.RdsTenant()).GetRdsTenant(selectedItem.Uid)?.friendlyName;
                    TabSessions.Visibility = Visibility.Visible;
                    TabControlSelectorBottom.SelectedItem = TabSessions;
                    // Called after every DataContextBinding property for this branch has been
                    // assigned, so the bound tabs see the new objects together.
                    DataContextBinding.PropertiesChanged();
                    break;
                case "SessionHost":
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["SessionHost"];
                    _lastUid = selectedItem.Uid;
                    DataContextBinding.SessionHost = WVD.GetRdsSessionHost(selectedItem.Uid);
                    // The host pool is found from the session host assigned on the line above, so
                    // these two assignments must stay in this order.
                    DataContextBinding.HostPool = WVD.GetRdsHostPool(DataContextBinding.SessionHost);
                    TabHostGroup.Visibility = Visibility.Visible;
                    TabSessionHost.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabSessionHost;
                    DataContextBinding.PropertiesChanged();
                    // The save button starts disabled each time a new session host is loaded into
                    // the tab.
                    BtSessionHostSaveChanges.IsEnabled = false;
                    break;
                case "HostPool":
                    _lastUid = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["HostPool"];
                    DataContextBinding.HostPool = WVD.GetRdsHostPool(selectedItem.Uid);
                    TabHostGroup.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabHostGroup;
                    DataContextBinding.PropertiesChanged();
                    BtHostPoolSaveChanges.IsEnabled = false;
                    break;
                case "UserSession":
                    _lastUid = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["UserSession"];
                    // Builds the chain session to host to pool. Each lookup reads the value
                    // assigned just before it, so reordering these lines would resolve parents
                    // from the previous selection.
                    DataContextBinding.UserSession = WVD.GetRdsUSerSession(selectedItem.Uid);
                    DataContextBinding.SessionHost = WVD.GetRdsSessionHost(DataContextBinding.UserSession);
                    DataContextBinding.HostPool = WVD.GetRdsHostPool(DataContextBinding.SessionHost);
                    TabHostGroup.Visibility = Visibility.Visible;
                    TabSessionHost.Visibility = Visibility.Visible;
                    TabSession.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabSession;
                    DataContextBinding.PropertiesChanged();
                    break;
                case "UserSessions":
                    _lastUid = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["UserSessions"];
                    break;
                case "SessionHosts":
                    _lastUid = selectedItem.Uid;
                    TbHostHostPool.Text = _lastUid;
                    // Walks every tenant's host pools, keeps those whose Uuid string equals the
                    // node Uid and flattens their session hosts into one list. If no pool matches,
                    // the grid gets an empty list.
                    DgHosts.ItemsSource = WVD.RdsTenants.SelectMany(n => n.HostPools.Where(m => m.Uuid.ToString() == _lastUid)
                        .SelectMany(o => o.SessionHosts)).ToList();
                    TabSessionHosts.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabSessionHosts;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["SessionHosts"];
                    break;
                case "AppGroup":
                    _lastUid = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["AppGroup"];
                    DataContextBinding.AppGroup = WVD.GetRdsAppGroup(selectedItem.Uid);
                    DataContextBinding.HostPool = WVD.GetRdsHostPool(DataContextBinding.AppGroup);
                    TabHostGroup.Visibility = Visibility.Visible;
                    TabAppGroup.Visibility = Visibility.Visible;
                    // The managed users list is collapsed whenever an app group node is chosen.
                    LbManagedUsers.Visibility = Visibility.Collapsed;
                    TabControlSelector.SelectedItem = TabAppGroup;
                    DataContextBinding.PropertiesChanged();
                    BtAppGroupSaveChanges.IsEnabled = false;
                    break;
                case "Desktop":
                    _lastUid = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["Desktop"];
                    DataContextBinding.RemoteDesktop = WVD.GetRdsRemoteDesktop(selectedItem.Uid);
                    // A desktop resolves its app group and then that group's host pool, so the
                    // three assignments must run in this order.
                    DataContextBinding.AppGroup = WVD.GetRdsAppGroup(DataContextBinding.RemoteDesktop);
                    DataContextBinding.HostPool = WVD.GetRdsHostPool(DataContextBinding.AppGroup);
                    TabHostGroup.Visibility = Visibility.Visible;
                    TabAppGroup.Visibility = Visibility.Visible;
                    TabRemoteDesktop.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabRemoteDesktop;
                    DataContextBinding.PropertiesChanged();
                    BtRemoteDesktopSaveChanges.IsEnabled = false;
                    break;
                case "App":
                    _lastUid = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["App"];
                    DataContextBinding.RemoteApp = WVD.GetRdsRemoteApp(selectedItem.Uid);
                    // Same ordering rule as the desktop branch: app then app group then host pool.
                    DataContextBinding.AppGroup = WVD.GetRdsAppGroup(DataContextBinding.RemoteApp);
                    DataContextBinding.HostPool = WVD.GetRdsHostPool(DataContextBinding.AppGroup);
                    TabHostGroup.Visibility = Visibility.Visible;
                    TabAppGroup.Visibility = Visibility.Visible;
                    TabRemoteApp.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabRemoteApp;
                    DataContextBinding.PropertiesChanged();
                    BtRemoteAppSaveChanges.IsEnabled = false;
                    break;
                case "V2SessionHost":
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["V2SessionHost"];
                    _lastUid = selectedItem.Uid;
                    // V2 nodes are looked up by Id in the WVD.Wvd2 collections, and the result of
                    // Clone() is bound rather than the collection item. A missing Id binds null
                    // through ?.
                    DataContextBinding.SessionHostV2 = WVD.Wvd2.SessionHosts.FirstOrDefault(n => n.Id == selectedItem.Uid)?.Clone();
                    TabSessionHostV2.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabSessionHostV2;
                    DataContextBinding.PropertiesChanged();
                    BtSessionHostSaveChangesV2.IsEnabled = false;
                    break;
                case "V2HostPoolsRoot":
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["V2HostPoolsRoot"];
                    _lastUid = selectedItem.Uid;
                    DataContextBinding.PropertiesChanged();
                    break;
                case "V2HostPool":
                    _lastUid = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["V2HostPool"];
                    // Binds the cloned host pool found by Id. Unlike the classic HostPool branch,
                    // no related objects are resolved here.
                    DataContextBinding.HostPoolV2 = WVD.Wvd2.HostPools.FirstOrDefault(n => n.Id == selectedItem.Uid)?.Clone();
                    TabV2HostGroup.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabV2HostGroup;
                    DataContextBinding.PropertiesChanged();
                    BtHostPoolSaveChangesV2.IsEnabled = false;
                    break;
                case "V2App":
                    _lastUid = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["V2App"];
                    DataContextBinding.RemoteAppV2 = WVD.Wvd2.Apps.FirstOrDefault(n => n.Id == selectedItem.Uid)?.Clone();
                    TabV2RemoteApp.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabV2RemoteApp;
                    DataContextBinding.PropertiesChanged();
                    BtRemoteAppV2SaveChanges.IsEnabled = false;
                    break;
                case "V2AppGroup":
                    _lastUid = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["V2AppGroup"];
                    DataContextBinding.AppGroupV2 = WVD.Wvd2.AppGroups.FirstOrDefault(n => n.Id == selectedItem.Uid)?.Clone();
                    TabV2AppGroup.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabV2AppGroup;
                    DataContextBinding.PropertiesChanged();
                    BtAppGroupSaveChangesV2.IsEnabled = false;
                    break;
                case "V2Desktop":
                    _lastUid = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["V2Desktop"];
                    DataContextBinding.DesktopV2 = WVD.Wvd2.Desktops.FirstOrDefault(n => n.Id == selectedItem.Uid)?.Clone();
                    TabV2Desktop.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabV2Desktop;
                    DataContextBinding.PropertiesChanged();
                    BtDesktopSaveChangesV2.IsEnabled = false;
                    break;
                // This branch does not change _lastUid, so menu actions still see the Uid of the
                // previously selected node.
                case "V2WorkspacesRoot":
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["V2WorkspacesRoot"];
                    DataContextBinding.PropertiesChanged();
                    break;
                case "V2Workspace":
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["V2Workspace"];
                    _lastUid = selectedItem.Uid;
                    DataContextBinding.Workspace = WVD.Wvd2.Workspaces.FirstOrDefault(n => n.Id == selectedItem.Uid)?.Clone();
                    TabWorkspace.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabWorkspace;
                    DataContextBinding.PropertiesChanged();
                    BtWorkSpaceSaveChangesV2.IsEnabled = false;
                    break;
                case "V2AppGroupLink":
                    _lastUid = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["V2AppGroupLink"];
                    _lastUid = selectedItem.Uid;
                    // The link Uid is a ';'-separated value whose third field (index 2) is the app
                    // group Id; for "a;b;c" the lookup uses "c". A Uid with fewer than three
                    // fields throws IndexOutOfRangeException.
                    DataContextBinding.AppGroupV2 = WVD.Wvd2.AppGroups.FirstOrDefault(n => n.Id == selectedItem.Uid.Split(';')[2])?.Clone();
                    TabV2AppGroup.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabV2AppGroup;
                    DataContextBinding.PropertiesChanged();
                    BtAppGroupSaveChangesV2.IsEnabled = false;
                    break;
                case "V2SessionHosts":
                    _lastUid = selectedItem.Uid;
                    // Removes the "Container-SessionHosts;" marker to get the host pool Id, for
                    // example "Container-SessionHosts;/p/hp1" becomes "/p/hp1". Replace removes
                    // every occurrence, not only a leading one.
                    TbHostHostPoolV2.Text = _lastUid.Replace("Container-SessionHosts;","");
                    // Matches session hosts whose Id starts with the pool Id plus "/", ignoring
                    // case under the current culture. The trailing slash keeps pool "/p/hp1" from
                    // also matching hosts of "/p/hp10".
                    DgHostsV2.ItemsSource = WVD.Wvd2.SessionHosts.Where(n=>n.Id.StartsWith(TbHostHostPoolV2.Text + "/",StringComparison.CurrentCultureIgnoreCase)).ToList();
                    TabV2SessionHosts.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabV2SessionHosts;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["V2SessionHosts"];
                    break;
                case "V2AppGroups":
                    _lastUid = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["V2AppGroups"];
                    break;
                case "V2AzureRoot":
                    // Azure nodes store their Uid in _lastAzureId instead of _lastUid, so the last
                    // selected WVD node remains available to WVD menu actions.
                    _lastAzureId = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["V2AzureRoot"];
                    break;
                case "Vm":
                    _lastAzureId = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["Vm"];
                    break;
                case "MarketPlaceImage":
                    _lastAzureId = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["MarketPlaceImage"];
                    break;
                case "Image":
                    _lastAzureId = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["Image"];
                    break;
                case "GalleryImage":
                    _lastAzureId = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["GalleryImage"];
                    break;
                case "VmScaleSet":
                    _lastAzureId = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["VmScaleSet"];
                    break;
                case "VmScaleSet-Instance":
                    _lastAzureId = selectedItem.Uid;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["VmScaleSet-Instance"];
                    break;
                // The Azure root containers share the AzRefresh menu and leave both stored ids
                // untouched.
                case "AzureRoot":
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["AzRefresh"];
                    break;
                case "VmsRoot":
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["AzRefresh"];
                    _lastUid = selectedItem.Uid;
                    // VM details are queried only once. The query runs when VMs exist and the
                    // cached VmShortInfos list is still empty, and later selections reuse the
                    // cached list.
                    if (WVD.AzRes.Vms.Count > 0 && !WVD.AzRes.VmShortInfos.Any())
                    {
                        var oldCursor = Mouse.OverrideCursor;
                        Mouse.OverrideCursor = Cursors.Wait;
                        // The wait cursor stays in place while the query is awaited, and the
                        // previous cursor is put back afterwards.
                        WVD.AzRes.VmShortInfos = await WVD.ResourceGraph.QueryResourceGraph<WVD.VmShortInfo>(_vmShortInfoQuery);
                        Mouse.OverrideCursor = oldCursor;
                    }
                    // When there are no VMs, no query runs and the grid is bound to whatever
                    // VmShortInfos already holds.
                    DgVms.ItemsSource = WVD.AzRes.VmShortInfos;
                    TabVirtualMachines.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabVirtualMachines;
                    DataContextBinding.PropertiesChanged();
                    break;
                case "StorageAccount":
                    _lastUid = selectedItem.Uid;
                    // The storage account Uid is copied into TbFsh for the file storage tab.
                    TbFsh.Text = selectedItem.Uid;
                    TabFileStorageHandlers.Visibility = Visibility.Visible;
                    TabControlSelector.SelectedItem = TabFileStorageHandlers;
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["StorageAccount"];
                    break;
                case "CustomImagesRoot":
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["AzRefresh"];
                    break;
                case "VmsRg":
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["AzRefresh"];
                    break;
                case "VmScaleSetsRoot":
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["AzRefresh"];
                    break;
                // Any Tag not listed above, including null, gets the "no" context menu and leaves
                // the ids and tabs unchanged.
                default:
                    trMM.ContextMenu = (ContextMenu)trMM.Resources["no"];
                    break;
            }
        }

        /// <summary>
        /// ReloadAllData is async void, so it returns to this handler at its first incomplete
        /// await. The refresh buttons are enabled and the tags are read while loading is still
        /// running.
        /// </summary>
        private void BtAuthenticate_Click(object sender, RoutedEventArgs e)
        {
            ReloadAllData(null, null);
            BtRefreshAzure.IsEnabled = true;
            BtRefreshWvd.IsEnabled = true;

            // Deployment tags are loaded from the registry, and PropertiesChanged then updates the
            // bound views with them.
            DataContextBinding.DeploymentTags.ReadFromRegistry();
            DataContextBinding.PropertiesChanged();
        }

        private async void ReloadAllData(object sender, RoutedEventArgs e)
        {
            // The tree is emptied before loading, so it stays empty until BuildTreeViewFromSchema
            // runs at the end.
            trMM.Items.Clear();

            var oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // All load tasks are started before any await, so the Azure, classic and V2 loads
                // run at the same time. A task stays null when its flag is off, and it is awaited
                // only under that same flag.
                var azureResourcesTask = WVD.GetAzureResources();
                Task<bool> wvdResourcesTask = null;
                if (_v1)
                {
                    wvdResourcesTask = WVD.GetWvdResources();
                }
                Task<bool> wvd2ResourcesTask = null;
                if (_v2)
                {
                    wvd2ResourcesTask = WVD.GetWvd2Resources();
                }
                // Awaits run in a fixed order. If the Azure load throws, the later awaits are
                // skipped and control goes straight to the catch block.
                await azureResourcesTask;
                if (_v1)
                {
                    await wvdResourcesTask;
                    // When at least one classic tenant exists, the first one becomes the default
                    // tenant for the sessions grid and for _lastUid.
                    if (WVD.RdsTenants != null && WVD.RdsTenants.Count > 0)
                    {
                        _lastUid = WVD.RdsTenants[0].Uuid.ToString();
                        _lastTenantUidForSessions = _lastUid;
                        DgSessions.ItemsSource = WVD.GetRdsUSerSessions(_lastUid);
                        GrpSession.Header = "Sessions for tenant: " + (new WVD.RdsTenant()).GetRdsTenant(_lastUid)?.friendlyName;
                        TabSessions.Visibility = Visibility.Visible;
                    }
                }

                if (_v2)
                {
                    await wvd2ResourcesTask;
                    // Setting ItemsSource to null first makes the grid bind again even when
                    // UserSessions is the same collection instance as before.
                    DgSessionsV2.ItemsSource = null;
                    DgSessionsV2.ItemsSource = WVD.Wvd2.UserSessions;
                    TabSessionsV2.Visibility = Visibility.Visible;
                }

            }
            catch (Exception exc)
            {
                // Only the exception message is logged. Whatever loaded before the failure is
                // kept, and execution continues to the tree rebuild.
                Log.Error("Cannot load the resources: " + exc.Message);
            }
            // Sits outside the try, so the tree is rebuilt after both success and failure. The V2
            // nodes are added after the base tree is built.
            WVD.BuildTreeViewFromSchema();
            if (_v2)
                WVD.TreeViewUpdateWvd2();
            Mouse.OverrideCursor = oldCursor;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void ChkShAllowNewSession1_Copy_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void InShSessionHostName_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Reloads the selected app group's managed users by tenant, host pool and app group name,
        /// replacing the whole list. Nothing happens while the list is null, which is treated as
        /// "managed users not in use" for this group.
        /// </summary>
        private void ManagedUsersRefresh(object sender, RoutedEventArgs e)
        {
            if (DataContextBinding.AppGroup.ManagedUsers != null)
            {
                DataContextBinding.AppGroup.ManagedUsers =
                    WVD.GetRdsManagedUsers(DataContextBinding.AppGroup.TenantName,
                        DataContextBinding.AppGroup.HostPoolName,
                        DataContextBinding.AppGroup.AppGroupName);
                var selectedUsers = DataContextBinding.AppGroup.Uuid.ToString();
                DataContextBinding.PropertiesChanged();
            }
        }

        /// <summary>
        /// Removes each selected user through WVD.RemoveManagedUser and drops it from the local
        /// list only when that call returns true. The refresh afterwards reloads the list from the
        /// service either way.
        /// </summary>
        private void ManagedUsersDelete(object sender, RoutedEventArgs e)
        {
            if (DataContextBinding.AppGroup.ManagedUsers != null)
            {
                var selectedItems = LbManagedUsers.SelectedItems.Count;
                foreach (WVD.ManagedUser item in LbManagedUsers.SelectedItems)
                {
                    Log.Info("Removing user " + item.UserPrincipalName + " from host pool");
                    if (WVD.RemoveManagedUser(item))
                    {
                        DataContextBinding.AppGroup.ManagedUsers.Remove(item);
                    }
                }

                ManagedUsersRefresh(null, null); //Lazy way. i.e. refreshing after evey deletion
            }
        }

        /// <summary>
        /// Asks for a Graph-scoped token with GetAzureAdAuthentication(null, true) and passes it to
        /// the AddManagedUsers dialog, which is shown modally. The code reads the dialog's Users
        /// string after the dialog closes.
        /// </summary>
        private void ManagedUsersAdd(object sender, RoutedEventArgs e)
        {
            if (DataContextBinding.AppGroup.ManagedUsers != null)
            {
                var graphToken = WVD.GetAzureAdAuthentication(null, true);
                var addManaged = new AddManagedUsers(graphToken);
                addManaged.ShowDialog();
                var users = addManaged.Users;
                if (!string.IsNullOrEmpty(users))
                {
                    // Users is a ';'-separated list. For "a@x; b@x;" the parts are "a@x", " b@x"
                    // and "". The empty part is skipped and the others are trimmed before use.
                    string[] usersSplitted = users.Split(';');
                    foreach (var user in usersSplitted)
                    {
                        if (!string.IsNullOrEmpty(user))
                        {
                            // A user already in the list, compared case-insensitively after
                            // trimming, is skipped, so " A@X" is not added again when "a@x" is
                            // present.
                            if (!DataContextBinding.AppGroup.ManagedUsers.Exists(a =>
                                a.UserPrincipalName.Equals(user.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                            {

                                // The new entry copies the tenant, tenant group, host pool and app
                                // group names from the selected app group, so it is added to that
                                // group.
                                var newUser = new WVD.ManagedUser()
                                {
                                    AppGroupName = DataContextBinding.AppGroup.AppGroupName,
                                    HostPoolName = DataContextBinding.AppGroup.HostPoolName,
                                    TenantGroupName = DataContextBinding.AppGroup.TenantGroupName,
                                    TenantName = DataContextBinding.AppGroup.TenantName,
                                    UserPrincipalName = user.Trim()
                                };
                                Log.Info("Adding user " + user + " to host pool");
                                // The user is added to the local list only if the service call
                                // reports success.
                                if (WVD.AddManagedUser(newUser))
                                {
                                    DataContextBinding.AppGroup.ManagedUsers.Add(newUser);
                                }
                            }
                            else
                            {
                                Log.Info("Skipping user while already in list (" + user.Trim() + ")");
                            }
                        }
                    }
                }

                // The refresh runs even when the dialog returned nothing, so the list is always
                // reloaded from the service after the dialog closes.
                ManagedUsersRefresh(null, null);
            }
        }
    }
}
