/*
 * Asks for a name, a subscription with resource group, and a location for a new resource. It binds
 * to the main window's shared data context and refreshes its lists first. On OK the values are
 * copied into public fields, and the caller reads them together with ReturnOk.
 */
using System.Windows;

namespace WVDAdmin
{
    /// <summary>
    ///     Interaction logic for AddNewEntityV2.xaml
    /// </summary>
    public partial class AddNewEntityV2 : Window
    {
        public string ResourceName;
        public string Id;
        public string Location;
        public bool ReturnOk;

        public AddNewEntityV2()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            DataContext = MainWindow.DataContextBinding;
            MainWindow.RefreshSubscriptionsAndRgList();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ResourceName = TbResource.Text;
            // Id is null when the combo box is missing or has no selection, so callers must check
            // it before using it.
            Id = CoSubscriptionAndResourceGroup == null ? null : CoSubscriptionAndResourceGroup.SelectedValue?.ToString();
            Location = CoLocation == null ? null : CoLocation.SelectedValue?.ToString();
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
            // Focusing the name box on load lets the user type straight away.
            TbResource.Focus();
        }
    }
}
