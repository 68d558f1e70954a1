/*
 * Lets the user search Azure AD users and groups, collect some of them in a list, and then turn
 * that list into user principal names. The constructor creates a suggestion provider for the
 * search box and binds the window to a static data context that holds the chosen entries. Matches
 * from the search are added to that list without repeats, and selected entries can be removed
 * again. After the dialog closes, GetAllUpns expands each chosen group into its direct user
 * members and returns a lowercase set of UPNs with guests left out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Azure.Management.Graph.RBAC.Fluent;
using IAuthenticated = Microsoft.Azure.Management.Fluent.Azure.IAuthenticated;

namespace WVDAdmin
{
    /// <summary>
    ///     Interaction logic for AadBrowser.xaml
    /// </summary>
    public partial class AadBrowser : Window
    {
        /// <summary>
        /// Only OK sets this to true and Cancel sets it to false, so if the window is closed any
        /// other way it keeps its default of false.
        /// </summary>
        public bool ReturnOk;
        private IAuthenticated Aad;
        private UserGroupSuggestionProvider Provider;

        public AadBrowser(IAuthenticated aad)
        {
            Aad = aad;
            Provider = new UserGroupSuggestionProvider(aad);
            // DataContextBinding is static and outlives each window, so the list is replaced here
            // and every new dialog starts empty.
            DataContextBinding.UsersGroups = new ObservableCollection<UserGroupSelector>();
            // The data context is assigned before InitializeComponent so that the bindings created
            // from the markup find it.
            DataContext = DataContextBinding;
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }

        private async void Ok_Click(object sender, RoutedEventArgs e)
        {
            ReturnOk = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ReturnOk = false;
            Close();
        }

        private void AadBrowser_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            LbMatches.ItemsSource = Provider.GetSuggestions(TbSearch.Text);
        }

        private void TbSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter searches instead of pressing the default OK button.
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            Search_Click(sender, e);
        }

        private void Matches_Add(object sender, RoutedEventArgs e)
        {
            // An object already in the list is not added twice.
            foreach (UserGroupSelector userGroup in LbMatches.SelectedItems)
                if (DataContextBinding.UsersGroups.All(n => n.ObjectId != userGroup.ObjectId))
                    DataContextBinding.UsersGroups.Add(userGroup);
        }

        /// <summary>
        /// Static, so every AadBrowser shares this one instance, and it still holds the last
        /// selection after the window closes.
        /// </summary>
        public static DataContextClassAadBrowser DataContextBinding = new DataContextClassAadBrowser();

        private void UsersGroups_RemoveFromList(object sender, RoutedEventArgs e)
        {
            if (LbUsersGroups != null)
            {
                List<UserGroupSelector> remove = new List<UserGroupSelector>();
                // The selection is copied first because removing items from the bound collection
                // changes SelectedItems while it would still be enumerated.
                foreach (UserGroupSelector userGroup in LbUsersGroups.SelectedItems) remove.Add(userGroup);
                foreach (UserGroupSelector userGroup in remove) DataContextBinding.UsersGroups.Remove(userGroup);
            }
        }

        /// <summary>
        /// Reads the shared UsersGroups list, so it reflects whatever the user picked in the most
        /// recent dialog.
        /// </summary>
        public async Task<List<string>> GetAllUpns()
        {
            var hashUpns = new HashSet<string>();
            // Itterate throug all groups and expand to all users
            foreach (UserGroupSelector userGroup in DataContextBinding.UsersGroups)
            {
                if (userGroup.IsGroup) // If group then expand to users members
                    try
                    {
                        // A group that fails to load is logged and skipped, so the result may lack
                        // its members rather than fail.
                        foreach (var member in await Aad.ActiveDirectoryGroups.GetById(userGroup.ObjectId).ListMembersAsync())
                        {
                            // Members that are not user objects, such as nested groups, become
                            // null here and are skipped, so only direct user members are expanded.
                            var o = member as ActiveDirectoryUserImpl;
                            if (!string.IsNullOrEmpty(o?.Inner?.UserPrincipalName) && o?.Inner.UserType != Microsoft.Azure.Management.Graph.RBAC.Fluent.Models.UserType.Guest)
                                if (o != null && o?.Inner?.UserPrincipalName.ToLower().Contains("#ext#") == false)
                                    hashUpns.Add(o.Inner.UserPrincipalName.ToLower());
                        }
                    }
                    catch (Exception ex)
                    {
                        WVD.Log.Error("Cannot list the members of group " + userGroup.DisplayName + ": " + ex.Message);
                    }
                else // if user add upn
                if (!String.IsNullOrEmpty(userGroup.Upn) && !userGroup.IsGuest && !userGroup.Upn.ToLower().Contains("#ext#")) hashUpns.Add(userGroup.Upn.ToLower());
            }
            // The result comes from a HashSet, so its order is not defined.
            return hashUpns.ToList();
        }
    }
}
