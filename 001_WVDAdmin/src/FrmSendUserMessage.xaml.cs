/*
 * Dialog that collects a title and a message. Both start as empty strings, so after Cancel the
 * caller reads "" rather than null. Unlike the other dialogs, it does not set Owner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for SendUserMessage.xaml
    /// </summary>
    public partial class SendUserMessage : Window
    {
        public string Titel = "";

        public string Message = "";

        public SendUserMessage()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Titel = TbTitel.Text;
            Message = TbMessage.Text;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FrmSendUserMessage_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus goes to the message box, not the title box.
            TbMessage.Focus();
        }
    }
}
