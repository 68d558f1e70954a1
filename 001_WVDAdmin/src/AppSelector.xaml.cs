using System.Windows;
using System.Windows.Controls;

namespace WVDAdmin
{
    public partial class AppSelector : Window
    {
        /// <summary>
        /// Starts false; stays false unless something sets it on confirm.
        /// </summary>
        public bool ReturnOk = false;

        public AppSelector()
        {
            InitializeComponent();
        }
    }
}
