/*
 * A dialog that edits the custom Log Analytics license key and picks a workspace, keeping both as
 * defaults under the current user's registry key. The constructor refreshes the workspace list and
 * prefills the key from the registry. OK writes the key and the workspace Id back, sets ReturnOk
 * and closes. Links can open web pages or local files beside the program.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.Windows.Navigation;
using Microsoft.Azure.Management.ResourceManager.Fluent.Models;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for CustomLogAnalytics.xaml
    /// </summary>
    public partial class CustomLogAnalytics : Window
    {
        public string LicenseKey;
        public GenericResourceInner LogAnalyticsWorkspace;
        public bool ReturnOk = false;
        
        public CustomLogAnalytics()
        {
            InitializeComponent();

            Owner = Application.Current.MainWindow;

            DataContext = MainWindow.DataContextBinding;

            MainWindow.RefreshLogAnalyticsList();

            string KeyName = $@"{WVD.RegKeyPath}\Rollout\Default";
            // The key is created if it is missing, so rk is not null. Opening without write access
            // is enough here because the key is only read.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(KeyName) ?? Registry.CurrentUser.CreateSubKey(KeyName);
            try
            {
                // A missing value yields the "" default. If the stored value is not a string, the
                // cast throws and is ignored, so the box stays empty.
                TbLicenseKey.Text = (string)rk.GetValue("LogAnalyticsCustomSetting01", "");
            }
            catch { }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            LicenseKey = TbLicenseKey.Text;
            LogAnalyticsWorkspace = (GenericResourceInner)CoLogAnalyticsWorkspace?.SelectedItem;
            string KeyName = $@"{WVD.RegKeyPath}\Rollout\Default";
            // The key is opened writable because OK stores values.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(KeyName, true) ?? Registry.CurrentUser.CreateSubKey(KeyName);
            try
            {
                rk.SetValue("LogAnalyticsCustomSetting01", LicenseKey, RegistryValueKind.String);
                // With no workspace selected, LogAnalyticsWorkspace is null and reading Id throws.
                // The catch ignores this, so the license key written just above is kept and the
                // dialog still closes with ReturnOk true.
                rk.SetValue("LogAnalyticsDefaultPririvoMonitorWorkspace", LogAnalyticsWorkspace.Id, RegistryValueKind.String);
            }
            catch{}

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
            TbLicenseKey.Focus();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            string CodeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;
            // CodeBase is a file URI, and LocalPath turns it into a normal path before the
            // directory is taken.
            string CodeBasePath = Path.GetDirectoryName(new Uri(CodeBase).LocalPath);
            string Filename = e.Uri.ToString();
            // URIs that are not web or mail links are treated as file names relative to the
            // program folder; for example "readme.txt" becomes "<program folder>\readme.txt".
            if (!Filename.StartsWith("http") && !Filename.StartsWith("mailto"))
            {
                Filename = CodeBasePath + @"\" + Filename;
            }
            var sInfo = new ProcessStartInfo(Filename);
            Process.Start(sInfo);
            e.Handled = true;
        }
    }
}
