using System.Windows;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Shared process-wide window reference; stays null until something assigns it.
        /// </summary>
        public static MainWindow WvdMainForm;
    }
}
