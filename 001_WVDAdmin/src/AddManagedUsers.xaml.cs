/*
 * Dialog that collects a semicolon-separated list of user names, either typed or picked through an
 * AadBrowser dialog, and leaves it in Users when OK is pressed. Cancel closes without setting
 * Users, so the caller reads null. The Aad field is static, so the constructor that takes an
 * argument sets it for every later instance, including those built with the parameterless
 * constructor.
 */
using System;
using System.Windows;
using System.Windows.Input;


namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for AddManagedUsers.xaml
    /// </summary>
    public partial class AddManagedUsers : Window
    {
        public string Users;
        /// <summary>
        /// Shared by all instances and handed to AadBrowser in Aad_Click.
        /// </summary>
        private static Microsoft.Azure.Management.Fluent.Azure.IAuthenticated Aad;

        public AddManagedUsers(Microsoft.Azure.Management.Fluent.Azure.IAuthenticated aad)
        {
            Aad = aad;
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }
        public AddManagedUsers()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Users = TbUsers.Text;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void FrmAddManagedUsers_Loaded(object sender, RoutedEventArgs e)
        {
            TbUsers.Focus();
        }

        private async void Aad_Click(object sender, RoutedEventArgs e)
        {
            var AadDialog = new AadBrowser(Aad);
            AadDialog.ShowDialog();
            if (AadDialog.ReturnOk == true)
            {
                string Users = "";
                Cursor oldCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
                // The wait cursor stays up while the names are fetched, and the previous cursor is
                // put back afterwards.
                var x = await AadDialog.GetAllUpns();
                Mouse.OverrideCursor = oldCursor;
                foreach (var user in x)
                {
                    // Each name gets a trailing separator, so two names "a" and "b" become "a;b;".
                    Users = Users + user + ";";

                }
                // Replaces anything the user had already typed.
                TbUsers.Text = Users;
            }
        }


    }
}
