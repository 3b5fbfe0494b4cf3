/*
 * Modal dialog that, on OK, copies the entered text into the caller's BluetoothPairSetup and sets
 * DialogResult true. The OK button is enabled only while the text passes IsHexadecimal.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace CalvaVan
{
    /// <summary>
	/// Interaction logic for BluetoothPairWindow.xaml
	/// </summary>
	public partial class BluetoothPairWindow : Window
    {
        public class BluetoothPairSetup
        {
            public string btINs;
        }
        BluetoothPairSetup bluetoothPairSetup;
        public BluetoothPairWindow(BluetoothPairSetup bluetoothPairSetup)
        {
            InitializeComponent();
            this.bluetoothPairSetup = bluetoothPairSetup;
        }

        /// <summary>
        /// Accepts null or empty text as well as exactly four hex digits: "1a2F" passes, while
        /// "12345" and "12G4" fail.
        /// </summary>
        public bool IsHexadecimal(string strInput)
        {
            Regex rgx = new Regex(@"^[a-fA-F0-9]{4}$");
            return string.IsNullOrEmpty(strInput) || rgx.IsMatch(strInput);
        }

        private void btIDValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            btnOK.IsEnabled = IsHexadecimal(btIDValue.Text);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            bluetoothPairSetup.btINs = btIDValue.Text;
            DialogResult = true;
        }
    }
}
