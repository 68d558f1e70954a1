using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Configuration;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Data;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core.CollectionActions;
using Microsoft.Azure.Management.Graph.RBAC.Fluent;
using Microsoft.Azure.Management.Graph.RBAC.Fluent.Models;
using forms = System.Windows.Forms;
using DataGrid = System.Windows.Controls.DataGrid;
using CheckBox = System.Windows.Controls.CheckBox;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.KeyVault.Fluent.Models;

// ReSharper disable PossibleNullReferenceException


namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Lets the user edit which users and groups hold the "Desktop Virtualization User" role on
        /// the selected V2 app group. It loads the current assignments, resolves them to names
        /// through Graph, fills the shared AadBrowser list and shows it as a dialog. If the user
        /// confirms, it computes the difference and deletes or creates role assignments.
        /// </summary>
        async void BtAddRemoveAppGroupUsersAndGroups(object sender, RoutedEventArgs e)
        {
            // The authentication is obtained before the try block, so an exception from this call
            // is not logged by the catch below.
            Microsoft.Azure.Management.Fluent.Azure.IAuthenticated aad = WVD.GetAzureAdAuthentication(null, true);
            try
            {
                WVD.V2.AppGroup appGroup = DataContextBinding.AppGroupV2;
                Mouse.OverrideCursor = Cursors.Wait;

                // Role definitions are listed at the app group's own scope, and the role is picked
                // by its exact display name; if no definition has that name, the method takes the
                // warning branch.
                var attr = await aad.RoleDefinitions.ListByScopeAsync(appGroup.Id);
                IRoleDefinition roleId = attr.FirstOrDefault(n => n.RoleName == "Desktop Virtualization User");
                if (roleId != null)
                {
                    var roleAssignments = await aad.RoleAssignments.ListByScopeAsync(appGroup.Id);
                    // This is a deferred LINQ query over the already fetched assignment list. It
                    // is evaluated again at each use below (building the id list, and both diff
                    // loops) and keeps only assignments whose role definition id equals the chosen
                    // role's id.
                    var usersGroups = roleAssignments.Where(n => ((IHasInner<RoleAssignmentInner>)n).Inner.RoleDefinitionId == ((IHasInner<RoleDefinitionInner>)roleId).Inner.Id);
                    // The dialog instance is created first, and only then is the static
                    // AadBrowser.DataContextBinding list cleared and refilled, so the dialog opens
                    // showing exactly the current assignees.
                    var aadBrowser = new AadBrowser(aad);

                    // Now we got to this point of code we can call the visual
                    AadBrowser.DataContextBinding.UsersGroups.Clear();

                    // A single Graph directory-objects query resolves every principal id of the
                    // matching assignments, limited to user and group objects.
                    var restRequest = new WVD.AadObjectsGetQuery { Types = new[] { "user", "group" } };
                    var usersList = new List<string>();
                    foreach (var cach in usersGroups)
                    {
                        usersList.Add(((IHasInner<RoleAssignmentInner>)cach).Inner.PrincipalId);
                    }
                    restRequest.Ids = usersList.ToArray();
                    WVD.AadObjectsResponse aadResponse = await WVD.GetGraphDirectoryObjectsAsync(restRequest);

                    // When Graph returns no values, the list stays empty and the dialog still
                    // opens. In that case, confirming it with no additions removes every existing
                    // assignment, because none of them is found in the list.
                    if (aadResponse.Values != null)
                    {
                        // Order the original list to prevent to much ordering while insertion
                        foreach (var aad1 in aadResponse.Values.OrderByDescending(n => n.OdataType).ThenBy(m => m.DisplayName))
                        {
                            // Ordering descending by OData type puts "#microsoft.graph.user"
                            // before "#microsoft.graph.group" because 'u' sorts after 'g'; each
                            // type is then sorted by name. Groups get a " (G)" suffix on their
                            // display name, and entries loaded here are marked as not newly added.
                            AadBrowser.DataContextBinding.UsersGroups.Add(new UserGroupSelector
                            {
                                DisplayName = aad1.DisplayName + (aad1.OdataType == "#microsoft.graph.group" ? " (G)" : ""),
                                IsGroup = aad1.OdataType == "#microsoft.graph.group",
                                IsGuest = false,
                                ObjectId = aad1.Id.ToString(),
                                IsNewAdded = false
                            });
                        }
                        // Raises change notification on the browser's binding after the bulk Add
                        // calls, so the dialog picks up the filled list.
                        AadBrowser.DataContextBinding.PropertiesChanged();
                    }

                    // The wait cursor is cleared before the modal dialog opens, so the user gets a
                    // normal cursor while choosing.
                    Mouse.OverrideCursor = null;

                    // Show the visual
                    aadBrowser.ShowDialog();

                    // The two loops compute a set difference on principal id. For example,
                    // existing assignees {A, B} with a dialog list of {B, C} delete A's assignment
                    // and create one for C, leaving B untouched.
                    if (aadBrowser.ReturnOk)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        var jobs = new List<Task>();
                        foreach (var item in usersGroups)
                        {
                            if (AadBrowser.DataContextBinding.UsersGroups.FirstOrDefault(n => n.ObjectId == ((IHasInner<RoleAssignmentInner>)item).Inner.PrincipalId) == null)
                            {
                                Log.Info("Removing  " + ((IHasInner<RoleAssignmentInner>)item).Inner.PrincipalId);
                                // Deletion is by the full resource id of the role assignment, not
                                // by principal id.
                                jobs.Add(((ISupportsDeletingById)aad.RoleAssignments).DeleteByIdAsync(item.Id));
                            }
                        }
                        foreach (var item in AadBrowser.DataContextBinding.UsersGroups)
                        {
                            if (usersGroups.FirstOrDefault(n => ((IHasInner<RoleAssignmentInner>)n).Inner.PrincipalId == item.ObjectId) == null)
                            {
                                Log.Info("Adding  " + item.DisplayName);
                                // Every new role assignment gets a fresh GUID as its name and is
                                // scoped to the app group's resource id, using the same role
                                // definition found above.
                                jobs.Add(aad.RoleAssignments.Define(Guid.NewGuid().ToString()).ForObjectId(item.ObjectId).WithRoleDefinition(((IHasInner<RoleDefinitionInner>)roleId).Inner.Id).WithScope(appGroup.Id).CreateAsync());
                            }
                        }

                        // All delete and create tasks are already running at this point; awaiting
                        // them one by one means the first failure jumps to the catch and gets
                        // logged there.
                        foreach (var item in jobs)
                        {
                            await item;
                        }
                    }
                }
                else
                {
                    Log.Warning("The role 'Desktop Virtualization User' could not be found.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Access to roles and user cause an error: " + ex.Message);
            }

            // Runs after both the normal path and the catch, so the wait cursor set earlier is
            // always cleared.
            Mouse.OverrideCursor = null;

        }

        #region Button control

        #region Save changes

        /// <summary>
        /// Saves the selected older remote desktop through WVD.SetRdsRemoteDesktop. On success it
        /// renames the matching tree node to the friendly name and refreshes the cached tenant
        /// data; on failure it warns that the view and the backend may now differ.
        /// </summary>
        private void BtRemoteDesktopSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            if (WVD.SetRdsRemoteDesktop(DataContextBinding.RemoteDesktop))
            {
                TreeStructureUpdateLabels(DataContextBinding.RemoteDesktop.Uuid, DataContextBinding.RemoteDesktop.FriendlyName);
                WVD.UpdateRdsTenants(DataContextBinding.RemoteDesktop);
            }
            else
            {
                MessageBox.Show(
                    "There was an error updating the backend. This could result in discrepancies data showing on the tabs and stored in the backend. It's recommended to refresh the application.",
                    "Failure while saving data", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Saves the V2 desktop with a PUT. Success is judged only by the returned object having an
        /// Id.
        /// </summary>
        private void BtDesktopV2SaveChanges_Click(object sender, RoutedEventArgs e)
        {
            WVD.V2.Desktop hostPool = DataContextBinding.DesktopV2;
            var newHostPool = WVD.PutRestDesktop(hostPool, true);
            if (newHostPool?.Id != null)
            {
                DataContextBinding.PropertiesChanged();
                // Removing by Id before adding keeps at most one cached desktop per Id, and the
                // cache then holds the object returned by the backend rather than the edited one.
                // The tree is rebuilt from the cache right after.
                WVD.Wvd2.Desktops.RemoveAll(n => n.Id == newHostPool.Id);
                WVD.Wvd2.Desktops.Add(newHostPool);
                WVD.TreeViewUpdateWvd2();
            }
            else
            {
                MessageBox.Show(
                "There was an error updating the backend. This could result in discrepancies data showing on the tabs and stored in the backend. It's recommended to refresh the application.",
                "Failure while saving data", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Saves an older host pool through a clone, so the load balancer change below affects only
        /// what is sent, not the object shown on screen.
        /// </summary>
        private void BtHostPoolSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            WVD.HostPool hostpool = DataContextBinding.HostPool.Clone();

            // There seems to be a major issue with PowerShell-Cmdlet for WVD. Everytime one changes a parameter it sets the load balancing algorithmus
            if (DataContextBinding.HostPool.LoadBalancerType == WVD.SessionHostLoadBalancingAlgorithm.Persistent)
            {
                // With a Persistent pool, LoadBalancerType is sent as null so the save does not
                // pass a load balancing value.
                hostpool.LoadBalancerType = null;
            }

            if (WVD.SetRdsHostPool(hostpool))
            {
                TreeStructureUpdateLabels(DataContextBinding.HostPool.Uuid, DataContextBinding.HostPool.HostPoolName);
                WVD.UpdateRdsTenants(DataContextBinding.HostPool);
            }
            else
            {
                MessageBox.Show(
                    "There was an error updating the backend. This could result in discrepancies data showing on the tabs and stored in the backend. It's recommended to refresh the application.",
                    "Failure while saving data", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        

        /// <summary>
        /// Same flow as the V2 desktop save, but it uses PatchRestHostPool, so the host pool is
        /// sent as a PATCH rather than a PUT.
        /// </summary>
        private void BtHostPoolSaveChangesV2_Click(object sender, RoutedEventArgs e)
        {

            WVD.V2.HostPool hostPool = DataContextBinding.HostPoolV2;
            var newHostPool = WVD.PatchRestHostPool(hostPool, true);
            if (newHostPool?.Id != null)
            {
                DataContextBinding.PropertiesChanged();
                WVD.Wvd2.HostPools.RemoveAll(n => n.Id == newHostPool.Id);
                WVD.Wvd2.HostPools.Add(newHostPool);
                WVD.TreeViewUpdateWvd2();
            }
            else
            {
                MessageBox.Show(
                "There was an error updating the backend. This could result in discrepancies data showing on the tabs and stored in the backend. It's recommended to refresh the application.",
                "Failure while saving data", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Saves the V2 workspace with a PUT and, on success, swaps the returned object into the
        /// WVD.Wvd2.Workspaces cache by Id before the tree is rebuilt.
        /// </summary>
        private void BtWorkSpaceSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            WVD.V2.Workspace workSpace = DataContextBinding.Workspace;
            var newworkSpace = WVD.PutRestWorkspace(workSpace, true);
            if (newworkSpace?.Id != null)
            {
                DataContextBinding.PropertiesChanged();
                WVD.Wvd2.Workspaces.RemoveAll(n => n.Id == newworkSpace.Id);
                WVD.Wvd2.Workspaces.Add(newworkSpace);
                WVD.TreeViewUpdateWvd2();
            }
            else
            {
                MessageBox.Show(
                "There was an error updating the backend. This could result in discrepancies data showing on the tabs and stored in the backend. It's recommended to refresh the application.",
                "Failure while saving data", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Saves an older session host; the tree node with the host's Uuid is relabelled with the
        /// session host name.
        /// </summary>
        private void BtSessionHostSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            if (WVD.SetRdsSessionHost(DataContextBinding.SessionHost))
            {
                TreeStructureUpdateLabels(DataContextBinding.SessionHost.Uuid, DataContextBinding.SessionHost.SessionHostName);
                WVD.UpdateRdsTenants(DataContextBinding.SessionHost);
            }
            else
            {
                MessageBox.Show(
                    "There was an error updating the backend. This could result in discrepancies data showing on the tabs and stored in the backend. It's recommended to refresh the application.",
                    "Failure while saving data", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Saves the V2 session host and replaces the cached entry with the same Id with the one
        /// the backend returned.
        /// </summary>
        private void BtSessionHostV2SaveChanges_Click(object sender, RoutedEventArgs e)
        {
            WVD.V2.SessionHost sessionHost = DataContextBinding.SessionHostV2;
            var newsessionHost = WVD.PutRestSessionHost(sessionHost, true);
            if (newsessionHost?.Id != null)
            {
                DataContextBinding.PropertiesChanged();
                WVD.Wvd2.SessionHosts.RemoveAll(n => n.Id == newsessionHost.Id);
                WVD.Wvd2.SessionHosts.Add(newsessionHost);
                WVD.TreeViewUpdateWvd2();
            }
            else
            {
                MessageBox.Show(
                "There was an error updating the backend. This could result in discrepancies data showing on the tabs and stored in the backend. It's recommended to refresh the application.",
                "Failure while saving data", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Saves an older app group and relabels its tree node with the app group name.
        /// </summary>
        private void BtAppGroupSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            if (WVD.SetRdsAppGroup(DataContextBinding.AppGroup))
            {
                TreeStructureUpdateLabels(DataContextBinding.AppGroup.Uuid, DataContextBinding.AppGroup.AppGroupName);
                WVD.UpdateRdsTenants(DataContextBinding.AppGroup);
            }
            else
            {
                MessageBox.Show(
                    "There was an error updating the backend. This could result in discrepancies data showing on the tabs and stored in the backend. It's recommended to refresh the application.",
                    "Failure while saving data", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Saves the V2 app group with a PUT; on success the WVD.Wvd2.AppGroups cache is updated by
        /// Id and the tree is rebuilt.
        /// </summary>
        private void BtAppGroupV2SaveChanges_Click(object sender, RoutedEventArgs e)
        {
            WVD.V2.AppGroup appGroup = DataContextBinding.AppGroupV2;
            var newappGroup = WVD.PutRestAppGroup(appGroup, true);
            if (newappGroup?.Id != null)
            {
                DataContextBinding.PropertiesChanged();
                WVD.Wvd2.AppGroups.RemoveAll(n => n.Id == newappGroup.Id);
                WVD.Wvd2.AppGroups.Add(newappGroup);
                WVD.TreeViewUpdateWvd2();
            }
            else
            {
                MessageBox.Show(
                "There was an error updating the backend. This could result in discrepancies data showing on the tabs and stored in the backend. It's recommended to refresh the application.",
                "Failure while saving data", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Saves an older remote app and relabels its tree node with the remote app name.
        /// </summary>
        private void BtRemoteAppSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            if (WVD.SetRdsRemoteApp(DataContextBinding.RemoteApp))
            {
                TreeStructureUpdateLabels(DataContextBinding.RemoteApp.Uuid, DataContextBinding.RemoteApp.RemoteAppName);
                WVD.UpdateRdsTenants(DataContextBinding.RemoteApp);
            }
            else
            {
                MessageBox.Show(
                    "There was an error updating the backend. This could result in discrepancies data showing on the tabs and stored in the backend. It's recommended to refresh the application.",
                    "Failure while saving data", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Saves the V2 app; unlike the other save handlers, it disables its own save button after
        /// success, until GrpRemoteAppV2_OnChange enables it again.
        /// </summary>
        private void BtRemoteAppSaveChangesV2_Click(object sender, RoutedEventArgs e)
        {
            WVD.V2.App remoteApp = DataContextBinding.RemoteAppV2;
            var newremoteApp = WVD.PutRestApp(remoteApp, true);
            if (newremoteApp?.Id != null)
            {
                DataContextBinding.PropertiesChanged();
                WVD.Wvd2.Apps.RemoveAll(n => n.Id == newremoteApp.Id);
                WVD.Wvd2.Apps.Add(newremoteApp);
                WVD.TreeViewUpdateWvd2();
                BtRemoteAppV2SaveChanges.IsEnabled = false;
            }
            else
            {
                MessageBox.Show(
                "There was an error updating the backend. This could result in discrepancies data showing on the tabs and stored in the backend. It's recommended to refresh the application.",
                "Failure while saving data", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        #endregion Save changes

        #region Update Scale Sets

        /// <summary>
        /// Builds registration details for the chosen host pool and starts a scale set update with
        /// the entered admin and domain join settings.
        /// </summary>
        private void BtStartUpdateScaleSet_Click(object sender, RoutedEventArgs e)
        {
            // The form values are written to the registry first, so they persist even if the
            // update below fails.
            DataContextBinding.UpdateScaleSet.WriteToRegistry();

            // The token retention in days comes from app settings and defaults to 29 when the key
            // is missing; this parse is outside the try, so a non-numeric setting throws here.
            var registrationTokenRetention = int.Parse(ConfigurationManager.AppSettings["WVD.Token.Retention.ScaleSets.Days"] ?? "29");
            try
            {
                var hostPool = new WVD.HostPool();
                WVD.RegistrationInfo joinDetails = new WVD.RegistrationInfo();
                // The host pool path is split on backslashes. A path containing "\WVD2:" selects
                // the V2 branch; any other path is read as tenant, tenant group and host pool
                // name.
                if (DataContextBinding.UpdateScaleSet.HostPoolPath.Contains(@"\WVD2:"))
                {
                    // Wvd2 
                    var sStrings = DataContextBinding.UpdateScaleSet.HostPoolPath.Split('\\');
                    // The second path segment is "WVD2:subscription:resourcegroup". For example,
                    // "t\WVD2:s1:rg1\hp1" becomes
                    // "/subscriptions/s1/resourcegroups/rg1/providers/Microsoft.DesktopVirtualization/hostpools/hp1".
                    var hostPoolPathV2 = "/subscriptions/" + sStrings[1].Split(':')[1] + "/resourcegroups/" + sStrings[1].Split(':')[2] +
                        "/providers/Microsoft.DesktopVirtualization/hostpools/" + sStrings[2];
                    // The resource id is matched ignoring case, because the built path uses
                    // "resourcegroups" in lower case.
                    var hostPoolV2 = WVD.Wvd2.HostPools.FirstOrDefault(n => string.Equals(n.Id, hostPoolPathV2, StringComparison.CurrentCultureIgnoreCase));

                    // Requests V2 registration info using the configured retention; the result is
                    // then copied into the older RegistrationInfo shape that UpdateVmScaleSetAsync
                    // takes.
                    var regInfo = WVD.GetWvd2SessionHostRegistration(hostPoolV2, registrationTokenRetention, 1, true);
                    joinDetails.ExpirationTime = (DateTime)regInfo.ExpirationTime;
                    joinDetails.HostPoolName = hostPoolV2.Name;
                    // This is a verbatim string, so the backslashes are stored doubled as written;
                    // it sets the tenant group name for the V2 case.
                    joinDetails.TenantGroupName = @"\\WVD2\\";
                    joinDetails.Token = regInfo.Token;
                    // For V2, the tenant name field carries the host pool's resource group name.
                    joinDetails.TenantName = WVD.GetResourceGroupNameFromResourceId(hostPoolV2.Id);
                }
                else
                {
                    var sStrings = DataContextBinding.UpdateScaleSet.HostPoolPath.Split('\\');
                    // For the older path, segment 0 is the tenant name, segment 1 the tenant group
                    // and segment 2 the host pool name. If any First() finds nothing, it throws
                    // and the catch logs the host pool lookup error.
                    joinDetails = WVD.GetRdsSessionHostRegistration(
                        WVD.RdsTenants.Where(a => a.tenantGroupName == sStrings[1] && a.tenantName == sStrings[0]).First().HostPools.Where(b => b.HostPoolName == sStrings[2]).First(),
                        registrationTokenRetention, 1, true);
                }

                // The scale set is identified by both name and id; the credentials, OU, domain and
                // join details all come from the form and the code above.
                WVD.UpdateVmScaleSetAsync(DataContextBinding.UpdateScaleSet.Name, DataContextBinding.UpdateScaleSet.Id,
                    DataContextBinding.UpdateScaleSet.LocalAdminName, DataContextBinding.UpdateScaleSet.LocalAdminPassword,
                    DataContextBinding.UpdateScaleSet.DomainJoinUserName, DataContextBinding.UpdateScaleSet.DomainJoinUserPassword,
                    DataContextBinding.UpdateScaleSet.DomainJoinOu, DataContextBinding.UpdateScaleSet.DomainFqdn, joinDetails);
            }
            catch (Exception)
            {
                Log.Error("Cannot find the host pool for the tenant path: " + DataContextBinding.UpdateScaleSet.HostPoolPath);
            }
        }

        #endregion Update Scale Sets

        #region Scale out

        /// <summary>
        /// Persists the rollout settings to the registry, then hands the same event to
        /// BuildRolloutButton_Click, which does the actual rollout.
        /// </summary>
        async void BtStartRollout_Click(object sender, RoutedEventArgs e)
        {
            DataContextBinding.Rollout.WriteToRegistry();
            BuildRolloutButton_Click(sender, e);
        }
        #endregion Scale out

        #region Create capture

        /// <summary>
        /// Persists the capture settings, then captures the template VM either into a compute
        /// gallery or as a custom image.
        /// </summary>
        private void BtCaptureImage_Click(object sender, RoutedEventArgs e)
        {
            DataContextBinding.Capture.WriteToRegistry();
            // The gallery path is used only when it is enabled and at least one target location, a
            // gallery and a gallery image are all set. Otherwise the handler falls back to a
            // custom image in the selected resource group, which also takes the script path.
            if (DataContextBinding.Capture.UseComputeGallery && DataContextBinding.Capture.GalleryLocations != null && DataContextBinding.Capture.GalleryLocations.Count > 0 && DataContextBinding.Capture.Gallery != null && DataContextBinding.Capture.GalleryImage != null)
            {
                WVD.CreateImageFromTemplateVM(DataContextBinding.Capture, DataContextBinding.DeploymentTags);
            }
            else
            {
                WVD.CreateAvdCustomImageFromTemplateVm(DataContextBinding.Capture.Vm, DataContextBinding.Capture.ResourceGroup.IResourceGroupObj, DataContextBinding.Capture.ImageName, DataContextBinding.DeploymentTags, DataContextBinding.Capture.ScriptPath);
            }
        }
        #endregion Create capture

        #endregion Button control

        #region HandleEvents

        /// <summary>
        /// Saves the entered Azure AD tenant, service principal and feature set to the registry
        /// under WVD.RegKeyPath. It then loads them into WVD's static settings and resets
        /// authentication so later calls use the new credentials.
        /// </summary>
        private void ServiceCredentials_OnChange(object sender, RoutedEventArgs e)
        {
            try
            {
                // the tenant id is stored in the IRestClient, that is partly created already before user as changed his input at this moment. So it has to be pull from here on
                if (IsAadMultiTenant())
                {
                    // In multi-tenant mode, the admin logic is re-initialised with the entered
                    // tenant id before anything is saved.
                    InitializeWvdAdminLogic(DataContextBinding.AuthAzureAdId);
                }

                string path = WVD.RegKeyPath;
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(path, true) ?? Registry.CurrentUser.CreateSubKey(path, true);
                key.SetValue("AzureAd Tenant Id", DataContextBinding.AuthAzureAdId);
                key.SetValue("Service Principal Id", DataContextBinding.AuthAzureAdServicePrincipalId);
                key.SetValue("AzureAd Tenant Friendly Name", DataContextBinding.AuthAzureAdFriendlyName ?? "");
                key.SetValue("FeatureSet", DataContextBinding.ModeSelected);
                // The feature set is written to the registry before these calls apply the selected
                // mode and naming mode.
                SetWvdAdminFeatureSet();
                SetNewNamingMode();

                // encrypt secret
                DataContextBinding.AuthAzureAdServicePrincipalKey = PbSecret.Password;
                string encOutput = "";
                // An empty secret is stored as an empty string instead of being passed to the
                // encryption wrapper.
                if (!string.IsNullOrEmpty(DataContextBinding.AuthAzureAdServicePrincipalKey))
                {
                    encOutput = DataProtectionApiWrapper.Encrypt(DataContextBinding.AuthAzureAdServicePrincipalKey);
                }
                key.SetValue("Service Principal Key", encOutput);

                // fill up data, to have the latest configuration
                WVD.TenantId = DataContextBinding.AuthAzureAdId.Split('#')[0];
                WVD.AppId = DataContextBinding.AuthAzureAdServicePrincipalId;
                WVD.AppSecret = DataContextBinding.AuthAzureAdServicePrincipalKey;
                // The friendly name is captured here so the tenant combo box can be reselected
                // after its list is refreshed below.
                string tenantName = DataContextBinding.AuthAzureAdFriendlyName;

                // Reset the authentication
                WVD.ResetAuthentication();

                // refresh data
                if (IsAadMultiTenant())
                {
                    RefreshAaadMultiTenancyList();
                    // Tuple compares by value, so this new instance selects the refreshed list
                    // item with the same friendly name and tenant id.
                    CoAadTenants.SelectedItem = new Tuple<string, string>(tenantName, WVD.TenantId);
                    CoAadTenants.Items.Refresh();
                }

                Log.Info("Data saved");
            }
            catch (Exception ex)
            {
                Log.Error("Error while writing data to the registry: " + ex.Message);
            }
        }

        /// <summary>
        /// The Grp*_OnChange handlers below each enable the save button that belongs to their group
        /// box; the matching save handler performs the write.
        /// </summary>
        private void GrpHostPool_OnChange(object sender, RoutedEventArgs e)
        {
            BtHostPoolSaveChanges.IsEnabled = true;
        }

        private void GrpHostPoolV2_OnChange(object sender, RoutedEventArgs e)
        {
            BtHostPoolSaveChangesV2.IsEnabled = true;
        }

        private void GrpWorkspace_OnChange(object sender, RoutedEventArgs e)
        {
            BtWorkSpaceSaveChangesV2.IsEnabled = true;
        }

        private void GrpSessionHost_OnChange(object sender, RoutedEventArgs e)
        {
            BtSessionHostSaveChanges.IsEnabled = true;
        }

        private void GrpSessionHostV2_OnChange(object sender, RoutedEventArgs e)
        {
            BtSessionHostSaveChangesV2.IsEnabled = true;
        }

        private void GrpAppGroup_OnChange(object sender, RoutedEventArgs e)
        {
            BtAppGroupSaveChanges.IsEnabled = true;
        }

        private void GrpAppGroupV2_OnChange(object sender, RoutedEventArgs e)
        {
            BtAppGroupSaveChangesV2.IsEnabled = true;
        }

        private void GrpRemoteApp_OnChange(object sender, RoutedEventArgs e)
        {
            BtRemoteAppSaveChanges.IsEnabled = true;
        }

        private void GrpRemoteAppV2_OnChange(object sender, RoutedEventArgs e)
        {
            BtRemoteAppV2SaveChanges.IsEnabled = true;
        }

        private void GrpRemoteDesktop_OnChange(object sender, RoutedEventArgs e)
        {
            BtRemoteDesktopSaveChanges.IsEnabled = true;
        }

        /// <summary>
        /// Searches through the tree structure and changes the label.
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="newLabel"></param>
        private void TreeStructureUpdateLabels(Guid uuid, string newLabel)
        {
            try
            {
                foreach (TreeViewItem tenants in trMM.Items)
                {
                    if (tenants.Uid == uuid.ToString())
                    {
                        ((Label)((StackPanel)tenants.Header).Children[1]).Content = newLabel;
                        break;
                    }

                    foreach (TreeViewItem hostpools in tenants.Items)
                    {
                        if (hostpools.Uid == uuid.ToString())
                        {
                            ((Label)((StackPanel)hostpools.Header).Children[1]).Content = newLabel;
                            break;
                        }

                        foreach (TreeViewItem appgroup in hostpools.Items)
                        {
                            if (appgroup.Uid == uuid.ToString())
                            {
                                ((Label)((StackPanel)appgroup.Header).Children[1]).Content = newLabel;
                                break;
                            }

                            foreach (TreeViewItem rapp in appgroup.Items)
                            {
                                if (rapp.Uid == uuid.ToString())
                                {
                                    ((Label)((StackPanel)rapp.Header).Children[1]).Content = newLabel;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Couldn't update tree structure labels. Message: " + ex.Message);
            }
        }

        private void TextBox_TextChanged_1(object sender, TextChangedEventArgs e)
        {

        }
        #endregion HandleEvents

        #region AddNewResources

        /// <summary>
        /// Asks for a name, location and parent id, then creates an empty V2 workspace with a PUT;
        /// nothing happens if any of the three is left empty.
        /// </summary>
        private void AddNewWorkspaceV2(object sender, RoutedEventArgs e)
        {
            AddNewEntityV2 inputDialog = new AddNewEntityV2();
            inputDialog.ShowDialog();
            if (!string.IsNullOrEmpty(inputDialog.ResourceName) && !string.IsNullOrEmpty(inputDialog.Location) && !string.IsNullOrEmpty(inputDialog.Id))
            {
                // The workspace id is appended to the dialog's Id. For example,
                // "/subscriptions/s1/resourceGroups/rg1" with name "ws1" gives
                // ".../rg1/providers/Microsoft.DesktopVirtualization/workspaces/ws1".
                var wsp = new WVD.V2.Workspace()
                {
                    Location = inputDialog.Location,
                    Name = inputDialog.ResourceName,
                    Id = inputDialog.Id + @"/providers/Microsoft.DesktopVirtualization/workspaces/" + inputDialog.ResourceName,
                    Properties = new WVD.V2.Workspace.WorkSpaceProperties
                    {
                    }
                };

                wsp = WVD.PutRestWorkspace(wsp, true);
                // On success, the returned workspace is added to the cache and the tree is
                // rebuilt; on failure, only an error is logged.
                if (wsp?.Id != null)
                {
                    WVD.Wvd2.Workspaces.Add(wsp);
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
        /// A shared pool is created with breadth-first load balancing and Persistent set to false.
        /// </summary>
        private void AddNewSharedHostPool(object sender, RoutedEventArgs e)
        {
            AddNewHostPool(WVD.SessionHostLoadBalancingAlgorithm.BreadthFirst, false);
        }

        /// <summary>
        /// A persistent pool is created with the Persistent load balancing type and Persistent set
        /// to true.
        /// </summary>
        private void AddNewPersistentHostPool(object sender, RoutedEventArgs e)
        {
            AddNewHostPool(WVD.SessionHostLoadBalancingAlgorithm.Persistent, true);
        }

        /// <summary>
        /// Creates an older host pool under the tenant whose Uuid matches _lastUid, using the name
        /// entered in the dialog.
        /// </summary>
        private void AddNewHostPool(WVD.SessionHostLoadBalancingAlgorithm loadBalancer, bool persistent)
        {
            AddNewEntity inputDialog = new AddNewEntity();
            inputDialog.ShowDialog();
            if (!string.IsNullOrEmpty(inputDialog.ResourceName))
            {
                // _lastUid is parsed as a GUID to find the parent tenant; if no tenant matches,
                // nothing is created and an error is logged.
                WVD.RdsTenant tenant = WVD.RdsTenants.FirstOrDefault(a => a.Uuid == Guid.Parse(_lastUid));
                if (tenant != null)
                {
                    var newHostPool = new WVD.HostPool()
                    {
                        TenantName = tenant.tenantName,
                        TenantGroupName = tenant.tenantGroupName,
                        HostPoolName = inputDialog.ResourceName,
                        Persistent = persistent,
                        AppGroups = null,
                        LoadBalancerType = loadBalancer
                    };

                    // The request object is replaced by what NewRdsHostPool returns; null means
                    // the creation failed.
                    newHostPool = WVD.NewRdsHostPool(newHostPool);
                    if (newHostPool != null)
                    {
                        tenant.HostPools.Add(newHostPool);
                        // The new pool is added to the tenant's cached list before the schema is
                        // rebuilt, so the tree shows it without a full reload.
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
        #endregion AddNewResources
    }
}
