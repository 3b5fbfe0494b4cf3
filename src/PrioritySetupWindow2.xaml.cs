/*
 * Lets the user pick two connection-priority codes, PwCh for the server list and SiaCh for the
 * second list, from combo boxes whose entries depend on which interfaces are present. The
 * constructor first rewrites some stored codes into the tag values the lists use. It then fills
 * both lists with AddPriority and calls FixChannels once to select the stored codes or fall back
 * to a default. Each item's Tag carries its code, so saving copies the selected Tags back into the
 * Config object, which the constructor has already altered.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for PrioritySetupWindow2.xaml
    /// </summary>
    public partial class PrioritySetupWindow2 : Window
    {
        /// <summary>
        /// Carries the two codes into and out of the dialog, and the caller's instance is edited in
        /// place.
        /// </summary>
        public class Config
        {
            public int PwCh { get; set; }
            public int SiaCh { get; set; }
        }

        Config config;
        bool isEthernet = false;
        bool isWifi = false;
        bool isMobile = false;
        public PrioritySetupWindow2(Config config, bool isEthernet, bool isWifi, bool isMobile)
        {
            InitializeComponent();
            this.config = config;
            this.isEthernet = isEthernet;
            this.isWifi = isWifi;
            this.isMobile = isMobile;
            // Stored codes 1, 2 and 3 become 0x0B, 0x0C and 0x12, the tags given below to the
            // Wifi, Mobile and WifiMobile entries. No rewritten value equals a later test, so
            // these checks never chain.
            if (this.config.PwCh == 1)
            {
                this.config.PwCh = 0x0B;
            }
            if (this.config.PwCh == 0x02)
            {
                this.config.PwCh = 0x0C;
            }
            if (this.config.PwCh == 0x03)
            {
                this.config.PwCh = 0x12;
            }
            // SiaCh 0 becomes 0x12 and 1 becomes 0x0C. Any other value is kept and checked against
            // the list in FixChannels.
            if (this.config.SiaCh == 0x00)
            {
                this.config.SiaCh = 0x12;
            }
            if (this.config.SiaCh == 0x01)
            {
                this.config.SiaCh = 0x0C;
            }
            //none
            AddPriority(true,"None", 0);
            //ethernet
            if (isEthernet && !isWifi && !isMobile)
            {
                // At most one of these seven flag combinations matches, and each branch fills the
                // lists and calls FixChannels once with its own default tag. With no flag set,
                // FixChannels is not called and neither list gets a selection.
                AddPriority(false, "Ethernet", 0x0A);
                FixChannels(0x0A);
            }
            //wifi
            if (!isEthernet && isWifi && !isMobile)
            {
                AddPriority(false, "Wifi", 0x0B);
                FixChannels(0x0B);
            }
            //mobile
            if (!isEthernet && !isWifi && isMobile)
            {
                AddPriority(false, "Mobile", 0x0C);
                FixChannels(0x0C);
            }
            //eth-wifi
            if (isEthernet && isWifi && !isMobile)
            {
                // Example: with Ethernet and Wifi and stored PwCh 1 and SiaCh 0, the codes become
                // 0x0B and 0x12. 0x0B is in the server list and is selected. 0x12 is not in the
                // second list, so it falls back to 0x0D and config.SiaCh becomes 0x0D.
                AddPriority(false, "Ethernet", 0x0A);
                AddPriority(false, "Wifi", 0x0B);
                AddPriority(false, "EthernetWifi", 0x0D);
                AddPriority(false, "WifiEthernet", 0x11);
                FixChannels(0x0D);
            }
            //eth-mobile
            if (isEthernet && !isWifi && isMobile)
            {
                AddPriority(false, "Ethernet", 0x0A);
                AddPriority(false, "Mobile", 0x0C);
                AddPriority(false, "EthernetMobile", 0x0E);
                AddPriority(false, "MobileEthernet", 0x16);
                FixChannels(0x0E);
            }
            //wifi-mobile
            if (!isEthernet && isWifi && isMobile)
            {
                AddPriority(false, "Wifi", 0x0B);
                AddPriority(false, "Mobile", 0x0C);
                AddPriority(false, "WifiMobile", 0x12);
                AddPriority(false, "MobileWifi", 0x15);
                FixChannels(0x12);
            }
            //eth-wifi-mobile
            if (isEthernet && isWifi && isMobile)
            {
                AddPriority(false, "Ethernet", 0x0A);
                AddPriority(false, "Wifi", 0x0B);
                AddPriority(false, "Mobile", 0x0C);
                AddPriority(false, "EthernetWifi", 0x0D);
                AddPriority(false, "EthernetMobile", 0x0E);
                AddPriority(false, "WifiEthernet", 0x11);
                AddPriority(false, "WifiMobile", 0x12);
                AddPriority(false, "MobileWifi", 0x15);
                AddPriority(false, "MobileEthernet", 0x16);
                AddPriority(false, "EthernetWifiMobile", 0x0F);
                AddPriority(false, "EthernetMobileWifi", 0x10);
                AddPriority(false, "WifiEthernetMobile", 0x13);
                AddPriority(false, "WifiMobileEthernet", 0x14);
                AddPriority(false, "MobileWifiEthernet", 0x17);
                AddPriority(false, "MobileEthernetWifi", 0x18);
                FixChannels(0x0F);
            }
        }

        /// <summary>
        /// Adds an entry whose Content is the translation under cbConnPriority plus the name and
        /// whose Tag is the code. Server-only entries, such as the None entry with tag 0, skip the
        /// second list, so SiaCh can never select None.
        /// </summary>
        void AddPriority(bool isServerOnly, string name, int tag)
        {
            cbConnServer.Items.Add(new ComboBoxItem() { Content = Translate.GetValue($"cbConnPriority{name}"), Tag = tag });
            if (!isServerOnly)
            {
                cbConnMS.Items.Add(new ComboBoxItem() { Content = Translate.GetValue($"cbConnPriority{name}"), Tag = tag });
            }
        }

        /// <summary>
        /// In each list, selects the item whose tag equals the stored code. When a list has no such
        /// item, its default-tag item is selected and the stored code is overwritten with defValue.
        /// Every caller adds defValue to both lists, so afterwards both codes name a listed entry.
        /// </summary>
        void FixChannels(int defValue)
        {
            ComboBoxItem selectedItem = null;
            ComboBoxItem selectedItemDefault = null;
            ComboBoxItem selectedItem2 = null;
            ComboBoxItem selectedItemDefault2 = null;

            // If tags repeat, the last match wins, but each branch above adds every tag only once.
            foreach (ComboBoxItem item in cbConnServer.Items)
            {
                if (item.Tag is int tagValue)
                {
                    if (tagValue == config.PwCh)
                    {
                        selectedItem = item;
                    }
                    if (tagValue == defValue)
                    {
                        selectedItemDefault = item;
                    }
                }
            }
            foreach (ComboBoxItem item in cbConnMS.Items)
            {
                if (item.Tag is int tagValue)
                {
                    if (tagValue == config.SiaCh)
                    {
                        selectedItem2 = item;
                    }
                    if (tagValue == defValue)
                    {
                        selectedItemDefault2 = item;
                    }
                }
            }
            if (selectedItem == null)
            {
                selectedItem = selectedItemDefault;
                config.PwCh = defValue;
            }
            if (selectedItem2 == null)
            {
                selectedItem2 = selectedItemDefault2;
                config.SiaCh = defValue;
            }
            cbConnServer.SelectedItem = selectedItem;
            cbConnMS.SelectedItem = selectedItem2;
        }

        private void btnPrioritySave_Click(object sender, RoutedEventArgs e)
        {
            // Tags are boxed ints, so the (int?) casts below unbox them directly.
            ComboBoxItem selectedPriority = cbConnServer.SelectedItem as ComboBoxItem;
            ComboBoxItem selectedMSPriority = cbConnMS.SelectedItem as ComboBoxItem;
            // A combo with nothing selected (no interface flag set) keeps the stored code.
            config.PwCh = (int?)selectedPriority?.Tag ?? config.PwCh;
            config.SiaCh = (int?)selectedMSPriority?.Tag ?? config.SiaCh;
            DialogResult = true;
        }
    }
}
