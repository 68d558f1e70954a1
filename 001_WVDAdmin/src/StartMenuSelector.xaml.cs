using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for StartMenuSelector.xaml
    /// </summary>
    public partial class StartMenuSelector : Window
    {
        public bool ReturnOk = false;
        private WVD.V2.AppGroup AppGroup;

        public StartMenuSelector(WVD.V2.AppGroup appGroup)
        {
            AppGroup = appGroup;
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }

        /// <summary>
        /// The start-menu items chosen in the list, read by the caller after OK.
        /// </summary>
        public IEnumerable<WVD.V2.App> SelectedApps()
        {
            return LbApps.SelectedItems.Cast<WVD.V2.App>().ToList();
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

        private async void FrmStartMenuSelector_Loaded(object sender, RoutedEventArgs e)
        {
            LbApps.ItemsSource = await WVD.GetRestAppsByAppGroupFromStartMenuAsync(AppGroup.Id);
        }
    }
}
