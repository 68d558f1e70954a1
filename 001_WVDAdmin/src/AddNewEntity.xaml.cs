/*
 * Dialog that asks for one resource name: OK copies the text box into ResourceName and closes,
 * while Cancel closes and leaves ResourceName null.
 */
using System.Windows;


namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for AddNewEntity.xaml
    /// </summary>
    public partial class AddNewEntity : Window
    {
        public string ResourceName;

        public AddNewEntity()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }
       
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional operator gives null instead of throwing if the text box is
            // missing.
            ResourceName = TbResource?.Text;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FrmAddNewEntity_Loaded(object sender, RoutedEventArgs e)
        {
            // Focusing on load lets the user type at once.
            TbResource.Focus();
        }
    }
}
