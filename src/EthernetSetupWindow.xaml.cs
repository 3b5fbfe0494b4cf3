/*
 * A modal window that edits an EthernetConfig supplied by the caller. The constructor copies the
 * config's fields into a combo box and text boxes. The save handler writes the edited values back
 * into that same object and closes with a true dialog result. The object is not modified until
 * save is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvaVan
{
    public partial class EthernetSetupWindow : Window
    {
        /// <summary>
        /// This is the caller's own object, so values written on save are visible to the caller
        /// after the dialog closes.
        /// </summary>
        private EthernetConfig ethernetConfig;

        public class EthernetConfig
        {
            public int IpMode { get; set; }
            public string Ip { get; set; }
            public string Gateway { get; set; }
            public string SubnetMask { get; set; }
            public string DNS1 { get; set; }
            public string DNS2 { get; set; }
        }

        public EthernetSetupWindow(EthernetConfig ethernetConfig)
        {
            InitializeComponent();
            // The combo box shows index 1 only when IpMode is 1; any other value, such as 5 or -1,
            // shows index 0.
            this.ethernetConfig = ethernetConfig;

            // Set initial values on Controls
            cbEthernetIpMode.SelectedIndex = (ethernetConfig.IpMode == 1) ? 1 : 0;
            tbEthernetIPValue.Text = ethernetConfig.Ip;
            tbEthernetGatewayValue.Text = ethernetConfig.Gateway;
            tbEthernetSubnetMaskValue.Text = ethernetConfig.SubnetMask;
            tbEthernetDNS1Value.Text = ethernetConfig.DNS1;
            tbEthernetDNS2Value.Text = ethernetConfig.DNS2;
        }

        private void btnEthernetSave_Click(object sender, RoutedEventArgs e)
        {
            // Transfer values into object
            ethernetConfig.IpMode = cbEthernetIpMode.SelectedIndex;
            // Addresses are stored exactly as typed, with no format check, so an empty box gives
            // an empty string.
            ethernetConfig.Ip = tbEthernetIPValue.Text;
            ethernetConfig.Gateway = tbEthernetGatewayValue.Text;
            ethernetConfig.SubnetMask = tbEthernetSubnetMaskValue.Text;
            ethernetConfig.DNS1 = tbEthernetDNS1Value.Text;
            ethernetConfig.DNS2 = tbEthernetDNS2Value.Text;

            // Close windows with positive result
            this.DialogResult = true;
        }
    }
}
