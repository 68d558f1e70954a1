/*
 * Dialog for choosing a virtual machine size from the fields declared on VirtualMachineSizeTypes,
 * read by reflection. ListItems is bound as data context, and OK or Cancel records the outcome in
 * ReturnOk before closing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Azure.Management.Compute.Fluent.Models;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for SelectVmType.xaml
    /// </summary>
    public partial class SelectVmType 
    {
        public bool ReturnOk;
        public ListItemsClass ListItems = new ListItemsClass();

        public SelectVmType()
        {
            this.InitializeComponent();
            Owner = Application.Current.MainWindow;
            // DeclaredFields returns every field declared on the type itself, so the list holds
            // FieldInfo objects rather than size values; the property initializer already holds
            // the same set.
            ListItems.VmSizes = typeof(VirtualMachineSizeTypes).GetTypeInfo().DeclaredFields;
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

            public List<WVD.HostPool> HostPools { get; set; } = new List<WVD.HostPool>();

            public IEnumerable<FieldInfo> VmSizes { get; set; } = typeof(VirtualMachineSizeTypes).GetTypeInfo().DeclaredFields;

            /// <summary>
            /// Holds the chosen entry as a FieldInfo; null until one is set.
            /// </summary>
            public FieldInfo VmSize { get; set; }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Set to true only here; Cancel sets it back to false.
            ReturnOk = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ReturnOk = false;
            this.Close();
        }

        private void FrmSelectVmType_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
