/*
 * A dialog for picking a Log Analytics workspace from the shared binding data, whose workspace
 * list is refreshed when the dialog opens. OK stores the selected workspace and sets ReturnOk
 * before closing.
 */
using Microsoft.Azure.Management.ResourceManager.Fluent.Models;
using System.Windows;
using System.Windows.Controls;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for SelectorLogAnalytics.xaml
    /// </summary>
    public partial class SelectorLogAnalytics : Window
    {
        public GenericResourceInner LogAnalyticsWorkspace;
        public bool ReturnOk = false;

        public SelectorLogAnalytics()
        {
            InitializeComponent();

            Owner = Application.Current.MainWindow;

            DataContext = MainWindow.DataContextBinding;

            MainWindow.RefreshLogAnalyticsList();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected this stores null while ReturnOk still becomes true.
            LogAnalyticsWorkspace = (GenericResourceInner)CoLogAnalyticsWorkspace?.SelectedItem;

            ReturnOk = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ReturnOk = false;
            Close();
        }
        private void FrmCustomLogAnalytics_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
