using System.Collections.Generic;
using System.Windows;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for RestoreSnapshot.xaml. The caller reads LbSnapShots.SelectedItems.
    /// </summary>
    public partial class RestoreSnapshot : Window
    {
        public bool ReturnOk = false;

        public RestoreSnapshot(List<SnapshotSelector> snapshots)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            LbSnapShots.ItemsSource = snapshots;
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
    }
}
