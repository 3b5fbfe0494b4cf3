/*
 * Asks for a new encryption key in hex and hands it back through Config.NewKey. The key is
 * accepted only if Helper.HexToByteArray turns it into 16 or 32 bytes or a zero-length array. The
 * same rule sets the Save button's enabled state on each key release and is checked again when
 * Save is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for SiaEncryptionWindow.xaml
    /// </summary>
    public partial class SiaEncryptionWindow : Window
    {
        public class Config
        {
            public string NewKey { get; set; }
        }

        Config config;
        public SiaEncryptionWindow(Config config)
        {
            InitializeComponent();
            this.config = config;
        }

        private void btnSiaEncSave_Click(object sender, RoutedEventArgs e)
        {
            var keyBytes = Helper.HexToByteArray(tbNewAesKeyValue.Text);
            // An unaccepted key leaves the window open with no result. The text as typed is
            // stored, not the converted bytes.
            if ((keyBytes != null) && (keyBytes.Length == 0 || keyBytes.Length == 16 || keyBytes.Length == 32))
            {
                config.NewKey = tbNewAesKeyValue.Text;
                DialogResult = true;
            }
        }

        private void tbNewAesKeyValue_GotFocus(object sender, RoutedEventArgs e)
        {
            // The hint is hidden on focus and not shown again.
            tbNewAesKeyHint.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void tbNewAesKeyValue_KeyUp(object sender, KeyEventArgs e)
        {
            var keyBytes = Helper.HexToByteArray(tbNewAesKeyValue.Text);
            btnSiaEncSave.IsEnabled = (keyBytes != null) && (keyBytes.Length == 0 || keyBytes.Length == 16 || keyBytes.Length == 32);
        }
    }
}
