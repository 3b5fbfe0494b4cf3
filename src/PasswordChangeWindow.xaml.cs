/*
 * Dialog that copies the old and new password fields into the caller's PasswordConfig when saved.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for PasswordChangeWindow.xaml
    /// </summary>
    public partial class PasswordChangeWindow : Window
    {
        private PasswordConfig passwordConfig;

        public class PasswordConfig
        {
            public string OldPassword { get; set; }
            public string NewPassword { get; set; }
        }

        public PasswordChangeWindow(PasswordConfig passwordConfig)
        {
            InitializeComponent();
            this.passwordConfig = passwordConfig;
        }

        /// <summary>
        /// Fills the shared object first, then sets DialogResult, which closes the window and makes
        /// ShowDialog return true so the caller knows to read the values.
        /// </summary>
        private void btnPassSave_Click(object sender, RoutedEventArgs e)
        {
            passwordConfig.OldPassword = tbOldPasswordValue.Password;
            passwordConfig.NewPassword = tbNewPasswordValue.Password;
            DialogResult = true;
        }
    }
}
