/*
 * Builds the list of application groups that may be linked to a given workspace and shows it
 * through a small notifying binding class. Only groups from the workspace's subscription and
 * location are kept, and they are sorted by name. OK and Cancel record the user's choice in
 * ReturnOk.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace WVDAdmin
{
    /// <summary>
    ///     Interaction logic for AddLinkedAppGroupsV2.xaml
    /// </summary>
    public partial class AddLinkedAppGroupsV2 : Window
    {
        public class ListItemsClass : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string name)
            {
                PropertyChangedEventHandler handler = PropertyChanged;
                handler?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            public void PropertiesChanged()
            {
                // An empty property name tells WPF bindings that every property of the object has
                // changed.
                OnPropertyChanged("");
            }

            public List<WVD.V2.AppGroup> AppGroups { get; set; } = new List<WVD.V2.AppGroup>();
        }

        public bool ReturnOk;
        public ListItemsClass ListItems = new ListItemsClass();

        public AddLinkedAppGroupsV2(WVD.V2.Workspace workspace)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            var location = workspace.Location;
            var subscription = WVD.GetSubscriptionFromResourceId(workspace.Id);
            // For example, a workspace in subscription A offers only the groups in subscription A
            // whose location also matches according to WVD.CompareLocations.
            ListItems.AppGroups = WVD.Wvd2.AppGroups
                .Where(n => WVD.GetSubscriptionFromResourceId(n.Id) == subscription && WVD.CompareLocations(n.Location, location))
                .OrderBy(m => m.Name)
                .ToList();

            DataContext = ListItems;
            // Called after DataContext is set, so the dialog is already bound by this point.
            MainWindow.RefreshSubscriptionsAndRgList();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ReturnOk = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ReturnOk = false;
            Close();
        }

        private void FrmAddNewEntityV2_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
