/*
 * Dialog for picking a target host pool from one list that joins the host pools of all RDS tenants
 * with the V2 host pools. Each V2 pool is wrapped in an RDS host pool object so both kinds share
 * one item type. The constructor builds the list and binds ListItems as data context. OK and
 * Cancel only set ReturnOk and close the window.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace WVDAdmin
{
    using V2HostPool = WVD.V2.HostPool;
    using RdsHostPool = WVD.HostPool;

    /// <summary>
    /// Interaction logic for SelectTargetHostPool.xaml
    /// </summary>
    public partial class SelectTargetHostPool 
    {
        /// <summary>
        /// Set to true only by OK.
        /// </summary>
        public bool ReturnOk;
        public ListItemsClass ListItems = new ListItemsClass();

        public SelectTargetHostPool()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            // Tenant pools are flattened across all tenants and sorted by name.
            ListItems.HostPools = WVD.RdsTenants.SelectMany(a=>a.HostPools).OrderBy(b=>b.HostPoolName).ToList();
            var v2Pools = new List<WVD.HostPool>();
            foreach (V2HostPool hp in WVD.Wvd2.HostPools)
            {
                // The " ²" suffix and the fixed tenant group string mark a V2 pool, and TenantName
                // carries the V2 pool Id instead of a tenant name.
                var hpNew = new RdsHostPool {HostPoolName = hp.Name + " ²", TenantGroupName = @"\\WVD2\\", TenantName = hp.Id};
                v2Pools.Add(hpNew);
            }
            // V2 pools are appended after the tenant pools and sorted on their own, so the list is
            // not sorted as a whole.
            ListItems.HostPools.AddRange(v2Pools.OrderBy(n=>n.HostPoolName));
            DataContext = ListItems;
            MainWindow.RefreshSubscriptionsAndRgList();
        }

        public class ListItemsClass : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name)
            {
                PropertyChangedEventHandler handler = this.PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }

            /// <summary>
            /// Raises the event with an empty name, which refreshes all bindings on this object.
            /// </summary>
            public void PropertiesChanged()
            {
                OnPropertyChanged("");
            }

            public bool KeepUserName { get; set; } = true;

            public List<WVD.HostPool> HostPools { get; set; } = new List<WVD.HostPool>();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ReturnOk = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ReturnOk = false;
            this.Close();
        }

        private void FrmSelectTargetHostPool_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
