/*
 * Dialog that collects a password and, on save, writes it into the caller's PasswordConfig and
 * closes with a true result.
 */
using System.Windows;

namespace CalvaVan
{
    public partial class UnbindSimWindow : Window
    {
        public class PasswordConfig
        {
            public string Password { get; set; }


        }

        private PasswordConfig passwordConfig;

        public UnbindSimWindow(PasswordConfig passwordConfig)
        {
            InitializeComponent();

            this.passwordConfig = passwordConfig;

        }

        private void btnPassSave_Click(object sender, RoutedEventArgs e)
        {
            // Only this handler writes the password. Any other way of closing leaves the caller's
            // object as it was.
            passwordConfig.Password = tbPasswordValue.Text;

            this.DialogResult = true;
        }

    }
}
