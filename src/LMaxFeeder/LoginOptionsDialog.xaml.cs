/*
 * Edits the saved connection settings. On load it fills the text boxes from Model.Login, turning
 * login and password back with LoginModel.Decode. Accept stores them through LoginModel.Encode,
 * parses the port and saves. If the port fails to parse, a message is shown and the dialog stays
 * open without calling Save.
 */
using System.Windows;
using System.Windows.Controls;

namespace LMaxFeeder
{
    /// <summary>
    /// Interaction logic for LoginOptionsDialog.xaml
    /// </summary>
    public partial class LoginOptionsDialog : Window
    {
        public LoginOptionsDialog()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            login.Text = Models.LoginModel.Decode(Model.Login.Login);
            password.Text = Models.LoginModel.Decode(Model.Login.Password);
            ip.Text = Model.Login.Ip;
            port.Text = Model.Login.Port.ToString();
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        private void buAccept_Click(object sender, RoutedEventArgs e)
        {
            Model.Login.Login = Models.LoginModel.Encode(login.Text);
            Model.Login.Password = Models.LoginModel.Encode(password.Text);
            Model.Login.Ip = ip.Text;
            try
            {
                // int.Parse throws on blanks, non-digits and values outside the Int32 range, and
                // every such case goes to the catch below.
                Model.Login.Port = int.Parse(port.Text);
            }
            catch
            {
                MessageBox.Show("Error parsing Port");
                return;
            }
            Model.Login.Save();
            Close();
        }

        private void buCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
