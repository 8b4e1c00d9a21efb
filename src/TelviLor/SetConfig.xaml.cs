/*
 * Small dialog that opens with the user field set to admin and the password field empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelviLor
{
    /// <summary>
    /// Interaction logic for SetConfig.xaml
    /// </summary>
    public partial class SetConfig : Window
    {
        public SetConfig()
        {
            InitializeComponent();
            
            txtUser.Text = "admin";
            txtPwd.Text = "";
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            this.DialogResult = true;
        }
    }
}
