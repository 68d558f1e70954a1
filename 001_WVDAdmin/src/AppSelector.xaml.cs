using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace WVDAdmin
{
    public partial class AppSelector : Window
    {
        /// <summary>
        /// Starts false; stays false unless something sets it on confirm.
        /// </summary>
        public bool ReturnOk = false;

        /// <summary>
        /// The chosen apps' ids joined by ';', as the installer script splits them. Set by OK.
        /// </summary>
        public string Ids = "";

        public AppSelector()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }

        public class InstallableApp
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public bool IsChecked { get; set; }
        }

        /// <summary>
        /// Loads the apps to choose from out of Apps.json beside the exe.
        /// </summary>
        public async Task InitializeData()
        {
            using (var reader = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "Apps.json"))
                LbApps.ItemsSource = JsonConvert.DeserializeObject<List<InstallableApp>>(await reader.ReadToEndAsync());
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Ids = string.Join(";", ((List<InstallableApp>)LbApps.ItemsSource).Where(a => a.IsChecked).Select(a => a.Id));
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
