using System.Windows;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for AskForParameter.xaml
    /// </summary>
    public partial class AskForParameter : Window
    {
        /// <summary>
        /// Set by OK; after Cancel ReturnOk is false and Parameter stays "".
        /// </summary>
        public string Parameter = "";
        public bool ReturnOk = false;

        public AskForParameter(string question)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            TbText.Text = question;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Parameter = TbParameter.Text;
            ReturnOk = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ReturnOk = false;
            Close();
        }

        private void FrmAskForParameter_Loaded(object sender, RoutedEventArgs e)
        {
            TbParameter.Focus();
        }
    }
}
