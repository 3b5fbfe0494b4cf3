using System.Windows;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for LockSetupWindow.xaml
    /// </summary>
    public partial class LockSetupWindow : Window
    {
        public class Config
        {
            public string Password { get; set; }
            public string Flags { get; set; }
        }

        Config config;
        bool isLock;

        /// <summary>
        /// Locking asks for the password and the lock flags (shown as stored); unlocking asks for the
        /// password only. The config is written only when Save is pressed.
        /// </summary>
        public LockSetupWindow(Config config, bool isLock)
        {
            InitializeComponent();
            this.config = config;
            this.isLock = isLock;
            tbLockFlagsValue.Text = config.Flags;
            if (!isLock)
            {
                tbLockFlags.Visibility = Visibility.Collapsed;
                tbLockFlagsValue.Visibility = Visibility.Collapsed;
            }
        }

        private void btnLockSave_Click(object sender, RoutedEventArgs e)
        {
            config.Password = tbLockPasswordValue.Password;
            if (isLock)
            {
                config.Flags = tbLockFlagsValue.Text;
            }
            DialogResult = true;
        }
    }
}
